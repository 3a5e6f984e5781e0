/*
 * Lays out a focused client window on the selected monitor's work area at a DPI-scaled target
 * size. It then polls that window on a timer until its rectangle settles, and it may ask once more
 * for a larger size with the same aspect ratio if the window came out smaller than requested. The
 * settled rectangle is sent to the client either as a viewport or as a capture crop. A focus
 * generation counter makes stale layout calls and timer ticks give up, and _focusSentRect holds
 * the last rectangle sent, which the settle loop and the crop-mode switch reuse. The same partial
 * also switches displays, handles window-control actions and bitrate hints, routes input through
 * sequence dedupers and barriers, and publishes encoder parameter sets filtered by capture-session
 * and format generations.
 */
using System;
using System.Collections.Generic;
using MacPad.Core;
using MacPad.Host.Input;
using MacPad.Host.Native;
using MacPad.Host.Video;

namespace MacPad.Host.Session;

public sealed partial class HostController
{
    private void ApplyFocusLayout(nint hWnd, long? requestedGeneration = null)
    {
        // A null requested generation means the current one, so only callers that pass an older
        // generation are turned away; for example, a layout queued under generation 4 does nothing
        // once focus has moved on to generation 5.
        long generation = requestedGeneration ?? _focusGeneration;
        if (generation != _focusGeneration) return;
        if (hWnd == IntPtr.Zero || _focusMode is not { Enabled: true }) return;
        if (_selectedDisplay < 0 || _selectedDisplay >= _monitors.Count) return;
        var mon = _monitors[_selectedDisplay];
        // Any pending relayout request is cleared once the guards pass, before any window is
        // touched.
        _focusRelayoutPending = false; // a fresh layout attempt supersedes a (former) repair request

        // A work dimension of 0 or 1 is treated as unreported, and the full monitor bounds are
        // used instead; the left edge follows the width test and the top edge follows the height
        // test, each on its own.
        int workW = mon.WorkWidth > 1 ? mon.WorkWidth : mon.Width;
        int workH = mon.WorkHeight > 1 ? mon.WorkHeight : mon.Height;
        int workL = mon.WorkWidth > 1 ? mon.WorkLeft : mon.Left;
        int workT = mon.WorkHeight > 1 ? mon.WorkTop : mon.Top;
        // The target size in points is first scaled by the monitor's DPI (see FocusTargetPixels)
        // and then fitted into the work area.
        FocusSize size = FocusGeometry.AspectFit(
            FocusTargetPixels(_focusMode, mon),
            new FocusSize(workW, workH));
        // One round per axis so every consumer (window rect, geometry message, log line)
        // reports the exact same integers instead of re-deriving them from floats.
        int winW = Math.Max(1, (int)Math.Round(size.Width));
        int winH = Math.Max(1, (int)Math.Round(size.Height));
        // TryStartFocusExpansion compares the live window against this requested size to decide
        // whether the window manager shrank it.
        _focusRequestedRect = (workL, workT, winW, winH);

        Log.Line($"focus layout target={_focusMode.TargetWidth}x{_focusMode.TargetHeight}pt " +
                 $"orientation={_focusMode.ClientOrientation} dpi={mon.DpiScale:0.##}x " +
                 $"work={workW}x{workH} window={winW}x{winH}px generation={generation}");
        // These four fields are reset here because StopFocusSettle leaves the expansion flags
        // alone, so each new layout gets its own expansion budget.
        _focusSettleLastObservedRect = null;
        _focusSettleStableObservationCount = 0;
        _focusSettleExpansionAttempted = false;
        _focusSettleExpansionWriteAttempts = 0;

        // The placement is captured only on the first layout of a window, so
        // RestoreFocusedWindowPlacements brings back the user's layout and not an earlier focus
        // layout.
        if (!_focusSavedPlacements.ContainsKey(hWnd))
        {
            var savedPlacement = WindowManager.CaptureWindowPlacement(hWnd);
            if (savedPlacement is not null) _focusSavedPlacements[hWnd] = savedPlacement;
        }

        // When the layout write succeeds, the exact rectangle is measured later by the settle
        // loop. When it fails, the window's current rectangle is sent at once and no settle loop
        // starts.
        if (WindowManager.LayoutWindow(hWnd, workL, workT, winW, winH))
        {
            // A full-screen geometry message goes out only while nothing has been sent yet; after
            // that, viewport updates come from the settle loop.
            if (!_focusSentRect.HasValue)
                SendGeometry(VideoViewport.Fullscreen);
            // Only the first attachment to this window warps the pointer.
            CenterFocusPointerOnce(hWnd, (workL, workT, winW, winH));
            StartFocusSettle(generation);
        }
        else if (WindowManager.WindowRect(hWnd) is { } actual)
        {
            // Fallback path: the window keeps whatever rectangle it already has, and the client is
            // shown exactly that.
            SendFocusViewport(actual);
            CenterFocusPointerOnce(hWnd, actual);
        }
    }

