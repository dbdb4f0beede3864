using System.Buffers.Binary;
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Runtime.InteropServices.WindowsRuntime;
using Avalonia;
using Avalonia.Controls;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Media;
using Microsoft.Win32;
using Windows.Graphics.Imaging;
using Windows.Media.Ocr;
using static CaptureStudio.App.Platform.Windows.NativeMethods;

namespace CaptureStudio.App.Platform.Windows;

/// <summary>
/// The Windows side of the platform seam: Win32 for shortcuts, pointer, overlays and clipboard, the
/// registry for sign-in start and the machine id, Windows.Media.Ocr for text, WASAPI for sound.
/// Made on the UI thread (the app resolves it there), which the hotkey window needs.
/// </summary>
public sealed class WindowsPlatformIntegration : IPlatformIntegration
{
    private const string RunKey = @"Software\Microsoft\Windows\CurrentVersion\Run";
    private const string RunValue = "CaptureStudio";

    private readonly WindowsHotkeys _hotkeys = new();

    public bool IsMac => false;

    public IGlobalHotkeys? Hotkeys => _hotkeys;

    public ILicenceStore LicenceStore { get; } = new FileLicenceStore(Path.Combine(AppPaths.DataDirectory, "licence.key"));

    /// <summary>The id Windows gives the installation; the 64-bit view, as a 32-bit process would not see it.</summary>
    public string MachineSecret { get; } = ReadMachineGuid();

    /// <summary>
    /// On Windows the refusal comes from the camera or microphone privacy switches (screen capture
    /// itself needs no permission), so that is where the user is sent.
    /// </summary>
    public string CapturePermissionHelp =>
        "Windows blocked access to the camera or microphone. Allow desktop apps to use them in " +
        "Windows Settings › Privacy & security › Camera and Microphone, then try again.";

    /// <summary>Only when one of the user's languages has a recogniser installed.</summary>
    public bool CanRecognizeText => OcrEngine.TryCreateFromUserProfileLanguages() is not null;

    public void OpenWithDefaultApp(string pathOrUrl) => ShellLauncher.Start("explorer.exe", pathOrUrl);

    public void RevealInFileManager(string path) => ShellLauncher.Start("explorer.exe", "/select,", path);

    /// <summary>
    /// PNG keeps transparency for the apps that read it (browsers, Office); CF_DIB is what every
    /// other Windows app pastes. The message-only hotkey window owns the clipboard meanwhile.
    /// </summary>
    public void CopyImage(CapturedImage image, IImageEncoder encoder)
    {
        using var png = new MemoryStream();
        encoder.Encode(image, ImageFormat.Png, 100, png);

        if (!OpenClipboard(_hotkeys.Handle)) throw new Win32Exception();
        try
        {
            EmptyClipboard();
            PutOnClipboard(RegisterClipboardFormat("PNG"), png.ToArray());
            PutOnClipboard(CF_DIB, ToDib(image));
        }
        finally
        {
            CloseClipboard();
        }
    }

    public async Task<string?> RecognizeTextAsync(CapturedImage image)
    {
        var engine = OcrEngine.TryCreateFromUserProfileLanguages()!;
        using var bitmap = SoftwareBitmap.CreateCopyFromBuffer(image.Pixels.AsBuffer(), BitmapPixelFormat.Bgra8, image.Width, image.Height);
        var result = await engine.RecognizeAsync(bitmap);
        // One line of text per recognised line, so the caller's line count is right.
        return result.Lines.Count == 0 ? null : string.Join("\n", result.Lines.Select(line => line.Text));
    }

    /// <summary>--tray, so a sign-in start waits in the notification area instead of opening the window.</summary>
    public void SetStartWithSystem(bool enabled)
    {
        using var run = Registry.CurrentUser.CreateSubKey(RunKey);
        if (enabled) run.SetValue(RunValue, $"\"{Environment.ProcessPath}\" --tray");
        else run.DeleteValue(RunValue, throwOnMissingValue: false);
    }

