namespace CaptureStudio.App.Services;

/// <summary>What a screenshot takes in.</summary>
public enum ScreenshotMode
{
    /// <summary>An area dragged out on the frozen screen.</summary>
    Region,

    /// <summary>Every display, as one image.</summary>
    FullScreen,

    /// <summary>The window in front.</summary>
    ActiveWindow,
}
