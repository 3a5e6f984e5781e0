/*
 * Lists the host's trusted devices in a three-column list, shows the selected device's fingerprint
 * and first pairing time in a read-only box, and lets the user revoke that device after a
 * confirmation. RefreshDevices rebuilds the list from HostController.TrustedDevices, keeps the
 * previous selection by fingerprint, and runs at construction and on every activation.
 * UpdateSelection derives the revoke button's state and the details text from the single selected
 * row. Revoking calls the controller, rebuilds the list, and then overwrites the summary with the
 * outcome.
 */
using System.Drawing;
using System.Windows.Forms;
using MacPad.Host.Session;

namespace MacPad.Host;

internal sealed class PairedDevicesDialog : Form
{
    private readonly HostController _controller;
    private readonly ListView _devices;
    private readonly Label _summary;
    private readonly TextBox _details;
    private readonly Button _revoke;

    public PairedDevicesDialog(HostController controller)
    {
        _controller = controller;
        Text = "已配对设备";
        AutoScaleDimensions = new SizeF(96F, 96F);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10F);
        ClientSize = new Size(640, 440);
        MinimumSize = new Size(520, 340);
        MinimizeBox = false;
        ShowInTaskbar = false;
        StartPosition = FormStartPosition.CenterParent;

        var layout = new TableLayoutPanel
        {
            Dock = DockStyle.Fill,
            ColumnCount = 1,
            RowCount = 4,
            Padding = new Padding(16),
        };
        layout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        layout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        // The details row has a fixed height of 88 (DPI-scaled), while the list row takes whatever
        // space the summary and button rows leave.
        layout.RowStyles.Add(new RowStyle(SizeType.Absolute, 88));
        layout.RowStyles.Add(new RowStyle(SizeType.AutoSize));

