using Avalonia;
using Avalonia.Controls;
using CaptureStudio.Core.Capture;

namespace CaptureStudio.App.Overlays;

internal sealed partial class CameraPreview
{
    /// <summary>
    /// Puts the preview where the recorder composites the camera: the options' corner, shape and
    /// size laid over the recorded area. The window is kept out of the capture, since the video
    /// already carries the camera picture. A later call, after the camera's frame size changed,
    /// only moves and resizes the window it already has.
    /// </summary>
    private void Open(int cameraWidth, int cameraHeight)
    {
        // The layout is in the area's screen pixels; the window's size is in DIPs.
        var (x, y, width, height) = _options.Layout(_area.Width, _area.Height, cameraWidth, cameraHeight);
        // Rounded as the recorder draws it: a full circle, or corners of 8% of the height.
        double radius = (_options.Shape == WebcamShape.Circle ? width / 2 : height * 0.08) / _scaling;
        var position = new PixelPoint(_area.X + (int)Math.Round(x), _area.Y + (int)Math.Round(y));
        if (_window is null)
        {
            _window = Ui.FloatingWindow(width / _scaling, height / _scaling);
            _window.Content = new Border { ClipToBounds = true, CornerRadius = new CornerRadius(radius), Child = _image };
            _window.Position = position;
            _window.Show();
            _platform.ExcludeFromCapture(_window);
            return;
        }

        _window.Width = width / _scaling;
        _window.Height = height / _scaling;
        ((Border)_window.Content!).CornerRadius = new CornerRadius(radius);
        _window.Position = position;
    }
}
