using System.Runtime.InteropServices;
using MacPad.Core;
using static MacPad.Host.Native.Win32;

namespace MacPad.Host.Native;

/// <summary>
/// One monitor of the desktop, in virtual-screen pixels. <see cref="StableKey"/> is the monitor's PnP
/// interface path (the GDI device name where Windows gives none) and survives reordering and reboots.
/// </summary>
internal sealed class MonitorInfo
{
    public required nint HMonitor { get; init; }
    public required string Device { get; init; }
    public required string StableKey { get; init; }
    public required string DisplayName { get; init; }
    public required int Left { get; init; }
    public required int Top { get; init; }
    public required int Width { get; init; }
    public required int Height { get; init; }
    public required int WorkLeft { get; init; }
    public required int WorkTop { get; init; }
    public required int WorkWidth { get; init; }
    public required int WorkHeight { get; init; }
    public required double DpiScale { get; init; }
    public required int RefreshHz { get; init; }
    public required bool IsPrimary { get; init; }
    public required bool IsRemote { get; init; }
    public required bool IsVirtual { get; init; }
    public required bool IsPreferredVirtual { get; init; }
    /// <summary>More than one monitor shows this desktop area (duplicate display mode).</summary>
    public required bool IsClone { get; init; }
    public required WindowsDisplayDescriptor CaptureDescriptor { get; init; }

    public uint ProtocolId => WindowsDisplayCapturePolicy.StableDisplayId(StableKey);
}

/// <summary>
/// The one walk over the desktop's monitors (user32 monitors and display devices, the display
/// configuration's names, DXGI outputs) that every display fact of the Host is read from.
/// </summary>
internal static class Monitors
{
    private const uint MONITORINFOF_PRIMARY = 1;
    private const uint DISPLAY_DEVICE_ACTIVE = 1;
    private const uint EDD_GET_DEVICE_INTERFACE_NAME = 1;
    private const uint QDC_ONLY_ACTIVE_PATHS = 2;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME = 1;
    private const uint DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME = 2;
    private const uint DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_VIRTUAL = 0x11;

    private sealed record DisplayAdapter(string Description, string HardwareId, string MonitorPath, string MonitorName, int ActiveMonitors);

    private sealed record DisplayPath(string FriendlyName, uint OutputTechnology);

    private sealed record DxgiAdapter(string Description, uint VendorId, uint DeviceId, uint SubSysId, uint Revision, long? DriverVersion, string[] Outputs);

