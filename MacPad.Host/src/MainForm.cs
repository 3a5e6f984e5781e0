/*
 * Runs the host's main window and tray icon. The constructor builds the pairing view and the tray
 * menu, and `InitializeHost`, run once afterwards, creates the controller, video source, power and
 * activity helpers and subscribes to Windows session, power, display and network events.
 * Controller callbacks and system events can arrive off the UI thread, so each UI-facing handler
 * re-posts itself with `BeginInvoke` and first checks for disposal. Session, power and network
 * events are merged by a debounce timer into one `RecoverAfterSystemEvent` call. `Dispose` unhooks
 * the static event sources and clears the controller callbacks before stopping everything.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.Net.NetworkInformation;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Win32;
using MacPad.Host.Native;
using MacPad.Host.Session;
using MacPad.Host.Updates;
using MacPad.Host.Video;

namespace MacPad.Host;

internal sealed class MainForm : Form
{
    /// <summary>
    /// Copy of the executable's associated icon, owned by the form and disposed in `Dispose`.
    /// </summary>
    private readonly Icon _appIcon = LoadApplicationIcon();
    /// <summary>
    /// Both tray variants are loaded up front so `RefreshTrayIcon` only swaps references when the
    /// theme changes; both are disposed in `Dispose`.
    /// </summary>
    private readonly Icon _trayLightIcon = HostStatusIcon.Load(useLightInk: true);
    private readonly Icon _trayDarkIcon = HostStatusIcon.Load(useLightInk: false);
    /// <summary>
    /// AutoSize is off because `ResizeComputerName` sets both the font and the height of this
    /// label.
    /// </summary>
    private readonly Label _computerName = new()
    {
        Font = new Font("Segoe UI", 22, FontStyle.Bold),
        ForeColor = PrimaryText,
        BackColor = WindowSurface,
        AutoEllipsis = true,
        UseMnemonic = false,
        TextAlign = ContentAlignment.MiddleLeft,
        AutoSize = false
    };
    /// <summary>
    /// Read-only boxes rather than labels, so the user can select and copy each value. PIN and code
    /// are filled by `InitializeHost` and refreshed by `RefreshPairingSecrets`; Host ID and
    /// endpoint are set only in `InitializeHost`.
    /// </summary>
    private readonly TextBox _pin = MakeCopyableText(new Font("Consolas", 26, FontStyle.Bold), PrimaryText);
    private readonly TextBox _hostId = MakeCopyableText(new Font("Consolas", 10.5f, FontStyle.Regular), SecondaryText);
    private readonly TextBox _code = MakeCopyableText(new Font("Consolas", 13, FontStyle.Bold), Accent);
    private readonly TextBox _lanEndpoint = MakeCopyableText(new Font("Consolas", 10.5f, FontStyle.Regular), Positive);
    private readonly Label _status = new()
    {
        ForeColor = SecondaryText,
        BackColor = CardSurface,
        Padding = new Padding(12, 10, 12, 10)
    };
    /// <summary>
    /// Stays disabled until `InitializeHost` has run and `ConnectionInfoFormatter` accepts the
    /// current values.
    /// </summary>
    private readonly Button _copyConnectionInfo = new() { Text = "一键复制连接信息", Enabled = false };
    private readonly Label _copyFeedback = new() { ForeColor = SecondaryText };
    private readonly NotifyIcon _tray = new();
    /// <summary>
    /// Loaded once; the tray menu handlers change it and call `Save` right away.
    /// </summary>
    private readonly HostSettings _settings = HostSettings.Load();
    private readonly DisplayResolutionController _displayResolution = new();
    /// <summary>
    /// Holds the capture menu items so `SelectCapturePreference` can move the check mark; each
    /// item's `Tag` holds its preference string.
    /// </summary>
    private readonly List<ToolStripMenuItem> _captureItems = new();
    private readonly HostUpdateMenu _updates;
    /// <summary>
    /// Guards `_pendingRecoveryReasons`, `_recoveryDebounceTimer` and the moment `_disposing` is
    /// set, because network and timer callbacks run on other threads.
    /// </summary>
    private readonly object _recoveryDebounceGate = new();
    /// <summary>
    /// Ordinal set, so the same reason queued twice inside one debounce window is reported once.
    /// </summary>
    private readonly HashSet<string> _pendingRecoveryReasons = new(StringComparer.Ordinal);

    /// <summary>
    /// True while `ChangeResolution` is running. It blocks a second change and makes the resolution
    /// menu show only a disabled hint.
    /// </summary>
    private bool _resolutionChangeActive;
    private HostController? _controller;
    private IVideoSource? _video;
    private PowerCoordinator? _power;
    private UserActivityKeeper? _activity;
    /// <summary>
    /// Created on first use by `QueueSystemRecovery`; one-shot, restarted on every queued reason.
    /// </summary>
    private System.Threading.Timer? _recoveryDebounceTimer;
    /// <summary>
    /// Volatile because thread-pool and system-event threads read it, some of them outside the
    /// lock.
    /// </summary>
    private volatile bool _disposing;
    /// <summary>
    /// Must be true before `Application.Exit`, otherwise `OnFormClosing` cancels the close and
    /// hides to the tray.
    /// </summary>
    private bool _allowExit;
    private readonly bool _startInTray;
    /// <summary>
    /// When starting in the tray, `SetVisibleCore` keeps the window hidden until `ShowMainWindow`
    /// sets this.
    /// </summary>
    private bool _allowWindowVisibility;
    private bool _hostInitialized;
    private bool _connectionInfoReady;
    /// <summary>
    /// Re-entry guard: setting `Font` and `Height` inside `ResizeComputerName` raises the very
    /// events that call it again.
    /// </summary>
    private bool _resizingComputerName;
    /// <summary>
    /// The font the form created for the name label. It is disposed when replaced, and in `Dispose`
    /// only after the label itself is gone.
    /// </summary>
    private Font? _fittedComputerNameFont;

    private static readonly Color WindowSurface = Color.FromArgb(243, 246, 250);
    private static readonly Color CardSurface = Color.FromArgb(255, 255, 255);
    private static readonly Color FieldSurface = Color.FromArgb(248, 250, 253);
    private static readonly Color PrimaryText = Color.FromArgb(30, 34, 40);
    private static readonly Color SecondaryText = Color.FromArgb(96, 103, 114);
    private static readonly Color Accent = Color.FromArgb(0, 103, 192);
    private static readonly Color Positive = Color.FromArgb(18, 129, 78);
    /// <summary>
    /// Used as the window title, the tray tooltip and the fallback when the status tooltip is too
    /// long.
    /// </summary>
    private static readonly string TrayTitle = "MacPad Host " + HostVersion.Display;

    /// <summary>
    /// Builds only the UI and the tray menu; nothing host-related starts until `InitializeHost`.
    /// </summary>
    public MainForm(bool startInTray = false)
    {
        // Layout is suspended for the whole build and resumed once at the end, so the nested
        // panels lay out in one pass.
        SuspendLayout();
        _startInTray = startInTray;
        _allowWindowVisibility = !startInTray;
        // Runs before `AutoStart.IsEnabled` is read for the menu's check mark, so the first-run
        // default is reflected.
        AutoStart.EnsureDefaultOnFirstRun();
        Text = TrayTitle;
        Icon = _appIcon;
        BackColor = WindowSurface;
        ForeColor = PrimaryText;
        // The layout is written at 96 DPI and scaled to the monitor DPI.
        AutoScaleDimensions = new SizeF(96f, 96f);
        AutoScaleMode = AutoScaleMode.Dpi;
        Font = new Font("Segoe UI", 10f);
        ClientSize = new Size(820, 620);
        MinimumSize = new Size(680, 500);
        FormBorderStyle = FormBorderStyle.Sizable;
        StartPosition = FormStartPosition.CenterScreen;
        ShowInTaskbar = !startInTray;

        Panel content = new()
        {
            Dock = DockStyle.Fill,
            AutoScroll = true,
            Padding = new Padding(18),
            BackColor = WindowSurface
        };
        // Each panel here is suspended; all of them are resumed inner to outer at the end of the
        // constructor.
        content.SuspendLayout();

        TableLayoutPanel panel = MakeVerticalStack();
        panel.BackColor = WindowSurface;
        _computerName.Text = Environment.MachineName;
        _computerName.Dock = DockStyle.Top;
        _computerName.Height = 38;
        _computerName.Margin = new Padding(0, 0, 0, 4);
        // Four triggers refit the name: width change, text change, font change and handle
        // creation. The handle trigger matters because `ResizeComputerName` does nothing before a
        // handle exists.
        _computerName.SizeChanged += (_, _) => ResizeComputerName();
        _computerName.TextChanged += (_, _) => ResizeComputerName();
        _computerName.FontChanged += (_, _) => ResizeComputerName();
        _computerName.HandleCreated += (_, _) => ResizeComputerName();
        AddStackRow(panel, _computerName);

        Label note = new()
        {
            Text = "安全连接你的 iPad、iPhone 或其他 Deck · " + TrayTitle,
            Font = new Font("Segoe UI", 10.5f),
            ForeColor = SecondaryText,
            AutoSize = true,
            Margin = new Padding(0, 0, 0, 10)
        };
        AddStackRow(panel, note);

        TableLayoutPanel lanCard = MakeVerticalStack();
        lanCard.BackColor = CardSurface;
        lanCard.Padding = new Padding(14, 10, 14, 12);
        lanCard.Margin = new Padding(0, 0, 0, 10);
        AddStackRow(lanCard, MakeSectionCaption("局域网配对", "连接保持期间也可以把这个 PIN 分享给新的设备"));
        _pin.Dock = DockStyle.Top;
        _pin.Margin = new Padding(0, 0, 0, 8);
        AddStackRow(lanCard, _pin);
        AddStackRow(lanCard, MakeCaption("IP 直连"));
        _lanEndpoint.Dock = DockStyle.Top;
        _lanEndpoint.Margin = new Padding(0);
        AddStackRow(lanCard, _lanEndpoint);
        AddStackRow(panel, lanCard);

        // Group box holding the Host ID, the relay code and the copy button for sharing outside
        // the LAN.
        GroupBox publicShareGroup = new()
        {
            Text = "公网分享",
            Dock = DockStyle.Top,
            AutoSize = true,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            Padding = new Padding(10, 20, 10, 10),
            Margin = new Padding(0, 0, 0, 10),
            BackColor = CardSurface,
            ForeColor = Accent,
            FlatStyle = FlatStyle.Flat
        };

        // Suspended here and resumed with the other panels at the end.
        publicShareGroup.SuspendLayout();
        TableLayoutPanel publicShareStack = MakeVerticalStack();
        publicShareStack.BackColor = CardSurface;
        publicShareStack.Padding = new Padding(4, 0, 4, 4);
        AddStackRow(publicShareStack, MakeCaption("连接后仍可使用：把 Host ID 和连接码发给要配对的人"));
        AddStackRow(publicShareStack, MakeCaption("Host ID"));
        _hostId.Dock = DockStyle.Top;
        _hostId.Margin = new Padding(0, 0, 0, 7);
        AddStackRow(publicShareStack, _hostId);
        AddStackRow(publicShareStack, MakeCaption("公网连接码 · 连接后仍保持可用"));
        _code.Dock = DockStyle.Top;
        _code.Margin = new Padding(0, 0, 0, 8);
        AddStackRow(publicShareStack, _code);
        _copyConnectionInfo.AutoSize = true;
        _copyConnectionInfo.Dock = DockStyle.Top;
        _copyConnectionInfo.MinimumSize = new Size(180, 32);
        _copyConnectionInfo.Margin = new Padding(0, 0, 0, 4);
        _copyConnectionInfo.BackColor = FieldSurface;
        _copyConnectionInfo.ForeColor = PrimaryText;
        _copyConnectionInfo.FlatStyle = FlatStyle.Flat;
        _copyConnectionInfo.FlatAppearance.BorderColor = Color.FromArgb(58, 78, 108);
        _copyConnectionInfo.FlatAppearance.MouseOverBackColor = Color.FromArgb(38, 58, 85);
        _copyConnectionInfo.Click += (_, _) => CopyConnectionInfo();
        AddStackRow(publicShareStack, _copyConnectionInfo);
        _copyFeedback.AutoSize = true;
        _copyFeedback.Dock = DockStyle.Fill;
        _copyFeedback.Margin = new Padding(0, 0, 0, 4);
        AddStackRow(publicShareStack, _copyFeedback);
        Label pasteHint = MakeCaption("在 iPad / iPhone 的“添加电脑”中粘贴。只分享给你信任的人。");
        AddStackRow(publicShareStack, pasteHint);
        publicShareGroup.Controls.Add(publicShareStack);
        AddStackRow(panel, publicShareGroup);

        _status.AutoSize = true;
        _status.Dock = DockStyle.Fill;
        _status.Margin = new Padding(0, 0, 0, 4);
        AddStackRow(panel, _status);

        Button pairedDevices = new()
        {
            Text = "已配对设备…",
            AutoSize = true,
            Dock = DockStyle.Top,
            MinimumSize = new Size(180, 32),
            Margin = new Padding(0, 10, 0, 0),
            BackColor = FieldSurface,
            ForeColor = PrimaryText,
            FlatStyle = FlatStyle.Flat
        };
        pairedDevices.FlatAppearance.BorderColor = Color.FromArgb(58, 78, 108);
        pairedDevices.FlatAppearance.MouseOverBackColor = Color.FromArgb(38, 58, 85);
        pairedDevices.Click += (_, _) => ShowPairedDevices();
        AddStackRow(panel, pairedDevices);

        content.Controls.Add(panel);

        // Two columns: a fixed 164-pixel sidebar and the content filling the rest of the width.
        TableLayoutPanel rootLayout = new()
        {
            Dock = DockStyle.Fill,
            ColumnCount = 2,
            RowCount = 1,
            BackColor = WindowSurface,
            Margin = new Padding(0),
            Padding = new Padding(0)
        };
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Absolute, 164));
        rootLayout.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        rootLayout.RowStyles.Add(new RowStyle(SizeType.Percent, 100));
        rootLayout.Controls.Add(MakeSidebar(), 0, 0);
        rootLayout.Controls.Add(content, 1, 0);
        Controls.Add(rootLayout);

        // The icon is picked before the tray becomes visible, so the first icon shown already
        // matches the taskbar theme.
        RefreshTrayIcon();
        _tray.Text = TrayTitle;
        _tray.Visible = true;
        // Theme changes arrive through this static event; it is unsubscribed in `Dispose` so the
        // form is not kept alive.
        SystemEvents.UserPreferenceChanged += OnTrayAppearanceChanged;
        ContextMenuStrip menu = new();
        menu.Items.Add("Show", null, (_, _) => ShowMainWindow());
        // Shared by both autostart handlers. While one handler sets the other item's `Checked`,
        // this flag makes the resulting `CheckedChanged` return at once instead of writing
        // settings again.
        bool syncingAutoStartItems = false;
        ToolStripMenuItem autoStartItem = new("Start with Windows")
        {
            CheckOnClick = true,
            Checked = AutoStart.IsEnabled()
        };
        ToolStripMenuItem elevatedAutoStartItem = new("以管理员身份开机自启动（可操作管理员窗口，需一次 UAC）")
        {
            CheckOnClick = true,
            Checked = ElevatedAutoStart.IsEnabled(),
            ToolTipText = "通过计划任务在登录时以管理员身份启动 MacPad Host，iPad 才能操作以管理员身份运行的窗口。启用和关闭各需一次管理员授权。"
        };
        // The two autostart modes are kept apart. Turning on plain autostart while the elevated
        // one is checked tries to disable the elevated task; only if that succeeds is the elevated
        // item unchecked and its message shown.
        autoStartItem.CheckedChanged += (_, _) =>
        {
            if (syncingAutoStartItems)
            {
                return;
            }
            AutoStart.SetEnabled(autoStartItem.Checked);
            if (autoStartItem.Checked && elevatedAutoStartItem.Checked && ElevatedAutoStart.TryDisable(out string message))
            {
                syncingAutoStartItems = true;
                elevatedAutoStartItem.Checked = false;
                syncingAutoStartItems = false;
                ShowDisplayControlFeedback(message);
            }
        };
        // The item ends up showing the real state. If enabling or disabling fails, the check is
        // flipped back; a successful enable also turns plain autostart off. The balloon adds the
        // next-logon note only when enabling succeeded.
        elevatedAutoStartItem.CheckedChanged += (_, _) =>
        {
            if (syncingAutoStartItems)
            {
                return;
            }
            bool requested = elevatedAutoStartItem.Checked;
            bool applied = requested ? ElevatedAutoStart.TryEnable(out string message)
                                     : ElevatedAutoStart.TryDisable(out message);
            syncingAutoStartItems = true;
            if (!applied)
            {
                elevatedAutoStartItem.Checked = !requested;
            }
            else if (requested)
            {
                AutoStart.SetEnabled(false);
                autoStartItem.Checked = false;
            }
            syncingAutoStartItems = false;
            ShowDisplayControlFeedback(applied
                ? message + (requested ? "；下次登录 Windows 起生效。" : "")
                : "未能更改管理员自启动：" + message);
        };
        menu.Items.Add(autoStartItem);
        menu.Items.Add(elevatedAutoStartItem);
        ToolStripMenuItem sleepMenu = new("睡眠与锁屏");
        List<ToolStripMenuItem> sleepItems = new();
        // One tuple per mode gives the label, tooltip and balloon text. `sleepItems` collects the
        // items so that a click can check one and uncheck the rest.
        new List<(SleepPreventionMode Mode, string Text, string ToolTip, string Feedback)>
            {
                (SleepPreventionMode.PreventSleep, "禁止电脑休眠", "阻止电脑自动休眠，允许屏幕熄灭和自动锁屏。笔记本请连接电源。",
                    "已禁止自动休眠：屏幕仍会熄灭，Windows 仍可能自动锁屏（锁屏后 Deck 无法操作）。合盖或手动休眠不受影响。"),
                (SleepPreventionMode.PreventLock, "禁止锁屏", "保持屏幕唤醒，阻止自动锁屏和休眠；手动锁屏、手动休眠和合盖仍有效。笔记本请连接电源。",
                    "已禁止自动锁屏和休眠：屏幕保持唤醒，Deck 随时可以操作。手动锁屏（Win+L）、合盖或手动休眠仍有效。"),
                (SleepPreventionMode.SystemDefault, "跟随系统设置", "使用 Windows 的睡眠与锁屏设置；有 Deck 正在观看时仍保持唤醒。",
                    "已恢复 Windows 的睡眠与锁屏设置。")
            }
        .ForEach(choice =>
        {
            ToolStripMenuItem item = new(choice.Text)
            {
                Checked = _settings.SleepPreventionModeValue == choice.Mode,
                ToolTipText = choice.ToolTip
            };
            item.Click += (_, _) =>
            {
                // Clicking the active mode does nothing: no save, no call to power, no balloon.
                if (_settings.SleepPreventionModeValue == choice.Mode)
                {
                    return;
                }
                _settings.SetSleepPreventionMode(choice.Mode);
                _settings.Save();
                // `_power` is null before `InitializeHost`; the saved mode is then applied when
                // `InitializeHost` creates it.
                _power?.SetSleepPreventionMode(choice.Mode);
                foreach (ToolStripMenuItem candidate in sleepItems)
                {
                    candidate.Checked = candidate == item;
                }
                ShowDisplayControlFeedback(choice.Feedback);
            };
            sleepItems.Add(item);
            sleepMenu.DropDownItems.Add(item);
        });
        menu.Items.Add(sleepMenu);
        ToolStripMenuItem resolutionMenu = new("调整分辨率");
        // The placeholder gives the submenu its arrow. The real items are rebuilt on every
        // opening, so the list follows the current displays.
        resolutionMenu.DropDownItems.Add("正在读取显示器…");
        resolutionMenu.DropDownOpening += (_, _) => PopulateResolutionMenu(resolutionMenu);
        menu.Items.Add(resolutionMenu);
        ToolStripMenuItem captureMenu = new("屏幕采集方式");
        // The second element is the stored preference string. It is matched against
        // `_settings.CapturePreference` for the initial check and kept in `Tag`.
        new List<(string Text, string Value)>
        {
            ("自动（先图形捕获 WGC，再桌面复制 DDA）", "auto"),
            ("图形捕获 WGC（只在画面变化时出帧）", "wgc"),
            ("桌面复制 DDA（恒定帧率）", "dda"),
            ("GDI（兼容模式，最慢）", "gdi")
        }.ForEach(choice =>
        {
            ToolStripMenuItem item = new(choice.Text)
            {
                Tag = choice.Value,
                Checked = _settings.CapturePreference == choice.Value
            };
            item.Click += (_, _) => SelectCapturePreference(choice.Value);
            captureMenu.DropDownItems.Add(item);
            _captureItems.Add(item);
        });
        menu.Items.Add(captureMenu);
        // Does nothing before `InitializeHost`, because `_controller` is still null.
        menu.Items.Add("启用 iPad 独立显示（扩展桌面）", null, (_, _) => _controller?.RequestIndependentDisplay());
        menu.Items.Add("安装虚拟显示支持…", null, (_, _) =>
        {
            if (MessageBox.Show(
                this,
                "纯虚拟机或没有活动显示器的电脑，需要安装签名的虚拟显示驱动。\n\n将打开开源 Virtual Display Driver 的官方发布页。安装驱动会请求管理员权限；进行显卡/芯片组大版本升级前，建议先卸载该驱动。\n\n继续吗？",
                "MacPad 虚拟显示支持",
                MessageBoxButtons.YesNo,
                MessageBoxIcon.Information) != DialogResult.Yes)
            {
                return;
            }
            if (!VirtualDisplayTools.TryOpenSignedDriverPage(out string message))
            {
                MessageBox.Show(this, message, "无法打开下载页", MessageBoxButtons.OK, MessageBoxIcon.Error);
            }
        });

        // The manual action forces the console move and asks for elevation, which the automatic
        // event paths do not.
        menu.Items.Add("修复断开的 RDP / 无头会话", null, (_, _) =>
            _controller?.RecoverDisplayEnvironment(
                moveRemoteSessionToConsole: true,
                requestElevation: true,
                reason: "manual tray action",
                forceConsoleMove: true));
        ToolStripMenuItem autoConsoleMoveItem = new("RDP 断开后自动转到本机控制台（仅 iPad 使用中）")
        {
            CheckOnClick = true,
            Checked = _settings.AutoConsoleMoveAfterRemoteDisconnect,
            ToolTipText = "只在 iPad 已配对并请求画面时把断开的 RDP 会话转到本机控制台；本机屏幕会显示该桌面。"
        };
        // The setting is always persisted. The controller is updated only if it exists; otherwise
        // `InitializeHost` applies the saved value.
        autoConsoleMoveItem.CheckedChanged += (_, _) =>
        {
            _settings.AutoConsoleMoveAfterRemoteDisconnect = autoConsoleMoveItem.Checked;
            _settings.Save();
            _controller?.SetAutomaticConsoleMoveEnabled(autoConsoleMoveItem.Checked);
        };
        menu.Items.Add(autoConsoleMoveItem);
        menu.Items.Add("导出诊断...", null, (_, _) => ExportDiagnostics());
        menu.Items.Add("反馈意见...", null, (_, _) => OpenFeedback());
        // Update handling receives `RequestExitForUpgrade` so it can close this host when it needs
        // to.
        _updates = new HostUpdateMenu(this, _settings, _tray, RequestExitForUpgrade);
        menu.Items.Add(_updates.Menu);
        // Sets `_allowExit` first so that `OnFormClosing` lets the close through instead of
        // hiding.
        menu.Items.Add("Quit", null, (_, _) => { _allowExit = true; _tray.Visible = false; Application.Exit(); });
        _tray.ContextMenuStrip = menu;
        _tray.MouseClick += (_, e) => { if (e.Button == MouseButtons.Left) ShowMainWindow(); };
        FormClosing += OnFormClosing;
        // Refitting is posted rather than run inline, so it happens after the current DPI message
        // has been handled.
        DpiChanged += (_, _) =>
        {
            if (IsHandleCreated)
            {
                BeginInvoke(new Action(ResizeComputerName));
            }
        };
        // On first show the minimum size and the size are capped to the monitor's working area,
        // and the window is moved fully inside it. Example: a 900-pixel-wide window at Left 600 on
        // a work area spanning 0..1366 is clamped to Left 466, so its right edge sits at 1366.
        Shown += (_, _) =>
        {
            Rectangle work = Screen.FromControl(this).WorkingArea;
            MinimumSize = new Size(Math.Min(MinimumSize.Width, work.Width), Math.Min(MinimumSize.Height, work.Height));
            Size = new Size(Math.Min(Width, work.Width), Math.Min(Height, work.Height));
            Location = new Point(
                Math.Clamp(Left, work.Left, work.Right - Width),
                Math.Clamp(Top, work.Top, work.Bottom - Height));
            ResizeComputerName();
            _copyConnectionInfo.Select();
        };
        // Resumes with `false` from the innermost panel outward, then a single `PerformLayout`
        // lays everything out.
        publicShareStack.ResumeLayout(false);
        publicShareGroup.ResumeLayout(false);
        lanCard.ResumeLayout(false);
        panel.ResumeLayout(false);
        content.ResumeLayout(false);
        ResumeLayout(false);
        PerformLayout();
    }

    /// <summary>
    /// Builds the left column: brand, version and a list of section buttons, with only the first
    /// drawn as selected.
    /// </summary>
    private Control MakeSidebar()
    {
        Panel sidebar = new()
        {
            Dock = DockStyle.Fill,
            BackColor = Color.FromArgb(235, 239, 245),
            Padding = new Padding(12, 18, 10, 14)
        };
        TableLayoutPanel stack = MakeVerticalStack();
        Label brand = new()
        {
            Text = "▣  MacPad Host",
            AutoSize = true,
            ForeColor = PrimaryText,
            Font = new Font("Segoe UI", 15, FontStyle.Bold),
            Margin = new Padding(8, 0, 0, 4)
        };
        AddStackRow(stack, brand);
        Label version = new()
        {
            Text = HostVersion.Display,
            AutoSize = true,
            ForeColor = SecondaryText,
            Font = new Font("Segoe UI", 9),
            Margin = new Padding(26, 0, 0, 14)
        };
        AddStackRow(stack, version);
        AddStackRow(stack, MakeSidebarItem("⌁  连接", true));
        AddStackRow(stack, MakeSidebarItem("▣  设备"));
        AddStackRow(stack, MakeSidebarItem("▤  显示与采集"));
        AddStackRow(stack, MakeSidebarItem("◔  睡眠与锁屏"));
        AddStackRow(stack, MakeSidebarItem("↻  更新"));
        AddStackRow(stack, MakeSidebarItem("ⓘ  关于"));
        stack.ResumeLayout(false);
        sidebar.Controls.Add(stack);
        return sidebar;
    }

    /// <summary>
    /// `selected` changes only appearance (bold, accent colour, tinted background); no click
    /// handler is attached here.
    /// </summary>
    private static Button MakeSidebarItem(string text, bool selected = false)
    {
        Button item = new()
        {
            Text = text,
            AutoSize = false,
            Height = 36,
            Dock = DockStyle.Top,
            TextAlign = ContentAlignment.MiddleLeft,
            Padding = new Padding(10, 0, 6, 0),
            Margin = new Padding(0, 0, 0, 2),
            Font = new Font("Segoe UI", 10.5f, selected ? FontStyle.Bold : FontStyle.Regular),
            ForeColor = selected ? Accent : PrimaryText,
            BackColor = selected ? Color.FromArgb(218, 229, 244) : Color.Transparent,
            FlatStyle = FlatStyle.Flat
        };
        item.FlatAppearance.BorderSize = 0;
        item.FlatAppearance.MouseOverBackColor = Color.FromArgb(225, 233, 244);
        return item;
    }

    /// <summary>
    /// Returns a suspended panel with one full-width column that grows by rows. Callers must call
    /// `ResumeLayout` on it.
    /// </summary>
    private static TableLayoutPanel MakeVerticalStack()
    {
        TableLayoutPanel stack = new()
        {
            Dock = DockStyle.Top,
            AutoSize = true,
            ColumnCount = 1,
            AutoSizeMode = AutoSizeMode.GrowAndShrink,
            GrowStyle = TableLayoutPanelGrowStyle.AddRows,
            Margin = new Padding(0)
        };
        stack.ColumnStyles.Add(new ColumnStyle(SizeType.Percent, 100));
        stack.SuspendLayout();
        return stack;
    }

    /// <summary>
    /// `RowCount` starts at zero, so the post-increment gives the new row's index: the first call
    /// uses row 0. Each row auto-sizes to its control.
    /// </summary>
    private static void AddStackRow(TableLayoutPanel stack, Control control)
    {
        int row = stack.RowCount++;
        stack.RowStyles.Add(new RowStyle(SizeType.AutoSize));
        stack.Controls.Add(control, 0, row);
    }

    private static Label MakeCaption(string text) => new()
    {
        Text = text,
        AutoSize = true,
        ForeColor = SecondaryText,
        Dock = DockStyle.Fill,
        Margin = new Padding(0, 0, 0, 4)
    };

    /// <summary>
    /// Two-line heading (bold title over small detail). It resumes its own layout because no later
    /// code does.
    /// </summary>
    private static TableLayoutPanel MakeSectionCaption(string title, string detail)
    {
        TableLayoutPanel stack = MakeVerticalStack();
        stack.Margin = new Padding(0, 0, 0, 8);
        Label heading = new()
        {
            Text = title,
            AutoSize = true,
            ForeColor = PrimaryText,
            Font = new Font("Segoe UI", 11, FontStyle.Bold),
            Margin = new Padding(0, 0, 0, 2)
        };
        Label sub = new()
        {
            Text = detail,
            AutoSize = true,
            ForeColor = SecondaryText,
            Font = new Font("Segoe UI", 9),
            Margin = new Padding(0)
        };
        AddStackRow(stack, heading);
        AddStackRow(stack, sub);
        stack.ResumeLayout(false);
        return stack;
    }

    /// <summary>
    /// Read-only, but still tab-reachable and selectable, so the value can be copied.
    /// </summary>
    private static TextBox MakeCopyableText(Font font, Color color)
    {
        return new TextBox
        {
            ReadOnly = true,
            BorderStyle = BorderStyle.FixedSingle,
            BackColor = FieldSurface,
            ForeColor = color,
            Font = font,
            TabStop = true,
            AutoSize = true,
            Multiline = false,
            WordWrap = false
        };
    }

    /// <summary>
    /// Starts at 22 pt and shrinks in 0.5 pt steps until the single-line text fits the label width,
    /// stopping at 14 pt; anything still too wide is cut with an ellipsis. Example: a name about
    /// 600 px wide at 22 pt in a 450 px label fits at roughly 16.5 pt.
    /// </summary>
    private void ResizeComputerName()
    {
        // Skips when there is no handle (`CreateGraphics` needs one) or no width, which would
        // otherwise force the font straight down to 14 pt.
        if (_resizingComputerName || !_computerName.IsHandleCreated || _computerName.Width <= 0)
        {
            return;
        }
        _resizingComputerName = true;
        try
        {
            using Graphics graphics = _computerName.CreateGraphics();
            TextFormatFlags flags = TextFormatFlags.SingleLine | TextFormatFlags.NoPadding | TextFormatFlags.EndEllipsis;
            Font font = new("Segoe UI", 22, FontStyle.Bold);
            // The `> 14` test allows at most 16 steps from 22 pt to 14 pt.
            while (font.SizeInPoints > 14 && TextRenderer.MeasureText(
                       graphics, _computerName.Text, font, Size.Empty, flags).Width > _computerName.ClientSize.Width)
            {
                float next = font.SizeInPoints - 0.5f;
                font.Dispose();
                font = new Font("Segoe UI", next, FontStyle.Bold);
            }
            // The new font is installed before the previous fitted font is disposed, so the label
            // never holds a disposed font. The first call finds no previous font.
            Font? previous = _fittedComputerNameFont;
            _fittedComputerNameFont = font;
            _computerName.Font = font;
            // Height is measured from a sample with ascender and descender plus DPI-scaled slack:
            // at 96 DPI `96 / 24 = 4`, at 144 DPI 6 pixels.
            _computerName.Height = TextRenderer.MeasureText(
                    graphics, "Ag", font, Size.Empty, flags).Height +
                Math.Max(4, _computerName.DeviceDpi / 24);
            previous?.Dispose();
        }
        finally
        {
            _resizingComputerName = false;
        }
    }

    /// <summary>
    /// Builds one clipboard text from the machine name, the fingerprint and the relay code. Before
    /// `InitializeHost`, or when the formatter refuses the values, only a red notice is shown.
    /// </summary>
    private void CopyConnectionInfo()
    {
        if (!_connectionInfoReady || _controller == null
            || !ConnectionInfoFormatter.TryFormat(
                Environment.MachineName, _controller.Fingerprint, _controller.RelayCode, out string text))
        {
            _copyFeedback.ForeColor = Color.Firebrick;
            _copyFeedback.Text = "连接信息尚未就绪，暂时不能复制。";
            return;
        }
        try
        {
            // Clipboard access can throw while another process holds the clipboard; the error
            // becomes a retry notice instead of an exception.
            Clipboard.SetText(text, TextDataFormat.UnicodeText);
            _copyFeedback.ForeColor = Color.DarkGreen;
            _copyFeedback.Text = "已复制电脑名、Host ID 和连接码，可在 iPad 上粘贴。";
        }
        catch (Exception)
        {
            _copyFeedback.ForeColor = Color.Firebrick;
            _copyFeedback.Text = "复制失败，剪贴板可能正被其他程序占用，请重试。";
        }
    }

    /// <summary>
    /// Modal and owned by this form; it does nothing until the controller exists.
    /// </summary>
    private void ShowPairedDevices()
    {
        if (_controller == null)
        {
            return;
        }
        using PairedDevicesDialog dialog = new(_controller);
        _ = dialog.ShowDialog(this);
    }

    /// <summary>
    /// Controller callback for changed pairing secrets, which may arrive on another thread. It
    /// updates the PIN and the code, re-checks whether copying is possible and clears the old copy
    /// notice, which referred to the previous values.
    /// </summary>
    private void RefreshPairingSecrets()
    {
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }
        // `BeginInvoke` needs a handle. The exceptions cover the form closing between the check
        // and the call.
        if (InvokeRequired)
        {
            if (IsHandleCreated)
            {
                try { BeginInvoke(new Action(RefreshPairingSecrets)); }
                catch (ObjectDisposedException) { }
                catch (InvalidOperationException) { }
            }
            return;
        }
        if (_controller == null)
        {
            return;
        }
        _pin.Text = _controller.LanPin;
        _code.Text = _controller.RelayCode;
        _copyConnectionInfo.Enabled = _connectionInfoReady
            && ConnectionInfoFormatter.TryFormat(Environment.MachineName,
                _controller.Fingerprint, _controller.RelayCode, out _);
        _copyFeedback.Text = "";
    }

    /// <summary>
    /// Public and callable from any thread. It re-posts itself to the UI thread, then exits the
    /// same way Quit does.
    /// </summary>
    public void RequestExitForUpgrade()
    {
        if (_disposing || IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(RequestExitForUpgrade)); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            return;
        }
        Log.Line("exiting: a newer MacPad Host is taking over");
        _allowExit = true;
        _tray.Visible = false;
        Application.Exit();
    }

    /// <summary>
    /// Persists the choice, moves the check mark by comparing each item's `Tag`, and passes the
    /// parsed `CapturePreferenceValue` to the live source only if it supports switching.
    /// </summary>
    private void SelectCapturePreference(string value)
    {
        _settings.CapturePreference = value;
        _settings.Save();
        foreach (ToolStripMenuItem item in _captureItems)
        {
            item.Checked = (string)item.Tag! == value;
        }
        (_video as IAdaptiveVideoSource)?.SetCapturePreference(_settings.CapturePreferenceValue);
        Log.Line("capture preference set to " + value + " from the tray");
    }

    private void PopulateResolutionMenu(ToolStripMenuItem menu)
    {
        // Old items are removed and disposed on each opening, so repeated openings do not pile up
        // menu items.
        while (menu.DropDownItems.Count > 0)
        {
            ToolStripItem item = menu.DropDownItems[0];
            menu.DropDownItems.RemoveAt(0);
            item.Dispose();
        }
        if (_resolutionChangeActive)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem("请先确认当前分辨率") { Enabled = false });
            return;
        }
        // Displays are enumerated fresh on every opening; a catalog error replaces the whole list
        // with one disabled line.
        DisplayResolutionCatalog catalog = _displayResolution.EnumerateDisplays();
        if (!string.IsNullOrEmpty(catalog.Error))
        {
            menu.DropDownItems.Add(new ToolStripMenuItem(catalog.Error) { Enabled = false });
            return;
        }
        foreach (DisplayResolutionDisplay display in catalog.Displays)
        {
            // Uses the last backslash-separated part of the device name, so `\\.\DISPLAY1` shows
            // as `DISPLAY1`.
            string adapter = display.DeviceName.Split('\\')[^1];
            string displayLabel = display.DisplayName + " (" + adapter + ")";
            ToolStripMenuItem displayMenu = new(
                $"{displayLabel} · {display.CurrentMode.Width} × {display.CurrentMode.Height}".Replace("&", "&&"));
            // A restricted display lists only its reason and offers no modes.
            if (display.RestrictionReason != null)
            {
                displayMenu.DropDownItems.Add(new ToolStripMenuItem(display.RestrictionReason) { Enabled = false });
                menu.DropDownItems.Add(displayMenu);
                continue;
            }
            foreach (DisplayResolutionMode mode in display.Modes)
            {
                ToolStripMenuItem modeItem = new($"{mode.Width} × {mode.Height}")
                {
                    Checked = mode.Width == display.CurrentMode.Width
                        && mode.Height == display.CurrentMode.Height
                };
                // Each iteration has its own `display` and `mode`, so every handler targets its
                // own mode.
                modeItem.Click += (_, _) => ChangeResolution(display.DeviceName, displayLabel, mode.Width, mode.Height);
                displayMenu.DropDownItems.Add(modeItem);
            }
            if (displayMenu.DropDownItems.Count == 0)
            {
                displayMenu.DropDownItems.Add(new ToolStripMenuItem("驱动未提供可切换的分辨率") { Enabled = false });
            }
            menu.DropDownItems.Add(displayMenu);
        }
        // Empty only when the catalog listed no displays, because every display adds a submenu.
        if (menu.DropDownItems.Count == 0)
        {
            menu.DropDownItems.Add(new ToolStripMenuItem("未找到活动显示器") { Enabled = false });
        }
    }

    /// <summary>
    /// Trial change with confirmation. The mode is applied, a dialog asks to keep it, and a
    /// one-shot 15-second timer reverts it if no answer arrives. `decision` decides the race: 0
    /// undecided, 1 timer fired first, 2 dialog answered first. Only the dialog path with OK within
    /// 15 s calls `Confirm`; every other path reverts.
    /// </summary>
    private void ChangeResolution(string device, string name, int width, int height)
    {
        if (_resolutionChangeActive)
        {
            return;
        }
        _resolutionChangeActive = true;
        DisplayResolutionChange? change = null;
        bool completed = false;
        try
        {
            // If starting the trial fails or yields no change object, only a balloon is shown;
            // `change` stays null, so the `finally` block does not revert anything.
            if (!_displayResolution.TryBeginChange(device, width, height, out change, out string? message)
                || change == null)
            {
                ShowDisplayControlFeedback(message ?? "无法切换此显示器的分辨率。");
                return;
            }
            // The window is shown first so the confirmation dialog has a visible owner.
            ShowMainWindow();
            using ResolutionConfirmationDialog confirmation = new(name, width, height);
            DisplayResolutionChange trial = change;
            Stopwatch elapsed = Stopwatch.StartNew();
            int decision = 0;
            using System.Threading.Timer timeout = new(_ =>
            {
                if (Interlocked.CompareExchange(ref decision, 1, 0) != 0)
                {
                    return;
                }
                if (!_displayResolution.Revert(trial, out string? revertMessage))
                {
                    ShowDisplayControlFeedback(revertMessage ?? "自动恢复分辨率失败，请检查 Windows 显示设置。");
                }
                if (!_disposing && !IsDisposed)
                {
                    try { BeginInvoke(new Action(() =>
                    {
                        if (confirmation.IsDisposed)
                        {
                            return;
                        }
                        confirmation.DialogResult = DialogResult.Cancel;
                        confirmation.Close();
                    })); }
                    catch (InvalidOperationException) { }
                }
            }, null, TimeSpan.FromSeconds(15), Timeout.InfiniteTimeSpan);
            // Blocks here in a modal loop; the timer's posted close is processed by that loop.
            bool keep = confirmation.ShowDialog(this) == DialogResult.OK;
            // If the timer already claimed the decision, `CompareExchange` returns 1 and the
            // revert branch is taken. OK pressed after 15 s also reverts, even if the timer has
            // not fired yet.
            bool applied = Interlocked.CompareExchange(ref decision, 2, 0) == 0
                && keep && elapsed.Elapsed < TimeSpan.FromSeconds(15)
                ? _displayResolution.Confirm(change, out message)
                : _displayResolution.Revert(change, out message);
            completed = applied;
            if (!applied)
            {
                ShowDisplayControlFeedback(message ?? "显示设置未能保存，正在尝试恢复。");
            }
        }
        catch (Exception exception)
        {
            Log.Line("resolution change failed: " + exception.Message);
            ShowDisplayControlFeedback("分辨率调整未完成，正在尝试恢复原设置。");
        }
        finally
        {
            // When the attempt did not finish successfully, including after an exception, one more
            // revert is attempted.
            if (!completed && change != null && !_displayResolution.Revert(change, out string? fallbackMessage))
            {
                ShowDisplayControlFeedback(fallbackMessage ?? "未能恢复显示设置，请在 Windows 显示设置中检查。");
            }
            // Reset in `finally` so a failed change does not lock the resolution menu.
            _resolutionChangeActive = false;
        }
    }

    /// <summary>
    /// Shared notification sink for the tray menu, the resolution flow and controller notices; it
    /// marshals to the UI thread and shows a 6-second balloon.
    /// </summary>
    private void ShowDisplayControlFeedback(string message)
    {
        if (_disposing || IsDisposed)
        {
            return;
        }
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(() => ShowDisplayControlFeedback(message))); }
            catch (InvalidOperationException) { }
            return;
        }
        _tray.ShowBalloonTip(6000, "MacPad Host", message, ToolTipIcon.Info);
    }

    /// <summary>
    /// While starting in the tray, any request to show is turned into a hide, including the first
    /// show done by the message loop, until `ShowMainWindow` allows it.
    /// </summary>
    protected override void SetVisibleCore(bool value)
    {
        if (value && _startInTray && !_allowWindowVisibility)
        {
            base.SetVisibleCore(false);
            return;
        }
        base.SetVisibleCore(value);
    }

    /// <summary>
    /// Unblocks `SetVisibleCore`, restores the taskbar button turned off for tray starts, and
    /// un-minimizes, since closing minimizes before hiding.
    /// </summary>
    private void ShowMainWindow()
    {
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }
        _allowWindowVisibility = true;
        ShowInTaskbar = true;
        if (WindowState == FormWindowState.Minimized)
        {
            WindowState = FormWindowState.Normal;
        }
        Show();
        BringToFront();
        Activate();
    }

    /// <summary>
    /// Thread-safe entry point for showing the window; it does nothing before a handle exists.
    /// </summary>
    public void RequestShowMainWindow()
    {
        if (_disposing || IsDisposed || Disposing || !IsHandleCreated)
        {
            return;
        }
        if (InvokeRequired)
        {
            try { BeginInvoke(new Action(ShowMainWindow)); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            return;
        }
        ShowMainWindow();
    }

    private void ExportDiagnostics()
    {
        using SaveFileDialog dialog = new()
        {
            Title = "导出 MacPad Host 诊断",
            Filter = "ZIP diagnostics (*.zip)|*.zip|All files (*.*)|*.*",
            DefaultExt = "zip",
            AddExtension = true,
            FileName = $"MacPadHost-Diagnostics-{DateTime.Now:yyyyMMdd-HHmmss}.zip",
            InitialDirectory = Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory)
        };
        if (dialog.ShowDialog(this) != DialogResult.OK)
        {
            return;
        }
        try
        {
            // Any export failure is shown as a message box.
            Log.ExportTo(dialog.FileName);
        }
        catch (Exception ex)
        {
            MessageBox.Show(this, ex.Message, "导出失败", MessageBoxButtons.OK, MessageBoxIcon.Error);
        }
    }

    /// <summary>
    /// Opens the support page through the shell; any failure to start it is ignored.
    /// </summary>
    private static void OpenFeedback()
    {
        try
        {
            Process.Start(new ProcessStartInfo
            {
                FileName = "https://macpad.example/support.html#feedback",
                UseShellExecute = true
            });
        }
        catch { }
    }

    /// <summary>
    /// A close by the user only hides the window to the tray. Closes from shutdown,
    /// `Application.Exit` or after `_allowExit` proceed.
    /// </summary>
    private void OnFormClosing(object? sender, FormClosingEventArgs e)
    {
        if (_allowExit || e.CloseReason != CloseReason.UserClosing)
        {
            return;
        }
        e.Cancel = true;
        WindowState = FormWindowState.Minimized;
        Hide();
    }

    /// <summary>
    /// Runs at most once. Reading `Handle` creates the window handle first, so callbacks from other
    /// threads can be marshalled with `BeginInvoke` even while the form stays hidden in the tray.
    /// </summary>
    public void InitializeHost()
    {
        if (_hostInitialized)
        {
            return;
        }
        _hostInitialized = true;
        _ = Handle;
        IdentityStore store = new();
        WindowsVideoSource video = new();
        video.SetCapturePreference(_settings.CapturePreferenceValue);
        _video = video;
        _controller = new HostController(store, _video);
        _power = new PowerCoordinator();
        _power.SetSleepPreventionMode(_settings.SleepPreventionModeValue);
        // The lambda captures this local rather than the field, so it always reads the coordinator
        // created here.
        PowerCoordinator power = _power;
        _activity = new UserActivityKeeper(() => power.Mode);
        // Callbacks are set before `Start`, so status and secret changes raised during startup
        // already reach the form.
        _controller.OnStatus = SetStatus;
        _controller.OnDisplayControlFeedback = ShowDisplayControlFeedback;
        _controller.OnUserNotice = ShowDisplayControlFeedback;
        _controller.OnPairingSecretsChanged = RefreshPairingSecrets;
        _controller.OnCaptureActiveChanged = _power.SetCaptureActive;
        // Non-short-circuit `|`, so both wake methods run even when the first reports success.
        _controller.OnDisplayWakeRequested = () => power.WakeDisplay() | UserActivityKeeper.WakeDisplayByInput();
        _controller.SetAutomaticConsoleMoveEnabled(_settings.AutoConsoleMoveAfterRemoteDisconnect);
        _controller.SetFocusCropEncoding(_settings.FocusCropEncodingValue);
        _pin.Text = _controller.LanPin;
        _code.Text = _controller.RelayCode;
        _hostId.Text = _controller.Fingerprint;
        _controller.Start();
        // The LAN endpoint is read only after `Start`, unlike the PIN, code and fingerprint.
        _lanEndpoint.Text = _controller.LanEndpoint;
        SystemEvents.DisplaySettingsChanged += OnDisplaySettingsChanged;
        SystemEvents.SessionSwitch += OnSessionSwitch;
        SystemEvents.PowerModeChanged += OnPowerModeChanged;
        NetworkChange.NetworkAddressChanged += OnNetworkAddressChanged;
        NetworkChange.NetworkAvailabilityChanged += OnNetworkAvailabilityChanged;
        // Copying becomes possible only from here on; `RefreshPairingSecrets` also checks this
        // flag.
        _connectionInfoReady = true;
        _updates.Start();
        _copyConnectionInfo.Enabled = ConnectionInfoFormatter.TryFormat(
            Environment.MachineName, _controller.Fingerprint, _controller.RelayCode, out _);
    }

    /// <summary>
    /// Display changes trigger recovery right away, with no console move and no elevation.
    /// </summary>
    private void OnDisplaySettingsChanged(object? sender, EventArgs e)
    {
        _controller?.RecoverDisplayEnvironment(moveRemoteSessionToConsole: false, requestElevation: false, reason: "display settings changed");
    }

    /// <summary>
    /// Lock only marks the session locked. Unlock and connect or logon clear the recorded
    /// remote-disconnect confirmation and queue debounced recovery, and unlock also clears the
    /// locked state. All other reasons run recovery right away, and only `RemoteDisconnect` records
    /// a confirmation and asks for a console move.
    /// </summary>
    private void OnSessionSwitch(object? sender, SessionSwitchEventArgs e)
    {
        Log.Line($"Windows session switch: {e.Reason}");
        if (e.Reason == SessionSwitchReason.SessionLock)
        {
            _controller?.SetSessionLocked(true);
            return;
        }
        if (e.Reason == SessionSwitchReason.SessionUnlock)
        {
            HeadlessDesktop.ClearCurrentSessionRemoteDisconnectConfirmation();
            _controller?.SetSessionLocked(false);
            QueueSystemRecovery($"session {e.Reason}");
            return;
        }
        if (e.Reason is SessionSwitchReason.ConsoleConnect or SessionSwitchReason.RemoteConnect
            or SessionSwitchReason.SessionLogon)
        {
            HeadlessDesktop.ClearCurrentSessionRemoteDisconnectConfirmation();
            QueueSystemRecovery($"session {e.Reason}");
            return;
        }
        if (e.Reason == SessionSwitchReason.RemoteDisconnect)
        {
            HeadlessDesktop.ConfirmCurrentSessionRemoteDisconnect();
        }
        _controller?.RecoverDisplayEnvironment(
            moveRemoteSessionToConsole: e.Reason == SessionSwitchReason.RemoteDisconnect,
            requestElevation: false,
            reason: $"session {e.Reason}");
    }

    /// <summary>
    /// Power state is refreshed on every mode change; only resume queues recovery.
    /// </summary>
    private void OnPowerModeChanged(object? sender, PowerModeChangedEventArgs e)
    {
        Log.Line($"Windows power mode: {e.Mode}");
        _power?.Refresh();
        if (e.Mode == PowerModes.Resume)
        {
            QueueSystemRecovery("power resume");
        }
    }

    /// <summary>
    /// While the network is unavailable, address changes are only logged; the availability event
    /// queues recovery once it returns.
    /// </summary>
    private void OnNetworkAddressChanged(object? sender, EventArgs e)
    {
        if (NetworkInterface.GetIsNetworkAvailable())
        {
            QueueSystemRecovery("network address changed");
            return;
        }
        Log.Line("network address changed while unavailable; waiting for availability");
    }

    private void OnNetworkAvailabilityChanged(object? sender, NetworkAvailabilityEventArgs e)
    {
        Log.Line($"network availability: {e.IsAvailable}");
        if (e.IsAvailable)
        {
            QueueSystemRecovery("network available");
            return;
        }
        // On loss of the network, pending network reasons are dropped. The timer is stopped only
        // if no other reason is left, so queued session or power recovery still runs.
        lock (_recoveryDebounceGate)
        {
            _pendingRecoveryReasons.RemoveWhere(reason => reason.StartsWith("network ", StringComparison.Ordinal));
            if (_pendingRecoveryReasons.Count == 0)
            {
                _recoveryDebounceTimer?.Change(Timeout.Infinite, Timeout.Infinite);
            }
        }
    }

    /// <summary>
    /// Debounce: each call adds its reason and restarts a 1200 ms one-shot timer. Example: unlock
    /// at 0 s and a network change at 0.5 s cause one flush at about 1.7 s carrying both reasons.
    /// Nothing is queued once `_disposing` is set under the lock.
    /// </summary>
    private void QueueSystemRecovery(string reason)
    {
        lock (_recoveryDebounceGate)
        {
            if (_disposing)
            {
                return;
            }
            _pendingRecoveryReasons.Add(reason);
            _recoveryDebounceTimer ??= new System.Threading.Timer(_ => FlushSystemRecovery());
            _recoveryDebounceTimer.Change(dueTime: 1200, period: Timeout.Infinite);
        }
    }

    /// <summary>
    /// Timer callback on a thread pool thread. It takes the reasons and the controller under the
    /// lock, then calls the controller outside it, so recovery never runs while holding the gate.
    /// </summary>
    private void FlushSystemRecovery()
    {
        string reason;
        HostController? controller;
        lock (_recoveryDebounceGate)
        {
            if (_disposing || _pendingRecoveryReasons.Count == 0)
            {
                return;
            }
            reason = string.Join(", ", _pendingRecoveryReasons);
            _pendingRecoveryReasons.Clear();
            controller = _controller;
        }
        controller?.RecoverAfterSystemEvent(reason);
    }

    /// <summary>
    /// Controller status sink, marshalled to the UI thread. When a client is connected, the status
    /// text is prefixed with its name; the tray tooltip falls back to the bare title when title
    /// plus status would exceed 63 characters.
    /// </summary>
    private void SetStatus(string s)
    {
        if (_disposing || IsDisposed || Disposing)
        {
            return;
        }
        if (InvokeRequired)
        {
            if (!IsHandleCreated)
            {
                return;
            }
            try { BeginInvoke(new Action(() => SetStatus(s))); }
            catch (ObjectDisposedException) { }
            catch (InvalidOperationException) { }
            return;
        }
        _status.Text = (_controller?.IsConnected ?? false)
            ? "已连接到 " + _controller.ConnectedClientName
              + " · 下方配对码仍可分享给新的设备\r\n" + s
            : s;
        string trayText = TrayTitle + " — " + s;
        _tray.Text = trayText.Length > 63 ? TrayTitle : trayText;
    }

    /// <summary>
    /// The disposing flag is set and the timer killed under the gate, so no recovery is queued or
    /// flushed afterwards. Static `SystemEvents` and `NetworkChange` handlers are removed so they
    /// stop calling into this form, and the callbacks are cleared before `Stop` so stop-time
    /// notifications do not reach it.
    /// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing)
        {
            _updates.Dispose();
            lock (_recoveryDebounceGate)
            {
                _disposing = true;
                _pendingRecoveryReasons.Clear();
                _recoveryDebounceTimer?.Dispose();
                _recoveryDebounceTimer = null;
            }
            SystemEvents.DisplaySettingsChanged -= OnDisplaySettingsChanged;
            SystemEvents.SessionSwitch -= OnSessionSwitch;
            SystemEvents.PowerModeChanged -= OnPowerModeChanged;
            SystemEvents.UserPreferenceChanged -= OnTrayAppearanceChanged;
            NetworkChange.NetworkAddressChanged -= OnNetworkAddressChanged;
            NetworkChange.NetworkAvailabilityChanged -= OnNetworkAvailabilityChanged;
            if (_controller != null) _controller.OnStatus = null;
            if (_controller != null) _controller.OnDisplayControlFeedback = null;
            if (_controller != null) _controller.OnUserNotice = null;
            if (_controller != null) _controller.OnPairingSecretsChanged = null;
            if (_controller != null) _controller.OnCaptureActiveChanged = null;
            _controller?.Stop();
            _activity?.Dispose();
            _power?.Dispose();
            _video?.Dispose();
            _tray.Dispose();
            _trayLightIcon.Dispose();
            _trayDarkIcon.Dispose();
            _appIcon.Dispose();
        }
        base.Dispose(disposing);
        // The fitted font is disposed only after `base.Dispose` has disposed the label that uses
        // it.
        if (disposing)
        {
            _fittedComputerNameFont?.Dispose();
        }
    }

    /// <summary>
    /// Always returns a clone the form owns, falling back to the system application icon when the
    /// executable has none.
    /// </summary>
    private static Icon LoadApplicationIcon()
    {
        return (Icon.ExtractAssociatedIcon(Application.ExecutablePath) ?? SystemIcons.Application).Clone() as Icon
            ?? (Icon)SystemIcons.Application.Clone();
    }

    private void RefreshTrayIcon() => _tray.Icon = HostStatusIcon.UseLightInk() ? _trayLightIcon : _trayDarkIcon;

    /// <summary>
    /// The preference event may arrive off the UI thread, so the icon swap is posted and disposal
    /// is checked again when it runs.
    /// </summary>
    private void OnTrayAppearanceChanged(object? sender, UserPreferenceChangedEventArgs args)
    {
        if (_disposing || IsDisposed || !IsHandleCreated)
        {
            return;
        }
        try { BeginInvoke(new Action(() => { if (!_disposing && !IsDisposed) RefreshTrayIcon(); })); }
        catch (InvalidOperationException) { }
    }
}
