/*
 * Starts MP4 screen recordings through Windows Graphics Capture. StartAsync checks platform
 * support and refuses to overwrite an existing output file, then creates a new WgcRecordingSession
 * with its own logger and starts it. If starting fails, the session is disposed before the
 * exception is rethrown, so a half-started session is never returned.
 */
using CaptureStudio.Core.Capture;
using Microsoft.Extensions.Logging;
using Windows.Foundation.Metadata;
using Windows.Graphics.Capture;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// <see cref="IScreenRecorder"/> backed by Windows Graphics Capture.
/// Each call to <see cref="StartAsync"/> creates a fresh recording pipeline.
/// </summary>
public sealed class WgcScreenRecorder : IScreenRecorder
{
    private readonly ILoggerFactory _loggerFactory;

    public WgcScreenRecorder(ILoggerFactory loggerFactory) => _loggerFactory = loggerFactory;

    /// <summary>
    /// Requires build 19041 or later, the IsCursorCaptureEnabled property and runtime support,
    /// checked in that order with short-circuiting.
    /// </summary>
    public bool IsSupported =>
        OperatingSystem.IsWindowsVersionAtLeast(10, 0, 19041)
        && ApiInformation.IsPropertyPresent(
            "Windows.Graphics.Capture.GraphicsCaptureSession", "IsCursorCaptureEnabled")
        && GraphicsCaptureSession.IsSupported();

    public string OutputExtension => ".mp4";

    public async Task<IRecordingSession> StartAsync(
        RecordingOptions options, CancellationToken cancellationToken = default)
    {
        if (!IsSupported)
            throw new PlatformNotSupportedException(
                "Windows Graphics Capture is not available on this system.");
        // An existing file stops the call before any session is created.
        if (File.Exists(options.OutputPath))
            throw new IOException($"Refusing to overwrite existing file '{options.OutputPath}'.");

        var session = new WgcRecordingSession(options, _loggerFactory.CreateLogger<WgcRecordingSession>());
        try
        {
            await session.StartAsync(cancellationToken);
            return session;
        }
        catch
        {
            // Disposal releases whatever the failed start acquired, and the bare throw keeps the
            // original stack trace.
            await session.DisposeAsync();
            throw;
        }
    }
}
