using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using Ro3Emu.Patcher;

namespace Ro3Emu.Launcher;

public partial class App : System.Windows.Application
{
    private const string MutexName = "Local\\Ro3Emu.Launcher";
    private const string UpdatedFromArg = "--updated-from";

    private static string StartedEventName(int oldPid) => $"Local\\Ro3Emu.Launcher.Started.{oldPid}";

    private Mutex? _singleInstance;
    // Created by the instance we are updating FROM; we set it once we own the single-instance
    // mutex. Opened with OpenExisting in --updated-from mode — if the old instance is already
    // gone, its leftovers are deleted right away.
    private EventWaitHandle? _startedSignal;
    // This process's own path.
    private string _exePath = "";

    protected override void OnStartup(StartupEventArgs e)
    {
        base.OnStartup(e);
        _exePath = Environment.ProcessPath ?? Path.Combine(AppContext.BaseDirectory, "Ro3EmuLauncher.exe");

        // Hand-over: the instance that just installed an update launched us and releases the
        // single-instance mutex; keep retrying for a while until we can take it.
        var fromArg = e.Args.Length == 2 && e.Args[0] == UpdatedFromArg
            && int.TryParse(e.Args[1], out var updatedFromPid) ? updatedFromPid : 0;
        // With a hand-over pid we try 20 times with 250 ms sleeps, about 5 s, while the old
        // instance releases the mutex; a plain start tries once and exits if another copy owns it.
        var attempts = fromArg != 0 ? 20 : 1; // ~5 s
        var acquired = false;
        for (var i = 0; i < attempts && !acquired; i++)
        {
            // Each failed attempt still returns a handle to the existing mutex, so it is disposed
            // before the next try.
            _singleInstance?.Dispose(); // release the previous handle before re-trying
            _singleInstance = new Mutex(initiallyOwned: true, MutexName, out acquired);
            if (!acquired && fromArg != 0) Thread.Sleep(250);
        }
        if (!acquired)
        {
            Shutdown();
            return;
        }

        if (fromArg != 0)
        {
            // The event is kept and only set from NotifyStarted, so the old instance keeps waiting
            // until this one reports it is up; leftovers stay until then because a rollback may
            // still need them.
            try { _startedSignal = EventWaitHandle.OpenExisting(StartedEventName(fromArg)); }
            catch (WaitHandleCannotBeOpenedException) { SelfUpdate.DeleteLeftovers(_exePath); }
        }
        else
        {
            SelfUpdate.DeleteLeftovers(_exePath);
        }

        var config = LauncherConfig.Load("");
        MainWindow = new MainWindow(config, _exePath);
        MainWindow.Show();
    }

    /// <summary>
    /// After an update hand-over, deletes the update leftovers and signals the instance that
    /// spawned this one. No-op otherwise.
    /// </summary>
    public static void NotifyStarted()
    {
        // Only acts once, when a started signal is still held; clearing it makes later calls
        // no-ops.
        if (Current is not App { _startedSignal: { } signal } app) return;
        SelfUpdate.DeleteLeftovers(app._exePath);
        signal.Set();
        signal.Dispose();
        app._startedSignal = null;
    }

    private static readonly TimeSpan HandOverTimeout = TimeSpan.FromSeconds(45);

    /// <summary>Wait handle signaled when the process exits.</summary>
    private sealed class ProcessExitHandle : WaitHandle
    {
        /// <summary>
        /// ownsHandle is false because the Process object owns the handle and closes it on Dispose.
        /// </summary>
        public ProcessExitHandle(Process process) => SafeWaitHandle = new Microsoft.Win32.SafeHandles.SafeWaitHandle(process.Handle, ownsHandle: false);
    }

    /// <summary>
    /// Hands execution over to the launcher at <paramref name="exePath"/> and waits for it to
    /// signal that it started. True: the new instance took over and this one shuts down.
    /// False: the new instance could not be started or did not signal in time; it is killed,
    /// the update is rolled back and this instance re-takes the single-instance mutex.
    /// </summary>
    public static async Task<bool> HandOverToAsync(string exePath)
    {
        if (Current is not App app) return false;

        // Release the single-instance lock so the new instance can take it.
        var started = new EventWaitHandle(false, EventResetMode.ManualReset, StartedEventName(Environment.ProcessId));
        try
        {
            // Mutex ownership is tied to the thread that took it, so it is released on the
            // dispatcher thread that created it in OnStartup.
            app.Dispatcher.Invoke(() =>
            {
                app._singleInstance?.Dispose();
                app._singleInstance = null;
            });

            Process? next;
            try
            {
                next = Process.Start(new ProcessStartInfo(exePath, $"{UpdatedFromArg} {Environment.ProcessId}")
                {
                    UseShellExecute = false,
                    WorkingDirectory = Path.GetDirectoryName(exePath)
                });
            }
            catch (System.ComponentModel.Win32Exception)
            {
                next = null;
            }

            // WaitAny returns 0 only for the started signal; the child exiting first (index 1) or
            // the 45 s timeout counts as failure.
            var handedOver = next != null
                && await Task.Run(() => WaitHandle.WaitAny(
                        new WaitHandle[] { started, new ProcessExitHandle(next) }, HandOverTimeout) == 0);

            if (handedOver)
            {
                next?.Dispose();
                app.Dispatcher.Invoke(app.Shutdown);
                return true;
            }

            // The child can exit between the HasExited check and Kill, which then throws
            // InvalidOperationException; that case is ignored.
            try
            {
                if (next is { HasExited: false })
                {
                    next.Kill();
                    next.WaitForExit(5000);
                }
            }
            catch (InvalidOperationException) { }
            next?.Dispose();
            // Rollback runs only after the child is killed or gone, so its files are no longer in
            // use.
            SelfUpdate.RollBack(exePath);
            // Re-takes the single-instance mutex released before the hand-over so this instance
            // stays the only one running.
            app.Dispatcher.Invoke(() => app._singleInstance = new Mutex(initiallyOwned: true, MutexName, out _));
            return false;
        }
        finally
        {
            started.Dispose();
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        _singleInstance?.Dispose();
        _startedSignal?.Dispose();
        base.OnExit(e);
    }
}