    /// <summary>Warp the cursor to the centre of the viewport the client is showing — once per
    /// window.</summary>
    private void CenterFocusPointerOnce(nint hWnd, (int X, int Y, int W, int H) rect)
    {
        // The pointer is moved once for each focused window; focusing a different handle allows
        // one more move.
        if (_focusPointerCenteredWindow == hWnd) return;
        _focusPointerCenteredWindow = hWnd;
        // The pointer is centred on the viewport frame derived from the rectangle, not on the raw
        // window rectangle, and each side is at least 1 pixel so the injector never gets an empty
        // area.
        var frame = FocusViewportFrame(rect);
        _injector.CenterPointerInRect((int)Math.Round(frame.X), (int)Math.Round(frame.Y),
            Math.Max(1, (int)Math.Round(frame.Width)), Math.Max(1, (int)Math.Round(frame.Height)));
    }

    private void RestoreFocusedWindowPlacements()
    {
        // Every saved placement is restored and the dictionary is then emptied, so the next focus
        // session captures fresh placements.
        foreach (var entry in _focusSavedPlacements)
            WindowManager.RestoreWindowPlacement(entry.Key, entry.Value);
        _focusSavedPlacements.Clear();
    }

    private void StartFocusSettle(long generation)
    {
        // Only one settle timer exists at a time; starting a new loop disposes the old one.
        StopFocusSettle();
        _focusSettleLastObservedRect = null;
        _focusSettleStableObservationCount = 0;
        // At least one short expansion attempt is budgeted immediately. More movement, or rejected
        // exact rects, extends up to a 12-tick cap without invoking the settle callback inline.
        _focusSettleAttemptsRemaining = 12; // 12 × 100 ms = 1.2 s
        // The timer is declared before it is built so the callback can compare itself with
        // _focusSettleTimer. A tick from a disposed timer, or one that runs before the field is
        // assigned below, returns without doing anything.
        System.Threading.Timer? timer = null;
        timer = new System.Threading.Timer(_ =>
        {
            lock (_gate)
            {
                if (!ReferenceEquals(_focusSettleTimer, timer)) return; // superseded or stopped
                // A newer focus generation or disabled focus ends the loop for good, rather than
                // letting it sample a window that is no longer the focus target.
                if (generation != _focusGeneration || _focusMode is not { Enabled: true })
                {
                    StopFocusSettle();
                    return;
                }
                bool continuing = false;
                if (WindowManager.WindowRect(_focusWindow) is { } live)
                {
                    // Two samples count as the same window when no coordinate moves by more than 2
                    // pixels; for example, 100,100,800,600 followed by 101,100,802,600 adds to the
                    // stable count, while any larger move sets it back to zero.
                    if (_focusSettleLastObservedRect is { } previousObservation
                        && !RectChanged(live, previousObservation, tolerance: 2))
                    {
                        _focusSettleStableObservationCount++;
                    }
                    else
                    {
                        _focusSettleStableObservationCount = 0;
                    }
                    _focusSettleLastObservedRect = live;
                    // Expansion is tried first on every tick. Once it starts, the remaining budget
                    // is raised to at least 12 ticks so the window has time to settle at its new
                    // size.
                    if (TryStartFocusExpansion(live))
                    {
                        // Wait for the window to stabilize around the larger size.
                        _focusSettleAttemptsRemaining = Math.Max(_focusSettleAttemptsRemaining, 12);
                    }
                    else
                    {
                        // Three stable counts means four samples in a row within tolerance, which
                        // is about 300 ms at the 100 ms period.
                        bool stabilized = _focusSettleStableObservationCount >= 3;
                        // Exactly one write attempted with no expansion recorded means
                        // LayoutWindow refused the expanded rectangle. The skip paths in
                        // TryStartFocusExpansion set the count to 2, so they never look like this
                        // case, and the loop keeps running so a second write can be tried.
                        bool expansionWriteRejected =
                            !_focusSettleExpansionAttempted && _focusSettleExpansionWriteAttempts == 1;
                        continuing = !stabilized || expansionWriteRejected;
                        // Re-send only after stability has been observed; a rejected expansion
                        // keeps the watcher running without sending.
                        if (stabilized && !expansionWriteRejected
                            && (_focusSentRect is null
                                || RectChanged(live, _focusSentRect.Value, tolerance: 1)))
                        {
                            // After settling, the viewport is sent again only if nothing has been
                            // sent yet or the live rectangle differs from the last one sent by
                            // more than 1 pixel on some coordinate.
                            SendFocusViewport(live);
                        }
                    }
                }
                // When the budget runs out while still unsettled or rejected, 4 more ticks (about
                // 400 ms) are granted, and this repeats as long as that holds. If the window
                // rectangle cannot be read, continuing stays false and the loop stops when the
                // budget runs out.
                if (--_focusSettleAttemptsRemaining <= 0)
                {
                    if (continuing)
                    {
                        _focusSettleAttemptsRemaining = 4;
                        return;
                    }
                    StopFocusSettle();
                }
            }
        }, null, dueTime: 60, period: 100);
        _focusSettleTimer = timer;
    }

