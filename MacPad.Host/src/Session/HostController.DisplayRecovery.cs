/*
 * Restores video capture and input after Windows display, session or network changes while keeping
 * the client's encrypted session, and builds the app and window-focus data sent to the deck.
 * RecoverAfterSystemEvent ends a silent session, refreshes relay and LAN infrastructure, and
 * passes display-related reasons to RecoverDisplayEnvironment. That method runs one recovery at a
 * time and merges requests that arrive meanwhile into pending flags. A worker moves the session to
 * the console when asked, waits for a stable topology, refreshes monitors and restarts streaming.
 * CompleteDisplayRecoveryRequest then starts any merged follow-up. The app helpers work on worker
 * threads and send only on the still-active channel.
 */
using System.Net.Sockets;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Native;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

public sealed partial class HostController
{
    /// <summary>
    /// Reapply display capture without closing the encrypted client session. This is used when Windows adds or changes
    /// monitors (for example a remote/virtual display appears) after the iPad is already connected.
    /// </summary>
    public void RecoverAfterSystemEvent(string reason)
    {
        // Computed before taking _gate and compared below with _lanSignature to tell whether the
        // advertisable adapters changed.
        string lanSignature = LanInterfaces.Signature(LanInterfaces.Current());
        bool networkRebuildRequired;
        lock (_gate)
        {
            if (_stopping) return;
            // Silence is measured from the last inbound message and is 0 with no session. For
            // example, a message 7.5 s ago makes the session stale, and it is ended before any
            // other step runs.
            double silent = _active == Origin.None ? 0 : (DateTime.UtcNow - _lastInboundAt).TotalSeconds;
            bool stale = _active != Origin.None && silent > 6.0;
            Log.Line($"system recovery: {reason}; active={_active}; silent={silent:F1}s; stale={stale}");
            // Ending the session sets _active to None, so the block below then also drops the LAN
            // channel.
            if (stale) EndSession("stale after " + reason, false);
            // Display wake recovery starts only for a live, keyed, streaming session, and only
            // when SystemRecoveryPolicy treats the reason as display-related.
            if (_active != Origin.None && _cipher != null && _streaming && SystemRecoveryPolicy.NeedsDisplayRecovery(reason))
                _displayWakeRecovery.Begin(Environment.TickCount64);
            if (_active == Origin.None)
            {
                // With no session left, a leftover LAN channel is stopped and any pending session
                // is cleared, so a reconnect starts from a clean state.
                var orphanedChannel = _lanChannel; _lanChannel = null; _lanTcp = null;
                if (orphanedChannel != null) orphanedChannel.Stop();
                ClearPendingSession(stop: true);
            }
            RebuildRelayRegistrationLocked(reason);
            // LAN infrastructure is rebuilt for display-related reasons, a missing mDNS or
            // listener, or a changed adapter signature. The rebuild runs at 579, outside _gate.
            networkRebuildRequired = SystemRecoveryPolicy.NeedsDisplayRecovery(reason) ||
                _mdns == null || _lanListener == null || lanSignature != _lanSignature;
            if (!networkRebuildRequired) Log.Line($"LAN infrastructure kept: advertisable adapters unchanged ({reason})");
        }
        if (networkRebuildRequired) RebuildLanInfrastructure(reason, lanSignature);
        // Network-only reasons stop here, without touching capture.
        if (!SystemRecoveryPolicy.NeedsDisplayRecovery(reason))
        {
            Log.Line($"system recovery: network only ({reason}); capture left running");
            return;
        }
        // System events never ask for a move to the console; that only comes from callers that
        // pass true.
        RecoverDisplayEnvironment(moveRemoteSessionToConsole: false, reason: reason);
    }

