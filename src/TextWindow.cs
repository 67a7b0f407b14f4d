namespace TalkBible;

/// <summary>
/// A small read-only text window.
/// A read-only multiline edit box is deliberately the accessible
/// choice: screen readers handle it properly and you can read it
/// line by line with the arrow keys. No screen reader is required.
/// </summary>
internal sealed class TextWindow : Form
{
    /// <summary>
    /// Read-only dialog used for longer texts. Escape closes it through the Close button, and the
    /// caller waits until it does.
    /// </summary>
    private TextWindow(string title, string text)
    {
        Text = title + " - TalkBible";
        StartPosition = FormStartPosition.CenterParent;
        ClientSize = new Size(720, 520);
        MinimizeBox = false;

        var box = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            WordWrap = true,
            ScrollBars = ScrollBars.Vertical,
            Dock = DockStyle.Fill,
            BackColor = SystemColors.Window,
            AccessibleName = title,
            Text = text.ReplaceLineEndings("\r\n"),
        };

        var close = new Button
        {
            Text = "Close",
            DialogResult = DialogResult.Cancel,
            Dock = DockStyle.Bottom,
            Height = 32,
        };
        CancelButton = close;

        Controls.Add(box);
        // Added after the fill box so it docks first; the text box then fills only the space left
        // above it.
        Controls.Add(close);

        Shown += (_, _) =>
        {
            box.Focus();
            // Caret at the very start, so reading with the arrow keys begins at the first line.
            box.Select(0, 0);
        };
    }

    public static void Show(IWin32Window owner, string title, string text)
    {
        using var w = new TextWindow(title, text);
        w.ShowDialog(owner);
    }
}
