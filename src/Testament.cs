namespace TalkBible;

/// <summary>The part of the Bible a book belongs to.</summary>
public enum Testament
{
    /// <summary>
    /// Old is 0, so an unset Testament field reads as Old.
    /// </summary>
    Old,
    New,
    Apocrypha,
}
