using System.Diagnostics;
using System.Reflection;
using System.Windows.Forms.Automation;

namespace TalkBible;

/// <summary>
/// Announces text through the user's screen reader.
///
/// Priority:
///   1. JAWS     (through its COM interface, while JAWS is running)
///   2. NVDA / Narrator / anything else that implements the Windows
///      Automation live-region interface (UIA notification), via WinForms.
///
/// Everything is best-effort and never throws: if no screen reader
/// answers, TalkBible just keeps working in silence.
/// </summary>
public static class ScreenReader
{
    /// <summary>
    /// Created on first use and cleared when the screen reader exits or a call fails, so the next
    /// Speak creates a fresh object.
    /// </summary>
    private static object? _jaws;
    private static bool _jawsRunning;
    /// <summary>
    /// MinValue makes the very first call check the process list.
    /// </summary>
    private static DateTime _lastCheck = DateTime.MinValue;

    private static bool JawsRunning()
    {
        // The process lookup runs at most once every 5 seconds, because Speak can be called on
        // every progress tick.
        if (DateTime.Now - _lastCheck > TimeSpan.FromSeconds(5))
        {
            _lastCheck = DateTime.Now;
            _jawsRunning = Process.GetProcessesByName("jfw").Length > 0;
            if (!_jawsRunning) _jaws = null; // JAWS closed: drop the COM object
        }
        return _jawsRunning;
    }

    /// <summary>
    /// Announce <paramref name="text"/>.
    /// <paramref name="interrupt"/> true = stop whatever is being spoken
    /// first (use for things the user is waiting on, like verse content).
    /// </summary>
    public static void Speak(Control target, string text, bool interrupt = false)
    {
        if (string.IsNullOrWhiteSpace(text)) return;

        // If the COM call fails, this falls through to UIA so the text is still announced.
        if (JawsRunning() && TrySpeakJaws(text, interrupt)) return;

        try
        {
            // A local function is compiled apart from Speak, so where the UI Automation types are
            // missing (Mono) the failure is thrown inside this try instead of at Speak's caller.
            Notify();
        }
        catch (Exception)
        {
            // No UIA client at all - nothing to do.
        }

        void Notify() =>
            // ImportantMostRecent lets an interrupting announcement replace pending ones. All
            // queues every announcement.
            target.AccessibilityObject.RaiseAutomationNotification(
                AutomationNotificationKind.Other,
                interrupt
                    ? AutomationNotificationProcessing.ImportantMostRecent
                    : AutomationNotificationProcessing.All,
                text);
    }

    private static bool TrySpeakJaws(string text, bool interrupt)
    {
        try
        {
            if (_jaws == null)
            {
                var t = Type.GetTypeFromProgID("FreedomSci.JawsApi");
                if (t == null) return false;
                _jaws = Activator.CreateInstance(t);
                if (_jaws == null) return false;
            }

            // Late-bound through reflection, so no type library is needed at build time.
            _jaws.GetType().InvokeMember("SayString", BindingFlags.InvokeMethod, null, _jaws,
                new object[] { text, interrupt });
            return true;
        }
        catch (Exception)
        {
            _jaws = null; // don't keep retrying a broken COM object
            return false;
        }
    }
}
