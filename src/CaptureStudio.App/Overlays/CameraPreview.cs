/*
 * Polls a live camera feed about thirty times a second on the UI dispatcher and copies each new
 * frame into a BGRA bitmap shown by an image control. The bitmap is reused while the frame size
 * stays the same. It is replaced, and Open is called with the new size, only when there is no
 * bitmap yet or the dimensions change. Close stops the timer and releases the window and the
 * bitmap.
 */
using System.Runtime.InteropServices;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Media;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Capture;
using PixelRect = Avalonia.PixelRect;

namespace CaptureStudio.App.Overlays;

/// <summary>
/// A live preview window for the camera feed, refreshed whenever the feed publishes a new frame.
/// </summary>
internal sealed partial class CameraPreview
{
    private readonly ILiveCameraFeed _feed;
    private readonly WebcamOverlayOptions _options;
    private readonly PixelRect _area;
    private readonly double _scaling;
    private readonly IPlatformIntegration _platform;
    private readonly DispatcherTimer _timer;
    private Window? _window;
    private WriteableBitmap? _bitmap;
    private readonly Image _image = new() { Stretch = Stretch.UniformToFill };
    /// <summary>
    /// -1 marks that no frame has been drawn yet; a frame whose sequence equals the stored value is
    /// skipped as already shown.
    /// </summary>
    private long _sequence = -1;

    public CameraPreview(ILiveCameraFeed feed, WebcamOverlayOptions options, PixelRect area, double scaling, IPlatformIntegration platform)
    {
        _feed = feed;
        _options = options;
        _area = area;
        _scaling = scaling;
        _platform = platform;
        // 33 ms gives about 30 polls per second, run on the UI thread at render priority.
        _timer = new DispatcherTimer(TimeSpan.FromMilliseconds(33), DispatcherPriority.Render, (_, _) => Tick());
        _timer.Start();
    }

    public void Close()
    {
        _timer.Stop();
        _window?.Close();
        _window = null;
        _bitmap?.Dispose();
        _bitmap = null;
    }

    private void Tick()
    {
        CameraFrame? frame = _feed.Latest;
        if (frame is null || frame.Sequence == _sequence)
        {
            return;
        }

        _sequence = frame.Sequence;
        if (_bitmap is null || _bitmap.PixelSize.Width != frame.Width || _bitmap.PixelSize.Height != frame.Height)
        {
            // The bitmap it replaces is released once the image no longer shows it.
            var previous = _bitmap;
            _bitmap = new WriteableBitmap(new PixelSize(frame.Width, frame.Height), new Vector(96, 96),
                PixelFormat.Bgra8888, AlphaFormat.Opaque);
            _image.Source = _bitmap;
            previous?.Dispose();
            Open(frame.Width, frame.Height);
        }

        using (ILockedFramebuffer framebuffer = _bitmap.Lock())
        {
            // Source rows are packed at 4 bytes per pixel, so 640 wide gives 2560 bytes. The
            // destination stride comes from RowBytes and can include padding, so rows are copied
            // one at a time.
            int rowBytes = frame.Width * 4;
            for (int y = 0; y < frame.Height; y++)
            {
                Marshal.Copy(frame.Pixels, y * rowBytes, framebuffer.Address + (y * framebuffer.RowBytes), rowBytes);
            }
        }

        // Writing through the lock does not itself request a redraw.
        _image.InvalidateVisual();
    }
}
