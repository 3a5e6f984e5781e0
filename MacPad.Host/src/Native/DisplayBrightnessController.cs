#if WINDOWS
using System.Runtime.InteropServices;

namespace MacPad.Host.Native;

internal sealed record BrightnessTarget(
    string Device,
    string StableKey,
    IntPtr HMonitor,
    bool IsVirtual,
    bool IsRemote);

internal sealed record DisplayBrightnessResult(bool Succeeded, string Message);

/// <summary>
/// Serializes all brightness work on one background MTA worker. A short coalescing window
/// merges rapid requests for the same display into one adjustment, while generation checks
/// drop results that were superseded by a cancellation or disposal.
/// </summary>
internal sealed class DisplayBrightnessController : IDisposable
{
    private readonly IDisplayBrightnessBackend _backend;
    private readonly Action<DisplayBrightnessResult> _completed;
    private readonly Thread _worker;
    private readonly int _coalesceMs;
    private readonly object _gate = new();
    private BrightnessTarget? _pending;
    private int _pendingSteps;
    private long _readyAt;
    private long _generation;
    private bool _disposed;
    private string? _lastFailure;
    private long _lastFailureAt;

    internal DisplayBrightnessController(IDisplayBrightnessBackend backend,
        Action<DisplayBrightnessResult> completed, int coalesceMs = 120)
    {
        _backend = backend;
        _completed = completed;
        _coalesceMs = Math.Max(0, coalesceMs);
        _worker = new Thread(Run) { IsBackground = true, Name = "MacPad brightness" };
        if (OperatingSystem.IsWindows()) _worker.SetApartmentState(ApartmentState.MTA);
        _worker.Start();
    }

    internal void Request(BrightnessTarget target, int steps)
    {
        if (steps == 0) return;
        lock (_gate)
        {
            if (_disposed) return;
            if (_pending != target)
            {
                _pending = target;
                _pendingSteps = 0;
                _readyAt = Environment.TickCount64 + _coalesceMs;
            }
            _pendingSteps = (int)Math.Clamp((long)_pendingSteps + steps, -20L, 20L);
            Monitor.PulseAll(_gate);
        }
    }

    internal void CancelPending()
    {
        lock (_gate)
        {
            _pending = null;
            _pendingSteps = 0;
            _generation++;
            Monitor.PulseAll(_gate);
        }
    }

    public void Dispose()
    {
        lock (_gate)
        {
            _disposed = true;
            _pending = null;
            _generation++;
            Monitor.PulseAll(_gate);
        }
    }

    private void Run()
    {
        while (true)
        {
            BrightnessTarget target;
            int steps;
            long generation;
            lock (_gate)
            {
                while (!_disposed && (_pending is null || Environment.TickCount64 < _readyAt))
                {
                    if (_pending is null) Monitor.Wait(_gate);
                    else
                    {
                        long wait = _readyAt - Environment.TickCount64;
                        if (wait > 0) Monitor.Wait(_gate, (int)Math.Min(wait, int.MaxValue));
                    }
                }
                if (_disposed) return;
                target = _pending!;
                steps = _pendingSteps;
                generation = _generation;
                _pending = null;
                _pendingSteps = 0;
            }

            if (steps == 0) continue;
            DisplayBrightnessResult result;
            try
            {
                result = target.IsVirtual || target.IsRemote || target.HMonitor == IntPtr.Zero
                    ? new DisplayBrightnessResult(false, "当前是虚拟显示器或远程桌面，没有可调的实体屏幕背光。")
                    : _backend.Adjust(target, steps, () =>
                    {
                        lock (_gate) return !_disposed && generation == _generation;
                    });
            }
            catch
            {
                result = new DisplayBrightnessResult(false, "亮度调整失败，请检查显示器连接及 DDC/CI 设置。");
            }

            lock (_gate)
            {
                if (_disposed || generation != _generation) continue;
                // The same failure message is reported at most once every ten seconds.
                long now = Environment.TickCount64;
                if (!result.Succeeded)
                {
                    if (_lastFailure == result.Message && now - _lastFailureAt < 10_000) continue;
                    _lastFailure = result.Message;
                    _lastFailureAt = now;
                }
            }
            try { _completed(result); }
            catch
            {
                // The UI surface may have collapsed; background resource handling must not fault.
            }
        }
    }
}

internal static class DisplayBrightnessPolicy
{
    internal static uint AdjustedValue(uint minimum, uint current, uint maximum, int steps)
    {
        if (maximum <= minimum) return minimum;
        long stepSize = Math.Max(1, (long)Math.Round(((double)maximum - minimum) * 0.05));
        long clampedSteps = Math.Clamp(steps, -20, 20);
        return (uint)Math.Clamp(current + stepSize * clampedSteps, minimum, maximum);
    }

    /// <summary>Derives the Device Manager instance behind a GDI adapter's PnP interface path.</summary>
    internal static string? DeviceInstanceFromInterface(string path)
    {
        const string prefix = @"\\?\";
        if (!path.StartsWith(prefix, StringComparison.Ordinal)) return null;
        string[] parts = path[prefix.Length..].Split('#');
        if (parts.Length != 4 || !parts[0].Equals("DISPLAY", StringComparison.OrdinalIgnoreCase) ||
            parts[1].Length == 0 || parts[2].Length == 0 || !Guid.TryParse(parts[3], out _))
            return null;
        return $@"DISPLAY\{parts[1]}\{parts[2]}";
    }

    /// <summary>Matches an exact instance and only its trailing child-path ordinal.</summary>
    internal static bool MatchesWmiInstance(string deviceInstance, string wmiInstance)
    {
        if (string.Equals(deviceInstance, wmiInstance, StringComparison.OrdinalIgnoreCase)) return true;
        if (!wmiInstance.StartsWith(deviceInstance + "_", StringComparison.OrdinalIgnoreCase)) return false;
        ReadOnlySpan<char> suffix = wmiInstance.AsSpan(deviceInstance.Length + 1);
        if (suffix.Length == 0) return false;
        foreach (char c in suffix) if (c is < '0' or > '9') return false;
        return true;
    }
}
#endif
