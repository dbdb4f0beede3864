/*
 * Runs an external program and returns its exit code together with its UTF-8 standard output and
 * error. Input is closed right away, and both output streams are drained concurrently while the
 * process runs. A token linked to the caller's token enforces the timeout, and whichever token
 * fires, the whole process tree is killed before an exception is thrown.
 */
using System.Diagnostics;

namespace CaptureStudio.Media;

internal static class ProcessRunner
{
    public static async Task<(int ExitCode, string Output, string Error)> RunAsync(
        string fileName, IEnumerable<string> args, TimeSpan timeout, CancellationToken ct = default)
    {
        var start = new ProcessStartInfo(fileName)
        {
            UseShellExecute = false,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
            RedirectStandardInput = true,
            CreateNoWindow = true,
            StandardOutputEncoding = System.Text.Encoding.UTF8,
            StandardErrorEncoding = System.Text.Encoding.UTF8,
        };
        // ArgumentList passes each argument separately, so no command line has to be quoted by
        // hand.
        foreach (var argument in args)
        {
            start.ArgumentList.Add(argument);
        }

        using var process = Process.Start(start)
            ?? throw new InvalidOperationException("Could not start " + fileName + ".");
        // Closing stdin gives the child end-of-input, so a program that reads input does not wait
        // forever.
        process.StandardInput.Close();

        // Read asynchronously so a full pipe buffer can never deadlock the probe.
        var stdout = process.StandardOutput.ReadToEndAsync(ct);
        var stderr = process.StandardError.ReadToEndAsync(ct);
        using var timeoutCts = CancellationTokenSource.CreateLinkedTokenSource(ct);
        timeoutCts.CancelAfter(timeout);

        try
        {
            await process.WaitForExitAsync(timeoutCts.Token);
        }
        catch (OperationCanceledException)
        {
            try { process.Kill(entireProcessTree: true); } catch (InvalidOperationException) { }
            // Caller cancellation surfaces as OperationCanceledException; otherwise only the
            // timeout can have fired, which produces a TimeoutException.
            throw ct.IsCancellationRequested
                ? new OperationCanceledException(ct)
                : new TimeoutException($"{Path.GetFileName(fileName)} did not finish in {timeout.TotalSeconds:0} s.");
        }

        // The process has exited by now, so awaiting the read tasks collects the remaining output.
        return (process.ExitCode, await stdout, await stderr);
    }
}
