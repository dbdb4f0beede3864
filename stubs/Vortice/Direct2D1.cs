// Stands in for Vortice.Direct2D1 3.8.3 (Direct2D bindings over d2d1.dll), which is not served
// here. Only the members FrameOverlayRenderer calls, in the shape it calls them (CopyFromMemory
// takes an int pitch); the structs carry their values, and every call into Direct2D throws, since
// it wraps a Windows DLL and Capture.Windows never reaches it off Windows.
using System.Numerics;
using SharpGen.Runtime;
using Vortice.DCommon;
using Vortice.DXGI;
using Vortice.Mathematics;

namespace Vortice.Direct2D1;

public enum FactoryType
{
    /// <summary>
    /// Only the single-threaded value exists here; Direct2D's factory type also defines
    /// MultiThreaded as 1, which this stub cannot pass.
    /// </summary>
    SingleThreaded = 0,
}

public enum DeviceContextOptions
{
    None = 0,
}

[Flags]
public enum BitmapOptions
{
    Target = 1,
    CannotDraw = 2,
}

public enum InterpolationMode
{
    /// <summary>
    /// These are two of Direct2D's six interpolation modes, and their values match the real ones;
    /// NearestNeighbor (0), Cubic, MultiSampleLinear and Anisotropic are left out.
    /// </summary>
    Linear = 1,
    HighQualityCubic = 5,
}

public enum ExtendMode
{
    Clamp = 0,
}

public enum CombineMode
{
    Exclude = 3,
}

public enum FigureBegin
{
    Filled = 0,
}

public enum FigureEnd
{
    Closed = 1,
}

public enum LineJoin
{
    Round = 2,
}

public struct Ellipse(Vector2 point, float radiusX, float radiusY)
{
    public Vector2 Point = point;
    public float RadiusX = radiusX;
    public float RadiusY = radiusY;
}

public struct RoundedRectangle(RawRectF rect, float radiusX, float radiusY)
{
    public RawRectF Rect = rect;
    public float RadiusX = radiusX;
    public float RadiusY = radiusY;
}

/// <summary>
/// The real struct also carries a colour context, which this one lacks.
/// </summary>
public struct BitmapProperties1(PixelFormat pixelFormat, float dpiX, float dpiY, BitmapOptions bitmapOptions)
{
    public PixelFormat PixelFormat = pixelFormat;
    public float DpiX = dpiX;
    public float DpiY = dpiY;
    public BitmapOptions BitmapOptions = bitmapOptions;

    public BitmapProperties1(PixelFormat pixelFormat) : this(pixelFormat, 96, 96, 0)
    {
    }
}

public struct BitmapBrushProperties1
{
    public ExtendMode ExtendModeX;
    public ExtendMode ExtendModeY;
    public InterpolationMode InterpolationMode;
}

/// <summary>
/// Only the line join is here; Direct2D's stroke style properties also hold start, end and dash
/// caps, a miter limit, a dash style and a dash offset.
/// </summary>
public struct StrokeStyleProperties1
{
    public LineJoin LineJoin;
}

public static class D2D1
{
    public static T D2D1CreateFactory<T>(FactoryType factoryType = FactoryType.SingleThreaded) where T : ID2D1Factory1
        => throw new PlatformNotSupportedException();
}

public class ID2D1Factory1(nint nativePtr) : ComObject(nativePtr)
{
    public ID2D1Device CreateDevice(IDXGIDevice dxgiDevice) => throw new PlatformNotSupportedException();

    public ID2D1RectangleGeometry CreateRectangleGeometry(RawRectF rectangle) => throw new PlatformNotSupportedException();

    public ID2D1EllipseGeometry CreateEllipseGeometry(Ellipse ellipse) => throw new PlatformNotSupportedException();

    public ID2D1PathGeometry1 CreatePathGeometry() => throw new PlatformNotSupportedException();

    public ID2D1StrokeStyle1 CreateStrokeStyle(StrokeStyleProperties1 strokeStyleProperties) => throw new PlatformNotSupportedException();
}

public class ID2D1Device(nint nativePtr) : ComObject(nativePtr)
{
    public ID2D1DeviceContext CreateDeviceContext(DeviceContextOptions options) => throw new PlatformNotSupportedException();
}

