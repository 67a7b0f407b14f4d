namespace TalkBible;

/// <summary>
/// The verses a search found, how well each one matched, and any spelling corrections applied.
/// </summary>
public sealed class SearchResult
{
    public List<Verse> Verses { get; init; } = [];

    public MatchKind Kind { get; init; }

    public int WordCount { get; init; }

    /// <summary>
    /// Starts empty; each pair holds a misspelling and the spelling used instead.
    /// </summary>
    public List<(string Wrong, string Right)> Corrections { get; init; } = [];
}
