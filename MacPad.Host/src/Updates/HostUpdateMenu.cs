/*
 * Builds the tray's update submenu and drives checks and installs through HostUpdateService. A
 * 30-second timer runs a silent check only when automatic checking is on, the app is installed, no
 * operation is running, and the last check is missing, in the future or at least six hours old. A
 * manual check offers installation at once, while a silent one shows a balloon once per version.
 * An install downloads under a cancellable token, then calls the exit callback so the scheduled
 * update can apply and restart the Host. Every path ends in Refresh, and the disposed flag keeps
 * UI writes from running after Dispose.
 */
using System.Windows.Forms;
using MacPad.Host.Session;

namespace MacPad.Host.Updates;

internal sealed class HostUpdateMenu : IDisposable
{
    private readonly Form _owner;
    private readonly HostSettings _settings;
    private readonly NotifyIcon _tray;
    private readonly Action _exitForUpdate;
    private readonly HostUpdateService _service = new(new VelopackUpdateBackend());
    private readonly ToolStripMenuItem _action = new("检查更新…");
    private readonly ToolStripMenuItem _cancel = new("取消下载") { Visible = false };
    /// <summary>
    /// The timer fires every 30 seconds but only decides whether a check is due, because the
    /// six-hour spacing is enforced in the tick handler.
    /// </summary>
    private readonly System.Windows.Forms.Timer _timer = new() { Interval = 30_000 };
    /// <summary>
    /// Holds the token source of the running download so the cancel item and Dispose can stop it,
    /// and is null when no download runs.
    /// </summary>
    private CancellationTokenSource? _download;
    /// <summary>
    /// Remembers the version last announced by balloon, so later silent checks that find the same
    /// version stay quiet.
    /// </summary>
    private string? _notifiedVersion;
    private bool _disposed;

    public ToolStripMenuItem Menu { get; }

    public HostUpdateMenu(Form owner, HostSettings settings, NotifyIcon tray, Action exitForUpdate)
    {
        _owner = owner;
        _settings = settings;
        _tray = tray;
        _exitForUpdate = exitForUpdate;
        Menu = new ToolStripMenuItem("软件更新");
        Menu.DropDownItems.Add(new ToolStripMenuItem($"MacPad Host {HostVersion.Display}") { Enabled = false });
        Menu.DropDownItems.Add(_action);
        Menu.DropDownItems.Add(_cancel);
        var automatic = new ToolStripMenuItem("自动检查更新") { CheckOnClick = true, Checked = settings.AutomaticallyCheckForUpdates };
        automatic.CheckedChanged += (_, _) => { settings.AutomaticallyCheckForUpdates = automatic.Checked; settings.Save(); };
        Menu.DropDownItems.Add(automatic);
        _action.Click += async (_, _) => await CheckAsync(manual: true);
        _cancel.Click += (_, _) => _download?.Cancel();
        _timer.Tick += async (_, _) =>
        {
            if (!settings.AutomaticallyCheckForUpdates || !_service.IsInstalled || _service.IsBusy) return;
            // Example: with the last check at 08:00, a tick at 13:59 skips and a tick at 14:00
            // checks. A timestamp later than now, such as after the clock moved back, forces a
            // check instead of waiting.
            if (settings.LastUpdateCheckUtc is not { } last || last > DateTimeOffset.UtcNow ||
                DateTimeOffset.UtcNow - last >= TimeSpan.FromHours(6))
                await CheckAsync(manual: false);
        };
    }

    public void Start() => _timer.Start();

    private async Task CheckAsync(bool manual)
    {
        if (_disposed || _service.IsBusy) return;
        _action.Enabled = false; _action.Text = "正在检查…";
        try
        {
            // The time is saved before the check, so a failed check still counts toward the
            // six-hour spacing.
            _settings.LastUpdateCheckUtc = DateTimeOffset.UtcNow;
            _settings.Save();
            // A false result means the service was already busy; the disposed test covers Dispose
            // during the await, and finally still runs Refresh.
            if (!await _service.CheckAsync() || _disposed) return;
            // Clears the retry hint that ReportError may have left from an earlier failure.
            Menu.ToolTipText = "";
            if (_service.Available is { } update)
            {
                var version = update.TargetFullRelease.Version.ToString();
                if (manual) await OfferInstallAsync();
                else if (_notifiedVersion != version)
                {
                    _notifiedVersion = version;
                    _tray.ShowBalloonTip(8000, $"MacPad Host {version} 可用", "可在托盘的“软件更新”中安装。", ToolTipIcon.Info);
                }
            }
            else if (manual) MessageBox.Show(_owner, "当前已是最新版本。", "MacPad Host 更新", MessageBoxButtons.OK, MessageBoxIcon.Information);
        }
        catch (Exception error) { ReportError(error, manual); }
        finally { Refresh(); }
    }

    private async Task OfferInstallAsync()
    {
        if (_disposed || _service.IsBusy || _service.Available is not { } update) return;
        if (MessageBox.Show(_owner,
            $"安装 MacPad Host {update.TargetFullRelease.Version}？\n\n下载期间保持连接。安装时 Host 会短暂退出并自动重启，iPad 会尝试重新连接。配对和设置会保留。",
            "软件更新", MessageBoxButtons.OKCancel, MessageBoxIcon.Information) != DialogResult.OK) return;
        using var cancellation = new CancellationTokenSource();
        _download = cancellation; _cancel.Visible = true; _action.Enabled = false; _action.Text = "正在下载…";
        // The comparison drops progress reports that arrive after this download ended or after
        // another download replaced it.
        var progress = new Progress<int>(value => { if (!_disposed && _download == cancellation) _action.Text = $"正在下载 {value}%…"; });
        try
        {
            // The exit callback runs only when InstallAsync returned true, which means the restart
            // has already been scheduled.
            if (await _service.InstallAsync(((IProgress<int>)progress).Report, cancellation.Token) && !_disposed) _exitForUpdate();
        }
        catch (OperationCanceledException) { }
        catch (Exception error) { ReportError(error, manual: true); }
        finally { _download = null; if (!_disposed) _cancel.Visible = false; Refresh(); }
    }

    private void ReportError(Exception error, bool manual)
    {
        Log.Line($"Host update failed: {error.GetType().Name}");
        if (_disposed) return;
        Menu.ToolTipText = "上次更新未完成，可重试。";
        if (manual) MessageBox.Show(_owner, $"更新未完成，当前 Host 会继续运行。\n\n{error.Message}", "MacPad Host 更新", MessageBoxButtons.OK, MessageBoxIcon.Warning);
    }

    private void Refresh()
    {
        if (_disposed) return;
        _action.Enabled = !_service.IsBusy;
        // Once an update is known, the action item reads as install; clicking it reruns a manual
        // check, which then offers the install.
        _action.Text = _service.Available is { } update ? $"安装 {update.TargetFullRelease.Version} 并重启…" : "检查更新…";
        Menu.Text = _service.Available is null ? "软件更新" : "软件更新 · 有新版本";
    }

    public void Dispose()
    {
        // The flag is set first so pending continuations see it before the timer stops and any
        // download is cancelled.
        _disposed = true;
        _timer.Dispose();
        _download?.Cancel();
    }
}