public class ID2D1DeviceContext(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>
    /// This and Transform are write-only here, while the library lets both be read back as well.
    /// </summary>
    public ID2D1Bitmap1? Target { set => throw new PlatformNotSupportedException(); }

    public Matrix3x2 Transform { set => throw new PlatformNotSupportedException(); }

    public void BeginDraw() => throw new PlatformNotSupportedException();

    public Result EndDraw() => throw new PlatformNotSupportedException();

    public void Clear(Color4 clearColor) => throw new PlatformNotSupportedException();

    public ID2D1SolidColorBrush CreateSolidColorBrush(Color4 color) => throw new PlatformNotSupportedException();

    public ID2D1Bitmap1 CreateBitmapFromDxgiSurface(IDXGISurface surface, BitmapProperties1 bitmapProperties)
        => throw new PlatformNotSupportedException();

    public ID2D1Bitmap1 CreateBitmap(SizeI size, nint sourceData, uint pitch, BitmapProperties1 bitmapProperties)
        => throw new PlatformNotSupportedException();

    public ID2D1BitmapBrush1 CreateBitmapBrush(ID2D1Bitmap1 bitmap, BitmapBrushProperties1 bitmapBrushProperties)
        => throw new PlatformNotSupportedException();

    public void DrawBitmap(ID2D1Bitmap1 bitmap, RawRectF destinationRectangle, float opacity, InterpolationMode interpolationMode)
        => throw new PlatformNotSupportedException();

    public void DrawEllipse(Ellipse ellipse, ID2D1Brush brush, float strokeWidth) => throw new PlatformNotSupportedException();

    public void FillEllipse(Ellipse ellipse, ID2D1Brush brush) => throw new PlatformNotSupportedException();

    public void FillGeometry(ID2D1Geometry geometry, ID2D1Brush brush) => throw new PlatformNotSupportedException();

    public void DrawGeometry(ID2D1Geometry geometry, ID2D1Brush brush, float strokeWidth, ID2D1StrokeStyle1 strokeStyle)
        => throw new PlatformNotSupportedException();

    public void FillRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush) => throw new PlatformNotSupportedException();

    public void DrawRoundedRectangle(RoundedRectangle roundedRect, ID2D1Brush brush, float strokeWidth)
        => throw new PlatformNotSupportedException();
}

public class ID2D1Bitmap1(nint nativePtr) : ComObject(nativePtr)
{
    public SizeI PixelSize => throw new PlatformNotSupportedException();

    public void CopyFromMemory(nint sourceData, int pitch) => throw new PlatformNotSupportedException();
}

public class ID2D1Brush(nint nativePtr) : ComObject(nativePtr)
{
    public float Opacity { set => throw new PlatformNotSupportedException(); }

    public Matrix3x2 Transform { set => throw new PlatformNotSupportedException(); }
}

public class ID2D1SolidColorBrush(nint nativePtr) : ID2D1Brush(nativePtr)
{
    public Color4 Color { set => throw new PlatformNotSupportedException(); }
}

public class ID2D1BitmapBrush1(nint nativePtr) : ID2D1Brush(nativePtr);

public class ID2D1Geometry(nint nativePtr) : ComObject(nativePtr)
{
    public void CombineWithGeometry(ID2D1Geometry inputGeometry, CombineMode combineMode,
        Matrix3x2? inputGeometryTransform, float flatteningTolerance, ID2D1GeometrySink geometrySink)
        => throw new PlatformNotSupportedException();
}

public class ID2D1RectangleGeometry(nint nativePtr) : ID2D1Geometry(nativePtr);

public class ID2D1EllipseGeometry(nint nativePtr) : ID2D1Geometry(nativePtr);

public class ID2D1PathGeometry1(nint nativePtr) : ID2D1Geometry(nativePtr)
{
    public ID2D1GeometrySink Open() => throw new PlatformNotSupportedException();
}

public class ID2D1GeometrySink(nint nativePtr) : ComObject(nativePtr)
{
    public void BeginFigure(Vector2 startPoint, FigureBegin figureBegin) => throw new PlatformNotSupportedException();

    public void AddLine(Vector2 point) => throw new PlatformNotSupportedException();

    public void EndFigure(FigureEnd figureEnd) => throw new PlatformNotSupportedException();

    public Result Close() => throw new PlatformNotSupportedException();
}

public class ID2D1StrokeStyle1(nint nativePtr) : ComObject(nativePtr);
