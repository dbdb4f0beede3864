using CaptureStudio.Core.Capture;

namespace CaptureStudio.Core.Settings;

/// <summary>
/// Everything the user can set, saved as settings.json. Normalise repairs whatever a hand-edited
/// or older file holds, so every reader can trust the values.
/// </summary>
public sealed class AppSettings
{
    public AppTheme Theme { get; set; } = AppTheme.System;

    /// <summary>UI culture name, or null for the system's.</summary>
    public string? Language { get; set; }

    public bool HideMainWindowDuringCapture { get; set; } = true;
    public bool CompactMode { get; set; }
    public bool CompactAlwaysOnTop { get; set; }
    public bool RunInTray { get; set; } = true;
    public bool StartWithSystem { get; set; }
    public bool TrayNoticeShown { get; set; }

    public string ProjectsDirectory { get; set; } = DefaultProjectsDirectory;
    public string ScreenshotsDirectory { get; set; } = DefaultScreenshotsDirectory;

    public HotkeySettings Hotkeys { get; set; } = new();
    public RecordingSettings Recording { get; set; } = new();
    public ScreenshotSettings Screenshot { get; set; } = new();
    public MediaSettings Media { get; set; } = new();
    public UpdateSettings Updates { get; set; } = new();

    public static string DefaultProjectsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyVideos, Environment.SpecialFolderOption.DoNotVerify), "CaptureStudio");

    public static string DefaultScreenshotsDirectory =>
        Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.MyPictures, Environment.SpecialFolderOption.DoNotVerify), "CaptureStudio");

    /// <summary>Fills what is missing and brings every value into the range its readers accept.</summary>
    public void Normalise()
    {
        Hotkeys ??= new();
        Recording ??= new();
        Screenshot ??= new();
        Media ??= new();
        Updates ??= new();
        if (!Enum.IsDefined(Theme)) Theme = AppTheme.System;
        if (string.IsNullOrWhiteSpace(ProjectsDirectory)) ProjectsDirectory = DefaultProjectsDirectory;
        if (string.IsNullOrWhiteSpace(ScreenshotsDirectory)) ScreenshotsDirectory = DefaultScreenshotsDirectory;

        Hotkeys.StartStopRecording ??= Hotkey.None;
        Hotkeys.RecordRegion ??= Hotkey.None;
        Hotkeys.PauseResumeRecording ??= Hotkey.None;
        Hotkeys.ScreenshotRegion ??= Hotkey.None;
        Hotkeys.ScreenshotFullScreen ??= Hotkey.None;
        Hotkeys.ScreenshotActiveWindow ??= Hotkey.None;

        var r = Recording;
        // The frame timer accepts 1 to 240 frames per second and throws outside that.
        r.FrameRate = Math.Clamp(r.FrameRate, 1, 240);
        r.CountdownSeconds = Math.Max(0, r.CountdownSeconds);
        r.WebcamSize = Math.Clamp(r.WebcamSize, 0.1, 0.5);
        r.PointerSize = Math.Clamp(r.PointerSize, 0.5, 3);
        r.CursorScale = Math.Clamp(r.CursorScale, 1, 3);
        r.Preset ??= RecordingPreset.Custom;
        // The pickers look the stored value up among their choices, which fails for an unknown one.
        if (!Enum.IsDefined(r.Quality)) r.Quality = VideoQuality.Standard;
        if (!Enum.IsDefined(r.WebcamCorner)) r.WebcamCorner = WebcamCorner.BottomRight;
        if (!Enum.IsDefined(r.WebcamShape)) r.WebcamShape = WebcamShape.Circle;
        if (!Enum.IsDefined(r.PointerStyle)) r.PointerStyle = PointerStyle.Halo;
        if (!Enum.IsDefined(r.CursorStyle)) r.CursorStyle = CursorStyle.System;
        if (!Enum.IsDefined(r.LastSourceKind)) r.LastSourceKind = CaptureTargetKind.Monitor;

        Screenshot.DelaySeconds = Math.Max(0, Screenshot.DelaySeconds);
        Screenshot.JpegQuality = Math.Clamp(Screenshot.JpegQuality, 1, 100);
        if (!Enum.IsDefined(Screenshot.Format)) Screenshot.Format = ImageFormat.Png;

        Media.CompressTargetMb = Math.Clamp(Media.CompressTargetMb, 1, 4000);
        Media.ParallelJobs = Math.Max(0, Media.ParallelJobs);
        Media.ConvertMaxHeight = Math.Max(0, Media.ConvertMaxHeight);
    }
}

