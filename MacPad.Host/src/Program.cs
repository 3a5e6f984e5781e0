/*
 * Keeps one Host process running per machine, or per logon session when the Global namespace is
 * denied, and lets a newer version take over from an older one. Main claims a named mutex. If
 * another process already owns it, NegotiateWithRunningInstance reads that process's version
 * record and then either asks it to exit over the upgrade event and waits for the mutex, or leaves
 * it running. The process that ends up owning the mutex writes its own record, registers
 * thread-pool waits on the two named events that call into MainForm, and runs the message loop. On
 * exit it unregisters the waits, deletes the record and releases the mutex. The event names follow
 * the mutex's namespace, so a second launch signals events in the same scope.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Threading;
using System.Windows.Forms;
using MacPad.Host.Session;
using MacPad.Host.Native;
using Velopack;

namespace MacPad.Host;

internal static class Program
{
    /// <summary>
    /// The Global and local names pair with the mutex name chosen in CreateSingletonMutex. Mixing
    /// them would make a second launch signal an event the owning instance never created.
    /// </summary>
    private const string GlobalActivationEvent = @"Global\MacPadHost-activate";
    private const string LocalActivationEvent = "MacPadHost-activate";
    private const string GlobalUpgradeEvent = @"Global\MacPadHost-exit-for-upgrade";
    private const string LocalUpgradeEvent = "MacPadHost-exit-for-upgrade";
    /// <summary>
    /// How long a newer Host waits for the older one to release the singleton mutex after asking it
    /// to exit.
    /// </summary>
    private static readonly TimeSpan UpgradeHandoffTimeout = TimeSpan.FromSeconds(20);

    [STAThread]
    private static void Main(string[] args)
    {
        // Velopack's startup hook runs before anything else, with automatic applying of a pending
        // update at startup turned off.
        VelopackApp.Build().SetAutoApplyOnStartup(false).Run();

        // The tray argument is matched case-insensitively and marks an auto-start launch. That
        // flag suppresses the message boxes and the activation signal further down.
        var startInTray = Array.Exists(args,
            argument => argument.Equals(AutoStart.TrayArgument, StringComparison.OrdinalIgnoreCase));

        // The mutex is requested with initial ownership. When wasCreated is false this process
        // does not own it, and only the WaitOne in NegotiateWithRunningInstance can take it over.
        using var singletonMutex = CreateSingletonMutex(out var wasCreated,
            out var activationEventName, out var upgradeEventName);
        if (!wasCreated)
        {
            // A newer Host comes in through the installer, not auto-start, so
            // the older process has to yield to it rather than the other way
            // round. An instance with no version record predates the check.
            switch (NegotiateWithRunningInstance(singletonMutex, upgradeEventName, startInTray))
            {
                // TookOver means this process now holds the mutex after the older instance
                // released or abandoned it, so startup continues as the owner.
                case RunningInstanceOutcome.TookOver:
                    break;
                case RunningInstanceOutcome.Reveal:
                    // An auto-started Host must not pop its window over an
                    // unrelated game that took over the display mode.
                    if (!startInTray) SignalExistingInstance(activationEventName);
                    return;
                // Quit ends without signalling anything; the negotiation has already logged the
                // outcome and, outside tray mode, shown a warning.
                default:
                    return;
            }
        }

        // Both events are created only once this process owns the mutex. Either one may be null,
        // in which case its wait below is skipped. A second launch retries opening them for about
        // half a second to cover the gap between publishing the mutex and creating the events.
        using var activationEvent = CreateActivationEvent(activationEventName);
        using var upgradeEvent = CreateActivationEvent(upgradeEventName);

        // The record is written as soon as this process owns the singleton, so a later launch can
        // read this instance's version and process id.
        WriteInstanceRecord();
        Log.Line("=== MacPadHost " + HostVersion.Display + " starting ===");
        // timeBeginPeriod(1) requests 1 ms timer resolution for this process and is paired with
        // timeEndPeriod(1) in the inner finally. Failures of either call are ignored.
        try { Win32.timeBeginPeriod(1); } catch { }
        try { Process.GetCurrentProcess().PriorityClass = ProcessPriorityClass.AboveNormal; }
        catch { }

        Application.SetHighDpiMode(HighDpiMode.PerMonitorV2);
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        // The form is created before the try, so the outer finally disposes it even when
        // InitializeHost throws.
        var form = new MainForm(startInTray);
        try
        {
            form.InitializeHost();
            // A second launch asks this instance to show its window; a newer
            // Host asks it to exit so the upgrade can take over.
            RegisteredWaitHandle activationWait = null;
            RegisteredWaitHandle upgradeWait = null;
            try
            {
                // The activation wait repeats (executeOnlyOnce false), so every later launch can
                // reveal the window. Both callbacks run on thread-pool threads, not the UI thread.
                if (activationEvent != null)
                    activationWait = ThreadPool.RegisterWaitForSingleObject(
                        activationEvent,
                        (_, timedOut) => { if (!timedOut) form.RequestShowMainWindow(); },
                        null, Timeout.Infinite, executeOnlyOnce: false);
                // The upgrade wait fires only once, since a single exit request is enough.
                if (upgradeEvent != null)
                    upgradeWait = ThreadPool.RegisterWaitForSingleObject(
                        upgradeEvent,
                        (_, timedOut) => { if (!timedOut) form.RequestExitForUpgrade(); },
                        null, Timeout.Infinite, executeOnlyOnce: true);
                Application.Run(form);
            }
            finally
            {
                activationWait?.Unregister(null);
                upgradeWait?.Unregister(null);
                // The record is deleted before the mutex is released. A newer Host acquires the
                // mutex and then writes its own record, and this order keeps the exiting process
                // from deleting that new record.
                DeleteInstanceRecord();
                // ReleaseMutex throws ApplicationException when the calling thread does not own
                // the mutex; that case is ignored here.
                try { singletonMutex.ReleaseMutex(); } catch (ApplicationException) { }
                try { Win32.timeEndPeriod(1); } catch { }
            }
        }
        finally
        {
            form?.Dispose();
        }
    }

    /// Prefer a machine-wide mutex, but stay usable where access to the
    /// Global\ namespace is denied.
    private static Mutex CreateSingletonMutex(out bool isNew,
                                              out string activationEventName,
                                              out string upgradeEventName)
    {
        try
        {
            // isNew false means another process created the mutex first, and this handle does not
            // own it.
            var mutex = new Mutex(true, @"Global\MacPadHost-singleton", out isNew);
            activationEventName = GlobalActivationEvent;
            upgradeEventName = GlobalUpgradeEvent;
            return mutex;
        }
        catch (UnauthorizedAccessException ex)
        {
            // Unprefixed names live in the session-local namespace, so a Host in a different logon
            // session is not seen and each session can run its own instance.
            Log.Line("global singleton mutex denied; using session-local mutex: " + ex.Message);
            var mutex = new Mutex(true, "MacPadHost-singleton", out isNew);
            activationEventName = LocalActivationEvent;
            upgradeEventName = LocalUpgradeEvent;
            return mutex;
        }
    }

    /// <summary>
    /// Returns TookOver only after the older instance has been signalled and the mutex acquired. An
    /// unreadable or unparsable record, a running version that should not yield, or a failed signal
    /// all give Reveal. Failing to get the mutex within the timeout gives Quit.
    /// </summary>
    private static RunningInstanceOutcome NegotiateWithRunningInstance(
        Mutex mutex, string upgradeEventName, bool startInTray)
    {
        // Stays null when the file is missing or cannot be read; the parse below then decides what
        // that means.
        string record = null;
        try
        {
            if (File.Exists(HostVersion.InstanceRecordPath))
                record = File.ReadAllText(HostVersion.InstanceRecordPath);
        }
        catch (IOException) { }
        catch (UnauthorizedAccessException) { }

        if (!HostVersion.TryParseInstanceRecord(record, out var runningVersion, out _))
        {
            Log.Line("another MacPad Host without a version record is running; "
                + HostVersion.Display + " cannot replace it");
            if (!startInTray) MessageBox.Show(
                "检测到正在运行的旧版 MacPad Host。\n\n"
                + "请先右键托盘图标选择 Quit 退出旧版本，再启动 MacPad Host " + HostVersion.Display + "。",
                "MacPad Host", MessageBoxButtons.OK, MessageBoxIcon.Information);
            return RunningInstanceOutcome.Reveal;
        }
        // RunningInstanceShouldYield compares the running version with this build's version. When
        // it says no, this launch defers to the running instance.
        if (!HostVersion.RunningInstanceShouldYield(runningVersion, HostVersion.Current))
        {
            Log.Line($"MacPad Host {HostVersion.Format(runningVersion)} is already running; "
                + HostVersion.Display + " defers to it");
            return RunningInstanceOutcome.Reveal;
        }

        Log.Line("MacPad Host " + HostVersion.Format(runningVersion)
            + " is running; asking it to exit for " + HostVersion.Display);
        // If the upgrade event cannot be opened, the older instance is left running and the
        // outcome falls back to Reveal.
        if (!SignalExistingInstance(upgradeEventName)) return RunningInstanceOutcome.Reveal;
        bool acquired;
        // Returns true once the older process releases the mutex in its finally. It throws
        // AbandonedMutexException when that process ended while still holding the mutex.
        try { acquired = mutex.WaitOne(UpgradeHandoffTimeout); }
        // Abandoned still means the singleton lifetime now belongs to this
        // process; later normal releases must not hit ApplicationException.
        catch (AbandonedMutexException) { acquired = true; }
        if (acquired)
        {
            Log.Line("took the singleton over from MacPad Host "
                + HostVersion.Format(runningVersion));
            return RunningInstanceOutcome.TookOver;
        }

        Log.Line("the older instance did not exit in time");
        if (!startInTray) MessageBox.Show(
            $"旧版 MacPad Host {HostVersion.Format(runningVersion)} 未能及时退出。\n\n"
            + $"请从托盘手动退出它，再启动 MacPad Host {HostVersion.Display}。",
            "MacPad Host", MessageBoxButtons.OK, MessageBoxIcon.Warning);
        // By now the older instance has received the exit request, but this launch gives up and
        // leaves it running.
        return RunningInstanceOutcome.Quit;
    }

    /// <summary>
    /// Writing the record is best effort and a failure is only logged. In that case later launches
    /// find no record to read and cannot take over from this instance.
    /// </summary>
    private static void WriteInstanceRecord()
    {
        try
        {
            Directory.CreateDirectory(Path.GetDirectoryName(HostVersion.InstanceRecordPath));
            File.WriteAllText(HostVersion.InstanceRecordPath,
                HostVersion.EncodeInstanceRecord(HostVersion.Current, Environment.ProcessId));
        }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Line("running-instance record not written: " + ex.Message);
        }
    }

    private static void DeleteInstanceRecord()
    {
        try { File.Delete(HostVersion.InstanceRecordPath); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
        {
            Log.Line("running-instance record not removed: " + ex.Message);
        }
    }

    /// Returns null when the event cannot be created; the Host then runs
    /// without that signal.
    private static EventWaitHandle CreateActivationEvent(string name)
    {
        // AutoReset means each Set wakes a single wait and then resets, so each signal from
        // another launch produces one callback. If an event with this name already exists, it is
        // opened instead of created.
        try { return new EventWaitHandle(false, EventResetMode.AutoReset, name); }
        catch (Exception ex) when (ex is UnauthorizedAccessException or IOException)
        {
            Log.Line("single-instance activation event unavailable: " + ex.Message);
            return null;
        }
    }

    /// A second process cannot show the first one's window itself, so it
    /// signals a named event instead.
    /// Opening retries briefly because the first instance can publish its
    /// singleton mutex slightly ahead of its activation event.
    private static bool SignalExistingInstance(string eventName)
    {
        // Ten attempts 50 ms apart give about half a second. Access denied stops immediately
        // because retrying will not change it.
        for (var attempt = 0; attempt < 10; attempt++)
        {
            try
            {
                using var activation = EventWaitHandle.OpenExisting(eventName);
                activation.Set();
                return true;
            }
            catch (WaitHandleCannotBeOpenedException)
            {
                Thread.Sleep(50);
            }
            catch (UnauthorizedAccessException ex)
            {
                Log.Line("cannot signal existing instance: " + ex.Message);
                return false;
            }
        }
        Log.Line("existing instance event " + eventName + " was not ready");
        return false;
    }

    /// <summary>
    /// TookOver continues startup as the owner. Reveal leaves the running instance in place, and
    /// Main asks it to show its window unless in tray mode. Quit exits silently.
    /// </summary>
    private enum RunningInstanceOutcome { TookOver, Reveal, Quit }
}
