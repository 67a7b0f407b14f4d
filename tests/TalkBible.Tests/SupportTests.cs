/*
 * Checks the support pieces on their own: Settings.Load falling back to defaults, the log moving
 * to an old file once it grows too big, and Speak returning quietly without a screen reader.
 */
namespace TalkBible;

/// <summary>Settings, the log and the screen reader, which every job leans on.</summary>
public class SupportTests
{
    [Fact]
    public void AMissingBrokenOrNullSettingsFileGivesDefaults()
    {
        Harness.NewHome(null);
        Assert.Equal("Genesis", Settings.Load().Book);
        Directory.CreateDirectory(Settings.Dir);
        var file = Path.Combine(Settings.Dir, "settings.json");
        // A cut-off JSON object still loads as the default book, chapter 1 and update checks on.
        File.WriteAllText(file, "{\"Book\": ");
        Assert.Equal(("Genesis", 1, true), (Settings.Load().Book, Settings.Load().Chapter, Settings.Load().CheckForUpdates));
        // A JSON null gives no object, so Load returns defaults.
        File.WriteAllText(file, "null");
        Assert.Equal("KJV", Settings.Load().Translation);
    }

    [Fact]
    public void TheLogRollsOverPastOneMebibyte()
    {
        Harness.NewHome(null);
        Log.Info("first");
        // INFO is followed by two spaces so messages line up after the five letters of ERROR.
        Assert.EndsWith("INFO  first\r\n", File.ReadAllText(Log.FilePath));
        // The filler pushes the log past one mebibyte, so the next write moves it to
        // talkbible.old.log, which is larger because it also holds the first line.
        File.AppendAllText(Log.FilePath, new string('x', 1048576));
        Log.Error(new IOException("disk"), "Save");
        Assert.EndsWith("ERROR Save: IOException: disk\r\n", File.ReadAllText(Log.FilePath));
        Assert.True(new FileInfo(Path.Combine(Log.Dir, "talkbible.old.log")).Length > 1048576);
    }

    [Fact]
    public void SpeakingWithNoScreenReaderIsSilent() =>
        Harness.OnUi(() => ScreenReader.Speak(new Label(), "Verse copied.", interrupt: true));
}
