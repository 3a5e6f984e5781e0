/*
 * Manages a logon scheduled task that starts this executable, with the tray argument, at the
 * highest available rights. IsEnabled queries the task's XML without elevation and checks that it
 * names the current executable path. TryEnable writes a task definition to a temporary file and
 * has an elevated schtasks.exe import it; TryDisable deletes the task elevated, but only when an
 * unelevated query finds it. Every call goes through RunSchtasks, which turns a declined UAC
 * prompt, a failure to start or a 120-second timeout into -1 with an error text. Messages for the
 * user come back through out parameters.
 */
using System.ComponentModel;
using System.Diagnostics;
using System.Security;
using System.Text;

namespace MacPad.Host.Session;

/// <summary>
/// Starts the Host elevated at logon through a scheduled task, so the Deck can drive elevated windows.
/// Creating and deleting the task go through schtasks.exe under one UAC prompt each.
/// </summary>
internal static class ElevatedAutoStart
{
    private const string TaskName = "MacPadHost Elevated";
    /// <summary>
    /// The Win32 error carried by the Win32Exception when the user declines the UAC prompt for a
    /// runas start.
    /// </summary>
    private const int ERROR_CANCELLED = 1223;
    /// <summary>
    /// Two minutes leaves time for the user to answer the UAC prompt before the run is treated as
    /// failed.
    /// </summary>
    private const int SchtasksTimeoutMs = 120_000;

    public static bool IsEnabled()
    {
        string exe = Environment.ProcessPath ?? "";
        // The path is compared in its XML-escaped form because the task XML stores Command
        // escaped. A task that points at a different path, for example after the executable moved,
        // counts as not enabled.
        return exe.Length > 0 &&
               RunSchtasks($"/Query /TN \"{TaskName}\" /XML", elevated: false, out string output) == 0 &&
               output.Contains(SecurityElement.Escape(exe), StringComparison.OrdinalIgnoreCase);
    }

    public static bool TryEnable(out string message)
    {
        string exe = Environment.ProcessPath ?? "";
        if (exe.Length == 0)
        {
            message = "无法确定 MacPad Host 的程序路径。";
            return false;
        }
        // A fresh GUID gives each call its own temporary file name.
        string definition = Path.Combine(Path.GetTempPath(), $"MacPadHost-task-{Guid.NewGuid():N}.xml");
        try
        {
            // Encoding.Unicode writes UTF-16, matching the encoding declared in the XML header.
            File.WriteAllText(definition, TaskXml(exe), Encoding.Unicode);
            // /F overwrites an existing task of the same name, so enabling again replaces an older
            // definition, such as one naming a previous path.
            if (!TryRunElevated($"/Create /F /TN \"{TaskName}\" /XML \"{definition}\"", out message)) return false;
        }
        catch (Exception error) when (error is IOException or UnauthorizedAccessException)
        {
            message = "无法写入计划任务定义：" + error.Message;
            return false;
        }
        finally
        {
            try
            {
                File.Delete(definition);
            }
            catch (Exception error) when (error is IOException or UnauthorizedAccessException)
            {
                // A leftover definition in the temp folder is harmless.
            }
        }
        message = "已启用以管理员身份开机自启动";
        return true;
    }

    public static bool TryDisable(out string message)
    {
        // A failed unelevated query counts as "no task", so disabling then reports success without
        // a UAC prompt. A query that fails for any other reason is treated the same way.
        if (RunSchtasks($"/Query /TN \"{TaskName}\"", elevated: false, out _) == 0 &&
            !TryRunElevated($"/Delete /F /TN \"{TaskName}\"", out message))
            return false;
        message = "已关闭以管理员身份开机自启动。";
        return true;
    }

    private static bool TryRunElevated(string arguments, out string message)
    {
        int exitCode = RunSchtasks(arguments, elevated: true, out message);
        if (exitCode == 0) return true;
        // Elevated runs do not redirect their output, so a nonzero exit leaves the message empty;
        // the exit code text fills it instead.
        if (message.Length == 0) message = $"schtasks.exe 退出码 {exitCode}。";
        return false;
    }

    /// <summary>Exit code of schtasks.exe, or -1 when it did not run; output is its standard output, else an error text.</summary>
    private static int RunSchtasks(string arguments, bool elevated, out string output)
    {
        output = "";
        // The runas verb requires shell execute, and redirection is only possible without shell
        // execute. As a result, elevated runs return no output text.
        var start = new ProcessStartInfo(Path.Combine(Environment.SystemDirectory, "schtasks.exe"), arguments)
        {
            UseShellExecute = elevated,
            Verb = elevated ? "runas" : "",
            CreateNoWindow = true,
            WindowStyle = ProcessWindowStyle.Hidden,
            RedirectStandardOutput = !elevated,
            RedirectStandardError = !elevated
        };
        try
        {
            using Process? process = Process.Start(start);
            if (process is null)
            {
                output = "schtasks.exe 未启动。";
                return -1;
            }
            // Both streams are read asynchronously before waiting, so a full pipe buffer cannot
            // stall schtasks.exe. Standard error is drained and discarded.
            Task<string>? read = elevated ? null : process.StandardOutput.ReadToEndAsync();
            if (!elevated) _ = process.StandardError.ReadToEndAsync();
            // On a timeout the child process is left running and the call reports -1.
            if (!process.WaitForExit(SchtasksTimeoutMs))
            {
                output = "schtasks.exe 未在规定时间内完成。";
                return -1;
            }
            output = read?.Result ?? "";
            return process.ExitCode;
        }
        catch (Win32Exception error) when (error.NativeErrorCode == ERROR_CANCELLED)
        {
            output = "已取消管理员授权。";
            return -1;
        }
        catch (Exception error)
        {
            output = "无法运行 schtasks.exe：" + error.Message;
            return -1;
        }
    }

    // Runs for this user at logon with the highest rights, with no run-time limit and on battery too.
    private static string TaskXml(string exe)
    {
        // The domain-qualified user name is XML-escaped because it is placed inside element text.
        string user = SecurityElement.Escape($@"{Environment.UserDomainName}\{Environment.UserName}");
        // The closing quotes of the raw literal trim the indentation. The trigger and the
        // principal name the same user. IgnoreNew skips a second start while one is running, and
        // PT0S removes the run-time limit.
        return $"""
            <?xml version="1.0" encoding="UTF-16"?>
            <Task version="1.2" xmlns="http://schemas.microsoft.com/windows/2004/02/mit/task">
              <Triggers>
                <LogonTrigger>
                  <Enabled>true</Enabled>
                  <UserId>{user}</UserId>
                </LogonTrigger>
              </Triggers>
              <Principals>
                <Principal id="Author">
                  <UserId>{user}</UserId>
                  <LogonType>InteractiveToken</LogonType>
                  <RunLevel>HighestAvailable</RunLevel>
                </Principal>
              </Principals>
              <Settings>
                <MultipleInstancesPolicy>IgnoreNew</MultipleInstancesPolicy>
                <DisallowStartIfOnBatteries>false</DisallowStartIfOnBatteries>
                <StopIfGoingOnBatteries>false</StopIfGoingOnBatteries>
                <ExecutionTimeLimit>PT0S</ExecutionTimeLimit>
                <Priority>4</Priority>
              </Settings>
              <Actions Context="Author">
                <Exec>
                  <Command>{SecurityElement.Escape(exe)}</Command>
                  <Arguments>{AutoStart.TrayArgument}</Arguments>
                </Exec>
              </Actions>
            </Task>
            """;
    }
}