    private bool TryStartFocusExpansion((int X, int Y, int W, int H) constrained)
    {
        // Expansion is considered only once per layout, only after the window has settled, and
        // only if it differs from the requested size by more than 24 pixels on some axis; for
        // example, requested 1200x900 against a live 1100x825 (off by 100 and 75) goes ahead.
        if (_focusSettleExpansionAttempted || _focusSettleExpansionWriteAttempts >= 2
            || _focusSettleStableObservationCount < 3
            || _focusRequestedRect is not (_, _, var requestedW, var requestedH)
            || (Math.Abs(constrained.W - requestedW) <= 24 && Math.Abs(constrained.H - requestedH) <= 24)
            || _focusMode is not { Enabled: true } || _selectedDisplay < 0 || _selectedDisplay >= _monitors.Count)
        {
            return false;
        }

        var monitor = _monitors[_selectedDisplay];
        // Same work-area fallback as ApplyFocusLayout, so the expanded window lines up with the
        // original placement.
        int workW = monitor.WorkWidth > 1 ? monitor.WorkWidth : monitor.Width;
        int workH = monitor.WorkHeight > 1 ? monitor.WorkHeight : monitor.Height;
        int workL = monitor.WorkWidth > 1 ? monitor.WorkLeft : monitor.Left;
        int workT = monitor.WorkHeight > 1 ? monitor.WorkTop : monitor.Top;
        // A size matching the target's aspect ratio is derived from the constrained size, the
        // target pixels and the work area; a null result means there is no size worth asking for.
        var fittedConstrainedSize = FocusGeometry.AspectMatchedContainingSize(
            new FocusSize(constrained.W, constrained.H), FocusTargetPixels(_focusMode, monitor),
            new FocusSize(workW, workH));
        if (fittedConstrainedSize is not { } expanded)
        {
            Log.Line($"focus expansion skipped reason=minimum-cannot-fit constrained={constrained.W}x{constrained.H} " +
                     $"work={workW}x{workH}");
            // This size contains no acceptable whole-pixel companion; never ask Windows for an
            // arbitrary clipped over-size answer as a substitute.
            _focusSettleExpansionWriteAttempts = 2;
            return false;
        }
        int expandedW = Math.Max(1, (int)Math.Round(expanded.Width));
        int expandedH = Math.Max(1, (int)Math.Round(expanded.Height));
        // If the expanded size is within 2 pixels of what was already requested, a second request
        // would just repeat the first.
        if (Math.Abs(expandedW - requestedW) <= 2 && Math.Abs(expandedH - requestedH) <= 2)
        {
            _focusSettleExpansionWriteAttempts = 2;
            return false;
        }
        // If the expanded rectangle matches the current one within 2 pixels, writing it would
        // change nothing.
        if (!RectChanged((workL, workT, expandedW, expandedH), constrained, tolerance: 2))
        {
            _focusSettleExpansionWriteAttempts = 2;
            return false;
        }

        // The attempt is counted before the write, so a refused write leaves the count at 1 with
        // no expansion recorded, which the settle loop reads as a rejection.
        _focusSettleExpansionWriteAttempts++;
        if (!WindowManager.LayoutWindow(_focusWindow, workL, workT, expandedW, expandedH))
        {
            return false;
        }

        Log.Line($"focus expansion requested constrained={constrained.W}x{constrained.H} " +
                 $"requested={requestedW}x{requestedH} expanded={expandedW}x{expandedH}");
        _focusSettleExpansionAttempted = true;
        // The next sample must prove a materially different rect.
        _focusSettleLastObservedRect = null;
        _focusSettleStableObservationCount = 0;
        return true;
    }

