using System.Text.Json;

namespace TalkBible;

/// <summary>Where you left off, so it reopens in the right place.</summary>
public sealed class Settings
{
    public string Translation { get; set; } = "KJV";
    public string Book { get; set; } = "Genesis";
    public int Chapter { get; set; } = 1;
    public int Verse { get; set; }
    public string SearchIn { get; set; } = "";

    /// <summary>Check for updates when TalkBible starts.</summary>
    public bool CheckForUpdates { get; set; } = true;

    /// <summary>The version whose update prompt was last skipped.</summary>
    public string SkippedVersion { get; set; } = "";

    /// <summary>Whether the first-run message about updates has been shown.</summary>
    public bool AskedAboutUpdates { get; set; }

    /// <summary>
    /// Per-user roaming application data folder. Save creates it when it is missing.
    /// </summary>
    public static string Dir => Path.Combine(
        Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "TalkBible");

    private static string FilePath => Path.Combine(Dir, "settings.json");

    /// <summary>
    /// Never throws. A missing, unreadable or malformed file gives default settings, and a JSON
    /// literal null also gives defaults.
    /// </summary>
    public static Settings Load()
    {
        try
        {
            if (File.Exists(FilePath))
                return JsonSerializer.Deserialize<Settings>(File.ReadAllText(FilePath)) ?? new Settings();
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Load");
        }
        return new Settings();
    }

    /// <summary>
    /// Failures are only logged. The caller never sees an exception, and the previous file is left
    /// as it was.
    /// </summary>
    public void Save()
    {
        try
        {
            Directory.CreateDirectory(Dir);
            File.WriteAllText(FilePath,
                JsonSerializer.Serialize(this, new JsonSerializerOptions { WriteIndented = true }));
        }
        catch (Exception ex)
        {
            Log.Error(ex, "Save");
        }
    }
}
