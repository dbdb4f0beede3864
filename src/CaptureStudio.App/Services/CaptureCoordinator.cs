using CaptureStudio.App.Editor;
using CaptureStudio.App.Overlays;
using CaptureStudio.App.Platform;
using CaptureStudio.Core.Capture;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Projects;
using CaptureStudio.Core.Services;
using CaptureStudio.Core.Settings;
using CommunityToolkit.Mvvm.Messaging;
using Avalonia.Controls;
using Avalonia.Media.Imaging;
using Avalonia.Platform;
using Avalonia.Threading;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.Services;

/// <summary>
/// Orchestrates capture: starts and stops recording (including the on-screen overlays and the
/// click log), takes screenshots, and reports the outcome through toasts.
/// </summary>
public sealed class CaptureCoordinator
{
	private readonly RecordingService _recording;
	private readonly ScreenshotService _screenshots;
	private readonly IDisplayService _display;
	private readonly IImageEncoder _encoder;
	private readonly IPlatformIntegration _platform;
	private readonly ISettingsStore _settings;
	private readonly DialogService _dialogs;
	private readonly ToastService _toasts;
	private readonly AnnotationEditorService _editor;
	private readonly ILogger<CaptureCoordinator> _logger;
	private RecordingToolbar? _toolbar;
	private RegionFrame? _frame;
	private PointerOverlay? _pointerOverlay;
	private CameraPreview? _cameraPreview;
	private ClickRecorder? _clickRecorder;
	private bool _busy;
	private bool _starting;
	private bool _stopAfterStart;
	private bool _mainHidden;

	public CaptureCoordinator(
		RecordingService recording,
		ScreenshotService screenshots,
		IDisplayService display,
		IImageEncoder encoder,
		IPlatformIntegration platform,
		ISettingsStore settings,
		DialogService dialogs,
		ToastService toasts,
		AnnotationEditorService editor,
		ILogger<CaptureCoordinator> logger)
	{
		_recording = recording;
		_screenshots = screenshots;
		_display = display;
		_encoder = encoder;
		_platform = platform;
		_settings = settings;
		_dialogs = dialogs;
		_toasts = toasts;
		_editor = editor;
		_logger = logger;

		// Faulted can be raised off the UI thread, so the stop is marshalled onto the dispatcher;
		// the fault message becomes the toast text and switches its title to "Recording stopped".
		_recording.Faulted += (_, ex) => Dispatcher.UIThread.Post(() => _ = StopRecordingAsync(ex.Message));
	}

	public bool IsRecording => _recording.IsRecording;

	/// <summary>Starts a recording from the tray (or with the recording hotkey); stops it when one is running.</summary>
	public Task ToggleRecordingAsync(CaptureTargetKind? kind = null)
	{
		if (IsRecording)
		{
			return StopRecordingAsync();
		}

		// A stop asked for while the recording is still starting is carried out once it has started.
		if (_starting)
		{
			_stopAfterStart = true;
			return Task.CompletedTask;
		}

		return StartRecordingAsync(kind ?? _settings.Current.Recording.LastSourceKind);
	}