    /// <summary>
    /// Converts the mode's target size from points to physical pixels using the monitor's DPI
    /// scale.
    /// </summary>
    private static FocusSize FocusTargetPixels(WindowFocusMode mode, MonitorInfo monitor) =>
        FocusTargetScaling.PixelTarget(new FocusSize(mode.TargetWidth, mode.TargetHeight), monitor.DpiScale);

    private void StopFocusSettle()
    {
        // The expansion flags are left as they are here; only ApplyFocusLayout resets them.
        _focusSettleTimer?.Dispose();
        _focusSettleTimer = null;
        _focusSettleAttemptsRemaining = 0;
        _focusSettleLastObservedRect = null;
        _focusSettleStableObservationCount = 0;
    }

    /// <summary>
    /// A coordinate that differs by exactly the tolerance still counts as unchanged; with tolerance
    /// 2, a width of 800 against 802 is unchanged, while 800 against 803 is changed.
    /// </summary>
    private static bool RectChanged((int X, int Y, int W, int H) lhs,
        (int X, int Y, int W, int H) rhs, int tolerance) =>
        Math.Abs(lhs.X - rhs.X) > tolerance || Math.Abs(lhs.Y - rhs.Y) > tolerance
        || Math.Abs(lhs.W - rhs.W) > tolerance || Math.Abs(lhs.H - rhs.H) > tolerance;

    private void SendFocusViewport((int X, int Y, int W, int H) rect)
    {
        if (_selectedDisplay < 0 || _selectedDisplay >= _monitors.Count) return;
        var mon = _monitors[_selectedDisplay];
        // The rectangle is recorded before either branch runs, so the settle loop's comparison and
        // SetFocusCropEncoding's re-send both see it even when a crop is applied.
        _focusSentRect = rect;
        var window = FocusViewportFrame(rect);
        // A crop is tried first. If it does not apply, any existing crop is cleared with a capture
        // restart, and the viewport is then expressed relative to the full monitor bounds.
        if (FocusCropAppliesLocked && TryApplyFocusCropLocked(window))
            return;
        if (_focusCropRect.HasValue)
            ClearFocusCropLocked(restart: true);
        SendGeometry(FocusGeometry.Viewport(window, new FocusRect(mon.Left, mon.Top, mon.Width, mon.Height), 40));
    }

    /// <summary>Switch the crop-encoding policy at runtime and toggle the crop to match.</summary>
    public void SetFocusCropEncoding(FocusCropEncodingMode mode)
    {
        // Runs under _gate because the crop state and the settle timer callback share these
        // fields.
        lock (_gate)
        {
            if (_focusCropMode == mode) return;
            _focusCropMode = mode;
            Log.Line("focus crop encoding=" + FocusCropEncoding.ModeKey(mode));
            // While stopping, the new mode is only recorded; nothing is restarted or sent.
            if (_stopping) return;
            // A crop that the new mode no longer allows is dropped first, which restarts capture
            // on the whole monitor.
            if (_focusCropRect is not null && !FocusCropAppliesLocked)
                ClearFocusCropLocked(restart: true);
            // Re-sending the last rectangle re-evaluates the crop under the new mode, and may
            // apply one.
            if (_focusMode is { Enabled: true } && _focusSentRect is { } sentRect)
                SendFocusViewport(sentRect);
        }
    }

    /// <summary>True when visual focus crop is applicable on the active transport.</summary>
    private bool FocusCropAppliesLocked =>
        FocusCropEncoding.Applies(_focusCropMode, _active == Origin.Relay, _clientCapabilities);