    public static List<MonitorInfo> Enumerate()
    {
        Dictionary<string, DisplayAdapter> adapters = DisplayAdapters();
        Dictionary<string, DisplayPath> paths = Optional(DisplayPaths);
        List<DxgiAdapter> dxgi = Optional(DxgiAdapters);
        var monitors = new List<MonitorInfo>();
        foreach (nint handle in MonitorHandles())
        {
            var info = new MONITORINFOEX { cbSize = Marshal.SizeOf<MONITORINFOEX>(), szDevice = "" };
            if (!GetMonitorInfo(handle, ref info)) continue;
            string device = info.szDevice;
            adapters.TryGetValue(device, out DisplayAdapter? adapter);
            paths.TryGetValue(device, out DisplayPath? path);
            bool primary = (info.dwFlags & MONITORINFOF_PRIMARY) != 0;
            bool remote = adapter is not null && IsRemoteAdapter(adapter);
            bool preferredVirtual = adapter is not null &&
                (adapter.Description.Contains("Virtual Display Driver", StringComparison.OrdinalIgnoreCase) ||
                 adapter.HardwareId.Contains("MttVDD", StringComparison.OrdinalIgnoreCase));
            bool isVirtual = preferredVirtual ||
                path?.OutputTechnology == DISPLAYCONFIG_OUTPUT_TECHNOLOGY_INDIRECT_VIRTUAL ||
                adapter?.HardwareId.StartsWith(@"ROOT\", StringComparison.OrdinalIgnoreCase) == true;
            string stableKey = adapter is { MonitorPath.Length: > 0 } ? adapter.MonitorPath : device;
            (int? dxgiAdapter, int? dxgiOutput) = DxgiIndices(dxgi, device);
            var settings = Win32.DEVMODE.Create();
            int refresh = Win32.EnumDisplaySettingsEx(device, Win32.ENUM_CURRENT_SETTINGS, ref settings, 0) &&
                settings.dmDisplayFrequency > 1 ? (int)settings.dmDisplayFrequency : 0;
            monitors.Add(new MonitorInfo
            {
                HMonitor = handle,
                Device = device,
                StableKey = stableKey,
                DisplayName = path is { FriendlyName.Length: > 0 } ? path.FriendlyName : adapter?.MonitorName ?? "",
                Left = info.rcMonitor.Left,
                Top = info.rcMonitor.Top,
                Width = info.rcMonitor.Right - info.rcMonitor.Left,
                Height = info.rcMonitor.Bottom - info.rcMonitor.Top,
                WorkLeft = info.rcWork.Left,
                WorkTop = info.rcWork.Top,
                WorkWidth = info.rcWork.Right - info.rcWork.Left,
                WorkHeight = info.rcWork.Bottom - info.rcWork.Top,
                DpiScale = DpiScale(handle),
                RefreshHz = refresh,
                IsPrimary = primary,
                IsRemote = remote,
                IsVirtual = isVirtual,
                IsPreferredVirtual = preferredVirtual,
                IsClone = adapter?.ActiveMonitors > 1,
                CaptureDescriptor = new WindowsDisplayDescriptor(stableKey, primary, isVirtual, preferredVirtual, dxgiAdapter, dxgiOutput)
            });
        }
        return monitors;
    }

    /// <summary>The DXGI adapters with their driver versions, for caches that belong to one graphics setup.</summary>
    public static string DescribeGraphicsAdapters()
    {
        List<DxgiAdapter> adapters = DxgiAdapters();
        if (adapters.Count == 0) return "adapters=none";
        return string.Join(";", adapters.Select(adapter =>
            $"{adapter.Description}|{adapter.VendorId:x4}:{adapter.DeviceId:x4}:{adapter.SubSysId:x8}:{adapter.Revision:x2}|" +
            $"driver={DriverVersionText(adapter.DriverVersion)}"));
    }

    private static string DriverVersionText(long? version) => version is long v
        ? $"{v >> 48}.{(v >> 32) & 0xFFFF}.{(v >> 16) & 0xFFFF}.{v & 0xFFFF}"
        : "?";

    private static bool IsRemoteAdapter(DisplayAdapter adapter) =>
        adapter.Description.Contains("Remote Display", StringComparison.OrdinalIgnoreCase) ||
        adapter.Description.StartsWith("RDP", StringComparison.OrdinalIgnoreCase) ||
        adapter.HardwareId.StartsWith("RdpIdd", StringComparison.OrdinalIgnoreCase);

    private static T Optional<T>(Func<T> read) where T : new()
    {
        try
        {
            return read();
        }
        catch (Exception)
        {
            // Display configuration and DXGI are refinements; the monitor list stands without them.
            return new T();
        }
    }

    private static List<nint> MonitorHandles()
    {
        var handles = new List<nint>();
        EnumDisplayMonitors(0, 0, (nint handle, nint _, ref RECT _, nint _) =>
        {
            handles.Add(handle);
            return true;
        }, 0);
        return handles;
    }

    private static double DpiScale(nint monitor) =>
        GetDpiForMonitor(monitor, 0, out uint dpiX, out _) == 0 && dpiX > 0 ? dpiX / 96.0 : 1.0;

    /// <summary>Display adapters by GDI device name, with the first active monitor each one drives.</summary>
    private static Dictionary<string, DisplayAdapter> DisplayAdapters()
    {
        var adapters = new Dictionary<string, DisplayAdapter>(StringComparer.OrdinalIgnoreCase);
        for (uint index = 0; ; index++)
        {
            var adapter = NewDisplayDevice();
            if (!EnumDisplayDevices(null, index, ref adapter, 0)) break;
            string monitorPath = "", monitorName = "";
            int active = 0;
            for (uint child = 0; ; child++)
            {
                var monitor = NewDisplayDevice();
                if (!EnumDisplayDevices(adapter.DeviceName, child, ref monitor, EDD_GET_DEVICE_INTERFACE_NAME)) break;
                if ((monitor.StateFlags & DISPLAY_DEVICE_ACTIVE) == 0) continue;
                if (active++ == 0)
                {
                    monitorPath = monitor.DeviceID;
                    monitorName = monitor.DeviceString;
                }
            }
            adapters[adapter.DeviceName] = new DisplayAdapter(adapter.DeviceString, adapter.DeviceID, monitorPath, monitorName, active);
        }
        return adapters;
    }

    /// <summary>Friendly monitor names and connector kinds of the active display paths, by GDI source name.</summary>
    private static Dictionary<string, DisplayPath> DisplayPaths()
    {
        var result = new Dictionary<string, DisplayPath>(StringComparer.OrdinalIgnoreCase);
        if (GetDisplayConfigBufferSizes(QDC_ONLY_ACTIVE_PATHS, out uint pathCount, out uint modeCount) != 0) return result;
        var paths = new DISPLAYCONFIG_PATH_INFO[pathCount];
        var modes = new DISPLAYCONFIG_MODE_INFO[modeCount];
        if (QueryDisplayConfig(QDC_ONLY_ACTIVE_PATHS, ref pathCount, paths, ref modeCount, modes, 0) != 0) return result;
        foreach (DISPLAYCONFIG_PATH_INFO path in paths.AsSpan(0, (int)pathCount))
        {
            var source = new DISPLAYCONFIG_SOURCE_DEVICE_NAME
            {
                header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_SOURCE_NAME, Marshal.SizeOf<DISPLAYCONFIG_SOURCE_DEVICE_NAME>(),
                    path.sourceAdapterId, path.sourceId),
                viewGdiDeviceName = ""
            };
            if (DisplayConfigGetDeviceInfo(ref source) != 0 || result.ContainsKey(source.viewGdiDeviceName)) continue;
            var target = new DISPLAYCONFIG_TARGET_DEVICE_NAME
            {
                header = Header(DISPLAYCONFIG_DEVICE_INFO_GET_TARGET_NAME, Marshal.SizeOf<DISPLAYCONFIG_TARGET_DEVICE_NAME>(),
                    path.targetAdapterId, path.targetId),
                monitorFriendlyDeviceName = "",
                monitorDevicePath = ""
            };
            string friendly = DisplayConfigGetDeviceInfo(ref target) == 0 ? target.monitorFriendlyDeviceName : "";
            result[source.viewGdiDeviceName] = new DisplayPath(friendly, path.targetOutputTechnology);
        }
        return result;
    }

