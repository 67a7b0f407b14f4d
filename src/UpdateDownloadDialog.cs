/*
 * Modal dialog that starts the download as soon as it is shown. It shows progress in a bar and a
 * label and speaks each 10 percent step. It closes with OK and an installer path on success. It
 * closes with Cancel when the user cancels or the download fails. Download returns the path only
 * for OK.
 */
namespace TalkBible;

/// <summary>
/// Downloads the update and announces progress every 10%, so a blind
/// user hears "10 percent" as it goes and a plain "Downloading...".
/// Cancel is always available.
/// </summary>
public sealed class UpdateDownloadDialog : Form
{
    private readonly UpdateInfo _info;
    private readonly ProgressBar _bar;
    private readonly Label _label;
    /// <summary>
    /// Shared by the Cancel button and the running download; disposed with the form.
    /// </summary>
    private readonly CancellationTokenSource _cts = new();
    /// <summary>
    /// Set only when the download completes and its checksum matches.
    /// </summary>
    private string? _path;
    private int _lastSpoken = -1;

    private UpdateDownloadDialog(UpdateInfo info)
    {
        _info = info;
        Text = "Downloading update - TalkBible";
        FormBorderStyle = FormBorderStyle.FixedDialog;
        MaximizeBox = MinimizeBox = false;
        ControlBox = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoSize = true;
        AutoSizeMode = AutoSizeMode.GrowAndShrink;
        Padding = new Padding(12);

        _label = new Label { AutoSize = true, Text = $"Downloading TalkBible {info.DisplayVersion}..." };
        _bar = new ProgressBar
        {
            Width = 420,
            Minimum = 0,
            Maximum = 100,
            AccessibleName = "Download progress",
        };

        var cancel = new Button { Text = "Cancel", AutoSize = true };
        // Cancel only requests cancellation; the dialog closes once RunAsync observes it.
        // Disabling the button keeps repeated clicks from doing anything more.
        cancel.Click += (_, _) => { cancel.Enabled = false; _cts.Cancel(); };
        CancelButton = cancel;

        var panel = new FlowLayoutPanel { AutoSize = true, FlowDirection = FlowDirection.TopDown };
        panel.Controls.AddRange(new Control[] { _label, _bar, cancel });
        Controls.Add(panel);

        // RunAsync catches its own failures, so nothing escapes this async event handler.
        Shown += async (_, _) => await RunAsync();
    }

    private async Task RunAsync()
    {
        ScreenReader.Speak(this, _label.Text, interrupt: true);

        // Progress<int> is created on the UI thread and posts its callback there, so the callback
        // can update controls while the download runs on a pool thread.
        var progress = new Progress<int>(pct =>
        {
            _bar.Value = pct;
            _label.Text = $"Downloading TalkBible {_info.DisplayVersion}: {pct} percent";
            // Speak on each 10% tick only.
            int tick = pct / 10 * 10;
            // Example: jumping from 15 to 42 percent gives tick 40, which is spoken once; 20 and
            // 30 are skipped. 0 and 100 are never spoken.
            if (tick > _lastSpoken && tick > 0 && tick < 100)
            {
                _lastSpoken = tick;
                ScreenReader.Speak(this, tick + " percent", interrupt: true);
            }
        });

        try
        {
            // Task.Run keeps the stream loop off the UI thread. The await resumes on the UI
            // thread, where DialogResult can be set.
            _path = await Task.Run(() => Updater.DownloadAsync(_info, progress, _cts.Token));
            // Setting DialogResult on a modal form closes it.
            DialogResult = DialogResult.OK;
        }
        // Only Cancel closes the dialog quietly. A timeout is a TaskCanceledException too, and is
        // shown below.
        catch (OperationCanceledException) when (_cts.IsCancellationRequested)
        {
            DialogResult = DialogResult.Cancel;
        }
        catch (Exception ex)
        {
            // The message box is owned by this dialog, so it appears above the dialog.
            MessageBox.Show(this, "Could not download the update:\n" + UpdateErrors.Friendly(ex),
                "TalkBible", MessageBoxButtons.OK, MessageBoxIcon.Error);
            DialogResult = DialogResult.Cancel;
        }
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing) _cts.Dispose();
        base.Dispose(disposing);
    }

    /// <summary>Run the download. Returns the installer path, or null if cancelled/failed.</summary>
    public static string? Download(IWin32Window? owner, UpdateInfo info)
    {
        using var dlg = new UpdateDownloadDialog(info);
        // A path is returned only for OK; Cancel and failure both give null.
        return dlg.ShowDialog(owner) == DialogResult.OK ? dlg._path : null;
    }
}
