using System.Reflection;

namespace TalkBible;

/// <summary>
/// Runs the program's windows as Program.Main joins them, each test with a settings folder of its
/// own, and answers the modal windows that open on the way.
/// </summary>
static class Harness
{
    /// <summary>Settings of a user who has answered the update question with No.</summary>
    public static Settings Quiet => new() { AskedAboutUpdates = true, CheckForUpdates = false };

    public static void NewHome(Settings saved)
    {
        var dir = Path.Combine(Path.GetTempPath(), "talkbible-test-" + Guid.NewGuid());
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", dir);
        saved?.Save();
    }

    /// <summary>
    /// One thread runs every window: Mono's WindowsFormsSynchronizationContext posts to the thread
    /// that made its first window, so awaits in the program come back only there.
    /// </summary>
    static readonly System.Collections.Concurrent.BlockingCollection<Action> Work = StartUi();

    static System.Collections.Concurrent.BlockingCollection<Action> StartUi()
    {
        var work = new System.Collections.Concurrent.BlockingCollection<Action>();
        var t = new Thread(() => { foreach (var a in work.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
        return work;
    }

    public static void OnUi(Action act)
    {
        Exception failed = null;
        using var done = new ManualResetEventSlim();
        Work.Add(() =>
        {
            try { act(); }
            catch (Exception ex) { failed = ex; }
            finally { done.Set(); }
        });
        done.Wait();
        if (failed != null) throw new Exception(failed.Message, failed);
    }

    /// <summary>Opens MainForm on the program's Bible in a new settings folder, runs act and closes it.</summary>
    public static void WithForm(Action<MainForm> act, Settings saved = null, Action<Form> answer = null, List<string> seen = null) => OnUi(() =>
    {
        NewHome(saved ?? Quiet);
        Open(act, answer, seen);
    });

    /// <summary>Opens MainForm with the settings folder as it is.</summary>
    public static void Open(Action<MainForm> act, Action<Form> answer = null, List<string> seen = null)
    {
        using var bible = new Bible(Bible.DefaultPath);
        var form = new MainForm(bible);
        try
        {
            Answering(() =>
            {
                // The update offer is a dialog only while the window is in front.
                form.Show();
                form.Activate();
                Idle(200);
                act(form);
            }, answer ?? (f => f.Close()), seen);
        }
        finally { form.Close(); }
    }

    /// <summary>
    /// Runs act while a timer hands each modal window to answer and writes its title and text to
    /// seen.
    /// </summary>
    public static void Answering(Action act, Action<Form> answer, List<string> seen = null)
    {
        var known = new HashSet<Form>();
        using var timer = new System.Windows.Forms.Timer { Interval = 50 };
        timer.Tick += (_, _) =>
        {
            var top = Application.OpenForms.Cast<Form>().LastOrDefault(f => f.Modal && f.Visible);
            if (top == null) return;
            if (known.Add(top)) seen?.Add(top.Text + ": " + Said(top));
            answer(top);
        };
        timer.Start();
        act();
    }

    /// <summary>A message box's text (Mono draws it itself), or the text of a window's boxes and labels.</summary>
    public static string Said(Form f) =>
        f.GetType().GetField("msgbox_text", BindingFlags.NonPublic | BindingFlags.Instance)?.GetValue(f) as string
        ?? string.Join("\n", All<Control>(f).Where(c => c is TextBox or Label).Select(c => c.Text));

    /// <summary>Handles messages until done is true, failing after the seconds given.</summary>
    public static void Pump(Func<bool> done, int seconds = 20)
    {
        var end = DateTime.Now.AddSeconds(seconds);
        while (!done())
        {
            Assert.True(DateTime.Now < end, "timed out");
            Idle(10);
        }
    }

    public static void Idle(int ms)
    {
        var end = DateTime.Now.AddMilliseconds(ms);
        do { Application.DoEvents(); Thread.Sleep(5); } while (DateTime.Now < end);
    }

    public static IEnumerable<T> All<T>(Control root) =>
        root.Controls.Cast<Control>().SelectMany(c => new[] { c }.Concat(All<Control>(c))).OfType<T>();

    public static T Named<T>(Control root, string name) where T : Control =>
        All<T>(root).First(c => c.AccessibleName == name || c.Text.Replace("&", "") == name);

    public static void Click(Control root, string text) => Named<Button>(root, text).PerformClick();

    public static void Menu(MainForm form, string text) =>
        form.MainMenuStrip.Items.Cast<ToolStripMenuItem>().SelectMany(m => m.DropDownItems.OfType<ToolStripMenuItem>())
            .First(i => i.Text.Replace("&", "") == text).PerformClick();

    /// <summary>A key pressed in the focused box, as it reaches the window's ProcessCmdKey.</summary>
    public static void Press(Form form, Keys keys) =>
        typeof(Form).GetMethod("ProcessCmdKey", BindingFlags.NonPublic | BindingFlags.Instance)
            .Invoke(form, [Message.Create((form.ActiveControl ?? form).Handle, 0x100, (IntPtr)keys, IntPtr.Zero), keys]);

    public static string Status(MainForm form) => All<Label>(form).Last().Text;

    public static string Passage(MainForm form) => All<TextBox>(form).First(t => t.Multiline).Text;

    public static void Choose(MainForm form, string box, string item)
    {
        var combo = Named<ComboBox>(form, box);
        combo.SelectedIndex = combo.Items.Cast<object>().Select(i => i.ToString()).ToList().IndexOf(item);
    }

    public static void Search(MainForm form, string text, string scope = "The whole Bible")
    {
        Choose(form, "Search in", scope);
        Named<TextBox>(form, "Search for").Text = text;
        Click(form, "Search");
    }
}
