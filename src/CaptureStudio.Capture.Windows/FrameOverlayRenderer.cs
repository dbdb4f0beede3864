/*
 * Composes captured textures into one frame with Direct2D on the same Direct3D device, then
 * optionally draws a spotlight or halo, click ripples, a drawn cursor and a webcam picture on top.
 * A caller runs Compose to fill a full-frame texture and then DrawOverlays on that texture, each
 * in its own BeginDraw/EndDraw batch. ConfigurePointer, ConfigureWebcam and DisableCursor only
 * store settings that the next DrawOverlays reads. Brushes, the cached cursor bitmap and the
 * webcam bitmap live for the renderer's lifetime and are shared across calls, so brush opacity set
 * by one drawing step stays until another step resets it.
 */
using System.Numerics;
using System.Drawing;
using CaptureStudio.Capture.Windows.Interop;
using CaptureStudio.Core.Capture;
using Vortice;
using Vortice.Direct2D1;
using Vortice.Direct3D11;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;
using AlphaMode = Vortice.DCommon.AlphaMode;

namespace CaptureStudio.Capture.Windows;

/// <summary>
/// Composes a window's captured surfaces into one full frame on the GPU
/// through Direct2D, and draws the pointer, click and webcam overlays.
/// </summary>
/// <remarks>
/// Each source surface is wrapped in its own bitmap view per call, with
/// its alpha ignored (cheap: it only re-wraps the texture, no copy). The
/// D2D device is created on the capture device, so the result never
/// leaves the GPU.
/// </remarks>
internal sealed class FrameOverlayRenderer : IDisposable
{
    /// <summary>
    /// Virtual-key codes passed to GetAsyncKeyState to read the left and right mouse buttons.
    /// </summary>
    private const int VK_LBUTTON = 0x01;
    private const int VK_RBUTTON = 0x02;

    private readonly ID2D1Factory1 _factory;
    private readonly ID2D1Device _device;
    private readonly ID2D1DeviceContext _context;
    private readonly ClickRippleTracker _tracker = new();
    private readonly CursorReader _cursorReader = new();
    private readonly ID2D1SolidColorBrush _halo;
    private readonly ID2D1SolidColorBrush _left;
    private readonly ID2D1SolidColorBrush _right;
    private readonly ID2D1SolidColorBrush _ring;
    private readonly ID2D1SolidColorBrush _shade;
    private float _scale = 1f;
    private PointerEffectOptions _pointer = new();
    private bool _highlight, _clicks;
    /// <summary>
    /// Cursor image uploaded to the GPU, kept together with the handle it came from so the upload
    /// is skipped while the shape stays the same.
    /// </summary>
    private ID2D1Bitmap1? _cursorBitmap;
    private nint _cursorHandle;
    private WebcamSource? _webcam;
    private WebcamOverlayOptions _webcamOptions = new();
    private ID2D1Bitmap1? _webcamBitmap;
    /// <summary>
    /// Sequence number of the camera frame last copied into _webcamBitmap; -1 means nothing
    /// uploaded yet, which forces the next frame to upload.
    /// </summary>
    private long _webcamSequence = -1;

    public FrameOverlayRenderer(ID3D11Device device)
    {
        _factory = D2D1.D2D1CreateFactory<ID2D1Factory1>(FactoryType.SingleThreaded);
        using var dxgiDevice = device.QueryInterface<Vortice.DXGI.IDXGIDevice>();
        _device = _factory.CreateDevice(dxgiDevice);
        _context = _device.CreateDeviceContext(DeviceContextOptions.None);
        _halo = _context.CreateSolidColorBrush(ToColor(PointerEffectOptions.DefaultHaloColor));
        _left = _context.CreateSolidColorBrush(ToColor(PointerEffectOptions.DefaultLeftClickColor));
        _right = _context.CreateSolidColorBrush(ToColor(PointerEffectOptions.DefaultRightClickColor));
        _ring = _context.CreateSolidColorBrush(new Color4(1f, 1f, 1f, 0.9f));
        _shade = _context.CreateSolidColorBrush(new Color4(0f, 0f, 0f, 0.5f));
    }

    /// <summary>
    /// True when any overlay is configured, whether or not there is something to draw at this
    /// moment.
    /// </summary>
    public bool HasOverlays => _highlight || _clicks || DrawsCursor || _webcam != null;

    /// <summary>Whether the BGRA cursor bitmap replaces the OS pointer.</summary>
    public bool DrawsCursor => _pointer.CustomCursor;

