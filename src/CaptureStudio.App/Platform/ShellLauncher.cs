using System.Diagnostics;

namespace CaptureStudio.App.Platform;

/// <summary>Starts a process with an argument list, so paths with spaces need no quoting.</summary>
internal static class ShellLauncher
{
    public static void Start(string fileName, params string[] args)
    {
        var info = new ProcessStartInfo(fileName) { UseShellExecute = false };
        foreach (var arg in args) info.ArgumentList.Add(arg);
        // The Process handle is released straight away. This neither waits for the process nor
        // reports its exit.
        Process.Start(info)?.Dispose();
    }
}
