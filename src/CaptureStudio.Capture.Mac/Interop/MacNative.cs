/*
 * Gives the Mac capture code its CoreGraphics and CoreFoundation entry points, the CG geometry
 * structs they pass by value, and helpers that read CF strings and numbers into .NET values. The
 * helpers check a value's CF type before reading it, so a null pointer or a value of another type
 * comes back as null rather than being misread. CreateCFString hands its caller an owned
 * reference, while the read helpers only borrow theirs and release nothing.
 */
using System.Runtime.InteropServices;

namespace CaptureStudio.Capture.Mac.Interop;

/// <summary>
/// The CoreGraphics and CoreFoundation calls the Mac display service and screenshot capturer make,
/// with the few helpers that turn CF values into .NET ones.
/// </summary>
internal static class MacNative
{
    /// <summary>
    /// DllImport loads each framework binary from this absolute path.
    /// </summary>
    private const string CoreGraphics = "/System/Library/Frameworks/CoreGraphics.framework/CoreGraphics";
    private const string CoreFoundation = "/System/Library/Frameworks/CoreFoundation.framework/CoreFoundation";

    /// <summary>kCFNumberSInt64Type: every number is read as a 64-bit integer.</summary>
    private const nint CFNumberSInt64Type = 4;

    /// <summary>
    /// CGFloat is a double on 64-bit macOS, so these fields must stay doubles in this order to
    /// match the native layout.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CGPoint
    {
        public double X;
        public double Y;
    }

    [StructLayout(LayoutKind.Sequential)]
    public struct CGSize
    {
        public double Width;
        public double Height;
    }

    /// <summary>
    /// Origin then size, as in the C struct; CGWindowListCreateImage and CGContextDrawImage take it
    /// by value.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    public struct CGRect
    {
        public CGPoint Origin;
        public CGSize Size;
    }

    /// <summary>
    /// CFIndex is a signed pointer-sized integer, hence nint for both fields.
    /// </summary>
    [StructLayout(LayoutKind.Sequential)]
    private struct CFRange
    {
        public nint Location;
        public nint Length;
    }

    /// <summary>
    /// Fills at most maxDisplays ids and reports how many it wrote in displayCount; the int is a
    /// CGError, zero on success.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern int CGGetActiveDisplayList(uint maxDisplays, [Out] uint[] activeDisplays, out uint displayCount);

    [DllImport(CoreGraphics)]
    public static extern uint CGMainDisplayID();

    [DllImport(CoreGraphics)]
    public static extern CGRect CGDisplayBounds(uint display);

    /// <summary>
    /// A Copy function: the caller owns the mode and must hand it to CGDisplayModeRelease.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGDisplayCopyDisplayMode(uint display);

    [DllImport(CoreGraphics)]
    public static extern nuint CGDisplayModeGetPixelWidth(nint mode);

    [DllImport(CoreGraphics)]
    public static extern void CGDisplayModeRelease(nint mode);

    /// <summary>
    /// Also a Copy function, so the returned CFArray must be passed to CFRelease.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGWindowListCopyWindowInfo(uint option, uint relativeToWindow);

    /// <summary>
    /// C's bool is one byte; without U1 it would be marshalled as a four-byte BOOL.
    /// </summary>
    [DllImport(CoreGraphics)]
    [return: MarshalAs(UnmanagedType.U1)]
    public static extern bool CGRectMakeWithDictionaryRepresentation(nint dict, out CGRect rect);

    /// <summary>The on-screen windows inside <paramref name="screenBounds"/> (global points), composited.</summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGWindowListCreateImage(CGRect screenBounds, uint listOption, uint windowId, uint imageOption);

    /// <summary>
    /// Pixel counts, which on a Retina display are larger than the point size of the captured
    /// bounds.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nuint CGImageGetWidth(nint image);

    [DllImport(CoreGraphics)]
    public static extern nuint CGImageGetHeight(nint image);

    [DllImport(CoreGraphics)]
    public static extern nint CGColorSpaceCreateDeviceRGB();

    /// <summary>
    /// Passing 0 for data lets Core Graphics allocate the buffer; a 0 result means no context was
    /// made.
    /// </summary>
    [DllImport(CoreGraphics)]
    public static extern nint CGBitmapContextCreate(nint data, nuint width, nuint height, nuint bitsPerComponent, nuint bytesPerRow, nint space, uint bitmapInfo);

    [DllImport(CoreGraphics)]
    public static extern nint CGBitmapContextGetData(nint context);

    [DllImport(CoreGraphics)]
    public static extern void CGContextDrawImage(nint context, CGRect rect, nint image);

    [DllImport(CoreFoundation)]
    public static extern nint CFArrayGetCount(nint array);

    [DllImport(CoreFoundation)]
    public static extern nint CFArrayGetValueAtIndex(nint array, nint index);

    /// <summary>
    /// A Get function: the value is borrowed and must not be released; 0 means the key is absent.
    /// </summary>
    [DllImport(CoreFoundation)]
    public static extern nint CFDictionaryGetValue(nint dict, nint key);

    [DllImport(CoreFoundation)]
    public static extern void CFRelease(nint cf);

    [DllImport(CoreFoundation)]
    private static extern nuint CFGetTypeID(nint cf);

    [DllImport(CoreFoundation)]
    private static extern nuint CFStringGetTypeID();

    [DllImport(CoreFoundation)]
    private static extern nuint CFNumberGetTypeID();

    /// <summary>
    /// CharSet.Unicode passes the string as UTF-16, which matches UniChar, so value.Length is the
    /// right count.
    /// </summary>
    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
    private static extern nint CFStringCreateWithCharacters(nint allocator, string chars, nint length);

    [DllImport(CoreFoundation)]
    private static extern nint CFStringGetLength(nint str);

    [DllImport(CoreFoundation, CharSet = CharSet.Unicode)]
    private static extern void CFStringGetCharacters(nint str, CFRange range, [Out] char[] buffer);

    [DllImport(CoreFoundation)]
    [return: MarshalAs(UnmanagedType.U1)]
    private static extern bool CFNumberGetValue(nint number, nint type, out long value);

    /// <summary>A new CF string; the caller owns it and must CFRelease it.</summary>
    public static nint CreateCFString(string value) => CFStringCreateWithCharacters(0, value, value.Length);

    /// <summary>The text of a CF string, or null for a missing value or one of another type.</summary>
    public static string? ReadCFString(nint value)
    {
        // The type check stops a number or other value stored under a string key from being read
        // as text.
        if (value == 0 || CFGetTypeID(value) != CFStringGetTypeID()) return null;
        // Length counts UTF-16 units, so for "Dock" it is 4, the range is 0..4 and the buffer
        // holds exactly four chars.
        var length = CFStringGetLength(value);
        var buffer = new char[length];
        CFStringGetCharacters(value, new CFRange { Location = 0, Length = length }, buffer);
        return new string(buffer);
    }

    /// <summary>The value of a CF number, or null for a missing value or one of another type.</summary>
    public static long? ReadCFNumber(nint value) =>
        value != 0 && CFGetTypeID(value) == CFNumberGetTypeID() && CFNumberGetValue(value, CFNumberSInt64Type, out long number)
            ? number : null;
}