    public void ConfigurePointer(
        bool highlight, bool clicks, double scale,
        PointerEffectOptions? pointer = null)
    {
        _highlight = highlight;
        _clicks = clicks;
        // Clamped so an out-of-range setting can't shrink or blow up the overlay, e.g. 6 becomes 4
        // and 0.2 becomes 0.5.
        _scale = (float)Math.Clamp(scale, 0.5, 4.0);
        // Without new options, the current cursor scale, style and colour are kept and every other
        // pointer setting falls back to a freshly constructed PointerEffectOptions.
        _pointer = pointer ?? new PointerEffectOptions
        {
            CursorScale = _pointer.CursorScale,
            CursorStyle = _pointer.CursorStyle,
            CursorColor = _pointer.CursorColor
        };
        // Recolours the existing brushes instead of creating new ones.
        _halo.Color = ToColor(_pointer.Color);
        _left.Color = ToColor(_pointer.LeftClickColor);
        _right.Color = ToColor(_pointer.RightClickColor);
    }

    /// <summary>Resets the cursor to the system one at its natural size,
    /// so none is drawn and the OS cursor capture can take over.</summary>
    public void DisableCursor() => _pointer = _pointer with
    {
        CursorScale = 1,
        CursorStyle = CursorStyle.System
    };

    /// <summary>
    /// Unpacks 0xAARRGGBB into a float colour, e.g. 0x80FF0000 gives red 1, green 0, blue 0, alpha
    /// 128/255 ≈ 0.5.
    /// </summary>
    private static Color4 ToColor(uint argb) => new(
        ((argb >> 16) & 0xFF) / 255f,
        ((argb >> 8) & 0xFF) / 255f,
        (argb & 0xFF) / 255f,
        ((argb >> 24) & 0xFF) / 255f);

    public void ConfigureWebcam(WebcamSource? webcam, WebcamOverlayOptions options)
    {
        _webcam = webcam;
        _webcamOptions = options;
    }