    /// <summary>
    /// Reacquire display sources and resume the channel already owned by the active client session. Coalesces every
    /// display/topology notification into one local recovery, then optionally hands the current Windows session to
    /// the local Console.
    /// </summary>
    public void RecoverDisplayEnvironment(bool moveRemoteSessionToConsole, bool requestElevation = false,
        string reason = "display changed", bool forceConsoleMove = false, bool enableExtendedDesktopAfterConsole = false)
    {
        // Only automatic moves (no elevation request, not forced) are checked against the deferral
        // policy. A deferral turns the request into a plain recovery rather than cancelling it.
        if (moveRemoteSessionToConsole && !requestElevation && !forceConsoleMove)
        {
            string? deferral;
            bool sessionEnded;
            bool automaticConsoleMoveUnavailable;
            lock (_gate)
            {
                deferral = _stopping ? "stopping" : AutomaticConsoleMoveDeferralLocked();
                sessionEnded = _active == Origin.None;
                automaticConsoleMoveUnavailable = !_automaticConsoleMoveEnabled || !HeadlessDesktop.AllowAutomaticConsoleMove;
            }
            if (deferral != null)
            {
                Log.Line($"automatic console move deferred ({reason}): {deferral}");
                moveRemoteSessionToConsole = false;
                // The notice is shown only when no session is active and Windows reports a
                // disconnected remote session. The text depends on whether the move is switched
                // off or merely waiting for a streaming deck.
                if (sessionEnded && HeadlessDesktop.IsDisconnectedRemoteSession)
                    OnUserNotice?.Invoke(automaticConsoleMoveUnavailable
                        ? "RDP 已断开；MacPad 不会自动接管远程桌面。需要无头采集时，请从托盘运行“修复断开的 RDP / 无头会话”。"
                        : "RDP 已断开。为避免本机屏幕显示已解锁的桌面，MacPad 只会在 iPad 已连接并请求画面后再自动转到本机控制台。");
            }
        }

        // While a recovery is in flight, later requests OR their flags into the pending set and
        // append each new reason once. For example, "display settings changed", then "session
        // unlock", then "display settings changed" again leaves "display settings changed; session
        // unlock". A reason already contained as a substring is skipped.
        lock (_displayRecoveryRequestGate)
        {
            if (_stopping) return;
            if (_displayRecoveryInFlight != 0)
            {
                _displayRecoveryPending = true;
                _pendingDisplayMoveToConsole |= moveRemoteSessionToConsole;
                _pendingDisplayRequestElevation |= requestElevation;
                _pendingDisplayForceConsoleMove |= forceConsoleMove;
                _pendingDisplayEnableExtendedDesktop |= enableExtendedDesktopAfterConsole;
                if (_pendingDisplayRecoveryReason.Length == 0) _pendingDisplayRecoveryReason = reason;
                else if (!_pendingDisplayRecoveryReason.Contains(reason, StringComparison.Ordinal))
                    _pendingDisplayRecoveryReason += "; " + reason;
                return;
            }
            // Cleared only in CompleteDisplayRecoveryRequest, which the worker's finally calls.
            _displayRecoveryInFlight = 1;
        }

        lock (_gate)
        {
            if (_stopping) return;
            // Keep the encrypted channel, but stop capture before changing display/session topology.
            _displayRecoveryCaptureSuspended = true;
            _injector.ResetSession();
            // _streaming is left set, so the worker's StartVideo can resume the stream. Only the
            // video handshake, capture and pacing are reset, and the frame tick is zeroed.
            if (_streaming)
            {
                CancelVideoHandshakeLocked();
                StopVideoCapture();
                _pacer.Reset();
                Interlocked.Exchange(ref _lastVideoFrameTick, 0);
                RequestDisplayWakeLocked("display/system recovery");
            }
        }

        // Decided on the calling thread. An automatic move within
        // AutomaticConsoleMoveRetryCooldownMs of the previous attempt is skipped, but the monitor
        // refresh still runs. A tick of 0 means no earlier attempt.
        bool consoleMoveThrottled = false;
        if (moveRemoteSessionToConsole && !requestElevation && !forceConsoleMove)
        {
            long now = Environment.TickCount64;
            long previous = Interlocked.Read(ref _lastAutomaticConsoleMoveTick);
            consoleMoveThrottled = previous != 0 && now - previous < AutomaticConsoleMoveRetryCooldownMs;
        }
        // Fire-and-forget worker. Its finally always releases the in-flight slot, including after
        // an exception or the early return under _gate.
        _ = Task.Run(() =>
        {
            bool recoveryCompleted = false;
            ExtendedDesktopEnableResult? extendedDesktopResult = null;
            try
            {
                // moved starts true, so a recovery that never attempts a move is not treated as a
                // failed move.
                bool moved = true;
                string detail = "not requested";
                bool attemptedConsoleMove = false;
                bool alreadyOnConsole = HeadlessDesktop.IsCurrentSessionAttachedToConsole;
                bool rdpEvidence = HeadlessDesktop.HasConfirmedRdpEvidence;
                // The cases are checked in order. Already on the console means only validation. A
                // requested move with force or confirmed RDP evidence is attempted unless
                // throttled. A requested move without evidence is skipped with a note.
                if (alreadyOnConsole)
                    detail = "already on console; validating interactive desktop";
                else if (moveRemoteSessionToConsole && (forceConsoleMove || rdpEvidence))
                {
                    if (consoleMoveThrottled)
                        detail = "automatic console move retry throttled; capture topology still refreshed";
                    else
                    {
                        attemptedConsoleMove = true;
                        moved = HeadlessDesktop.TryMoveCurrentSessionToConsole(requestElevation, forceConsoleMove, out detail);
                        // Only automatic attempts stamp the cooldown, so an elevated or forced
                        // move does not delay later automatic ones.
                        if (!requestElevation && !forceConsoleMove)
                            Interlocked.Exchange(ref _lastAutomaticConsoleMoveTick, Environment.TickCount64);
                    }
                }
                else if (moveRemoteSessionToConsole)
                    detail = "console move skipped: no confirmed RDP evidence";

                // The console must settle when the extended desktop is requested, or when a
                // console move was requested and was either attempted or already in effect. Either
                // way, a failed move skips the wait.
                bool requireConsoleSettled = moved &&
                    (enableExtendedDesktopAfterConsole || (moveRemoteSessionToConsole && (attemptedConsoleMove || alreadyOnConsole)));
                bool interactiveConsole = false, preferredVirtual = false;
                string consoleSettleDetail = "not required";
                if (requireConsoleSettled)
                {
                    // The extended-desktop activation is passed as a callback, so it runs once, as
                    // soon as the console desktop is first interactive and before the wait for the
                    // preferred virtual display.
                    recoveryCompleted = WaitForStableConsoleCaptureDesktop(
                        enableExtendedDesktopAfterConsole ? () =>
                        {
                            extendedDesktopResult = VirtualDisplayTools.BeginExtendedDesktop();
                            Log.Line($"independent display activation " +
                                $"success={extendedDesktopResult.Success} " +
                                $"status={extendedDesktopResult.Status} " +
                                $"detail={extendedDesktopResult.Detail}");
                        } : null,
                        enableExtendedDesktopAfterConsole,
                        out interactiveConsole,
                        out preferredVirtual,
                        out consoleSettleDetail);
                    Log.Line($"console stabilization ready={recoveryCompleted} " +
                        $"interactive={interactiveConsole} " +
                        $"preferredVirtual={preferredVirtual} " +
                        $"detail={consoleSettleDetail}");
                }
                else
                {
                    // With no console to wait for, there is a fixed 900 ms pause before monitors
                    // are enumerated again.
                    Thread.Sleep(900);
                }

                int total;
                bool preferredAvailable, selectedPreferred, nonRemote, desktopUsable;
                string preferredMonitorName;
                lock (_gate)
                {
                    if (_stopping) return;
                    RefreshMonitors();
                    total = _monitors.Count;
                    preferredAvailable = _monitors.Exists(static monitor => monitor.IsPreferredVirtual);
                    selectedPreferred = _selectedDisplay >= 0 && _selectedDisplay < _monitors.Count &&
                        _monitors[_selectedDisplay].IsPreferredVirtual;
                    preferredMonitorName = selectedPreferred ? _monitors[_selectedDisplay].DisplayName : "";
                    nonRemote = _monitors.Exists(IsUsableConsoleMonitor);
                    bool disconnected = HeadlessDesktop.IsDisconnectedRemoteSession;
                    // The desktop is usable only when the session is unlocked, not a disconnected
                    // remote session, and has at least one monitor. When settling was required,
                    // the settle must also have succeeded with a non-remote monitor present. A
                    // timed-out settle therefore leaves capture suspended and video stopped.
                    desktopUsable = !_sessionLocked && !disconnected &&
                        total > 0 && (!requireConsoleSettled || (recoveryCompleted && nonRemote));
                    // Seeing an interactive console clears the remembered confirmation of a remote
                    // disconnect.
                    if (requireConsoleSettled && interactiveConsole)
                        HeadlessDesktop.ClearCurrentSessionRemoteDisconnectConfirmation();
                    _displayRecoveryCaptureSuspended = !desktopUsable;
                    _injector.ResetSession();
                    if (desktopUsable) AdaptiveVideo?.RefreshProbe();
                    // The encode profile and capture region are re-applied for the new monitor set
                    // before video restarts. Geometry and the display list are then resent so the
                    // deck sees the new layout.
                    if (_active != Origin.None) ApplyEncodeProfile(_active);
                    ApplyCaptureRegion();
                    if (_streaming && desktopUsable) StartVideo();
                    if (_active != Origin.None && _cipher != null)
                    {
                        SendGeometry(VideoViewport.Fullscreen, _focusCropRect != null);
                        SendDisplayList();
                        NoteRdpCaptureLocked();
                    }
                }
                Log.Line($"display recovery reason={reason} moved={moved} detail={detail} " +
                    $"console={consoleSettleDetail} monitors={total} nonRemote={nonRemote} " +
                    $"desktopUsable={desktopUsable}");

                // Only describe the console move when work was actually dispatched to `console`. After an RDP disconnect the session id is already Console, so this no-op request must stay silent.
                if (attemptedConsoleMove && moved && recoveryCompleted && !requestElevation && !forceConsoleMove)
                    OnUserNotice?.Invoke("已将 Windows 桌面转到本机控制台以便 iPad 采集画面；本机屏幕现在会显示该桌面。");
                // Unlike the local notice above, the deck is also told about forced or elevated
                // moves.
                if (attemptedConsoleMove && moved && recoveryCompleted)
                    NotifyDeck(HostNoticeSeverity.Info, HostNoticeCode.MovedToConsole,
                        "已将 Windows 桌面转到本机控制台；本机屏幕现在会显示该桌面，画面即将恢复。");
                // Only the first matching status applies, in this order: settle failure, failed
                // move, no monitors, extended-desktop outcome, then a missing virtual display
                // after an extended-desktop request.
                if (requireConsoleSettled && !recoveryCompleted)
                {
                    string message = enableExtendedDesktopAfterConsole && extendedDesktopResult != null &&
                        !extendedDesktopResult.Success
                        ? $"独立显示启用失败：{extendedDesktopResult.Detail}"
                        : "已退出 RDP，但 Console 的默认输入桌面或本地/虚拟显示器未在 " +
                          "12 秒内稳定；" +
                          "视频和输入已安全暂停。请确认显示器/虚拟显示驱动已启用后，从托盘再次修复。";
                    SetStatus(message);
                    NotifyDeck(HostNoticeSeverity.Warning, HostNoticeCode.Generic, message);
                }
                else if (attemptedConsoleMove && !moved)
                {
                    SetStatus("RDP 已断开，但无法自动转到 Console。请从托盘运行“修复断开的 RDP / 无头会话”并允许管理员授权。");
                    NotifyDeck(HostNoticeSeverity.Warning, HostNoticeCode.Generic,
                        $"无法把 Windows 会话转到本机控制台（{detail}）。请在电脑上从托盘运行“修复断开的 RDP / 无头会话”并允许管理员授权。");
                }
                else if (total == 0)
                {
                    SetStatus("未检测到显示器。此电脑需要安装虚拟显示器驱动或连接 HDMI 虚拟显示器。");
                    NotifyDeck(HostNoticeSeverity.Warning, HostNoticeCode.Generic,
                        "电脑上没有检测到显示器，无法采集画面；需要安装虚拟显示器驱动或连接 HDMI 虚拟显示器。");
                }
                else if (enableExtendedDesktopAfterConsole && extendedDesktopResult != null)
                {
                    // The preferred virtual monitor may be selected, present but not selected, or
                    // absent. When it is absent, the listed topology and activation statuses
                    // report the failure detail; any other status reports that no active driver
                    // was found.
                    string extendedMessage = selectedPreferred
                        ? "iPad 独立显示已启用：" + preferredMonitorName
                        : preferredAvailable
                            ? "检测到 Virtual Display Driver，但尚未成功选为 MacPad 画面；已保持原显示器，请重试一次。"
                            : extendedDesktopResult.Status == ExtendedDesktopEnableStatus.TopologyFailed ||
                              extendedDesktopResult.Status == ExtendedDesktopEnableStatus.TopologyUnstable ||
                              extendedDesktopResult.Status == ExtendedDesktopEnableStatus.NoActivePath ||
                              extendedDesktopResult.Status == ExtendedDesktopEnableStatus.ActivationFailed ||
                              extendedDesktopResult.Status == ExtendedDesktopEnableStatus.VerificationFailed
                                ? "独立显示启用失败：" + extendedDesktopResult.Detail
                                : "未检测到活动的 Virtual Display Driver；已恢复原显示器，请在驱动控制器中启用并重新加载驱动后重试。";
                    SetStatus(extendedMessage);
                }
                else if (_preferVirtualDisplay && !preferredAvailable &&
                    reason.Contains("extended desktop enabled", StringComparison.Ordinal))
                    SetStatus("未检测到 MacPad 虚拟显示器；请先安装并启用 Virtual Display Driver，再重试扩展桌面。");
            }
            catch (Exception recoveryError)
            {
                Log.Line($"display recovery failed reason={reason}: {recoveryError.GetType().Name}: {recoveryError.Message}");
                lock (_gate)
                {
                    // After an exception, capture stays suspended when a console move was
                    // requested or the session is a disconnected remote one. Video is not
                    // restarted here in either case.
                    _displayRecoveryCaptureSuspended = moveRemoteSessionToConsole ||
                        HeadlessDesktop.IsDisconnectedRemoteSession;
                    _injector.ResetSession();
                }
                SetStatus("显示环境恢复失败：" + recoveryError.Message);
            }
            finally
            {
                // recoveryCompleted is true only after a successful console settle, which lets the
                // completion step drop a redundant follow-up.
                CompleteDisplayRecoveryRequest(recoveryCompleted);
            }
        });
    }