    /// <summary>Apply a crop for the focused-window frame. False when no crop applies, so the
    /// caller sends the plain whole-screen viewport.</summary>
    private bool TryApplyFocusCropLocked(FocusRect frame)
    {
        if (_selectedDisplay < 0 || _selectedDisplay >= _monitors.Count) return false;
        var mon = _monitors[_selectedDisplay];
        // A null crop means the frame yields no crop, and the caller falls back to a plain
        // viewport.
        if (FocusCropEncoding.Crop(frame.X, frame.Y, frame.Width, frame.Height,
                mon.Left, mon.Top, mon.Width, mon.Height) is not { } crop)
        {
            return false;
        }
        // An unchanged crop only repeats the geometry message, which avoids restarting the video
        // pipeline.
        if (_focusCropRect is { } current && FocusCropEncoding.SameCrop(current, crop))
        {
            SendGeometry(VideoViewport.Fullscreen, captureSourceIsWindow: true);
            return true;
        }
        _focusCropRect = crop;
        // The monitor key and bounds are recorded alongside the crop so DropStaleFocusCropLocked
        // can tell when the captured monitor has changed under it.
        _focusCropSource = FocusCropSourceOf(mon);
        Log.Line($"focus crop encoding: window {crop.Width}x{crop.Height}@{crop.X},{crop.Y} " +
                 $"of {mon.Width}x{mon.Height} -> capture restarts at the window's size");
        // Capture restarts before the geometry goes out, so the client's window-source geometry
        // comes after the new capture region has been applied.
        RestartVideoForCropLocked();
        SendGeometry(VideoViewport.Fullscreen, captureSourceIsWindow: true);
        return true;
    }

    private void ClearFocusCropLocked(bool restart)
    {
        // Does nothing when no crop is set; every call in this file passes restart: true, so the
        // encoder and capture region go back to the whole monitor.
        if (_focusCropRect is null) return;
        _focusCropRect = null;
        Log.Line("focus crop encoding: cleared -> capture returns to the whole monitor");
        if (restart) RestartVideoForCropLocked();
    }

    private static FocusCropEncoding.CropSource FocusCropSourceOf(MonitorInfo monitor) =>
        new(monitor.StableKey, monitor.Left, monitor.Top, monitor.Width, monitor.Height);

    /// <summary>Drop the crop when the captured monitor no longer matches the one it was
    /// measured on.</summary>
    private void DropStaleFocusCropLocked()
    {
        // The crop is kept while the selected monitor still matches the snapshot taken when the
        // crop was set; a missing selected monitor counts as a change.
        if (_focusCropRect is not { } crop) return;
        if (_selectedDisplay >= 0 && _selectedDisplay < _monitors.Count &&
            FocusCropEncoding.StillApplies(crop, _focusCropSource,
                FocusCropSourceOf(_monitors[_selectedDisplay])))
        {
            return;
        }
        // The captured monitor changed under the crop. Drop it, and let the focus layout settle
        // again so the focused window is re-measured against the new work area.
        _focusCropRect = null;
        // Clearing the sent rectangle means the next layout sends its initial full-screen geometry
        // again, and the next settled tick re-sends the viewport. The relayout flag is raised only
        // when focus is enabled.
        _focusSentRect = null;
        _focusRelayoutPending = _focusMode is { Enabled: true };
        Log.Line($"focus crop encoding: captured monitor changed (crop {crop.Width}x{crop.Height}@{crop.X},{crop.Y} " +
                 $"of {_focusCropSource.Width}x{_focusCropSource.Height}) -> crop dropped" +
                 (_focusRelayoutPending ? ", focus layout settles again" : ""));
    }

    /// <summary>Restart capture so the encoder and capture region pick up the current crop.</summary>
    private void RestartVideoForCropLocked()
    {
        // Capture is stopped and started again only when a stream is actually running (streaming,
        // a cipher present, an active origin). Otherwise the new profile and region are stored for
        // the next start. The pacer is reset between stop and start so frames from the old region
        // are not paced into the new one.
        bool restart = _streaming && _cipher is not null && _active != Origin.None;
        if (restart) StopVideoCapture();
        ApplyEncodeProfile(_active);
        ApplyCaptureRegion();
        if (!restart) return;
        _pacer.Reset();
        StartVideo();
    }

    /// <summary>Window-local outer frame → physical-screen frame, used both for the geometry
    /// message (content region) and the capture crop (whole window).</summary>
    private FocusRect FocusViewportFrame((int X, int Y, int W, int H) rect)
    {
        // Without a valid selected display or an enabled focus mode, the rectangle is returned
        // unchanged as the frame.
        var frame = new FocusRect(rect.X, rect.Y, rect.W, rect.H);
        if (_selectedDisplay < 0 || _selectedDisplay >= _monitors.Count) return frame;
        if (_focusMode is not { Enabled: true } owningMode) return frame;
        var mon = _monitors[_selectedDisplay];
        int workW = mon.WorkWidth > 1 ? mon.WorkWidth : mon.Width;
        int workH = mon.WorkHeight > 1 ? mon.WorkHeight : mon.Height;
        // Use the same target-aware fit as the visual-focus window.
        var fittedSize = FocusGeometry.AspectFit(FocusTargetPixels(owningMode, mon), new FocusSize(workW, workH));
        return FocusGeometry.FocusedViewportFrame(frame, fittedSize, new FocusRect(mon.Left, mon.Top, mon.Width, mon.Height));
    }

