/*
 * Exercises the update check, offer, skip, download and install, both through the window and
 * through Updater directly. A manifest file in the stubs downloads folder is served; each test
 * rewrites it and restores it afterwards. The folder is found by walking up from the test output
 * folder, and the setup file's SHA-256 there is the checksum a valid manifest carries. Window
 * tests answer dialogs with Answer and gather the dialog texts for the assertions.
 */
using System.Security.Cryptography;
using static TalkBible.Harness;

namespace TalkBible;

/// <summary>
/// The update jobs against the stand-in website (stubs/start.sh), whose manifest each test writes
/// and puts back. Under the test runner the running version is 0.0, so 1.1 is newer.
/// </summary>
public class UpdateTests
{
    /// <summary>
    /// This is computed at class load; if no parent folder has the downloads folder, the walk runs
    /// out of folders and throws.
    /// </summary>
    static readonly string Downloads = FindDownloads(AppContext.BaseDirectory);
    static readonly string ManifestFile = Path.Combine(Downloads, "talkbible-update.json");
    const string SetupUrl = "https://nordatia.example/downloads/TalkBible-Setup-1.1.exe";
    /// <summary>
    /// The updater's download folder, which the tests check for leftover installers and the
    /// arguments file.
    /// </summary>
    static readonly string DownloadDir = Path.Combine(Path.GetTempPath(), "TalkBible-update");
    /// <summary>
    /// The question is already answered and checks are on, so a window opened with these settings
    /// runs the startup check.
    /// </summary>
    static readonly Settings Checking = new() { AskedAboutUpdates = true, CheckForUpdates = true };
    static readonly string SetupSha = Sha(Path.Combine(Downloads, "TalkBible-Setup-1.1.exe"));

    /// <summary>
    /// TrimEnd('/') matters because BaseDirectory ends with a slash, and GetDirectoryName of such a
    /// path gives back the same folder, so the walk would recurse forever.
    /// </summary>
    static string FindDownloads(string dir) =>
        Directory.Exists(Path.Combine(dir, "stubs", "site", "downloads")) ? Path.Combine(dir, "stubs", "site", "downloads")
            : FindDownloads(Path.GetDirectoryName(dir.TrimEnd('/')));

    /// <summary>
    /// $$ makes single braces literal JSON and double braces the holes; sha defaults to the real
    /// checksum, so only an explicit sha makes a mismatch.
    /// </summary>
    static string Manifest(string version = "1.1", string url = SetupUrl, string sha = null) =>
        $$"""{"version": "{{version}}", "url": "{{url}}", "sha256": "{{sha ?? SetupSha}}", "notes": ["Quicker."]}""";

    static string Sha(string file)
    {
        using var sha = SHA256.Create();
        // Gives 64 uppercase hex digits with the dashes removed.
        return BitConverter.ToString(sha.ComputeHash(File.ReadAllBytes(file))).Replace("-", "");
    }

    /// <summary>Serves json as the manifest (none when null) while act runs.</summary>
    static void Serving(string json, Action act)
    {
        // The old manifest is read first, so it must exist; finally writes it back even after a
        // deletion or a failure.
        var old = File.ReadAllText(ManifestFile);
        try
        {
            if (json == null) File.Delete(ManifestFile);
            else File.WriteAllText(ManifestFile, json);
            act();
        }
        finally { File.WriteAllText(ManifestFile, old); }
    }

    static void Answer(Form f, string button)
    {
        // Clicks a button on the offer, leaves the download dialog open so the download runs, and
        // closes every other form, such as a message.
        if (f is UpdateAvailableDialog) Click(f, button);
        else if (f is not UpdateDownloadDialog) f.Close();
    }

    [Fact]
    public void TheFirstStartAsksAboutUpdateChecksAndSavesTheAnswerAtOnce()
    {
        var seen = new List<string>();
        OnUi(() =>
        {
            NewHome(null);
            // Load runs while the window is open, so the answer must already be saved; setting
            // DialogResult to No closes the question.
            Open(_ => Assert.Equal((true, false), (Settings.Load().AskedAboutUpdates, Settings.Load().CheckForUpdates)),
                f => f.DialogResult = DialogResult.No, seen);
        });
        Assert.StartsWith("TalkBible: Should TalkBible check for new versions when it starts?", Assert.Single(seen));
    }

