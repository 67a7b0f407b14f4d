namespace TalkBible;

/// <summary>
/// Diagnostic logging to the data folder, rolled over once it passes a megabyte.
/// </summary>
public static class Log
{
    /// <summary>
    /// One mebibyte.
    /// </summary>
    const long MaxBytes = 1048576;
    static readonly object Gate = new();

    public static string Dir => Path.Combine(Settings.Dir, "logs");
    public static string FilePath => Path.Combine(Dir, "talkbible.log");

    public static void Info(string message) => Write("INFO ", message);
    /// <summary>
    /// The compiler fills in where with the calling member's name.
    /// </summary>
    public static void Error(Exception ex, [System.Runtime.CompilerServices.CallerMemberName] string where = "")
        => Write("ERROR", $"{where}: {ex.GetType().Name}: {ex.Message}");
    public static void Crash(Exception ex, string where) => Write("CRASH", $"{where}: {ex}");

    static void Write(string level, string message)
    {
        // Serialises writers so rollover and append never interleave.
        lock (Gate)
            try
            {
                Directory.CreateDirectory(Dir);
                var info = new FileInfo(FilePath);
                // Rollover is checked before appending, so the file can slightly exceed the limit.
                // Only one old file is kept.
                if (info.Exists && info.Length > MaxBytes)
                    File.Move(FilePath, Path.Combine(Dir, "talkbible.old.log"), overwrite: true);
                File.AppendAllText(FilePath, $"{DateTime.Now:yyyy-MM-dd HH:mm:ss} {level} {message}\r\n");
            }
            catch (Exception) { /* the log must never be the thing that fails */ }
    }
}