    /// <summary>Current external visual viewport within the encoded monitor.</summary>
    private VideoViewport CurrentVideoContentViewport()
    {
        // Full screen unless the external display mode is on and a valid display is selected.
        if (!_externalDisplay1080p || _selectedDisplay < 0 || _selectedDisplay >= _monitors.Count)
            return VideoViewport.Fullscreen;
        // Only the width and height of the pointer region are used to derive the content viewport.
        var monitor = PointerRegionLocked(_monitors[_selectedDisplay]);
        return ExternalDisplayVideoPolicy.ContentViewport(new FocusSize(monitor.Width, monitor.Height));
    }

    /// <summary>Send fully exact geometry. External monitors expose the current content rectangle;
    /// mirror/internal monitors continue to send the viewport unchanged.</summary>
    private void SendGeometry(VideoViewport viewport, bool captureSourceIsWindow = false)
    {
        // The viewport is remapped into the encoded frame only when the external display mode is
        // on and either focus is enabled or a window is the capture source; every other case sends
        // it unchanged.
        if (_externalDisplay1080p && (_focusMode is { Enabled: true } || captureSourceIsWindow))
            viewport = ExternalDisplayVideoPolicy.EncodedViewport(viewport, CurrentVideoContentViewport());
        // With no active channel nothing is sent. The encode size is cast straight to ushort.
        ActiveChannel?.Send(new DisplayGeometry((ushort)_encodeWidth, (ushort)_encodeHeight,
                1f, _monitors.Count > 1, viewport, captureSourceIsWindow: captureSourceIsWindow));
    }

    private void HandleWindowControl(WindowControlAction action)
    {
        // Act on the window the client is focusing, not whatever Windows considers foreground.
        var hWnd = _focusMode is { Enabled: true } && _focusWindow != IntPtr.Zero
            ? _focusWindow : WindowManager.Foreground();
        switch (action)
        {
            case WindowControlAction.Close: WindowManager.CloseWindow(hWnd); break;
            case WindowControlAction.Minimize: WindowManager.MinimizeWindow(hWnd); break;
            case WindowControlAction.Maximize: WindowManager.MaximizeWindow(hWnd); break;
        }
    }

    private void SendDisplayList()
    {
        var infos = new List<HostDisplayInfo>();
        for (int i = 0; i < _monitors.Count; i++)
        {
            var m = _monitors[i];
            // An empty display name becomes a 1-based label, so the second monitor is shown as
            // "Display 2".
            string name = m.DisplayName.Length > 0 ? m.DisplayName : $"Display {i + 1}";
            infos.Add(new HostDisplayInfo(m.ProtocolId, name,
                (ushort)Math.Clamp(m.Width, 0, 0xFFFF), (ushort)Math.Clamp(m.Height, 0, 0xFFFF),
                1f, m.IsPrimary, i == _selectedDisplay));
        }
        ActiveChannel?.Send(new DisplayList(infos));
    }

    private void HandleSelectDisplay(uint displayID)
    {
        // If no protocol ID matches, the ID is treated as a list index; with two monitors and no
        // match for ID 1, index 1 is selected.
        var index = _monitors.FindIndex(m => m.ProtocolId == displayID);
        if (index < 0 && displayID < _monitors.Count) index = (int)displayID;
        if (index < 0 || index >= _monitors.Count) return;
        // Picking the display that is already captured only updates the stored preference, so the
        // stream is not restarted.
        if (index == _selectedDisplay)
        {
            // Already the captured display: only confirm the preference.
            var current = _monitors[index];
            _currentDisplayStableKey = current.StableKey;
            _preferredDisplayStableKey = current.StableKey;
            _preferVirtualDisplay = current.IsPreferredVirtual;
            Log.Line($"display preference confirmed id={current.ProtocolId} " +
                     $"virtualPreference={_preferVirtualDisplay}");
            return;
        }
        // The crop is specific to the monitor it was measured on; once the captured monitor
        // changes it must not survive into the restarted capture source.
        bool wasStreaming = _streaming;
        // Capture stops and the pacer is reset before the selection changes, so no frame from the
        // old monitor passes through the new pipeline. Pending brightness work is cancelled as
        // well.
        if (wasStreaming) { StopVideoCapture(); _pacer.Reset(); }
        _brightness.CancelPending();
        _focusCropRect = null;
        _selectedDisplay = index;
        var monitor = _monitors[index];
        _currentDisplayStableKey = monitor.StableKey;
        _preferredDisplayStableKey = monitor.StableKey;
        _preferVirtualDisplay = monitor.IsPreferredVirtual;
        Log.Line($"select display id={monitor.ProtocolId} key={monitor.StableKey} " +
                 $"virtualPreference={_preferVirtualDisplay} " +
                 $"({monitor.Width}x{monitor.Height} @ {monitor.Left},{monitor.Top})");
        // The encode profile and capture region are recomputed for the new monitor before video
        // starts again.
        ApplyEncodeProfile(_active);
        ApplyCaptureRegion();
        if (wasStreaming) StartVideo();
        // A focused window belongs to a screen; switching screens moves it to the new one rather
        // than dropping the focus.
        if (_focusMode is { Enabled: true } && _focusWindow != IntPtr.Zero)
            ApplyFocusLayout(_focusWindow, _focusGeneration);
        else
            SendGeometry(VideoViewport.Fullscreen);
        // The list is re-sent so the client sees which display is now selected.
        SendDisplayList();
    }

