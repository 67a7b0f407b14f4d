using System.Diagnostics;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Reflection;
using System.Security.Cryptography;
using System.Text.Json.Serialization;

namespace TalkBible;

/// <summary>The published update manifest.</summary>
public sealed class UpdateInfo
{
    /// <summary>
    /// The JSON key names are fixed by these attributes, so renaming a property does not change the
    /// manifest format.
    /// </summary>
    [JsonPropertyName("version")] public string Version { get; set; } = "";
    [JsonPropertyName("url")] public string Url { get; set; } = "";
    [JsonPropertyName("sha256")] public string Sha256 { get; set; } = "";
    [JsonPropertyName("released")] public string Released { get; set; } = "";
    [JsonPropertyName("headline")] public string Headline { get; set; } = "";
    [JsonPropertyName("notes")] public List<string> Notes { get; set; } = new();
    [JsonPropertyName("size")] public long Size { get; set; }

    /// <summary>
    /// True for a major version change (1.0 to 2.0), which TalkBible
    /// announces as something special.
    /// </summary>
    [JsonIgnore]
    public bool IsMajor => Updater.Parse(Version).Major > Updater.Current.Major;

    [JsonIgnore]
    public string DisplayVersion => Updater.Display(Updater.Parse(Version));
}

/// <summary>
/// Checks the website for a new TalkBible version, downloads its
/// installer into a temporary folder (always checked against the
/// SHA-256 published with it), and starts the silent installer, which
/// closes the running copy of TalkBible, upgrades it, and reopens it.
/// The user's settings and Bible live in a per-user folder and survive.
/// </summary>
public static class Updater
{
    /// <summary>The published update notice.</summary>
    public const string ManifestUrl = "https://nordatia.example/downloads/talkbible-update.json";

    /// <summary>Host TalkBible is willing to fetch an update from.</summary>
    private const string TrustedHost = "nordatia.example";

    /// <summary>The running version.</summary>
    public static Version Current { get; } = Normalize(
        Assembly.GetEntryAssembly()?.GetName().Version ?? new Version(0, 0));

    /// <summary>
    /// One client for the whole process, reused for both the manifest and the download.
    /// </summary>
    private static readonly HttpClient Http = CreateClient();

    private static HttpClient CreateClient()
    {
        var client = new HttpClient { Timeout = TimeSpan.FromSeconds(30) };
        // Carries the running version, for example "TalkBible/1.2".
        client.DefaultRequestHeaders.UserAgent.ParseAdd("TalkBible/" + Display(Current));
        return client;
    }

    public static string CurrentDisplay => Display(Current);

    /// <summary>Tolerant version parsing: "v1.2" -> 1.2.0.0.</summary>
    public static Version Parse(string s)
    {
        s = s.Trim().TrimStart('v', 'V');
        return Version.TryParse(s, out var v) ? Normalize(v) : new Version(0, 0, 0, 0);
    }

    private static Version Normalize(Version v) =>
        new(v.Major, Math.Max(v.Minor, 0), Math.Max(v.Build, 0), Math.Max(v.Revision, 0));

    /// <summary>X.Y, X.Y.Z or X.Y.Z.W, without trailing zero parts.</summary>
    public static string Display(Version v) =>
        v.Revision > 0 ? v.ToString(4) : v.Build > 0 ? v.ToString(3) : v.ToString(2);

    /// <summary>
    /// Returns the available update, or null if this machine already has
    /// the newest version. Throws if the website can't be reached or its
    /// update information can't be read.
    /// </summary>
    public static async Task<UpdateInfo?> CheckAsync(CancellationToken ct = default)
    {
        using var req = new HttpRequestMessage(HttpMethod.Get, ManifestUrl);
        // no-cache asks any cache on the way to revalidate, so a newly published manifest is seen.
        req.Headers.CacheControl = new CacheControlHeaderValue { NoCache = true };

        using var resp = await Http.SendAsync(req, ct);
        resp.EnsureSuccessStatusCode();

        var info = await resp.Content.ReadFromJsonAsync<UpdateInfo>(ct)
            ?? throw new InvalidDataException("The update information on the website is empty.");

        // The manifest decides what gets downloaded and run as Setup.exe,
        // so its address must be on the trusted host.
        if (!IsTrustedUrl(info.Url))
            throw new InvalidDataException("The update information points somewhere other than nordatia.example, so TalkBible won't use it.");

        // A SHA-256 digest is 32 bytes, which is 64 hex characters. Either letter case passes,
        // matching the case-insensitive comparison after download.
        if (info.Sha256.Length != 64 || !info.Sha256.All(Uri.IsHexDigit))
            throw new InvalidDataException("The update information has no valid checksum.");

        // Only a strictly newer version is offered. An equal or older one gives null.
        return Parse(info.Version) > Current ? info : null;
    }

