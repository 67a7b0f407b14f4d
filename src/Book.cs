namespace TalkBible;

/// <summary>
/// One book of the Bible with its verse count for each chapter.
/// </summary>
public sealed record Book(int Num, string Name, Testament Testament, int[] VerseCounts)
{
    public int Chapters => VerseCounts.Length;

    /// <summary>
    /// Chapter is 1-based; out-of-range numbers, including zero, give 0 verses instead of throwing.
    /// </summary>
    public int Verses(int chapter)
    {
        if (chapter < 1 || chapter > VerseCounts.Length)
        {
            return 0;
        }
        return VerseCounts[chapter - 1];
    }

    public override string ToString()
    {
        return Name;
    }
}