    /// <summary>
    /// Client hint: adopt the requested target bitrate, never below the minimum.
    /// </summary>
    private void SetVideoPerformanceTarget(int kbps)
    {
        // Hints below 800 kbps are raised to 800; a request for 500 therefore becomes 800. The
        // frame rate is updated before the effective target is read, and that value then feeds
        // both the pacer and the encoder.
        _targetKbps = Math.Max(kbps, 800);
        UpdateFrameRateLocked("hint");
        var effective = EffectiveTargetKbpsLocked();
        _pacer.SetTargetBitrate(effective);
        _video.SetBitrate(EncoderKbpsLocked(effective));
    }

    /// <summary>Dispatch verified input. Relative motion remains a direct transport stream; only
    /// absolute pointer samples carry an ordering barrier into the shared input clock.</summary>
    private void RouteInput(FrameHeader header, ByteReader reader)
    {
        // While recovery capture is suspended, messages are still decoded and sequence state still
        // moves forward, but nothing is injected and no activity is recorded.
        bool allowLocalEvents = !_displayRecoveryCaptureSuspended;
        switch (header.Type)
        {
            case MessageType.Key:
                // A null decode result drops the message. Brightness keys never reach the
                // injector: they act on key-down only and only while the session is unlocked, and
                // without a selected monitor an empty target is passed. Every decoded key still
                // counts as input activity when local events are allowed.
                if (SafeDecode(() => KeyEvent.Decode(reader)) is { } key && allowLocalEvents)
                {
                    if (key.KeyId is KeyId.BrightnessDown or KeyId.BrightnessUp)
                    {
                        if (key.Down && !_sessionLocked)
                        {
                            var monitor = _selectedDisplay >= 0 && _selectedDisplay < _monitors.Count
                                ? _monitors[_selectedDisplay] : null;
                            _brightness.Request(new BrightnessTarget(
                                    monitor?.Device ?? "", monitor?.StableKey ?? "",
                                    monitor?.HMonitor ?? IntPtr.Zero,
                                    monitor?.IsVirtual ?? false,
                                    monitor?.IsRemote ?? false),
                                key.KeyId == KeyId.BrightnessUp ? 1 : -1);
                        }
                    }
                    else _injector.ApplyKey(key);
                    NoteInputActivity();
                }
                break;
            case MessageType.MouseButton:
                if (SafeDecode(() => MouseButtonEvent.Decode(reader)) is { } button)
                {
                    if (allowLocalEvents)
                    {
                        _injector.ApplyMouseButton(button);
                        NoteInputActivity();
                    }
                }
                break;
            case MessageType.MoveDelta:
                if (SafeDecode(() => MoveDelta.Decode(reader)) is { } delta)
                {
                    // A relative move must pass the deduper and then the absolute barrier. Because
                    // of the short-circuit, the barrier is not consulted for duplicates, and only
                    // accepted moves reach NoteApplied.
                    bool acceptedMove = _pointerDeltaDeduper.Accept(delta.Seq)
                        && _pointerAbsoluteBarrier.AcceptsMove(delta.Seq);
                    if (acceptedMove)
                    {
                        _pointerPositionGate.NoteRelative(delta.Seq);
                        if (allowLocalEvents)
                        {
                            _injector.ApplyMove(delta);
                            NoteInputActivity();
                        }
                        NoteApplied(delta.Seq);
                    }
                }
                break;
            case MessageType.PointerMotion:
                if (SafeDecode(() => PointerMotion.Decode(reader)) is { } motion)
                {
                    // The barrier's verdict goes into the tracker, and NoteApplied runs for every
                    // decoded motion sample whether or not the tracker produced a delta.
                    bool acceptsMove = _pointerAbsoluteBarrier.AcceptsMove(motion.Seq);
                    if (_pointerMotionTracker.TryConsume(motion, acceptsMove, out var deltaX, out var deltaY))
                    {
                        _pointerPositionGate.NoteRelative(motion.Seq);
                        if (allowLocalEvents)
                        {
                            // The tracker turns the sampled positions into one native delta.
                            _injector.ApplyMove(deltaX, deltaY);
                            NoteInputActivity();
                        }
                    }
                    NoteApplied(motion.Seq);
                }
                break;
            case MessageType.PointerPosition:
                // Only samples that the position gate accepts move the barrier forward and get
                // injected.
                if (SafeDecode(() => PointerPosition.Decode(reader)) is { } position
                    && _pointerPositionGate.AcceptAbsolute(position.Seq))
                {
                    // Record the accepted barrier even while locally suspended; otherwise
                    // existing generation state could hide a post-suspend reset/wrap.
                    _pointerAbsoluteBarrier.NoteAbsolute(position.Seq);
                    if (allowLocalEvents)
                    {
                        // Normalize against the content video region, not the whole monitor.
                        var viewport = CurrentVideoContentViewport();
                        // Positions are remapped into the content viewport and clamped; with
                        // viewport X=0.1 and Width=0.8, a sample at 0.5 maps to 0.5, and one at
                        // 0.05 clamps to 0.
                        var normalized = new PointerPosition(position.Seq,
                            Math.Clamp((position.X - viewport.X) / viewport.Width, 0f, 1f),
                            Math.Clamp((position.Y - viewport.Y) / viewport.Height, 0f, 1f));
                        _injector.ApplyPosition(normalized);
                        NoteInputActivity();
                    }
                    NoteApplied(position.Seq);
                }
                break;
            case MessageType.ScrollDelta:
                // Scroll and magnify share the deduper with relative moves but skip the barrier
                // and NoteApplied.
                if (SafeDecode(() => ScrollDelta.Decode(reader)) is { } scroll
                    && _pointerDeltaDeduper.Accept(scroll.Seq))
                {
                    if (allowLocalEvents)
                    {
                        _injector.ApplyScroll(scroll);
                        NoteInputActivity();
                    }
                }
                break;
            case MessageType.MagnifyDelta:
                if (SafeDecode(() => MagnifyDelta.Decode(reader)) is { } magnify
                    && _pointerDeltaDeduper.Accept(magnify.Seq))
                {
                    if (allowLocalEvents)
                    {
                        _injector.ApplyMagnify(magnify);
                        NoteInputActivity();
                    }
                }
                break;
        }
    }