    /// <summary>
    /// Waits until the Console desktop is interactive and the non-remote monitor topology reads the same on two
    /// consecutive samples (and, when requested, includes the preferred virtual display).
    /// </summary>
    private bool WaitForStableConsoleCaptureDesktop(Action? onInteractiveConsoleReady, bool waitForPreferredVirtual,
        out bool interactiveConsoleObserved, out bool preferredVirtualObserved, out string detail)
    {
        interactiveConsoleObserved = false;
        preferredVirtualObserved = false;
        detail = "Console desktop did not become ready";
        // Polls with doubling sleeps (120, 240, 480, 960, then capped at 1500 ms) until the
        // deadline.
        long deadline = Environment.TickCount64 + ConsoleDesktopStabilizationTimeoutMs;
        int wait = 120;
        int stableSamples = 0;
        string? previousTopology = null;
        string? previousDetail = null;
        bool activationDispatched = false;
        bool topologyObserved = false;
        while (!_stopping)
        {
            if (HeadlessDesktop.TryGetInteractiveConsoleDesktop(out string interactiveDetail))
            {
                interactiveConsoleObserved = true;
                // The callback runs at most once: on the first interactive sample, even if later
                // samples lose the interactive desktop.
                if (!activationDispatched && onInteractiveConsoleReady != null)
                {
                    activationDispatched = true;
                    onInteractiveConsoleReady();
                }
                List<MonitorInfo> monitors = Monitors.Enumerate();
                string topology = NonRemoteTopologySignature(monitors);
                bool preferred = monitors.Exists(monitor => IsUsableConsoleMonitor(monitor) &&
                    monitor.IsPreferredVirtual);
                // An empty signature means there is no usable non-remote monitor, which resets the
                // streak.
                if (topology.Length == 0)
                {
                    stableSamples = 0;
                    previousTopology = null;
                    topologyObserved = false;
                    preferredVirtualObserved = false;
                    detail = interactiveDetail + "; no active non-remote monitor";
                }
                else
                {
                    topologyObserved = true;
                    // Counts consecutive identical signatures: samples A, A, B give streaks 1, 2,
                    // 1.
                    stableSamples = string.Equals(topology, previousTopology, StringComparison.Ordinal)
                        ? stableSamples + 1 : 1;
                    previousTopology = topology;
                    detail = $"{interactiveDetail}; topology={topology}; " +
                        $"stableSamples={stableSamples}; " +
                        $"preferredVirtual={preferred}";
                    // Success needs ConsoleDesktopStableSamples matching samples and, when
                    // requested, a usable preferred virtual monitor.
                    if (stableSamples >= ConsoleDesktopStableSamples && (!waitForPreferredVirtual || preferred))
                    {
                        preferredVirtualObserved = preferred;
                        return true;
                    }
                }
            }
            else
            {
                // Losing the interactive desktop resets the streak but not topologyObserved.
                stableSamples = 0;
                previousTopology = null;
                detail = interactiveDetail;
            }
            // Logs only when the detail text changes, which keeps repeated identical samples out
            // of the log.
            if (!string.Equals(previousDetail, detail, StringComparison.Ordinal))
            {
                Log.Line("console stabilization waiting: " + detail);
                previousDetail = detail;
            }
            long remaining = deadline - Environment.TickCount64;
            if (remaining <= 0) break;
            // The last sleep is shortened to the time remaining, so the loop ends close to the
            // deadline.
            Thread.Sleep((int)Math.Min(wait, remaining));
            wait = Math.Min(1500, wait * 2);
        }
        if (_stopping) detail = "host is stopping";
        else if (topologyObserved && stableSamples >= ConsoleDesktopStableSamples) detail += "; preferred virtual display was not confirmed before timeout; using stable Console fallback";
        // After a timeout, this still returns true when a stable topology was seen but the
        // preferred virtual display never appeared. That is the stable console fallback, and it
        // can only happen when waitForPreferredVirtual is set.
        return !_stopping && topologyObserved && stableSamples >= ConsoleDesktopStableSamples;
    }