	public async Task StartRecordingAsync(CaptureTargetKind kind, MonitorInfo? monitor = null, WindowInfo? window = null)
	{
		// _busy also covers a running screenshot or area chooser, so a start during either is
		// dropped rather than queued.
		if (_busy || _recording.IsRecording)
		{
			return;
		}

		_busy = true;
		_starting = true;
		// Cleared here so a stop request left over from an earlier start cannot stop this one.
		_stopAfterStart = false;
		try
		{
			var monitors = _display.GetMonitors();

			CaptureTarget target;
			MonitorInfo targetMonitor;
			switch (kind)
			{
				case CaptureTargetKind.Region:
				{
					await HideMainAsync();
					// SavedRegion is null when the stored area's monitor is gone or what remains
					// of the area is rejected by NormaliseForVideo, so the picker opens instead.
					RegionSelection? selection = _settings.Current.Recording.ConfirmRegionEachTime || SavedRegion(monitors) is null
						? await SelectRecordingAreaAsync(monitors, "Record")
						: SavedRegion(monitors);
					if (selection is null)
					{
						// Cancelling the picker returns inside try; finally still clears _busy and
						// _starting.
						RestoreMain();
						return;
					}

					target = CaptureTarget.ForRegion(selection.Monitor, selection.Region);
					targetMonitor = selection.Monitor;
					break;
				}
				case CaptureTargetKind.Window:
					window ??= _display.GetForegroundWindow();
					// With no foreground window the main window is not hidden at all, so nothing
					// needs restoring.
					if (window is null)
					{
						await _dialogs.ShowMessageAsync("Choose a window", "Select the window to record on the Record page, then press Start recording.");
						return;
					}

					target = CaptureTarget.ForWindow(window);
					targetMonitor = _display.GetMonitorForRect(window.Bounds);
					break;
				// Several displays are only combined off macOS and with more than one monitor;
				// otherwise this falls to the single-monitor default.
				case CaptureTargetKind.AllDisplays when monitors.Count > 1 && !_platform.IsMac:
					target = CaptureTarget.ForAllDisplays(monitors);
					targetMonitor = monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.First();
					break;
				default:
					targetMonitor = monitor ?? monitors.FirstOrDefault(m => m.IsPrimary) ?? monitors.First();
					target = CaptureTarget.ForMonitor(targetMonitor);
					break;
			}

			// For a region this is a no-op, as _mainHidden is already set by the call before the
			// picker.
			await HideMainAsync();

			// The screen may be null if no Avalonia screen matches the monitor; the toolbar then
			// gets null, and the frame and webcam preview are skipped.
			var screen = ScreenMap.Find(AnchorWindow().Screens, targetMonitor);
			// A false result means the countdown was cancelled, and nothing has been started yet.
			if (!await Countdown.RunAsync(screen, _settings.Current.Recording.CountdownSeconds, _platform))
			{
				RestoreMain();
				return;
			}

			var active = await _recording.StartAsync(target);

			_toolbar = new RecordingToolbar(
				screen,
				active.Session.CanPause,
				() => (active.Session.Elapsed, active.Session.State == RecordingSessionState.Paused),
				TogglePause,
				() => _ = StopRecordingAsync(),
				_platform,
				_settings.Current.Hotkeys.StartStopRecording is { IsAssigned: true } hotkey ? HotkeyText.Format(hotkey) : null);

			// The frame outlines the normalised area, the same rectangle the click log uses, so it
			// matches the video rather than the raw drag.
			if (target.Kind == CaptureTargetKind.Region && target.Region is { } region && screen is not null)
			{
				_frame = new RegionFrame(screen, targetMonitor,
					RegionMath.NormaliseForVideo(region, targetMonitor.Bounds) ?? region, _platform,
					() => active.Session.State == RecordingSessionState.Paused);
			}

			ShowLiveOverlays(active, target, targetMonitor, screen, monitors);
			StartClickLog(active, target, targetMonitor);

			// Saved only after a successful start, so a cancelled or failed start keeps the
			// previous default source for the tray toggle.
			_settings.Current.Recording.LastSourceKind = kind;
			await _settings.SaveAsync();
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Could not start recording");
			// A failure after StartAsync (the toolbar, the settings save) stops the recording it
			// started, which also brings the main window back; RestoreMain does so after an earlier
			// failure.
			await StopRecordingAsync(Explain(ex));
			RestoreMain();
			await _dialogs.ShowMessageAsync("Recording could not start", Explain(ex));
		}
		finally
		{
			_busy = false;
			_starting = false;
		}

		// A stop asked for while the countdown was still running takes effect now, so one
		// push of the hotkey always means "start", whatever the timing.
		if (_stopAfterStart && _recording.IsRecording)
		{
			_stopAfterStart = false;
			await StopRecordingAsync();
		}
	}

	/// <summary>The cursor highlight and the picture-in-picture preview.</summary>
	private void ShowLiveOverlays(ActiveRecording active, CaptureTarget target, MonitorInfo monitor, Screen? screen, IReadOnlyList<MonitorInfo> monitors)
	{
		var recording = _settings.Current.Recording;
		// Overlay failures are only logged; the recording goes on without them.
		try
		{
			var pointerOptions = RecordingService.PointerOptions(recording);
			bool showCursor = pointerOptions.CustomCursor;

			// The cursor effects overlay spans the monitors; it is not shown on macOS.
			if (!_platform.IsMac && recording.ShowPointerOnScreen && (recording.HighlightPointer || recording.ShowClicks || showCursor))
			{
				_pointerOverlay = new PointerOverlay(
					pointerOptions,
					recording.HighlightPointer,
					recording.ShowClicks,
					showCursor,
					monitors,
					_platform);
			}

			if (recording.ShowWebcamPreview && active.Session.Camera is { } feed && screen is not null)
			{
				var webcamOptions = new WebcamOverlayOptions
				{
					Corner = recording.WebcamCorner,
					Shape = recording.WebcamShape,
					Size = recording.WebcamSize
				};
				_cameraPreview = new CameraPreview(feed, webcamOptions, RecordedArea(target, monitor, screen), screen.Scaling, _platform);
			}
		}
		catch (Exception ex)
		{
			_logger.LogWarning(ex, "Live recording overlays unavailable");
		}
	}

