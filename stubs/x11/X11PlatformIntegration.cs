// Stands in for the Windows platform integration (WindowsPlatformIntegration, App/Platform/Windows)
// on an X11 desktop: the pointer through XQueryPointer, global hotkeys through XGrabKey, the
// clipboard through xclip, open and reveal through xdg-open, the licence in a file under the
// data folder bound to /etc/machine-id, a silent clock-paced preview audio sink, text recognition
// through Debian's tesseract-ocr, start with the system as an XDG autostart entry, and the active
// window through the window manager (_NET_ACTIVE_WINDOW) or the input focus.
using System.ComponentModel;
using System.Diagnostics;
using Avalonia;
using Avalonia.Controls;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Media;
using static CaptureStudio.App.Platform.X11.X11Native;

namespace CaptureStudio.App.Platform.X11;

public sealed class X11PlatformIntegration(IImageEncoder encoder) : IPlatformIntegration
{
    public bool IsMac => false;

    public IGlobalHotkeys? Hotkeys { get; } = new X11Hotkeys();

    public ILicenceStore LicenceStore { get; } = new FileLicenceStore(Path.Combine(AppPaths.DataDirectory, "licence.key"));

    /// <summary>The systemd/D-Bus machine id: fixed for the installation, unique per machine.</summary>
    public string MachineSecret { get; } = File.ReadAllText("/etc/machine-id").Trim();

    public string CapturePermissionHelp =>
        "On X11 no permission is needed to capture the screen. Check that DISPLAY names a running X server " +
        "(for example Xvfb :99) that this user may connect to (see xhost and XAUTHORITY).";

    /// <summary>Only when tesseract has a language to read with.</summary>
    public bool CanRecognizeText => TesseractLanguages() != "";

    public void OpenWithDefaultApp(string pathOrUrl) => ShellLauncher.Start("xdg-open", pathOrUrl);

    /// <summary>X11 file managers take no "select this file", so the folder holding it is opened.</summary>
    public void RevealInFileManager(string path) =>
        ShellLauncher.Start("xdg-open", Directory.Exists(path) ? path : Path.GetDirectoryName(path)!);

    /// <summary>
    /// xclip takes the PNG and, once it has all of it, stays behind to serve it to other X clients
    /// until something else is copied. Its output is redirected too, so what stays behind holds none
    /// of this program's streams.
    /// </summary>
    public void CopyImage(CapturedImage image, IImageEncoder encoder)
    {
        var info = new ProcessStartInfo("xclip", ["-selection", "clipboard", "-t", "image/png", "-i"])
        {
            UseShellExecute = false,
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var xclip = Process.Start(info)!;
        encoder.Encode(image, ImageFormat.Png, 100, xclip.StandardInput.BaseStream);
        xclip.StandardInput.Close();
    }

    /// <summary>The image goes to tesseract as a PNG on its input; what it prints is the text.</summary>
    public async Task<string?> RecognizeTextAsync(CapturedImage image)
    {
        var info = new ProcessStartInfo("tesseract", ["stdin", "stdout", "-l", TesseractLanguages()])
        {
            RedirectStandardInput = true,
            RedirectStandardOutput = true,
            RedirectStandardError = true,
        };
        using var tesseract = Process.Start(info)!;
        // Both read alongside the input, so neither pipe can fill up and stall it.
        var output = tesseract.StandardOutput.ReadToEndAsync();
        var error = tesseract.StandardError.ReadToEndAsync();
        using (var input = tesseract.StandardInput.BaseStream) encoder.Encode(image, ImageFormat.Png, 100, input);
        await tesseract.WaitForExitAsync();
        if (tesseract.ExitCode != 0) throw new InvalidOperationException((await error).Trim());
        // Blank lines part its paragraphs and a form feed ends the page: one line of text per line
        // read, so the caller's line count is right.
        var lines = (await output).Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries);
        return lines.Length == 0 ? null : string.Join("\n", lines);
    }

    /// <summary>
    /// An XDG autostart entry ($XDG_CONFIG_HOME/autostart, else ~/.config/autostart) with --tray, so
    /// a login start waits in the tray instead of opening the window.
    /// </summary>
    public void SetStartWithSystem(bool enabled)
    {
        var entry = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData, Environment.SpecialFolderOption.DoNotVerify),
            "autostart", "CaptureStudio.desktop");
        if (!enabled)
        {
            // A missing entry or folder is nothing to remove, as a missing Run value is on Windows.
            if (File.Exists(entry))
            {
                File.Delete(entry);
            }
            return;
        }
        Directory.CreateDirectory(Path.GetDirectoryName(entry)!);
        File.WriteAllText(entry, $"""
            [Desktop Entry]
            Type=Application
            Name=CaptureStudio
            Exec="{Environment.ProcessPath}" --tray
            """);
    }

    /// <summary>X11 has no way to keep a window out of another client's screen grab.</summary>
    public void ExcludeFromCapture(Window window)
    {
    }

    /// <summary>An empty XShape input region: the pointer falls through to what lies below.</summary>
    public void MakeClickThrough(Window window)
    {
        var handle = window.TryGetPlatformHandle()!.Handle;
        lock (Gate)
        {
            XShapeCombineRectangles(Shared, handle, ShapeInput, 0, 0, 0, 0, ShapeSet, 0);
            XFlush(Shared);
        }
    }

    /// <summary>
    /// Set, the window manager is asked to activate the window as a pager asks (source 2), which it
    /// grants whatever the focus-stealing rules; with no window manager the window takes the focus.
    /// </summary>
    public nint ActiveWindow
    {
        get
        {
            lock (Gate) return X11Native.ActiveWindow(Shared);
        }
        set
        {
            lock (Gate)
            {
                var display = Shared;
                var root = XDefaultRootWindow(display);
                if (GetLongs(display, root, "_NET_ACTIVE_WINDOW").Length > 0)
                {
                    var message = new XClientMessageEvent
                    {
                        type = ClientMessage, window = value, format = 32, data0 = 2,
                        message_type = XInternAtom(display, "_NET_ACTIVE_WINDOW", false),
                    };
                    XSendEvent(display, root, false, SubstructureRedirectMask | SubstructureNotifyMask, ref message);
                }
                else XSetInputFocus(display, value, RevertToParent, 0);
                XFlush(display);
            }
        }
    }

    public bool TryGetPointer(out PixelPoint position, out bool left, out bool right)
    {
        lock (Gate)
        {
            var found = XQueryPointer(Shared, XDefaultRootWindow(Shared), out _, out _, out var x, out var y, out _, out _, out var mask);
            position = new PixelPoint(x, y);
            left = (mask & Button1Mask) != 0;
            right = (mask & Button3Mask) != 0;
            return found;
        }
    }

    public IPcmOutput? CreatePcmOutput() => new ClockPcmOutput();

    /// <summary>
    /// Every language installed for tesseract (tesseract-ocr-eng and the like), joined as -l takes
    /// them, as Windows reads in each of the user's languages; osd only detects the script. Empty
    /// when tesseract itself is missing.
    /// </summary>
    private static string TesseractLanguages()
    {
        try
        {
            using var tesseract = Process.Start(new ProcessStartInfo("tesseract", ["--list-langs"]) { RedirectStandardOutput = true })!;
            // A line naming the folder, then one language a line.
            var languages = tesseract.StandardOutput.ReadToEnd().Split('\n', StringSplitOptions.TrimEntries | StringSplitOptions.RemoveEmptyEntries).Skip(1);
            return string.Join('+', languages.Where(language => language != "osd"));
        }
        catch (Win32Exception)
        {
            return "";
        }
    }
}