    /// <summary>
    /// Remote monitors and monitors of zero size are excluded.
    /// </summary>
    private static bool IsUsableConsoleMonitor(MonitorInfo monitor) =>
        !monitor.IsRemote && monitor.Width > 0 && monitor.Height > 0;

    /// <summary>
    /// Each entry is key@left,top,widthxheight. Entries are sorted case-insensitively so
    /// enumeration order does not change the signature.
    /// </summary>
    private static string NonRemoteTopologySignature(IReadOnlyList<MonitorInfo> monitors)
    {
        var entries = new List<string>();
        foreach (MonitorInfo monitor in monitors)
        {
            if (!IsUsableConsoleMonitor(monitor)) continue;
            entries.Add($"{monitor.StableKey}@{monitor.Left},{monitor.Top}," +
                $"{monitor.Width}x{monitor.Height}");
        }
        entries.Sort(StringComparer.OrdinalIgnoreCase);
        return string.Join(";", entries);
    }

    /// <summary>
    /// All pending state is taken and cleared under the gate. A request arriving after this starts
    /// its own run instead of joining the finished one.
    /// </summary>
    private void CompleteDisplayRecoveryRequest(bool stableConsoleTopology)
    {
        bool runNext;
        bool nextConsole;
        bool nextAdmin;
        bool nextForce;
        bool nextExtended;
        string nextReason;
        lock (_displayRecoveryRequestGate)
        {
            _displayRecoveryInFlight = 0;
            runNext = _displayRecoveryPending;
            nextConsole = _pendingDisplayMoveToConsole;
            nextAdmin = _pendingDisplayRequestElevation;
            nextForce = _pendingDisplayForceConsoleMove;
            nextExtended = _pendingDisplayEnableExtendedDesktop;
            nextReason = _pendingDisplayRecoveryReason;
            _displayRecoveryPending = false;
            _pendingDisplayMoveToConsole = false;
            _pendingDisplayRequestElevation = false;
            _pendingDisplayForceConsoleMove = false;
            _pendingDisplayEnableExtendedDesktop = false;
            _pendingDisplayRecoveryReason = "";
        }
        // A follow-up made only of a plain "display settings changed" notification is dropped
        // after a stable console settle, because that settle already saw the final topology. The
        // reason must match exactly.
        if (stableConsoleTopology && runNext && !nextConsole && !nextAdmin && !nextForce && !nextExtended &&
            string.Equals(nextReason, "display settings changed", StringComparison.Ordinal))
        {
            Log.Line("display recovery coalesced: stable Console topology already satisfied pending display-settings notification");
            runNext = false;
        }
        // Starts the merged follow-up from this worker thread. It claims the in-flight slot again
        // and starts a worker of its own.
        if (runNext)
            RecoverDisplayEnvironment(nextConsole, nextAdmin, nextReason, nextForce, nextExtended);
    }
    /// <summary>
    /// Pinned apps come first, in pin order, each matched by executable path (case-insensitive) to
    /// at most one window. A matched window is removed so it is not listed twice. Unmatched pins
    /// get pid 0 and are never foreground. The remaining windows follow, with a cap of 24 entries
    /// overall.
    /// </summary>
    private static List<RunningAppInfo> SnapshotRunningApps()
    {
        var windows = WindowManager.EnumerateApps(maxApps: 24);
        var apps = new List<RunningAppInfo>();
        foreach (PinnedApp pinned in WindowManager.EnumeratePinnedApps(maxApps: 24))
        {
            int matching = pinned.TargetPath.Length == 0 ? -1 : windows.FindIndex(window =>
                string.Equals(window.ExePath, pinned.TargetPath, StringComparison.OrdinalIgnoreCase));
            if (matching >= 0)
            {
                AppWindow match = windows[matching];
                apps.Add(new RunningAppInfo(match.Pid, WindowManager.AppDisplayName(match),
                    WindowManager.LaunchIdentifier(pinned.ShortcutPath), match.Foreground,
                    WindowManager.AppIconPng(match.ExePath)));
                windows.RemoveAt(matching);
            }
            else
            {
                // A live process is preferable, but a live Dock icon must still be actionable before its window exists.
                string iconSource = pinned.TargetPath.Length > 0 ? pinned.TargetPath : pinned.ShortcutPath;
                apps.Add(new RunningAppInfo(0, pinned.Name, WindowManager.LaunchIdentifier(pinned.ShortcutPath),
                    false, WindowManager.AppIconPng(iconSource)));
            }
            if (apps.Count >= 24) return apps;
        }
        foreach (AppWindow window in windows)
        {
            apps.Add(RunningAppInfoForWindow(window));
            if (apps.Count >= 24) break;
        }
        return apps;
    }