    /// <summary>
    /// Accepts https only, and only the exact host or its www form. Other subdomains and plain http
    /// are refused.
    /// </summary>
    private static bool IsTrustedUrl(string url) =>
        Uri.TryCreate(url, UriKind.Absolute, out var u) &&
        u.Scheme == Uri.UriSchemeHttps &&
        (u.Host.Equals(TrustedHost, StringComparison.OrdinalIgnoreCase) ||
         u.Host.Equals("www." + TrustedHost, StringComparison.OrdinalIgnoreCase));

    private static string DownloadDir => Path.Combine(Path.GetTempPath(), "TalkBible-update");

    /// <summary>
    /// Streams the installer to the temporary folder, reporting 0-100
    /// percent, and verifies its SHA-256. Returns the installer's path.
    /// </summary>
    public static async Task<string> DownloadAsync(UpdateInfo info, IProgress<int> progress,
        CancellationToken ct)
    {
        // Leftovers from an earlier download are removed first. A locked file (IOException) is
        // left in place.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); }
        catch (IOException) { }
        Directory.CreateDirectory(DownloadDir);

        // GetFileName keeps only the last path segment, so the file stays inside DownloadDir. A
        // name without .exe is replaced by one built from the version.
        string fileName = Path.GetFileName(new Uri(info.Url).LocalPath);
        if (!fileName.EndsWith(".exe", StringComparison.OrdinalIgnoreCase))
            fileName = "TalkBible-Setup-" + info.DisplayVersion + ".exe";
        string path = Path.Combine(DownloadDir, fileName);

        // ResponseHeadersRead returns once the headers arrive, so the body is streamed in chunks
        // with progress rather than buffered whole in memory.
        using var resp = await Http.GetAsync(info.Url, HttpCompletionOption.ResponseHeadersRead, ct);
        resp.EnsureSuccessStatusCode();

        // Content-Length comes first, then the manifest size. If both are 0, no progress is
        // reported.
        long total = resp.Content.Headers.ContentLength ?? info.Size;
        using var src = await resp.Content.ReadAsStreamAsync(ct);
        using var dst = File.Create(path);
        // Hashes the same bytes as they are written, so the file never has to be read back.
        using var sha = IncrementalHash.CreateHash(HashAlgorithmName.SHA256);

        var buffer = new byte[81920];
        long done = 0;
        int lastPct = -1;
        int n;
        while ((n = await src.ReadAsync(buffer, ct)) > 0)
        {
            await dst.WriteAsync(buffer.AsMemory(0, n), ct);
            sha.AppendData(buffer, 0, n);
            done += n;
            if (total > 0)
            {
                // Example: 5000000 of 20000000 bytes gives 25. Capped at 100 in case more bytes
                // arrive than the expected total.
                int pct = (int)Math.Min(100, done * 100 / total);
                // Only changes are reported, so there are at most 101 reports however many chunks
                // arrive.
                if (pct != lastPct)
                {
                    lastPct = pct;
                    progress.Report(pct);
                }
            }
        }

        // ToHexString gives upper case, hence the case-insensitive comparison.
        string hash = Convert.ToHexString(sha.GetHashAndReset());
        if (!hash.Equals(info.Sha256, StringComparison.OrdinalIgnoreCase))
        {
            // The file must be closed before it can be deleted. The using on dst would only close
            // it after this method has thrown.
            dst.Close();
            File.Delete(path);
            throw new InvalidDataException(
                "The downloaded installer didn't match the checksum on the website, so it has been " +
                "deleted. Try again later.");
        }

        return path;
    }

    /// <summary>
    /// Starts the installer silently (it closes TalkBible itself and
    /// starts it back up when finished) and returns.
    /// Call Application.Exit right after this.
    /// </summary>
    public static void RunInstaller(string path)
    {
        // UseShellExecute lets Windows ask for elevation if the installer requires it.
        var psi = new ProcessStartInfo(path)
        {
            Arguments =
                "/SILENT /SUPPRESSMSGBOXES /NORESTART " +
                "/CLOSEAPPLICATIONS /RELAUNCH=1",
            UseShellExecute = true,
        };
        Process.Start(psi);
    }

    /// <summary>Delete a finished temporary download.</summary>
    public static void CleanUp()
    {
        // Every failure is ignored. DownloadAsync also clears this folder before the next
        // download.
        try { if (Directory.Exists(DownloadDir)) Directory.Delete(DownloadDir, true); }
        catch (Exception) { }
    }
}
