namespace TalkBible;

/// <summary>
/// One available translation read from its manifest.
/// </summary>
public sealed record Translation(string Code, string Title, string Year, string License)
{
    public override string ToString()
    {
        // Title "Example" with Code "EX" gives "Example (EX)".
        return Title + " (" + Code + ")";
    }
}