	/// <summary>Logs every click in the recorded area, with its time and position in the video.</summary>
	private void StartClickLog(ActiveRecording active, CaptureTarget target, MonitorInfo monitor)
	{
		// All-displays captures fall to null, so no click log is kept for them.
		PixelRect? area = target.Kind switch
		{
			CaptureTargetKind.Region when target.Region is { } region => RegionMath.NormaliseForVideo(region, monitor.Bounds) ?? region,
			CaptureTargetKind.Window when target.Window is { } window => window.Bounds,
			CaptureTargetKind.Monitor => monitor.Bounds,
			_ => null
		};

		// An empty area, e.g. a window with no size, gets no recorder.
		if (area is { } bounds && !bounds.IsEmpty)
		{
			_clickRecorder = new ClickRecorder(_platform, () => (active.Session.Elapsed, active.Session.State == RecordingSessionState.Paused), (bounds.X, bounds.Y, bounds.Width, bounds.Height));
		}
	}

	/// <summary>The part of the screen that will end up in the video, as a rectangle on the overlay window.</summary>
	private static Avalonia.PixelRect RecordedArea(CaptureTarget target, MonitorInfo monitor, Screen screen)
	{
		// A window capture can run off the display; the preview tracks the recorded frame instead.
		PixelRect area = target.Kind switch
		{
			CaptureTargetKind.Window when target.Window is { } window => window.Bounds,
			CaptureTargetKind.Region when target.Region is { } region => RegionMath.NormaliseForVideo(region, monitor.Bounds) ?? region,
			_ => monitor.Bounds
		};

		// Monitor bounds are physical pixels and the screen bounds may be on another scale; one
		// horizontal ratio is used for both axes. E.g. a 3840-wide monitor on a 1920-wide screen
		// gives 0.5, so an area 400 px in becomes 200.
		double ratio = (double)screen.Bounds.Width / monitor.Bounds.Width;
		return new Avalonia.PixelRect(
			(int)Math.Round(screen.Bounds.X + (area.X - monitor.Bounds.X) * ratio),
			(int)Math.Round(screen.Bounds.Y + (area.Y - monitor.Bounds.Y) * ratio),
			(int)Math.Round(area.Width * ratio),
			(int)Math.Round(area.Height * ratio));
	}

	/// <summary>Selects a recording area without starting a recording; for the Record page's "choose area" button.</summary>
	public async Task<RegionSelection?> ChooseRecordingAreaAsync()
	{
		if (_busy || _recording.IsRecording)
		{
			return null;
		}

		_busy = true;
		try
		{
			await HideMainAsync();
			return await SelectRecordingAreaAsync(_display.GetMonitors(), "Use this area");
		}
		finally
		{
			// Runs on cancel too, so the main window always comes back; no recording is active
			// here to hold it minimised.
			RestoreMain();
			_busy = false;
		}
	}

	/// <summary>The area chosen the last time, if it is still on a connected monitor.</summary>
	public RegionSelection? SavedRegion() => SavedRegion(_display.GetMonitors());

	private RegionSelection? SavedRegion(IReadOnlyList<MonitorInfo> monitors)
	{
		var recording = _settings.Current.Recording;
		if (recording.LastRegion is not { } rect)
		{
			return null;
		}

		var monitor = monitors.FirstOrDefault(m => m.DeviceName == recording.LastRegionMonitor);
		// The stored rectangle is clipped to the monitor's current bounds, so a monitor that
		// shrank still yields whatever part fits.
		var area = monitor is null ? default : rect.Intersect(monitor.Bounds);
		return monitor is not null && RegionMath.NormaliseForVideo(area, monitor.Bounds) is not null
			? new RegionSelection(monitor, area)
			: null;
	}

	private async Task<RegionSelection?> SelectRecordingAreaAsync(IReadOnlyList<MonitorInfo> monitors, string confirmText)
	{
		RegionSelection? selection = await RegionSelector.SelectAsync(AnchorWindow(), monitors, new RegionSelectorOptions
		{
			Hint = "Drag to choose the area to record  ·  Enter to confirm  ·  Esc to cancel",
			MinimumSize = 64,
			Adjustable = true,
			ConfirmText = confirmText,
			Initial = SavedRegion(monitors)
		});

		if (selection is not null)
		{
			// Only a confirmed selection replaces the stored area; cancelling leaves it unchanged.
			_settings.Current.Recording.LastRegion = selection.Region;
			_settings.Current.Recording.LastRegionMonitor = selection.Monitor.DeviceName;
			await _settings.SaveAsync();
			WeakReferenceMessenger.Default.Send(new RecordingAreaChangedMessage());
		}

		return selection;
	}

