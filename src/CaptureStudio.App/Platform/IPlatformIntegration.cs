using Avalonia;
using Avalonia.Controls;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;

namespace CaptureStudio.App.Platform;

/// <summary>
/// Everything the app needs from the operating system beyond capture itself, behind one seam so
/// each platform supplies its own.
/// </summary>
public interface IPlatformIntegration
{
    bool IsMac { get; }

    /// <summary>Global shortcuts, or null where the platform offers none (the tray carries the actions then).</summary>
    IGlobalHotkeys? Hotkeys { get; }

    /// <summary>Where the licence key is kept.</summary>
    ILicenceStore LicenceStore { get; }

    /// <summary>A stable per-machine value the licence is bound to.</summary>
    string MachineSecret { get; }

    /// <summary>What to tell the user when capture is refused for want of a permission.</summary>
    string CapturePermissionHelp { get; }

    bool CanRecognizeText { get; }

    void OpenWithDefaultApp(string pathOrUrl);

    /// <summary>Shows the file or folder in the platform's file manager.</summary>
    void RevealInFileManager(string path);

    /// <summary>Puts the image on the clipboard.</summary>
    void CopyImage(CapturedImage image, IImageEncoder encoder);

    /// <summary>The text in the image, or null when none is found.</summary>
    Task<string?> RecognizeTextAsync(CapturedImage image);

    void SetStartWithSystem(bool enabled);

    /// <summary>Keeps a shown overlay window out of screenshots and recordings.</summary>
    void ExcludeFromCapture(Window window);

    /// <summary>Lets clicks pass through a shown overlay window.</summary>
    void MakeClickThrough(Window window);

    /// <summary>The window that has the focus, in this program or another; set, that window is activated again.</summary>
    nint ActiveWindow { get; set; }

    /// <summary>The pointer in virtual-desktop pixels and the state of its two main buttons.</summary>
    bool TryGetPointer(out PixelPoint position, out bool left, out bool right);

    /// <summary>An audio sink for the editor's preview (48 kHz, 16-bit stereo), or null where there is none.</summary>
    IPcmOutput? CreatePcmOutput();
}

/// <summary>System-wide shortcuts that work while another app has the focus.</summary>
public interface IGlobalHotkeys : IDisposable
{
    /// <summary>False when the combination cannot be had (another app holds it).</summary>
    bool Register(int id, Hotkey key, Action action);

    void UnregisterAll();
}