    private static RunningAppInfo RunningAppInfoForWindow(AppWindow window)
    {
        // A window without an executable path gets the id "hwnd:" plus its handle.
        // HandleActivateApp parses it back, and AppIconForIdentifier returns no icon for it.
        string identifier = window.ExePath.Length > 0 ? window.ExePath : $"hwnd:{window.Handle}";
        return new RunningAppInfo(window.Pid, WindowManager.AppDisplayName(window), identifier, window.Foreground,
            WindowManager.AppIconPng(window.ExePath));
    }

    /// <summary>Enumerates the taskbar snapshot on a worker and sends it on the live link. Call with _gate HELD only to start it.</summary>
    private void SendRunningAppsAsync()
    {
        // The channel is captured on the calling thread so the worker can later tell whether the
        // link was replaced.
        var channel = ActiveChannel;
        if (channel == null) return;
        bool iconsOnDemand = AppIconsOnDemandNegotiated;
        _ = Task.Run(() =>
        {
            try
            {
                List<RunningAppInfo> apps = SnapshotRunningApps();
                // The ids are stored only while the same channel is still active, so icon requests
                // are checked against what this link was actually sent.
                var announcedIds = new HashSet<string>(StringComparer.Ordinal);
                foreach (RunningAppInfo app in apps) announcedIds.Add(app.BundleIdentifier);
                RunningApps message = new(AppIconPublication.Prepare(apps, iconsOnDemand));
                lock (_gate)
                {
                    // A snapshot built for a link that has since been replaced is dropped.
                    if (ActiveChannel != channel) return;
                    _announcedAppIds = announcedIds;
                }
                channel.Send(message);
            }
            catch { }
        });
    }