public enum AppTheme
{
    System,
    Light,
    Dark,
}

/// <summary>Modifier keys of a global shortcut.</summary>
[Flags]
public enum HotkeyModifiers
{
    None = 0,
    Alt = 1,
    Control = 2,
    Shift = 4,
    /// <summary>The Windows key, or Command on a Mac.</summary>
    Cmd = 8,
}

/// <summary>A global shortcut: modifiers plus a Windows virtual-key code; key 0 means none.</summary>
public sealed record Hotkey(HotkeyModifiers Modifiers, int VirtualKey)
{
    public static Hotkey None { get; } = new(HotkeyModifiers.None, 0);

    public bool IsAssigned => VirtualKey != 0;
}

/// <summary>The global shortcuts, one per action.</summary>
public sealed class HotkeySettings
{
    public Hotkey StartStopRecording { get; set; } = Hotkey.None;
    public Hotkey RecordRegion { get; set; } = Hotkey.None;
    public Hotkey PauseResumeRecording { get; set; } = Hotkey.None;
    public Hotkey ScreenshotRegion { get; set; } = Hotkey.None;
    public Hotkey ScreenshotFullScreen { get; set; } = Hotkey.None;
    public Hotkey ScreenshotActiveWindow { get; set; } = Hotkey.None;
}

public sealed class RecordingSettings
{
    public int FrameRate { get; set; } = 30;
    public VideoQuality Quality { get; set; } = VideoQuality.Standard;
    public bool CaptureCursor { get; set; } = true;
    public bool HighlightPointer { get; set; }
    public bool ShowClicks { get; set; }
    public bool RecordSystemAudio { get; set; }
    public bool ConfirmRegionEachTime { get; set; }
    public bool ShowPointerOnScreen { get; set; }
    public bool ShowWebcamPreview { get; set; }
    public int CountdownSeconds { get; set; } = 3;

    /// <summary>Null records no microphone.</summary>
    public string? MicrophoneId { get; set; }

    /// <summary>Null records no camera.</summary>
    public string? WebcamId { get; set; }

    public WebcamCorner WebcamCorner { get; set; } = WebcamCorner.BottomRight;
    public WebcamShape WebcamShape { get; set; } = WebcamShape.Circle;
    public double WebcamSize { get; set; } = 0.25;

    public PointerStyle PointerStyle { get; set; } = PointerStyle.Halo;
    public double PointerSize { get; set; } = 1;
    public uint PointerColor { get; set; } = PointerEffectOptions.DefaultHaloColor;
    public uint LeftClickColor { get; set; } = PointerEffectOptions.DefaultLeftClickColor;
    public uint RightClickColor { get; set; } = PointerEffectOptions.DefaultRightClickColor;
    public CursorStyle CursorStyle { get; set; } = CursorStyle.System;
    public double CursorScale { get; set; } = 1;
    public uint CursorColor { get; set; } = 0xFF2563EB;

    /// <summary>The preset the fields last matched, or "Custom".</summary>
    public string Preset { get; set; } = RecordingPreset.Custom;

    public CaptureTargetKind LastSourceKind { get; set; } = CaptureTargetKind.Monitor;

    /// <summary>The last recorded area, offered again next time.</summary>
    public PixelRect? LastRegion { get; set; }

    /// <summary>The monitor (<see cref="MonitorInfo.DeviceName"/>) the last area was on.</summary>
    public string? LastRegionMonitor { get; set; }
}

public sealed class ScreenshotSettings
{
    public ImageFormat Format { get; set; } = ImageFormat.Png;
    public int JpegQuality { get; set; } = 90;
    public int DelaySeconds { get; set; }
    public bool CopyToClipboard { get; set; } = true;
}

public sealed class MediaSettings
{
    /// <summary>Null finds FFmpeg automatically.</summary>
    public string? FfmpegPath { get; set; }

    /// <summary>Null writes results next to the original.</summary>
    public string? OutputFolder { get; set; }

    public string? ConvertFormat { get; set; }
    public string? ConvertQuality { get; set; }

    /// <summary>0 keeps the source height.</summary>
    public int ConvertMaxHeight { get; set; }

    public double CompressTargetMb { get; set; } = 25;

    /// <summary>0 or less keeps the queue's own default.</summary>
    public int ParallelJobs { get; set; }
}

public sealed class UpdateSettings
{
    /// <summary>Off unless the user turns it on, as the Updates card and the About page say.</summary>
    public bool CheckAutomatically { get; set; }
    public DateTimeOffset? LastCheckUtc { get; set; }
    public string? SkippedVersion { get; set; }
}