    public void ExcludeFromCapture(Window window) => SetWindowDisplayAffinity(HandleOf(window), WDA_EXCLUDEFROMCAPTURE);

    /// <summary>
    /// WS_EX_TRANSPARENT passes the mouse through only on a layered window; a layered window shows
    /// nothing until its opacity is set, and full opacity leaves it as drawn.
    /// </summary>
    public void MakeClickThrough(Window window)
    {
        var hwnd = HandleOf(window);
        SetWindowLong(hwnd, GWL_EXSTYLE, GetWindowLong(hwnd, GWL_EXSTYLE) | WS_EX_TRANSPARENT | WS_EX_LAYERED);
        SetLayeredWindowAttributes(hwnd, 0, 255, LWA_ALPHA);
    }

    /// <summary>The foreground window; Windows lets it be brought back while this program holds the foreground.</summary>
    public nint ActiveWindow
    {
        get => GetForegroundWindow();
        set => SetForegroundWindow(value);
    }

    /// <summary>Physical pixels, as the app is per-monitor DPI aware; false on the secure desktop.</summary>
    public bool TryGetPointer(out PixelPoint position, out bool left, out bool right)
    {
        // The high bit is set while the button is down.
        left = (GetAsyncKeyState(VK_LBUTTON) & 0x8000) != 0;
        right = (GetAsyncKeyState(VK_RBUTTON) & 0x8000) != 0;
        var found = GetCursorPos(out var point);
        position = new PixelPoint(point.X, point.Y);
        return found;
    }

    /// <summary>
    /// Null when WASAPI has no output device to open (it refuses with a COMException); the
    /// preview then plays without sound instead of failing.
    /// </summary>
    public IPcmOutput? CreatePcmOutput()
    {
        try
        {
            return new NAudioPcmOutput();
        }
        catch (COMException)
        {
            return null;
        }
    }

    private static IntPtr HandleOf(Window window) => window.TryGetPlatformHandle()!.Handle;

    private static string ReadMachineGuid()
    {
        using var hive = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64);
        using var key = hive.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")!;
        return (string)key.GetValue("MachineGuid")!;
    }

    /// <summary>The clipboard takes the memory over once it accepts it; until then it is ours to free.</summary>
    private static void PutOnClipboard(uint format, byte[] bytes)
    {
        var memory = GlobalAlloc(GMEM_MOVEABLE, (nuint)bytes.Length);
        if (memory == IntPtr.Zero) throw new Win32Exception();
        Marshal.Copy(bytes, 0, GlobalLock(memory), bytes.Length);
        GlobalUnlock(memory);
        if (SetClipboardData(format, memory) != IntPtr.Zero) return;
        GlobalFree(memory);
        throw new Win32Exception();
    }

    /// <summary>A bottom-up 32-bit BI_RGB bitmap: the BGRA rows unchanged, last row first.</summary>
    private static byte[] ToDib(CapturedImage image)
    {
        const int header = 40;
        var dib = new byte[header + image.Pixels.Length];
        var span = dib.AsSpan();
        BinaryPrimitives.WriteInt32LittleEndian(span[0..], header);
        BinaryPrimitives.WriteInt32LittleEndian(span[4..], image.Width);
        BinaryPrimitives.WriteInt32LittleEndian(span[8..], image.Height);
        BinaryPrimitives.WriteInt16LittleEndian(span[12..], 1);
        BinaryPrimitives.WriteInt16LittleEndian(span[14..], 32);
        BinaryPrimitives.WriteInt32LittleEndian(span[20..], image.Pixels.Length);
        for (var row = 0; row < image.Height; row++)
            Buffer.BlockCopy(image.Pixels, row * image.Stride, dib, header + (image.Height - 1 - row) * image.Stride, image.Stride);
        return dib;
    }
}