    /// <summary>
    /// The startup check offers a dialog while TalkBible is in front, otherwise a status line;
    /// which one depends on when the window manager brings the window forward.
    /// </summary>
    [Fact]
    public void TheStartupCheckOffersANewerVersionUnlessItWasSkipped() => Serving(Manifest(), () =>
    {
        var seen = new List<string>();
        string status = null;
        WithForm(form =>
        {
            // Waits for either a dialog or a status line, since either can come.
            Pump(() => seen.Count > 0 || Status(form) != "");
            status = Status(form);
        }, Checking, f => Answer(f, "Later"), seen);
        Assert.Contains("TalkBible 1.1 is available", seen.Count > 0 ? seen[0] : status);

        seen.Clear();
        // "v1.1.0" parses as 1.1, so the start stays silent; after two seconds there is neither a
        // dialog nor a status line.
        var skipped = new Settings { AskedAboutUpdates = true, SkippedVersion = "v1.1.0" };
        WithForm(form => { Idle(2000); status = Status(form); }, skipped, f => Answer(f, "Later"), seen);
        Assert.Equal((0, ""), (seen.Count, status));
    });

    [Fact]
    public void CheckForUpdatesSaysNewestOrWhyItFailedOrOffersTheUpdate()
    {
        var seen = new List<string>();
        void Check() => WithForm(form =>
        {
            int before = seen.Count;
            Menu(form, "Check for updates...");
            Pump(() => seen.Count > before);
        }, answer: f => Answer(f, "Later"), seen: seen);

        // Three checks run in order (the running version, no manifest, a newer version), and seen
        // keeps their messages in that order.
        Serving(Manifest(Updater.CurrentDisplay), Check);
        Serving(null, Check);
        Serving(Manifest(), Check);
        Assert.StartsWith($"TalkBible: You have the newest version of TalkBible, {Updater.CurrentDisplay}.", seen[0]);
        Assert.Equal("TalkBible: Couldn't check for updates:\r\nThe update isn't on the website yet. Try again later.", seen[1]);
        Assert.Contains("TalkBible 1.1 is here!", seen[2]);
    }

    [Fact]
    public void TheOfferCanBePutOffOrSkipped() => Serving(Manifest(), () =>
    {
        // Only the dialog at startup can skip; a start that gives the status line is tried again.
        string status = "";
        // Up to five starts are tried until one shows the dialog; the saved skip is "1.1", the
        // displayed form.
        for (int start = 0; start < 5 && !status.StartsWith("Skipped"); start++)
            WithForm(form =>
            {
                Pump(() => Status(form) != "");
                status = Status(form);
            }, Checking, f => Answer(f, "Skip this version"));
        Assert.Equal("Skipped TalkBible 1.1. You can still install it from Help, Check for updates.", status);
        Assert.Equal("1.1", Settings.Load().SkippedVersion);

        WithForm(form =>
        {
            // A manual check offers the skipped version again and clears SkippedVersion.
            Menu(form, "Check for updates...");
            Pump(() => Status(form) == "");
            Assert.Equal("", Settings.Load().SkippedVersion);
        }, answer: f => Answer(f, "Later"));
    });

