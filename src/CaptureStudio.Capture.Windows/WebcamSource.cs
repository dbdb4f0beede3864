/*
 * Opens a webcam by device id in exclusive, CPU-memory video mode, picks a colour stream and
 * format, and keeps only the newest frame as a BGRA8 premultiplied byte array. StartAsync builds
 * the MediaCapture and MediaFrameReader, and the constructor hooks FrameArrived before the reader
 * starts. Each arriving frame replaces _latest through Volatile.Write, so Latest can be read from
 * another thread without a lock. DisposeAsync unhooks the handler, stops the reader and releases
 * both objects.
 */
using System.Runtime.InteropServices.WindowsRuntime;
using Windows.Foundation;
using Windows.Media.Capture;
using Windows.Media.Capture.Frames;
using Windows.Media.MediaProperties;
using Windows.Graphics.Imaging;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// Live feed from a webcam via WinRT MediaFrameReader.
/// </summary>
internal sealed class WebcamSource : IAsyncDisposable, CaptureStudio.Core.Capture.ILiveCameraFeed
{
    private readonly MediaCapture _capture;
    private readonly MediaFrameReader _reader;
    /// <summary>
    /// Replaced whole on each frame and never changed in place, so a reader sees either the
    /// previous frame or the new one.
    /// </summary>
    private WebcamFrame? _latest;
    /// <summary>
    /// Incremented once per stored frame, so the first frame gets sequence 1.
    /// </summary>
    private long _sequence;

    private WebcamSource(MediaCapture capture, MediaFrameReader reader)
    {
        _capture = capture;
        _reader = reader;
        _reader.FrameArrived += OnFrameArrived;
    }

    public WebcamFrame? Latest => Volatile.Read(ref _latest);

    /// <summary>
    /// Returns null until the first frame has been stored.
    /// </summary>
    CaptureStudio.Core.Capture.CameraFrame? CaptureStudio.Core.Capture.ILiveCameraFeed.Latest
        => Latest is { } f ? new(f.Pixels, f.Width, f.Height, f.Sequence) : null;

    public static async Task<WebcamSource> StartAsync(string deviceId, CancellationToken ct = default)
    {
        var capture = new MediaCapture();
        try
        {
            await capture.InitializeAsync(new MediaCaptureInitializationSettings
            {
                VideoDeviceId = deviceId,
                StreamingCaptureMode = StreamingCaptureMode.Video,
                MemoryPreference = MediaCaptureMemoryPreference.Cpu,
                SharingMode = MediaCaptureSharingMode.ExclusiveControl
            }).AsTask(ct);
        }
        catch (UnauthorizedAccessException ex)
        {
            // The capture is released before rethrowing with a message that points to the privacy
            // setting, keeping the original exception as the inner one.
            capture.Dispose();
            throw new UnauthorizedAccessException(
                "Camera access is blocked. Allow desktop apps to use the camera in " +
                "Windows Settings › Privacy & security › Camera.", ex);
        }

        // Whatever fails from here on, the initialised capture is released, so the camera is not
        // left held in exclusive mode for the next attempt.
        try
        {
            // Ordering by a bool descending puts VideoRecord streams first among the colour
            // sources.
            var source = capture.FrameSources.Values
                .Where(s => s.Info.SourceKind == MediaFrameSourceKind.Color)
                .OrderByDescending(s => s.Info.MediaStreamType == MediaStreamType.VideoRecord)
                .FirstOrDefault()
                ?? throw new InvalidOperationException("The camera has no colour video stream.");

            // Keeps widths from 320 to 1280, widest first, then the highest frame rate, with a
            // zero denominator counted as rate 0; for example 1280 at 60 fps beats 1280 at 30 fps,
            // and 1920 is never chosen.
            var format = source.SupportedFormats
                .Where(f => f.VideoFormat.Width <= 1280 && f.VideoFormat.Width >= 320)
                .OrderByDescending(f => f.VideoFormat.Width)
                .ThenByDescending(f => f.FrameRate.Denominator == 0
                    ? 0 : (double)f.FrameRate.Numerator / f.FrameRate.Denominator)
                .FirstOrDefault();
            // When no format fits the width range, the stream keeps whatever format it already
            // has.
            if (format is not null)
                await source.SetFormatAsync(format).AsTask(ct);

            var reader = await capture
                .CreateFrameReaderAsync(source, MediaEncodingSubtypes.Bgra8)
                .AsTask(ct);
            // Realtime mode lets the reader drop frames that are not read in time.
            reader.AcquisitionMode = MediaFrameReaderAcquisitionMode.Realtime;

            // Built before StartAsync so the handler is attached before any frame can arrive.
            var webcam = new WebcamSource(capture, reader);
            var status = await reader.StartAsync().AsTask(ct);
            if (status != MediaFrameReaderStartStatus.Success)
            {
                await webcam.DisposeAsync();
                throw new InvalidOperationException(
                    $"The camera could not start ({status}). It may be in use by another app.");
            }
            return webcam;
        }
        catch
        {
            capture.Dispose();
            throw;
        }
    }

    public async ValueTask DisposeAsync()
    {
        _reader.FrameArrived -= OnFrameArrived;
        // A failing stop is ignored so that the reader and capture are still disposed.
        try { await _reader.StopAsync(); } catch { }
        _reader.Dispose();
        _capture.Dispose();
    }

    private void OnFrameArrived(MediaFrameReader sender, MediaFrameArrivedEventArgs args)
    {
        // TryAcquireLatestFrame can return null, and frames without a software bitmap are skipped.
        using var reference = sender.TryAcquireLatestFrame();
        var bitmap = reference?.VideoMediaFrame?.SoftwareBitmap;
        if (bitmap is null) return;

        // Normalise to BGRA8 premultiplied; convert only when the frame needs it.
        using var converted = bitmap.BitmapPixelFormat == BitmapPixelFormat.Bgra8 &&
                              bitmap.BitmapAlphaMode == BitmapAlphaMode.Premultiplied
            ? null
            : SoftwareBitmap.Convert(bitmap, BitmapPixelFormat.Bgra8,
                BitmapAlphaMode.Premultiplied);
        var working = converted ?? bitmap;

        // Four bytes per pixel; a 1280 by 720 frame needs 3,686,400 bytes.
        var pixels = new byte[working.PixelWidth * working.PixelHeight * 4];
        working.CopyToBuffer(pixels.AsBuffer());
        Volatile.Write(ref _latest, new WebcamFrame(
            pixels, working.PixelWidth, working.PixelHeight, Interlocked.Increment(ref _sequence)));
        // The converted copy, if any, is disposed by its using declaration.
        bitmap.Dispose();
    }
}