    /// <summary>
    /// Draws each source through its own Direct2D view of the same target
    /// surface, in z-order on the shared context. One BeginDraw/EndDraw
    /// batch per cycle. <paramref name="sources"/> are (texture,
    /// destination rect in target pixels).
    /// </summary>
    public void Compose(ID3D11Texture2D target,
        IReadOnlyList<(ID3D11Texture2D Texture, System.Drawing.RectangleF Destination)> sources)
    {
        // The wrapper is disposed at the end of the call, so Target is cleared in finally and the
        // context never keeps a reference to it.
        using var targetBitmap = TargetBitmap(target);
        _context.Target = targetBitmap;

        _context.BeginDraw();
        try
        {
            // Opaque black fills any part of the frame that no source covers.
            _context.Clear(new Color4(0f, 0f, 0f, 1f));
            foreach (var (texture, destination) in sources)
            {
                using var surface = texture.QueryInterface<Vortice.DXGI.IDXGISurface>();
                // Alpha is ignored so each source is drawn fully opaque over what lies beneath.
                using var view = _context.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
                    new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Ignore)));
                _context.DrawBitmap(view, ToRaw(destination), 1f, InterpolationMode.HighQualityCubic);
            }
        }
        finally
        {
            // EndDraw runs even if a draw throws, so the context is never left in an open batch.
            _context.EndDraw();
            _context.Target = null;
        }
    }

    /// <summary>
    /// Draws the pointer spotlight and click ripples onto a composed
    /// full-frame texture — last in z-order so nothing painted later
    /// covers them. A second BeginDraw batch on the composed texture
    /// after <see cref="Compose"/>.
    /// </summary>
    public void DrawOverlays(ID3D11Texture2D target, (int X, int Y) origin, TimeSpan now,
        double pointerScale = 1.0)
    {
        var description = target.Description;
        // Cursor position comes in screen pixels; it is made relative to the frame's origin and
        // then scaled, e.g. X 1500 with origin 1000 and scale 0.5 gives 250.
        var gotCursor = NativeMethods.GetCursorPos(out var cursor);
        float px = (float)((cursor.X - origin.X) * pointerScale);
        float py = (float)((cursor.Y - origin.Y) * pointerScale);

        IReadOnlyList<ClickRipple> ripples = Array.Empty<ClickRipple>();
        if (gotCursor && (_highlight || _clicks))
        {
            short left = NativeMethods.GetAsyncKeyState(VK_LBUTTON);
            short right = NativeMethods.GetAsyncKeyState(VK_RBUTTON);
            // Mask 0x8001 counts a button as pressed if it is down now (high bit) or was pressed
            // since the previous query (low bit), so quick clicks between frames are not lost.
            _tracker.Update(now, px, py, (left & 0x8001) != 0, (right & 0x8001) != 0);
            ripples = _clicks ? _tracker.Active(now) : [];
        }
        var scale = _scale * (float)pointerScale;
        float haloRadius = (float)_pointer.HighlightRadius * scale;
        // The pointer counts as on the canvas while its halo could still touch the frame, up to
        // one halo radius past each edge.
        var onCanvas = gotCursor
            && px >= -haloRadius && py >= -haloRadius
            && px <= description.Width + haloRadius
            && py <= description.Height + haloRadius;
        var customCursor = DrawsCursor && gotCursor ? _cursorReader.Current() : null;
        var webcam = _webcam?.Latest;
        // Returns before creating the target bitmap and starting a batch when nothing would be
        // drawn, leaving the composed frame untouched.
        if (ripples.Count == 0 && !(_highlight && onCanvas)
            && webcam == null && customCursor == null) return;

        using var targetBitmap = TargetBitmap(target);
        _context.Target = targetBitmap;
        _context.BeginDraw();
        try
        {
            // The spotlight shade goes first so the webcam, halo, ripples and cursor drawn
            // afterwards are not darkened by it.
            if (_highlight && onCanvas && _pointer.Style == PointerStyle.Spotlight)
                DrawSpotlight(new Vector2(px, py), haloRadius,
                    description.Width, description.Height);

            if (webcam != null)
                DrawWebcam(webcam, (int)description.Width, (int)description.Height);

            if (_highlight && onCanvas)
            {
                var center = new Vector2(px, py);
                switch (_pointer.Style)
                {
                    case PointerStyle.Ring:
                        _context.DrawEllipse(new Ellipse(center, haloRadius, haloRadius),
                            _halo, Math.Max(2f, 3f * scale));
                        break;
                    case PointerStyle.Halo:
                    case PointerStyle.Dot:
                        _context.FillEllipse(new Ellipse(center, haloRadius, haloRadius), _halo);
                        break;
                }
            }

            // Ripples use the positions the tracker stored, already in frame coordinates.
            foreach (var ripple in ripples)
            {
                // Ease-out expansion + fade as the ripple ages.
                float p = (float)ripple.Progress;
                float eased = 1 - (1 - p) * (1 - p);
                // Radius grows from 6 to RippleRadius, e.g. progress 0.5 gives eased 0.75, so with
                // RippleRadius 30 the radius is (6 + 24 × 0.75) = 24 times scale.
                float radius = (6 + ((float)_pointer.RippleRadius - 6) * eased) * scale;
                var brush = ripple.IsRightButton ? _right : _left;
                // Opacity is set on the shared brush for each ripple, so every ripple overwrites
                // the value left by the previous one.
                brush.Opacity = 1 - p;
                _context.DrawEllipse(
                    new Ellipse(new Vector2((float)ripple.X, (float)ripple.Y), radius, radius),
                    brush, 3f * scale);
            }
            if (customCursor != null)
            {
                // The cursor image carries its own position, which goes through the same origin
                // shift and scale as the pointer.
                var (image, cx, cy) = customCursor.Value;
                float drawX = (float)((cx - origin.X) * pointerScale);
                float drawY = (float)((cy - origin.Y) * pointerScale);
                // The system style draws the captured cursor bitmap; any other style draws a
                // vector shape at the same spot.
                if (_pointer.CursorStyle == CursorStyle.System)
                    DrawCursor(image, drawX, drawY, (float)(_pointer.CursorScale * pointerScale));
                else
                    DrawVectorCursor(drawX, drawY, (float)_pointer.CursorScale * scale);
            }
        }
        finally
        {
            _context.EndDraw();
            _context.Target = null;
        }
    }

    private void DrawSpotlight(Vector2 centre, float radius, float width, float height)
    {
        // Shade the whole frame except a circle around the pointer.
        using var canvas = _factory.CreateRectangleGeometry(new RawRectF(0, 0, width, height));
        using var hole = _factory.CreateEllipseGeometry(new Ellipse(centre, radius, radius));
        using var geometry = _factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            // The rectangle minus the circle gives a frame-sized shape with a round hole; 0.25 is
            // the flattening tolerance used when the curve is turned into the path.
            canvas.CombineWithGeometry(hole, CombineMode.Exclude, null, 0.25f, sink);
            sink.Close();
        }
        // Shade strength follows the halo colour's alpha plus 0.2, kept within 0.25–0.8, e.g.
        // alpha 64 gives 64/255 + 0.2 ≈ 0.45.
        _shade.Opacity = Math.Clamp(((_pointer.Color >> 24) & 0xFF) / 255f + 0.2f, 0.25f, 0.8f);
        _context.FillGeometry(geometry, _shade);
    }

    private void DrawVectorCursor(float x, float y, float scale)
    {
        var (fill, border) = CursorShapes.Colours(_pointer.CursorStyle, _pointer.CursorColor);
        // Brushes are created per call because the fill and border colours depend on the current
        // cursor style and colour.
        using var fillBrush = _context.CreateSolidColorBrush(ToColor(fill));
        using var borderBrush = _context.CreateSolidColorBrush(ToColor(border));
        float stroke = Math.Max(1.2f, 1.6f * scale);
        if (_pointer.CursorStyle == CursorStyle.Circle)
        {
            // The circle style is a filled, bordered dot of radius 9 at scale 1, with no drop
            // shadow.
            float dotRadius = 9f * scale;
            var dot = new Ellipse(new Vector2(x, y), dotRadius, dotRadius);
            _context.FillEllipse(dot, fillBrush);
            _context.DrawEllipse(dot, borderBrush, stroke);
            return;
        }
        using var geometry = _factory.CreatePathGeometry();
        using (var sink = geometry.Open())
        {
            var shape = CursorShapes.Arrow;
            // Arrow points are offsets from the hotspot, scaled and then moved to the cursor
            // position.
            sink.BeginFigure(
                new Vector2(x + (float)shape[0].X * scale, y + (float)shape[0].Y * scale),
                FigureBegin.Filled);
            for (int i = 1; i < shape.Length; i++)
                sink.AddLine(new Vector2(x + (float)shape[i].X * scale,
                    y + (float)shape[i].Y * scale));
            sink.EndFigure(FigureEnd.Closed);
            sink.Close();
        }
        // A drop shadow is drawn first with the shared shade brush, shifted by the translation;
        // the transform is set back to identity at once so later drawing is not offset.
        _shade.Opacity = 0.35f;
        _context.Transform = Matrix3x2.CreateTranslation(1.2f * scale, 1.6f * scale);
        _context.FillGeometry(geometry, _shade);
        _context.Transform = Matrix3x2.Identity;
        // A fill colour of 0 is fully transparent, so the fill is skipped and only the outline is
        // drawn.
        if (fill != 0)
            _context.FillGeometry(geometry, fillBrush);
        using var strokeStyle = _factory.CreateStrokeStyle(new StrokeStyleProperties1
        {
            LineJoin = LineJoin.Round
        });
        _context.DrawGeometry(geometry, borderBrush,
            _pointer.CursorStyle == CursorStyle.Outlined ? stroke * 1.5f : stroke,
            strokeStyle);
    }

    private unsafe void DrawCursor(CursorImage image, float x, float y, float scale)
    {
        // Cached per shape — re-uploaded only when the cursor's handle
        // changes, so steady state is zero uploads.
        if (_cursorBitmap == null || _cursorHandle != image.Handle)
        {
            _cursorBitmap?.Dispose();
            _cursorBitmap = _context.CreateBitmap(
                new SizeI(image.Width, image.Height), nint.Zero, 0,
                new BitmapProperties1(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied)));
            fixed (byte* pixels = image.Pixels)
                _cursorBitmap.CopyFromMemory((nint)pixels, image.Width * 4);
            _cursorHandle = image.Handle;
        }
        // Subtracting the scaled hotspot keeps the cursor's active point on the pointer position,
        // e.g. x 100, HotX 4, scale 2 gives left 92.
        float left = x - image.HotX * scale;
        float top = y - image.HotY * scale;
        _context.DrawBitmap(_cursorBitmap!,
            new RawRectF(left, top, left + image.Width * scale, top + image.Height * scale),
            1f, InterpolationMode.HighQualityCubic);
    }

    /// <summary>Where the webcam image lands in the full-frame bitmap,
    /// in encode pixels.</summary>
    public static System.Drawing.RectangleF WebcamRect(WebcamOverlayOptions options,
        int frameWidth, int frameHeight, int cameraWidth, int cameraHeight)
    {
        var (x, y, width, height) = options.Layout(frameWidth, frameHeight, cameraWidth, cameraHeight);
        return new System.Drawing.RectangleF((float)x, (float)y, (float)width, (float)height);
    }

    private unsafe void DrawWebcam(WebcamFrame frame, int frameWidth, int frameHeight)
    {
        // Rebuilt only when the camera resolution changes; resetting the sequence makes the new
        // bitmap get filled right away.
        if (_webcamBitmap == null
            || _webcamBitmap.PixelSize.Width != frame.Width
            || _webcamBitmap.PixelSize.Height != frame.Height)
        {
            _webcamBitmap?.Dispose();
            _webcamBitmap = _context.CreateBitmap(
                new SizeI(frame.Width, frame.Height), nint.Zero, 0,
                new BitmapProperties1(new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied)));
            _webcamSequence = -1;
        }
        // One upload per new camera frame.
        if (frame.Sequence != _webcamSequence)
        {
            fixed (byte* pixels = frame.Pixels)
                _webcamBitmap.CopyFromMemory((nint)pixels, frame.Width * 4);
            _webcamSequence = frame.Sequence;
        }
        var rect = WebcamRect(_webcamOptions, frameWidth, frameHeight, frame.Width, frame.Height);
        // Crop the camera to the target's aspect (cover fit) with the
        // brush transform.
        float canvasAspect = rect.Width / rect.Height;
        float cropW = Math.Min(frame.Width, frame.Height * canvasAspect);
        float cropH = cropW / canvasAspect;
        float offsetX = (frame.Width - cropW) / 2f;
        float offsetY = (frame.Height - cropH) / 2f;
        float scale = rect.Width / cropW;
        using var brush = _context.CreateBitmapBrush(_webcamBitmap, new BitmapBrushProperties1
        {
            ExtendModeX = ExtendMode.Clamp,
            ExtendModeY = ExtendMode.Clamp,
            InterpolationMode = InterpolationMode.Linear
        });
        // Applied in order: shift the crop's corner to zero, scale it to the rect size, then move
        // it to the rect's position.
        brush.Transform = Matrix3x2.CreateTranslation(-offsetX, -offsetY)
            * Matrix3x2.CreateScale(scale)
            * Matrix3x2.CreateTranslation(rect.X, rect.Y);
        // Border width grows with frame height, e.g. 1080 gives 3, and never goes below 2.
        float strokeWidth = Math.Max(2f, frameHeight / 360f);
        if (_webcamOptions.Shape == WebcamShape.Circle)
        {
            var circle = new Ellipse(new Vector2(rect.X + rect.Width / 2, rect.Y + rect.Height / 2),
                rect.Width / 2, rect.Height / 2);
            _context.FillEllipse(circle, brush);
            _context.DrawEllipse(circle, _ring, strokeWidth);
        }
        else
        {
            // Corner radius is 8 % of the overlay height, so it scales with the overlay.
            float corner = rect.Height * 0.08f;
            var rounded = new RoundedRectangle(ToRaw(rect), corner, corner);
            _context.FillRoundedRectangle(rounded, brush);
            _context.DrawRoundedRectangle(rounded, _ring, strokeWidth);
        }
    }

    private ID2D1Bitmap1 TargetBitmap(ID3D11Texture2D target)
    {
        using var surface = target.QueryInterface<Vortice.DXGI.IDXGISurface>();
        // At 96 DPI one Direct2D unit equals one pixel, so pixel rectangles can be used directly;
        // CannotDraw allows the bitmap only as a render target, not as a drawing source.
        return _context.CreateBitmapFromDxgiSurface(surface, new BitmapProperties1(
            new PixelFormat(Format.B8G8R8A8_UNorm, AlphaMode.Premultiplied),
            96, 96, BitmapOptions.Target | BitmapOptions.CannotDraw));
    }

    private static RawRectF ToRaw(System.Drawing.RectangleF r) =>
        new(r.Left, r.Top, r.Right, r.Bottom);

    /// <summary>
    /// Bitmaps and brushes are released before the context, device and factory that created them.
    /// </summary>
    public void Dispose()
    {
        _webcamBitmap?.Dispose();
        _cursorBitmap?.Dispose();
        _shade.Dispose();
        _halo.Dispose();
        _left.Dispose();
        _right.Dispose();
        _ring.Dispose();
        _context.Dispose();
        _device.Dispose();
        _factory.Dispose();
    }
}
