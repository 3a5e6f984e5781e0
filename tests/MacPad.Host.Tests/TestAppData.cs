using System.Runtime.CompilerServices;

namespace MacPad.Host.Tests;

/// <summary>
/// The Host keeps its files in the per-user application-data folder, which .NET on Linux takes from
/// XDG_CONFIG_HOME. It is pointed at a fresh folder before any Host type reads it.
/// </summary>
internal static class TestAppData
{
    internal static string Root { get; private set; } = "";

    internal static string HostDirectory => Path.Combine(Root, "MacPadHost");

    [ModuleInitializer]
    internal static void Isolate()
    {
        Root = Path.Combine(Path.GetTempPath(), "macpad-host-tests-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(Root);
        Environment.SetEnvironmentVariable("XDG_CONFIG_HOME", Root);
        AppDomain.CurrentDomain.ProcessExit += (_, _) =>
        {
            try { Directory.Delete(Root, recursive: true); }
            catch (IOException) { }
            catch (UnauthorizedAccessException) { }
        };
    }
}