    private bool AppIconsOnDemandNegotiated => AppIconPublication.IconsOnDemand(_clientCapabilities, AdvertisedCapabilities);

    /// <summary>Answers a lazy client request after its RUNNING_APPS response has already arrived.</summary>
    private void SendAppIconsAsync(List<string> appIds)
    {
        var channel = ActiveChannel;
        if (channel == null || !AppIconsOnDemandNegotiated) return;
        // The set's reference is taken now; a later snapshot assigns a new set instead of changing
        // this one.
        var announced = _announcedAppIds;
        _ = Task.Run(() =>
        {
            try
            {
                // Only ids from the last announced snapshot are answered.
                foreach (AppIcons message in AppIconPublication.Answer(appIds, announced.Contains, AppIconForIdentifier))
                    channel.Send(message);
            }
            catch { }
        });
    }

    private static byte[]? AppIconForIdentifier(string appId)
    {
        // A launch identifier maps to a shortcut. Its icon comes from the shortcut's target
        // executable, or from the shortcut itself when there is no target.
        if (WindowManager.IsLaunchIdentifier(appId))
        {
            string shortcut = WindowManager.ShortcutPathFromLaunchIdentifier(appId);
            string executable = WindowManager.ResolveShortcutTarget(shortcut);
            return WindowManager.AppIconPng(executable.Length > 0 ? executable : shortcut);
        }
        if (appId.StartsWith("hwnd:", StringComparison.Ordinal)) return null;
        return WindowManager.AppIconPng(appId);
    }

