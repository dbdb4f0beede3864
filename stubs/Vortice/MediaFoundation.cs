// Stands in for Vortice.MediaFoundation 3.8.3 (Media Foundation bindings over mfplat.dll and
// mfreadwrite.dll), which is not served here. Only the members MfEncoder calls, in the shape it
// calls them (int stream indices and lengths, SetUInt32/SetUInt64); every body throws, since they
// wrap Windows DLLs and Capture.Windows never reaches them off Windows.
using SharpGen.Runtime;

namespace Vortice.MediaFoundation;

public enum VideoInterlaceMode
{
    /// <summary>
    /// Only Progressive exists here; Media Foundation also defines Unknown and the interlaced field
    /// modes.
    /// </summary>
    Progressive = 2,
}

public enum H264VideoProfile
{
    High = 100,
}

public static class MediaFactory
{
    public static Result MFStartup(bool useLightVersion = false) => throw new PlatformNotSupportedException();

    public static Result MFShutdown() => throw new PlatformNotSupportedException();

    public static IMFAttributes MFCreateAttributes(uint initialSize) => throw new PlatformNotSupportedException();

    public static IMFDXGIDeviceManager MFCreateDXGIDeviceManager() => throw new PlatformNotSupportedException();

    public static IMFSinkWriter MFCreateSinkWriterFromURL(string outputURL, ComObject? byteStream, IMFAttributes? attributes)
        => throw new PlatformNotSupportedException();

    public static IMFMediaType MFCreateMediaType() => throw new PlatformNotSupportedException();

    public static IMFMediaBuffer MFCreateDXGISurfaceBuffer(Guid riid, ComObject surface, uint subresourceIndex, bool bottomUpWhenLinear)
        => throw new PlatformNotSupportedException();

    public static IMFMediaBuffer MFCreateMemoryBuffer(int maxLength) => throw new PlatformNotSupportedException();

    public static IMFSample MFCreateSample() => throw new PlatformNotSupportedException();
}

public class IMFAttributes(nint nativePtr) : ComObject(nativePtr)
{
    public void Set(Guid key, Guid value) => throw new PlatformNotSupportedException();

    public void Set(Guid key, ComObject value) => throw new PlatformNotSupportedException();

    public void SetUInt32(Guid key, uint value) => throw new PlatformNotSupportedException();

    public void SetUInt64(Guid key, ulong value) => throw new PlatformNotSupportedException();
}

public class IMFMediaType(nint nativePtr) : IMFAttributes(nativePtr);

public class IMFDXGIDeviceManager(nint nativePtr) : ComObject(nativePtr)
{
    public Result ResetDevice(ComObject direct3DDevice) => throw new PlatformNotSupportedException();
}

public class IMFSinkWriter(nint nativePtr) : ComObject(nativePtr)
{
    public int AddStream(IMFMediaType targetMediaType) => throw new PlatformNotSupportedException();

    public void SetInputMediaType(int streamIndex, IMFMediaType inputMediaType, IMFAttributes? encodingParameters)
        => throw new PlatformNotSupportedException();

    public void BeginWriting() => throw new PlatformNotSupportedException();

    public void WriteSample(int streamIndex, IMFSample sample) => throw new PlatformNotSupportedException();

#pragma warning disable CS0465 // The sink writer's own method is named Finalize.
    public void Finalize() => throw new PlatformNotSupportedException();
#pragma warning restore CS0465
}

public class IMFMediaBuffer(nint nativePtr) : ComObject(nativePtr)
{
    /// <summary>
    /// This is setter-only, unlike the library, whose CurrentLength can also be read.
    /// </summary>
    public int CurrentLength { set => throw new PlatformNotSupportedException(); }

    public void Lock(out nint buffer, out int maxLength, out int currentLength) => throw new PlatformNotSupportedException();

    public void Unlock() => throw new PlatformNotSupportedException();
}

public class IMFSample(nint nativePtr) : ComObject(nativePtr)
{
    public void AddBuffer(IMFMediaBuffer buffer) => throw new PlatformNotSupportedException();

    /// <summary>
    /// As with CurrentLength, SampleTime and SampleDuration can only be set here, while the
    /// library's sample lets both be read back too.
    /// </summary>
    public long SampleTime { set => throw new PlatformNotSupportedException(); }

    public long SampleDuration { set => throw new PlatformNotSupportedException(); }
}
