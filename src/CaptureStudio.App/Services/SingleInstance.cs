using Avalonia.Threading;

namespace CaptureStudio.App.Services;

/// <summary>
/// Signalling between the updater and a running copy of the app.
/// </summary>
/// <remarks>
/// Two named events: the updater raises them to ask a running copy to show its window or to quit outright.
/// The names are the contract with the Windows installer.
/// </remarks>
public static class SingleInstance
{
    /// <summary>
    /// These names are shared with the installer; renaming either one breaks its signalling.
    /// </summary>
    private const string ShowEventName = "ZenreRia.CaptureStudio.ShowWindow";
    private const string QuitEventName = "ZenreRia.CaptureStudio.Quit";

    /// <summary>Asks an already-running copy (the updater uses this after an install) to show its window.</summary>
    public static void SignalRunningCopy()
    {
        if (!OperatingSystem.IsWindows()) return;
        try
        {
            // TryOpenExisting fails when no copy has created the event, so nothing is signalled.
            if (EventWaitHandle.TryOpenExisting(ShowEventName, out var handle))
                using (handle) handle.Set();
        }
        catch (Exception exception) when (exception is IOException or UnauthorizedAccessException or WaitHandleCannotBeOpenedException)
        {
            // No copy running, or one we can't talk to — the updater's own launch covers that case.
        }
    }

    /// <summary>
    /// Background threads that act when the updater signals this copy. <paramref name="show"/> brings the window
    /// forward; <paramref name="quit"/> shuts the app down before an update.
    /// </summary>
    public static void Listen(Action show, Action quit)
    {
        if (!OperatingSystem.IsWindows()) return;
        Watch(ShowEventName, show, "Single-instance listener");
        Watch(QuitEventName, quit, "Installer quit listener");
    }

    private static void Watch(string name, Action action, string threadName)
    {
        // Auto-reset means each Set wakes the waiting thread exactly once. The handle is held for
        // the process lifetime because the thread keeps waiting on it.
        var handle = new EventWaitHandle(false, EventResetMode.AutoReset, name);
        new Thread(() =>
        {
            // The action is posted to the UI thread because it touches windows; this thread only
            // waits.
            while (handle.WaitOne())
                Dispatcher.UIThread.Post(action);
        })
        { IsBackground = true, Name = threadName }.Start();
    }
}
