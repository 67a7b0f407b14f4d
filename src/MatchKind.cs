namespace TalkBible;

/// <summary>How a search result matched the query.</summary>
public enum MatchKind
{
    /// <summary>
    /// None is 0, the value of an unset MatchKind field.
    /// </summary>
    None,
    Phrase,
    AllWords,
    SomeWords,
}