        _summary = new Label
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            Margin = new Padding(0, 0, 0, 10),
        };
        layout.Controls.Add(_summary, 0, 0);

        _devices = new ListView
        {
            Dock = DockStyle.Fill,
            View = View.Details,
            FullRowSelect = true,
            MultiSelect = false,
            HideSelection = false,
            ShowItemToolTips = true,
            AccessibleName = "已配对设备",
        };
        _devices.Columns.Add("设备", 250);
        _devices.Columns.Add("配对来源", 100);
        _devices.Columns.Add("最近连接", 185);
        // Selection changes made by RefreshDevices through item.Selected also land here, so the
        // details box and revoke button follow them.
        _devices.SelectedIndexChanged += (_, _) => UpdateSelection();
        layout.Controls.Add(_devices, 0, 1);

        _details = new TextBox
        {
            ReadOnly = true,
            Multiline = true,
            WordWrap = true,
            Dock = DockStyle.Fill,
            BorderStyle = BorderStyle.None,
            BackColor = SystemColors.Control,
            ScrollBars = ScrollBars.Vertical,
            Margin = new Padding(0, 10, 0, 0),
            AccessibleName = "设备信息",
        };
        layout.Controls.Add(_details, 0, 2);

        var buttons = new FlowLayoutPanel
        {
            AutoSize = true,
            Dock = DockStyle.Fill,
            FlowDirection = FlowDirection.RightToLeft,
            Margin = new Padding(0, 10, 0, 0),
        };
        var close = new Button
        {
            Text = "关闭",
            AutoSize = true,
            MinimumSize = new Size(80, 34),
            DialogResult = DialogResult.Cancel,
        };
        var refresh = new Button
        {
            Text = "刷新",
            AutoSize = true,
            MinimumSize = new Size(80, 34),
        };
        refresh.Click += (_, _) => RefreshDevices();
        _revoke = new Button
        {
            Text = "撤销配对…",
            AutoSize = true,
            Enabled = false,
            MinimumSize = new Size(110, 34),
        };
        _revoke.Click += (_, _) => RevokeSelectedDevice();
        // With RightToLeft flow, the first control added sits at the right edge, so the row reads
        // refresh, revoke, close from left to right.
        buttons.Controls.Add(close);
        buttons.Controls.Add(_revoke);
        buttons.Controls.Add(refresh);
        layout.Controls.Add(buttons, 0, 3);

        Controls.Add(layout);
        CancelButton = close;
        // Refreshing on every activation means returning to the dialog picks up devices paired or
        // revoked meanwhile; the direct call fills the list before the first show.
        Activated += (_, _) => RefreshDevices();
        RefreshDevices();
    }

    /// <summary>
    /// MultiSelect is off, so at most one row is selected; this is null when nothing is selected or
    /// the row's Tag is not a TrustedDeviceRecord.
    /// </summary>
    private TrustedDeviceRecord? SelectedDevice =>
        _devices.SelectedItems.Count == 1 ? _devices.SelectedItems[0].Tag as TrustedDeviceRecord : null;

    private void RefreshDevices()
    {
        // The fingerprint is captured before Items.Clear drops the selection, so the same device
        // can be reselected after the rebuild.
        var selectedFingerprint = SelectedDevice?.Fingerprint;
        var rows = _controller.TrustedDevices();
        // Repainting is suspended while all rows are rebuilt; the finally ensures EndUpdate runs
        // even if building a row throws.
        _devices.BeginUpdate();
        try
        {
            _devices.Items.Clear();
            foreach (var row in rows)
            {
                // Origin is matched exactly and case-sensitively, so any other value, including
                // null, gets the unknown-source label.
                var origin = row.Origin switch
                {
                    "lan" => "局域网",
                    "relay" => "公网",
                    _ => "未知来源",
                };
                // A null LastSeenAt shows the unknown text; otherwise it is converted to local
                // time at minute precision.
                var item = new ListViewItem(new[]
                {
                    row.DisplayName,
                    origin,
                    row.LastSeenAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "未知",
                })
                {
                    Tag = row,
                    ToolTipText = row.DisplayName,
                };
                _devices.Items.Add(item);
                // The match ignores case; if the previously selected device is gone, the rebuilt
                // list ends with nothing selected.
                item.Selected = string.Equals(
                    row.Fingerprint,
                    selectedFingerprint,
                    StringComparison.OrdinalIgnoreCase);
            }

            _summary.Text = rows.Count == 0
                ? "尚无已配对设备"
                : $"已配对设备：{rows.Count}";
        }
        finally
        {
            _devices.EndUpdate();
        }

        UpdateSelection();
    }

    private void UpdateSelection()
    {
        var selected = SelectedDevice;
        _revoke.Enabled = selected is not null;
        // Nothing selected clears the box; a null FirstPairedAt shows a fallback text instead of a
        // date.
        _details.Text = selected is null
            ? ""
            : $"{selected.DisplayName}\r\n指纹：{selected.Fingerprint}\r\n首次配对："
                + (selected.FirstPairedAt?.LocalDateTime.ToString("yyyy-MM-dd HH:mm") ?? "未知（旧版本记录）");
    }

    private void RevokeSelectedDevice()
    {
        var selected = SelectedDevice;
        if (selected is null)
        {
            return;
        }

        // Button2 (No) is the default button, so pressing Enter does not revoke; only an explicit
        // Yes continues.
        var answer = MessageBox.Show(
            this,
            $"撤销“{selected.DisplayName}”后，该设备需要重新输入 PIN 或连接码才能连接；如果它正在连接，会立即断开。\n\n继续吗？",
            "撤销已配对设备",
            MessageBoxButtons.YesNo,
            MessageBoxIcon.Warning,
            MessageBoxDefaultButton.Button2);
        if (answer != DialogResult.Yes)
        {
            return;
        }

        // The summary is set after RefreshDevices because the refresh rewrites it with the device
        // count; in the reverse order the outcome message would be lost.
        var revoked = _controller.RevokeTrustedDevice(selected.Fingerprint);
        RefreshDevices();
        _summary.Text = revoked
            ? $"已撤销“{selected.DisplayName}”的配对。"
            : $"“{selected.DisplayName}”已不在已配对设备中。";
    }
}
