/*
 * Shows a modal prompt for an available update, with a headline, the size, version text, release
 * notes and up to three buttons, and returns the user's choice through Ask. _choice starts as
 * Later, and only the Install and Skip click handlers change it. So closing by Esc, Later or the
 * title bar reports Later. When the dialog appears, focus moves to the notes and a short summary
 * is spoken.
 */
namespace TalkBible;

/// <summary>What the user chose when an update is available.</summary>
public enum UpdateChoice
{
    Install,
    Later,
    Skip,
}

/// <summary>
/// Announces a new version and shows what's new. A plain, keyboardable
/// dialog: Install now is the default button.
/// </summary>
public sealed class UpdateAvailableDialog : Form
{
    private UpdateChoice _choice = UpdateChoice.Later;

    private UpdateAvailableDialog(UpdateInfo info, bool offerSkip)
    {
        Text = "Update available - TalkBible";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        // Size is in bytes and is rounded to whole megabytes, for example 52428800 gives ", 50
        // MB". A size of zero or less omits the part.
        string mb = info.Size > 0 ? $", {info.Size / 1024.0 / 1024.0:0} MB" : "";
        // A headline that is empty or only whitespace falls back to a generated one.
        string headlineText = info.Headline.Trim().Length > 0
            ? info.Headline.Trim()
            : "TalkBible " + info.DisplayVersion + " is here!";
        // Only the major parts are compared: version 2.0 against a running 1.4 adds the prefix,
        // but 1.5 does not.
        if (info.IsMajor)
            headlineText = "A major new version of TalkBible! " + headlineText;

        // No AccessibleName on the headline: a label's accessible name must
        // match its text, otherwise a screen reader may speak both.
        var headline = new Label
        {
            Text = headlineText,
            AutoSize = true,
            MaximumSize = new Size(560, 0),
            Font = new Font((SystemFonts.MessageBoxFont ?? Font).FontFamily, 14f, FontStyle.Bold),
            Margin = new Padding(3, 0, 3, 10),
        };

        var body = new Label
        {
            Text = $"TalkBible {info.DisplayVersion} is available{mb}. " +
                   $"You have version {Updater.CurrentDisplay}.\n\n" +
                   "Install now downloads it, closes TalkBible, installs the update and opens " +
                   "TalkBible again. Your place in the Bible and your settings are kept.",
            AutoSize = true,
            MaximumSize = new Size(560, 0),
        };

        var notes = new TextBox
        {
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = true,
            Width = 560,
            Height = 220,
            AccessibleName = "What's new",
            BackColor = SystemColors.Window,
            Text = info.Notes.Count > 0
                ? string.Join("\r\n", info.Notes.Select(n => "- " + n))
                : "See nordatia.example/talkbible for what's new.",
        };

        // Install has no DialogResult of its own, so its handler records the choice first and then
        // sets the form's DialogResult, which closes the modal dialog.
        var install = new Button { Text = "&Install now", AutoSize = true };
        install.Click += (_, _) => { _choice = UpdateChoice.Install; DialogResult = DialogResult.OK; };

        // Later closes through its DialogResult alone and leaves _choice at its default.
        var later = new Button { Text = "&Later", AutoSize = true, DialogResult = DialogResult.Cancel };

        // When offerSkip is false the button stays hidden, so it can't be reached by Tab.
        var skip = new Button { Text = "&Skip this version", AutoSize = true, Visible = offerSkip };
        skip.Click += (_, _) => { _choice = UpdateChoice.Skip; DialogResult = DialogResult.OK; };

        // Enter presses Install and Esc presses Later.
        AcceptButton = install;
        CancelButton = later;

        var buttons = new FlowLayoutPanel { AutoSize = true };
        buttons.Controls.AddRange(new Control[] { install, later, skip });

        var stack = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        // The "&What's new:" label comes right before the notes box, so its Alt+W mnemonic moves
        // focus to the notes.
        stack.Controls.AddRange(new Control[]
        {
            headline,
            body,
            new Label { Text = "&What's new:", AutoSize = true, Margin = new Padding(3, 12, 3, 0) },
            notes,
            buttons,
        });
        Controls.Add(stack);

        Shown += (_, _) =>
        {
            notes.Focus();
            notes.Select(0, 0);
            // Speaks the headline plus the body's first paragraph, the text before the first
            // newline, and interrupts other speech.
            ScreenReader.Speak(this,
                headlineText + " " + body.Text.Split('\n')[0],
                interrupt: true);
        };
    }

    /// <summary>Show the dialog and report what the user chose.</summary>
    public static UpdateChoice Ask(IWin32Window? owner, UpdateInfo info, bool offerSkip)
    {
        using var dlg = new UpdateAvailableDialog(info, offerSkip);
        dlg.ShowDialog(owner);
        // _choice is read after ShowDialog returns and before the using disposes the dialog.
        return dlg._choice;
    }
}
