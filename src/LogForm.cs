/*
 * Shows everything the app has logged in a read-only, no-wrap text box. It starts from AppLog's
 * snapshot, then appends each later line raised by AppLog.Written, marshalled to the UI thread
 * with BeginInvoke, and scrolls to the end. The handler is attached in the constructor and removed
 * in OnFormClosed, so a closed window gets no more lines.
 */
using System.Drawing;
using System.Windows.Forms;

namespace LantaVex;

/// <summary>Scrolling window with everything the app has logged.</summary>
internal sealed class LogForm : Form
{
    private readonly TextBox _text;

    public LogForm()
    {
        Text = "LantaVex - log";
        Icon = TrayIcons.Waiting;
        StartPosition = FormStartPosition.CenterScreen;
        ClientSize = new Size(640, 360);
        MinimumSize = new Size(360, 200);

        _text = new TextBox
        {
            Dock = DockStyle.Fill,
            Multiline = true,
            ReadOnly = true,
            ScrollBars = ScrollBars.Vertical,
            WordWrap = false,
            Font = new Font("Consolas", 9.5f),
            BackColor = Color.White,
        };
        Controls.Add(_text);

        _text.Lines = AppLog.Snapshot();
        AppLog.Written += OnWritten;

        // Scrolling waits until Shown, once the box is laid out and visible.
        Shown += (_, _) => ScrollToEnd();
    }

    private void OnWritten(string line)
    {
        // Lines raised before a window handle exists, or after disposal, are skipped because
        // BeginInvoke needs a live handle.
        if (IsDisposed || !IsHandleCreated) return;
        try
        {
            BeginInvoke(new Action(() =>
            {
                _text.AppendText(Environment.NewLine + line);
                ScrollToEnd();
            }));
        }
        catch (InvalidOperationException)
        {
            // The window closed between the check and BeginInvoke; without this the logging
            // thread would throw.
        }
    }

    private void ScrollToEnd()
    {
        _text.SelectionStart = _text.TextLength;
        _text.ScrollToCaret();
    }

    protected override void OnFormClosed(FormClosedEventArgs e)
    {
        AppLog.Written -= OnWritten;
        base.OnFormClosed(e);
    }
}