    private static DISPLAYCONFIG_DEVICE_INFO_HEADER Header(uint type, int size, LUID adapter, uint id) =>
        new() { type = type, size = (uint)size, adapterId = adapter, id = id };

    private static (int? Adapter, int? Output) DxgiIndices(List<DxgiAdapter> adapters, string device)
    {
        for (int adapter = 0; adapter < adapters.Count; adapter++)
        {
            int output = Array.FindIndex(adapters[adapter].Outputs, name => string.Equals(name, device, StringComparison.OrdinalIgnoreCase));
            if (output >= 0) return (adapter, output);
        }
        return (null, null);
    }

    /// <summary>
    /// DXGI adapters in IDXGIFactory::EnumAdapters order with their outputs' GDI device names in
    /// EnumOutputs order: the indices FFmpeg's d3d11va device and ddagrab output take.
    /// </summary>
    private static List<DxgiAdapter> DxgiAdapters()
    {
        var result = new List<DxgiAdapter>();
        Guid factoryId = typeof(IDXGIFactory).GUID;
        Marshal.ThrowExceptionForHR(CreateDXGIFactory(ref factoryId, out IDXGIFactory factory));
        try
        {
            for (uint index = 0; factory.EnumAdapters(index, out IDXGIAdapter adapter) == 0; index++)
            {
                try
                {
                    Marshal.ThrowExceptionForHR(adapter.GetDesc(out DXGI_ADAPTER_DESC desc));
                    Guid deviceId = IID_IDXGIDevice;
                    long? driver = adapter.CheckInterfaceSupport(ref deviceId, out long version) == 0 ? version : null;
                    var outputs = new List<string>();
                    for (uint outputIndex = 0; adapter.EnumOutputs(outputIndex, out IDXGIOutput output) == 0; outputIndex++)
                    {
                        outputs.Add(output.GetDesc(out DXGI_OUTPUT_DESC outputDesc) == 0 ? outputDesc.DeviceName : "");
                        Marshal.ReleaseComObject(output);
                    }
                    result.Add(new DxgiAdapter(desc.Description, desc.VendorId, desc.DeviceId, desc.SubSysId, desc.Revision, driver, outputs.ToArray()));
                }
                finally
                {
                    Marshal.ReleaseComObject(adapter);
                }
            }
        }
        finally
        {
            Marshal.ReleaseComObject(factory);
        }
        return result;
    }

    private static DISPLAY_DEVICE NewDisplayDevice() => new()
    {
        cb = Marshal.SizeOf<DISPLAY_DEVICE>(),
        DeviceName = "",
        DeviceString = "",
        DeviceID = "",
        DeviceKey = ""
    };

    private static readonly Guid IID_IDXGIDevice = new("54ec77fa-1377-44e6-8c32-88fd5f44c84c");

    private delegate bool MonitorEnumProc(nint monitor, nint hdc, ref RECT rect, nint data);

    [DllImport("user32.dll")]
    private static extern bool EnumDisplayMonitors(nint hdc, nint clip, MonitorEnumProc callback, nint data);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool GetMonitorInfo(nint monitor, ref MONITORINFOEX info);

