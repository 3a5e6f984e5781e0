/*
 * Asks the user whether to keep a display resolution that has just been applied, reverting by
 * default. It shows the display name and size and counts down 15 seconds measured by a Stopwatch.
 * When the countdown reaches zero, it closes with Cancel, as the revert button does. Enter and
 * Escape both map to revert, so only clicking keep returns OK.
 */
using System.Diagnostics;
using System.Drawing;
using System.Windows.Forms;

namespace MacPad.Host;

internal sealed class ResolutionConfirmationDialog : Form
{
    /// <summary>
    /// The tick only refreshes the label; elapsed time comes from the stopwatch, so late ticks do
    /// not stretch the countdown.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 200 };
    /// <summary>
    /// Started at construction rather than on Shown, so time before the dialog appears counts
    /// toward the 15 seconds.
    /// </summary>
    private readonly Stopwatch _elapsed = Stopwatch.StartNew();
    private readonly Label _countdown = new() { AutoSize = true, Dock = DockStyle.Fill };

    public ResolutionConfirmationDialog(string displayName, int width, int height)
    {
        Text = "保留新的分辨率？";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        ClientSize = new Size(460, 190);
        MinimumSize = new Size(420, 220);
        MaximizeBox = false;
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;
        AutoScroll = true;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            Padding = new Padding(20),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.Controls.Add(new Label
        {
            Text = $"{displayName}\n{width} × {height}",
            Font = new Font("Segoe UI", 12F, FontStyle.Bold),
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 12),
        });
        layout.Controls.Add(_countdown);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 16, 0, 0),
        };
        var revert = new Button
        {
            Text = "恢复原设置",
            AutoSize = true,
            MinimumSize = new Size(110, 34),
            DialogResult = DialogResult.Cancel,
        };
        var keep = new Button
        {
            Text = "保留此分辨率",
            AutoSize = true,
            MinimumSize = new Size(120, 34),
            DialogResult = DialogResult.OK,
        };
        buttons.Controls.Add(revert);
        buttons.Controls.Add(keep);
        layout.Controls.Add(buttons);
        Controls.Add(layout);
        AcceptButton = revert;
        CancelButton = revert;

        _timer.Tick += (_, _) => UpdateCountdown();
        Shown += (_, _) =>
        {
            revert.Focus();
            UpdateCountdown();
            _timer.Start();
        };
        UpdateCountdown();
    }

    private void UpdateCountdown()
    {
        // Seconds are truncated: at 14.8 s elapsed this gives 15 − 14 = 1, and it reaches 0 at
        // 15.0 s; Math.Max keeps the value from going negative.
        var remaining = Math.Max(0, 15 - (int)_elapsed.Elapsed.TotalSeconds);
        _countdown.Text = $"请确认画面正常。{remaining} 秒后将自动恢复原设置。";
        if (remaining > 0)
        {
            return;
        }

        _timer.Stop();
        // Cancel is set before closing so the caller sees the same result as a click on revert.
        DialogResult = DialogResult.Cancel;
        Close();
    }

    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _timer.Dispose();
        }
        base.Dispose(disposing);
    }
}