	public void TogglePause()
	{
		// Sessions that cannot pause ignore the toolbar button and any other caller.
		if (_recording.Current?.Session.CanPause == true)
		{
			_recording.TogglePause();
		}
	}

	/// <summary>Stops the recording from any caller; a no-op when there is none.</summary>
	public async Task StopRecordingAsync(string? faultReason = null)
	{
		if (!_recording.IsRecording)
		{
			return;
		}

		// Overlays are closed first so they cannot be seen while the recorder finalises, and each
		// field is nulled so a later start builds fresh ones.
		_toolbar?.Close();
		_toolbar = null;
		_frame?.Close();
		_frame = null;
		_pointerOverlay?.Close();
		_pointerOverlay = null;
		_cameraPreview?.Close();
		_cameraPreview = null;

		// Read before stopping, which closes the session.
		var clicks = _clickRecorder?.Stop() ?? [];
		_clickRecorder = null;

		try
		{
			ProjectHandle? handle = await _recording.StopAsync();
			// Recording has stopped, so RestoreMain is allowed to bring the window back.
			RestoreMain();
			WeakReferenceMessenger.Default.Send(new LibraryChangedMessage());

			// A null handle means nothing was saved; no toast is shown.
			if (handle is null)
			{
				return;
			}

			var video = handle.Project.Media.FirstOrDefault(m => m.Kind == MediaKind.ScreenVideo);
			string? mediaPath = video is null ? null : handle.Resolve(video.RelativePath);
			if (mediaPath is not null && clicks.Count > 0)
			{
				try
				{
					// The click log is written next to the video; failing to write it does not
					// affect the saved recording.
					ClickLog.Save(mediaPath, clicks);
				}
				catch (Exception ex) when (ex is IOException or UnauthorizedAccessException)
				{
					_logger.LogWarning(ex, "Could not save the click log");
				}
			}

			string details = FileSystemHelper.FormatDuration(handle.Project.Duration) + "  ·  " + FileSystemHelper.FormatBytes(video?.SizeBytes ?? 0);
			var thumbnail = await ImageHelpers.LoadThumbnailAsync(handle.Resolve(ProjectLayout.ThumbnailPath), 240);

			var actions = new List<ToastAction>();
			if (mediaPath is not null)
			{
				actions.Add(new ToastAction("Play", () => _platform.OpenWithDefaultApp(mediaPath)));
			}

			// With no video file the folder of the project is shown instead.
			actions.Add(new ToastAction("Show in folder", () => _platform.RevealInFileManager(mediaPath ?? handle.FolderPath)));
			_toasts.Show(faultReason is null ? "Recording saved" : "Recording stopped", faultReason ?? details, thumbnail, actions.ToArray());
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Stopping the recording failed");
			RestoreMain();
			WeakReferenceMessenger.Default.Send(new LibraryChangedMessage());
			await _dialogs.ShowMessageAsync("Recording problem", Explain(ex));
		}
	}

