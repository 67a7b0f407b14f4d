using System.Windows.Forms;

// Provides the conventional C# WinForms bootstrap for the application.
internal static class ApplicationConfiguration
{
    /// <summary>
    /// Must run before the first window is created; SetCompatibleTextRenderingDefault throws once
    /// any control exists.
    /// </summary>
    public static void Initialize()
    {
        // Opts the process into Windows visual styles before any forms are created.
        Application.EnableVisualStyles();
        // Uses the safer default text-rendering behavior for WinForms controls.
        Application.SetCompatibleTextRenderingDefault(false);
        // Windows Forms scales correctly on high-DPI displays through app.manifest, since
        // SetHighDpiMode does not exist on .NET Framework.
    }
}