    private void OnVideoFormat(VideoCodec codec, byte[] vps, byte[] sps, byte[] pps,
        uint generation, uint captureSessionGeneration)
    {
        lock (_gate)
        {
            // Parameter sets are dropped when stopping, when the session is locked, when nothing
            // is streaming or active, or when they come from capture session 0 or any session
            // other than the active one.
            if (_stopping || _sessionLocked || !_streaming || _active == Origin.None
                || captureSessionGeneration == 0
                || captureSessionGeneration != _activeVideoCaptureSessionGeneration)
            {
                // Stale or inactive capture session; a parameter-set record parked on the pacer
                // would otherwise bleed into the client's next session.
                return;
            }
            // Format generation 0 and older generations are ignored. An equal generation is sent
            // again without a pacer reset, while a newer one resets the pacer and notes an encoder
            // restart before the new generation is recorded.
            if (generation == 0 || generation < _activeVideoFormatGeneration) return;
            if (generation > _activeVideoFormatGeneration)
            {
                _pacer.Reset();
                // Encoder/parameter-set recovery is an output availability interruption, even when
                // no capture interruption follows. Clear sustain evidence in the same section that
                // publishes the newer stream.
                _highFrameRateMonitor.NoteEncoderRestart();
            }
            _activeVideoFormatGeneration = generation;
            // Without a cipher the generation is still recorded, but nothing is sent; note that
            // VideoFormat takes sps, pps, vps in that order.
            if (_cipher is not null)
                ActiveChannel?.Send(new VideoFormat(codec, generation, sps, pps, vps));
        }
    }
}
