// Stand-in for the Windows ffmpeg 5.1 or later that MacPad Host starts as ffmpeg.exe beside
// MacPadHost.exe. It runs the ffmpeg 4.1 laid beside it as ffmpeg-4.1\ffmpeg.exe with the Host's
// arguments, giving -fps_mode in 4.1's older spelling -vsync (the one argument of the Host's that
// 4.1 rejects), and hands on its own standard input, output and error and the child's exit code.
// The Host ends it with Process.Kill(entireProcessTree: true), which takes the child with it.
using System.ComponentModel;
using System.Diagnostics;

var psi = new ProcessStartInfo(Path.Combine(AppContext.BaseDirectory, "ffmpeg-4.1", "ffmpeg.exe"))
{
    UseShellExecute = false,
};
foreach (string arg in args)
    psi.ArgumentList.Add(arg == "-fps_mode" ? "-vsync" : arg);

try
{
    using Process child = Process.Start(psi)!;
    child.WaitForExit();
    return child.ExitCode;
}
catch (Win32Exception ex)
{
    Console.Error.WriteLine($"{psi.FileName}: {ex.Message}");
    return 1;
}
