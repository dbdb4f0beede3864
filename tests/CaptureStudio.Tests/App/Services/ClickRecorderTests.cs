/*
 * Tests the recorder that samples the pointer on its own timer while a recording runs, using a
 * fake platform whose pointer state the test sets directly. The recorder is given a delegate
 * returning the elapsed time and a paused flag, plus the recorded area as four numbers. Each step
 * sets the pointer state and waits for two polls so the recorder has seen it. Stop then returns
 * the clicks kept, with positions as fractions of the area.
 */
using Avalonia;
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using CaptureStudio.App.Platform;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Licensing;
using CaptureStudio.Media;
using Xunit;

namespace CaptureStudio.Tests.App.Services;

/// <summary>The click log kept while recording, for auto-zoom.</summary>
public sealed class ClickRecorderTests
{
    [AvaloniaFact]
    public async Task KeepsPressesInsideTheAreaScaledToItAndNoneWhilePaused()
    {
        var pointer = new TestPointer();
        var elapsed = TimeSpan.Zero;
        var paused = false;
        // From the expected results the area is x 100, y 50, width 200, height 100.
        var recorder = new ClickRecorder(pointer, () => (elapsed, paused), (100, 50, 200, 100));

        // Two polls rather than one: a poll already under way may have read the old state, but the
        // second one starts after the change.
        async Task At(int x, int y, bool left = false, bool right = false)
        {
            pointer.State = (new PixelPoint(x, y), left, right);
            // Waits for the recorder's own timer to read the new state twice.
            var polls = pointer.Polls;
            while (pointer.Polls < polls + 2) await Task.Delay(5);
        }

        await At(150, 100);
        elapsed = TimeSpan.FromSeconds(1);
        await At(150, 100, left: true);              // a press inside: kept
        // Moving with the button still down adds no click, so only the press at (150, 100) counts.
        await At(250, 120, left: true);              // held while moving: still one click
        await At(250, 120);
        // x = 50 lies left of the area, which starts at 100, so this press is dropped.
        await At(50, 60, left: true);                // outside the area
        await At(50, 60);
        paused = true;
        // Dropped while paused; releasing next lets the later press count as a new one.
        await At(150, 100, left: true);              // while paused
        await At(150, 100);
        paused = false;
        elapsed = TimeSpan.FromSeconds(3);
        // Elapsed is set to 3 s before the press, so this click is stamped at 3 s.
        await At(290, 140, right: true);             // the right button counts too

        // Worked: (150 − 100) / 200 = 0.25 and (100 − 50) / 100 = 0.5; (290 − 100) / 200 = 0.95
        // and (140 − 50) / 100 = 0.9.
        Assert.Equal([new ClickEvent(TimeSpan.FromSeconds(1), 0.25, 0.5), new ClickEvent(TimeSpan.FromSeconds(3), 0.95, 0.9)],
            recorder.Stop());
    }

    /// <summary>A pointer that is wherever the test puts it; the rest of the platform is not used here.</summary>
    private sealed class TestPointer : IPlatformIntegration
    {
        /// <summary>
        /// Plain public field written by the test and read from the recorder's timer.
        /// </summary>
        public (PixelPoint Position, bool Left, bool Right) State;
        public int Polls;

        public bool TryGetPointer(out PixelPoint position, out bool left, out bool right)
        {
            // Counted before the state is read, so the test can wait for fresh polls.
            Polls++;
            (position, left, right) = State;
            return true;
        }

        public bool IsMac => false;
        public IGlobalHotkeys? Hotkeys => null;
        public ILicenceStore LicenceStore => throw new NotSupportedException();
        public string MachineSecret => throw new NotSupportedException();
        public string CapturePermissionHelp => "";
        public bool CanRecognizeText => false;
        public void OpenWithDefaultApp(string pathOrUrl) => throw new NotSupportedException();
        public void RevealInFileManager(string path) => throw new NotSupportedException();
        public void CopyImage(CapturedImage image, IImageEncoder encoder) => throw new NotSupportedException();
        public Task<string?> RecognizeTextAsync(CapturedImage image) => throw new NotSupportedException();
        public void SetStartWithSystem(bool enabled) => throw new NotSupportedException();
        public void ExcludeFromCapture(Window window) => throw new NotSupportedException();
        public void MakeClickThrough(Window window) => throw new NotSupportedException();
        public nint ActiveWindow { get => throw new NotSupportedException(); set => throw new NotSupportedException(); }
        public IPcmOutput? CreatePcmOutput() => null;
    }
}