    [DllImport("user32.dll", CharSet = CharSet.Unicode)]
    private static extern bool EnumDisplayDevices(string? device, uint index, ref DISPLAY_DEVICE displayDevice, uint flags);

    [DllImport("shcore.dll")]
    private static extern int GetDpiForMonitor(nint monitor, int dpiType, out uint dpiX, out uint dpiY);

    [DllImport("user32.dll")]
    private static extern int GetDisplayConfigBufferSizes(uint flags, out uint pathCount, out uint modeCount);

    [DllImport("user32.dll")]
    private static extern int QueryDisplayConfig(uint flags, ref uint pathCount, [Out] DISPLAYCONFIG_PATH_INFO[] paths,
        ref uint modeCount, [Out] DISPLAYCONFIG_MODE_INFO[] modes, nint currentTopologyId);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_SOURCE_DEVICE_NAME request);

    [DllImport("user32.dll")]
    private static extern int DisplayConfigGetDeviceInfo(ref DISPLAYCONFIG_TARGET_DEVICE_NAME request);

    [DllImport("dxgi.dll")]
    private static extern int CreateDXGIFactory(ref Guid riid, out IDXGIFactory factory);

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct MONITORINFOEX
    {
        public int cbSize;
        public RECT rcMonitor;
        public RECT rcWork;
        public uint dwFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string szDevice;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAY_DEVICE
    {
        public int cb;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceString;
        public uint StateFlags;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceID;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string DeviceKey;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct LUID
    {
        public uint LowPart;
        public int HighPart;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_PATH_INFO
    {
        public LUID sourceAdapterId;
        public uint sourceId;
        public uint sourceModeInfoIdx;
        public uint sourceStatusFlags;
        public LUID targetAdapterId;
        public uint targetId;
        public uint targetModeInfoIdx;
        public uint targetOutputTechnology;
        public uint targetRotation;
        public uint targetScaling;
        public uint targetRefreshNumerator;
        public uint targetRefreshDenominator;
        public uint targetScanLineOrdering;
        public int targetAvailable;
        public uint targetStatusFlags;
        public uint flags;
    }

    [StructLayout(LayoutKind.Sequential, Size = 64)]
    private struct DISPLAYCONFIG_MODE_INFO
    {
        public uint infoType;
    }

    [StructLayout(LayoutKind.Sequential)]
    private struct DISPLAYCONFIG_DEVICE_INFO_HEADER
    {
        public uint type;
        public uint size;
        public LUID adapterId;
        public uint id;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_SOURCE_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string viewGdiDeviceName;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DISPLAYCONFIG_TARGET_DEVICE_NAME
    {
        public DISPLAYCONFIG_DEVICE_INFO_HEADER header;
        public uint flags;
        public uint outputTechnology;
        public ushort edidManufactureId;
        public ushort edidProductCodeId;
        public uint connectorInstance;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 64)] public string monitorFriendlyDeviceName;
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string monitorDevicePath;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_ADAPTER_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 128)] public string Description;
        public uint VendorId;
        public uint DeviceId;
        public uint SubSysId;
        public uint Revision;
        public nuint DedicatedVideoMemory;
        public nuint DedicatedSystemMemory;
        public nuint SharedSystemMemory;
        public LUID AdapterLuid;
    }

    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct DXGI_OUTPUT_DESC
    {
        [MarshalAs(UnmanagedType.ByValTStr, SizeConst = 32)] public string DeviceName;
        public RECT DesktopCoordinates;
        public int AttachedToDesktop;
        public uint Rotation;
        public nint Monitor;
    }

    // COM vtables in declaration order; the IDXGIObject slots ahead of the used methods are never called.
    [ComImport, Guid("7b7166ec-21c7-44ae-b21a-c9ae321ae369"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIFactory
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        [PreserveSig] int EnumAdapters(uint index, out IDXGIAdapter adapter);
    }

    [ComImport, Guid("2411e7e1-12ac-4ccf-bd14-9798e8534dc0"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIAdapter
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        [PreserveSig] int EnumOutputs(uint index, out IDXGIOutput output);
        [PreserveSig] int GetDesc(out DXGI_ADAPTER_DESC desc);
        [PreserveSig] int CheckInterfaceSupport(ref Guid interfaceId, out long umdVersion);
    }

    [ComImport, Guid("ae02eedb-c735-4690-8d52-5a8dc20213aa"), InterfaceType(ComInterfaceType.InterfaceIsIUnknown)]
    private interface IDXGIOutput
    {
        void SetPrivateData();
        void SetPrivateDataInterface();
        void GetPrivateData();
        void GetParent();
        [PreserveSig] int GetDesc(out DXGI_OUTPUT_DESC desc);
    }
}