	public async Task CaptureScreenshotAsync(ScreenshotMode mode)
	{
		if (_busy)
		{
			return;
		}

		_busy = true;
		try
		{
			await HideMainAsync();
			int delay = _settings.Current.Screenshot.DelaySeconds;
			if (delay > 0)
			{
				var primary = _display.GetMonitors().FirstOrDefault(m => m.IsPrimary);
				if (!await Countdown.RunAsync(primary is null ? null : ScreenMap.Find(AnchorWindow().Screens, primary), delay, _platform))
				{
					// The cancelled countdown returns inside try; finally restores the window and
					// clears _busy.
					return;
				}
			}

			CapturedImage image;
			string title;
			switch (mode)
			{
				case ScreenshotMode.Region:
					var monitors = _display.GetMonitors();

					// Each monitor is frozen as it is at the moment the mode starts, so the
					// selection is made on that still image.
					var frozen = monitors.ToDictionary(m => m, m => _screenshots.Grab(m.Bounds));
					var selection = await RegionSelector.SelectAsync(AnchorWindow(), monitors, new RegionSelectorOptions
					{
						Hint = "Drag to capture an area  ·  Esc to cancel",
						MinimumSize = 4,
						Frozen = frozen
					});
					if (selection is null)
					{
						return;
					}

					var full = frozen[selection.Monitor];

					// The region is in physical pixels; the captured image may be scaled.
					double scale = full.Width / (double)selection.Monitor.Bounds.Width;
					var region = selection.Region;
					image = ImageHelpers.Crop(full,
						(int)Math.Round((region.X - selection.Monitor.Bounds.X) * scale),
						(int)Math.Round((region.Y - selection.Monitor.Bounds.Y) * scale),
						(int)Math.Round(region.Width * scale),
						(int)Math.Round(region.Height * scale));
					title = "Region";
					break;
				case ScreenshotMode.ActiveWindow:
					var window = _display.GetForegroundWindow();
					if (window is null)
					{
						_toasts.Error("No window to capture", "Click the window you want, then use the Active window shortcut.");
						return;
					}

					// A window can run past the display it sits on; keep the captured part.
					image = _screenshots.Grab(window.Bounds.Intersect(_display.GetVirtualScreenBounds()));
					title = window.Title;
					break;
				default:
					image = _screenshots.Grab(_display.GetVirtualScreenBounds());
					title = "Full screen";
					break;
			}

			var result = await _screenshots.SaveAsync(image, title);

			// A clipboard failure is logged and only drops the "copied" note from the toast; the
			// saved file stands.
			bool copied = false;
			if (_settings.Current.Screenshot.CopyToClipboard)
			{
				try
				{
					_platform.CopyImage(image, _encoder);
					copied = true;
				}
				catch (Exception ex)
				{
					_logger.LogWarning(ex, "Clipboard copy failed");
				}
			}

			// Tells the library page that a file was added.
			WeakReferenceMessenger.Default.Send(new ScreenshotsChangedMessage());

			string path = result.Record.FilePath;
			var preview = ImageHelpers.ToBitmap(_encoder.CreateThumbnail(image, 240));
			_toasts.Show(
				"Screenshot saved",
				$"{image.Width} × {image.Height}  ·  {FileSystemHelper.FormatBytes(result.Record.SizeBytes)}{(copied ? "  ·  copied to clipboard" : string.Empty)}",
				preview,
				new ToastAction("Annotate", () => _editor.OpenAsync(path)),
				new ToastAction("Open", () => _platform.OpenWithDefaultApp(path)),
				new ToastAction("Show in folder", () => _platform.RevealInFileManager(path)));
		}
		catch (Exception ex)
		{
			_logger.LogError(ex, "Screenshot failed");
			// Restored before the dialog so it is not hidden behind a minimised owner; the second
			// call in finally is then a no-op.
			RestoreMain();
			await _dialogs.ShowMessageAsync("Screenshot failed", Explain(ex));
		}
		finally
		{
			RestoreMain();
			_busy = false;
		}
	}

	/// <summary>
	/// On macOS the permission help is always appended, since capture failures there are commonly
	/// due to missing screen-recording permission.
	/// </summary>
	private string Explain(Exception ex) =>
		ex is UnauthorizedAccessException ? _platform.CapturePermissionHelp
		: _platform.IsMac ? ex.Message + "\n\n" + _platform.CapturePermissionHelp
		: ex.Message;

	/// <summary>
	/// The window the pickers are anchored to. Explicitly the main window: in tray mode there
	/// is nothing else around to look up.
	/// </summary>
	private static Window AnchorWindow() => AppWindows.Main ?? throw new InvalidOperationException("Main window not available.");

	/// <summary>Gets the app out of the way, so it does not end up in its own recording.</summary>
	private async Task HideMainAsync()
	{
		var main = AppWindows.Main;
		// _mainHidden makes repeat calls harmless, and a window the user already minimised or hid
		// is left alone and never restored.
		if (_mainHidden || main is null || !_settings.Current.HideMainWindowDuringCapture
		|| !main.IsVisible || main.WindowState == WindowState.Minimized)
		{
			return;
		}

		// Minimised rather than hidden, so it can be restored afterwards.
		main.WindowState = WindowState.Minimized;
		_mainHidden = true;
		await Task.Delay(400); // Let the compositor remove it before capturing.
	}

	private void RestoreMain()
	{
		// While recording the window stays minimised; StopRecordingAsync calls this again once the
		// recording has ended.
		if (!_mainHidden || _recording.IsRecording)
		{
			return;
		}

		_mainHidden = false;

		var main = AppWindows.Main;
		if (main is not null)
		{
			main.WindowState = WindowState.Normal;
			main.Activate();
		}
	}
}
