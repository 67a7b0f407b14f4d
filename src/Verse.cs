namespace TalkBible;

/// <summary>
/// One verse of the Bible with its full reference.
/// </summary>
public sealed record Verse(Book Book, int Chapter, int Number, string Text)
{
    /// <summary>
    /// Book "John", chapter 3, verse 16 yields "John 3:16".
    /// </summary>
    public string Reference => Book.Name + " " + Chapter + ":" + Number;
}