    /// <summary>Activates the running window backing a snapshot tile and restacks it, retrying briefly if it vanished.</summary>
    private void HandleActivateApp(uint pid, string bundleIdentifier, int attempt = 0)
    {
        if (WindowManager.IsLaunchIdentifier(bundleIdentifier))
        {
            HandlePinnedAppActivation(bundleIdentifier, attempt);
            return;
        }
        // An "hwnd:" id gives the window handle directly; any other id falls back to the main
        // window of the pid.
        IntPtr window = bundleIdentifier.StartsWith("hwnd:", StringComparison.Ordinal) &&
            long.TryParse(bundleIdentifier.AsSpan(5), out long stableHandle)
            ? new IntPtr(stableHandle)
            : WindowManager.FindMainWindow(pid);
        if (window == IntPtr.Zero) return;  // It exited since the snapshot — the next one will say so
        bool activated = WindowManager.Activate(window);
        // Up to two retries 300 ms apart, each taking _gate on a timer thread. A new retry
        // disposes the previous timer, so only one is ever pending.
        if (!activated && attempt < 2)
        {
            _activateRetryTimer?.Dispose();
            _activateRetryTimer = new Timer(_ => { lock (_gate) HandleActivateApp(pid, bundleIdentifier, attempt + 1); },
                null, 300, Timeout.Infinite);
            return;
        }
        // While focus mode is on, it follows the window that was just activated.
        if (activated && _focusMode is { Enabled: true })
        {
            _focusWindow = window;
            ApplyFocusLayout(window);
        }
        // The snapshot is resent after every outcome, including a failed activation, so the deck
        // shows the current foreground.
        SendRunningAppsAsync();
    }

