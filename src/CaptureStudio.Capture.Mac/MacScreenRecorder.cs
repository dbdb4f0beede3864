using CaptureStudio.Core.Capture;

namespace CaptureStudio.Capture.Mac;

/// <summary>
/// <see cref="IScreenRecorder"/> backed by the capture helper's <c>record</c> command.
/// Each call to <see cref="StartAsync"/> runs a fresh helper process.
/// </summary>
public sealed class MacScreenRecorder : IScreenRecorder
{
    /// <summary>The helper does the capturing and encoding, so recording needs it bundled.</summary>
    public bool IsSupported => MacHelper.IsAvailable;

    public string OutputExtension => ".mp4";

    public async Task<IRecordingSession> StartAsync(
        RecordingOptions options, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException(
                "The capture helper is not available in this build.");
        // Checked before the helper runs, so an existing file is never touched.
        if (File.Exists(options.OutputPath))
            throw new IOException($"Refusing to overwrite existing file '{options.OutputPath}'.");

        var session = new MacRecordingSession(options);
        try
        {
            await session.StartAsync(cancellationToken);
            return session;
        }
        catch
        {
            await session.DisposeAsync();
            throw;
        }
    }
}
