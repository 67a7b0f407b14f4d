/*
 * Sets up handlers for exceptions from the UI thread, other threads and unobserved tasks. It then
 * opens the Bible text and runs the main form on it. If the Bible can't be opened, the error is
 * logged and shown, and the program ends before any form appears.
 */
namespace TalkBible;

internal static class Program
{
    /// <summary>
    /// Windows Forms needs its UI thread in a single-threaded COM apartment.
    /// </summary>
    [STAThread]
    private static void Main()
    {
        // Catch everything: UI-thread exceptions, background-thread
        // exceptions and faults no one awaited. The error is written to
        // a log file and shown - TalkBible never shuts down silently.
        Application.SetUnhandledExceptionMode(UnhandledExceptionMode.CatchException);
        // This event fires only because the mode above is CatchException; it must be set before
        // any window is created.
        Application.ThreadException += (_, e) => Report(e.Exception, "UI");
        AppDomain.CurrentDomain.UnhandledException += (_, e) =>
        {
            if (e.ExceptionObject is Exception ex) Log.Crash(ex, "background");
        };
        TaskScheduler.UnobservedTaskException += (_, e) =>
        {
            Log.Error(e.Exception, "unobserved task");
            // Marks the fault as handled, so the runtime doesn't escalate it.
            e.SetObserved();
        };

        ApplicationConfiguration.Initialize();
        Log.Info("TalkBible " + Application.ProductVersion + " started");

        Bible bible;
        try
        {
            bible = new Bible(Bible.DefaultPath);
        }
        catch (Exception ex)
        {
            Log.Error(ex, "open bible");
            MessageBox.Show(
                "TalkBible couldn't open its Bible text:\r\n\r\n" + ex.Message +
                "\r\n\r\nPlease install TalkBible again.",
                "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Error);
            return;
        }

        // The Bible is disposed only after Application.Run returns, that is, after the main form
        // closes.
        using (bible)
            Application.Run(new MainForm(bible));
    }

    private static void Report(Exception ex, string where)
    {
        Log.Crash(ex, where);
        MessageBox.Show(
            "Something went wrong in TalkBible:\r\n\r\n" + ex.Message,
            "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Error);
    }
}