    private void HandlePinnedAppActivation(string launchIdentifier, int attempt)
    {
        string shortcutPath = WindowManager.ShortcutPathFromLaunchIdentifier(launchIdentifier);
        string executablePath = WindowManager.ResolveShortcutTarget(shortcutPath);
        IntPtr window = WindowManager.FindMainWindowByExecutable(executablePath);
        // The shortcut is launched only on the first attempt with no window. A failed launch only
        // refreshes the snapshot.
        if (window == IntPtr.Zero && attempt == 0 && !WindowManager.LaunchPinnedShortcut(shortcutPath))
        {
            SendRunningAppsAsync();
            return;
        }
        // For a shortcut with no declared executable, a launched app normally becomes foreground rather than
        // matching the Dock label.
        if (window == IntPtr.Zero && executablePath.Length == 0 && attempt > 0)
            window = WindowManager.Foreground();
        // Up to six retries 350 ms apart, about 2.1 s in total.
        if (window == IntPtr.Zero && attempt < 6)
        {
            // The Dock click is acknowledged immediately; retry as the fresh process creates its main window.
            _activateRetryTimer?.Dispose();
            _activateRetryTimer = new Timer(_ => { lock (_gate) HandlePinnedAppActivation(launchIdentifier, attempt + 1); },
                null, 350, Timeout.Infinite);
            return;
        }
        if (window != IntPtr.Zero && WindowManager.Activate(window) && _focusMode is { Enabled: true })
        {
            _focusWindow = window;
            ApplyFocusLayout(window);
        }
        SendRunningAppsAsync();
    }

    /// <summary>
    /// Requests crop-framing for the frontmost window.
    /// </summary>
    private void HandleWindowFocusMode(WindowFocusMode mode)
    {
        // A repeated request is ignored only when its configuration matches and the running state
        // already fits: disabled, or enabled with the poll timer running.
        bool sameRequest = _focusMode?.HasSameConfigurationAs(mode) == true;
        bool sameRunningState = !mode.Enabled || _focusTimer != null;
        if (sameRequest && sameRunningState) return;
        _focusTimer?.Dispose(); _focusTimer = null;
        StopFocusSettle();
        _focusRequestedRect = null;
        _focusSettleExpansionAttempted = false;
        _focusSettleExpansionWriteAttempts = 0;
        _focusMode = mode;
        // The new generation is passed to ApplyFocusLayout and StartFocusSettle along with the
        // window.
        long generation = ++_focusGeneration;
        // Disabling restores saved window placements, clears the crop and sends fullscreen
        // geometry.
        if (!mode.Enabled)
        {
            _focusWindow = IntPtr.Zero;
            _focusSentRect = null;
            _focusRelayoutPending = false;
            _focusPointerCenteredWindow = IntPtr.Zero;
            RestoreFocusedWindowPlacements();
            ClearFocusCropLocked(restart: true);
            SendGeometry(VideoViewport.Fullscreen, captureSourceIsWindow: false);
            return;
        }
        _focusWindow = WindowManager.Foreground();
        ApplyFocusLayout(_focusWindow, generation);
        // Polls every 500 ms, starting 500 ms from now; each tick takes _gate.
        _focusTimer = new Timer(_ => { lock (_gate) FocusTick(); }, null, 500, 500);
    }

    /// <summary>
    /// Checks in priority order: a new foreground window, then a pending relayout, then a settle
    /// still running, and finally a window rect that moved past the 8-unit tolerance, which starts
    /// a new settle.
    /// </summary>
    private void FocusTick()
    {
        if (_focusMode is not { Enabled: true } mode) return;
        IntPtr foreground = WindowManager.Foreground();
        if (foreground != IntPtr.Zero && foreground != _focusWindow)
        {
            _focusWindow = foreground;
            ApplyFocusLayout(foreground, _focusGeneration);
            return;
        }
        if (_focusRelayoutPending)
        {
            ApplyFocusLayout(_focusWindow, _focusGeneration);
            return;
        }
        if (_focusSettleTimer != null) return;
        var current = WindowManager.WindowRect(_focusWindow);
        if (current == null) return;
        if (_focusSentRect == null || RectChanged(current.Value, _focusSentRect.Value, 8))
            StartFocusSettle(_focusGeneration);
    }
}