    [Fact]
    public void TheDownloadIsDeletedOnAWrongChecksumAndCanBeCancelledOrTimeOut()
    {
        var seen = new List<string>();
        void Install(string json, Action<Form> answer, int seconds = 20) => Serving(json, () => WithForm(form =>
        {
            Menu(form, "Check for updates...");
            Pump(() => Status(form) == "Update cancelled.", seconds);
        }, answer: answer, seen: seen));
        // A checksum of zeros doesn't match the setup file, so the finished download is deleted.
        Install(Manifest(sha: new string('0', 64)), f => Answer(f, "Install now"));
        Assert.Contains(seen, s => s.Contains("didn't match the checksum on the website, so it has been deleted"));
        Assert.Empty(Directory.GetFiles(DownloadDir, "*.exe"));

        // A pipe with no writer holds the website's answer back, so Cancel comes before any byte,
        // and without Cancel the client's 30-second timeout ends the wait.
        var pipe = Path.Combine(Downloads, "held.exe");
        var held = Manifest(url: "https://nordatia.example/downloads/held.exe");
        // mkfifo makes a named pipe in the served folder, and nothing writes to it while the
        // downloads wait.
        System.Diagnostics.Process.Start("mkfifo", pipe).WaitForExit();
        try
        {
            // Cancel ends the wait before the timeout, so no "took too long" message appears.
            Install(held, f =>
            {
                if (f is UpdateDownloadDialog) Click(f, "Cancel");
                else Answer(f, "Install now");
            });
            Assert.DoesNotContain(seen, s => s.Contains("took too long"));
            // Forty seconds of pumping outlasts the client's thirty-second timeout.
            Install(held, f => Answer(f, "Install now"), seconds: 40);
            Assert.Contains(seen, s => s.Contains("Could not download the update:\nThe website took too long to answer."));
        }
        finally
        {
            // Opening the pipe for writing and closing it at once ends any read still waiting,
            // before the pipe is deleted.
            using (new FileStream(pipe, FileMode.Open, FileAccess.Write)) { }
            File.Delete(pipe);
        }
    }

    [Fact]
    public void InstallNowStartsTheInstallerSilentlyAndTalkBibleCloses() => Serving(Manifest(), () =>
    {
        var args = Path.Combine(DownloadDir, "installer-args.txt");
        WithForm(form =>
        {
            Menu(form, "Check for updates...");
            Pump(() => File.Exists(args) && !form.Visible);
        }, answer: f => Answer(f, "Install now"));
        Assert.Equal("/SILENT /SUPPRESSMSGBOXES /NORESTART /CLOSEAPPLICATIONS /RELAUNCH=1", File.ReadAllText(args));
    });

    [Fact]
    public void VersionsParseTolerantlyAndShowWithoutTrailingZeros()
    {
        Assert.Equal(new Version(1, 2, 0, 0), Updater.Parse(" v1.2 "));
        Assert.Equal(new Version(0, 0, 0, 0), Updater.Parse("soon"));
        Assert.Equal(["1.2", "1.2.3", "1.2.0.4"], new[] { "1.2.0.0", "1.2.3", "1.2.0.4" }.Select(v => Updater.Display(Updater.Parse(v))));
    }

    [Fact]
    public async Task OnlyAnHttpsAddressOnTheTrustedHostWithAFullChecksumIsTaken()
    {
        async Task<string> Refusal(string json)
        {
            string said = null;
            // .Result blocks until the check ends, so the manifest is still being served; the
            // message is null when nothing was thrown.
            Serving(json, () => said = Record.ExceptionAsync(() => Updater.CheckAsync()).Result?.Message);
            return said;
        }
        const string elsewhere = "The update information points somewhere other than nordatia.example, so TalkBible won't use it.";
        // Plain http and another subdomain get the same refusal and a 63-digit checksum gets its
        // own; the www host with a lowercase checksum is taken.
        Assert.Equal(elsewhere, await Refusal(Manifest(url: "http://nordatia.example/downloads/TalkBible-Setup-1.1.exe")));
        Assert.Equal(elsewhere, await Refusal(Manifest(url: "https://downloads.nordatia.example/TalkBible-Setup-1.1.exe")));
        Assert.Equal("The update information has no valid checksum.", await Refusal(Manifest(sha: new string('a', 63))));
        Assert.Null(await Refusal(Manifest(url: "https://www.nordatia.example/downloads/TalkBible-Setup-1.1.exe", sha: SetupSha.ToLowerInvariant())));
    }

    [Fact]
    public async Task TheDownloadReportsProgressAndKeepsAMatchingFile()
    {
        var info = new UpdateInfo { Version = "1.1", Url = SetupUrl, Sha256 = SetupSha };
        var said = new List<int>();
        // SyncProgress reports at once on the reporting thread, unlike Progress<T>, which posts to
        // the captured context, so said is complete when the await returns.
        var path = await Updater.DownloadAsync(info, new SyncProgress(said.Add), CancellationToken.None);
        Assert.Equal(100, said.Last());
        Assert.Equal(info.Sha256, Sha(path));
    }

    sealed class SyncProgress(Action<int> report) : IProgress<int>
    {
        public void Report(int value) => report(value);
    }
}
