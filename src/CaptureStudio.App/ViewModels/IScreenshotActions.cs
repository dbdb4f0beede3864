namespace CaptureStudio.App.ViewModels;

/// <summary>What a screenshot card asks of the page that lists it; <see cref="ScreenshotViewModel"/> carries it out.</summary>
public interface IScreenshotActions
{
    void Open(ScreenshotItemViewModel item);
    void Reveal(ScreenshotItemViewModel item);
    void Copy(ScreenshotItemViewModel item);
    void Annotate(ScreenshotItemViewModel item);
    Task DeleteAsync(ScreenshotItemViewModel item);
}
