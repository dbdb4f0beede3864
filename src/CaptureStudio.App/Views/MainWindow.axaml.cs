using System;
using Avalonia;
using Avalonia.Automation;
using Avalonia.Controls;
using Avalonia.Interactivity;
using Avalonia.Platform.Storage;
using Avalonia.VisualTree;
using Microsoft.Extensions.DependencyInjection;
using CaptureStudio.Data;
using CaptureStudio.Media;
using CaptureStudio.App.ViewModels;
using CaptureStudio.App.Resources;
using CaptureStudio.App.Services;

namespace CaptureStudio.App.Views;

// The window may be given a custom title bar. We keep the standard client-area extension because it
// is dependable across platforms and leaves colour decisions to our own theme.
public partial class MainWindow : Window {
  public MainWindow() {
    InitializeComponent();
    // The layout is applied once the window opens, because the DataContext may be set before the
    // window is visible. OnDataContextChanged only applies it while visible.
    Opened += (_, _) => { ApplyLayout(); };
  }

  public CaptureStudio.App.Services.CaptureCoordinator? Capture { get; set; }

  // ---------------------------------------------------------------------
  // Custom title bar (Windows). The system caption is replaced by a flat
  // bar so the window feels like part of the app rather than an OS dialog.
  // On macOS the native traffic lights remain visible, so this is windows-
  // only. Dragging, double-click-to-maximise, and the caption buttons are
  // handled here rather than through [Attached] properties.
  // ---------------------------------------------------------------------

  public void ApplyPlatformChrome(bool isMac) {
    // Top spacing and button placement follow the platform in XAML rather
    // than from IsMac, so there is nothing for the code-behind to do.
  }

  void OnDragAreaPressed(object? sender, Avalonia.Input.PointerPressedEventArgs e) {
    // A caption button also completes its click by bubbling past this
    // handler, so leave pointers that began on one to the button.
    if (e.Source is Visual source && source != sender
        && source.FindAncestorOfType<Button>(true) is not null) {
      // The event is left unhandled so the button still receives its click.
      return;
    }
    var point = e.GetCurrentPoint(this);
    if (!point.Properties.IsLeftButtonPressed) {
      return;
    }

    if (e.ClickCount >= 2) {
      // Double-click toggles maximise. Only while the window can resize;
      // compact mode is fixed-size and there is nothing to maximise.
      if (CanResize) {
        ToggleMaximise();
      }
      // The second click is marked handled even in compact mode, so it never starts a drag.
      e.Handled = true;
      return;
    }
    BeginMoveDrag(e);
    e.Handled = true;
  }

  void OnMinimise(object? sender, RoutedEventArgs e) {
    WindowState = WindowState.Minimized;
  }

  void OnMaximise(object? sender, RoutedEventArgs e) {
    ToggleMaximise();
  }

  void OnClose(object? sender, RoutedEventArgs e) {
    Close();
  }

  // Leaves the mini-recorder for the full interface. Delegated up to the
  // window code-behind rather than handled in XAML so the compact layout
  // stays a single bound collapse rather than a second markup branch.
  void OnShowFull(object? sender, RoutedEventArgs e) {
    if (_settings is not null) {
      _settings.CompactMode = false;
    }
  }

  void ToggleMaximise() {
    WindowState = WindowState == WindowState.Maximized
                    ? WindowState.Normal
                    : WindowState.Maximized;
  }

  protected override void OnPropertyChanged(AvaloniaPropertyChangedEventArgs change) {
    base.OnPropertyChanged(change);
    // Property changes can arrive while MaximiseIcon is still unset, so it is checked before it is
    // touched.
    if (change.Property == WindowStateProperty && MaximiseIcon is not null) {
      // The maximised state shows two overlapping squares (restore), the
      // normal state one square. The tooltip and automation name follow so
      // assistive technology announces what the button will actually do.
      var maximised = WindowState == WindowState.Maximized;
      MaximiseIcon.Data = (Avalonia.Media.Geometry?)
        this.FindResource(maximised ? "Icon.WinRestore" : "Icon.WinMaximize");
      var name = maximised ? Strings.Window_Restore : Strings.Window_Maximise;
      ToolTip.SetTip(MaximiseButton, name);
      AutomationProperties.SetName(MaximiseButton, name);
    }
  }

  // ---------------------------------------------------------------------
  // Mini-recorder. A fixed-size utility window: its own placement is
  // remembered so switching modes returns to where it was left, and the
  // full window's size, state and place are restored on the way back out.
  // Always-on-top applies only while compact and follows the setting.
  // ---------------------------------------------------------------------

  const double CompactWidth = 420;

  bool _closeConfirmed;
  CaptureStudio.App.ViewModels.SettingsViewModel? _settings;
  bool? _compactApplied;
  Avalonia.PixelPoint? _fullPosition;
  WindowState _fullState;
  double _fullWidth = 1280, _fullHeight = 820;
  Avalonia.PixelPoint? _compactPosition;

  protected override void OnDataContextChanged(System.EventArgs e) {
    base.OnDataContextChanged(e);
    // The old settings are unsubscribed first so that a replaced DataContext does not leave
    // duplicate handlers calling ApplyLayout.
    if (_settings is not null) {
      _settings.PropertyChanged -= OnSettingsChanged;
    }
    _settings = (DataContext as CaptureStudio.App.ViewModels.MainWindowViewModel)?.Settings;
    if (_settings is not null) {
      _settings.PropertyChanged += OnSettingsChanged;
    }
    if (IsVisible) {
      ApplyLayout();
    }
  }

  void OnSettingsChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e) {
    if (e.PropertyName == nameof(CaptureStudio.App.ViewModels.SettingsViewModel.CompactMode) ||
        e.PropertyName == nameof(CaptureStudio.App.ViewModels.SettingsViewModel.CompactOnTop)) {
      ApplyLayout();
    }
  }

  void ApplyLayout() {
    if (_settings is null) {
      return;
    }
    var compact = _settings.CompactMode;
    // Topmost is set before the same-mode early return. That way a change to CompactOnTop alone
    // still takes effect without a mode switch.
    Topmost = compact && _settings.CompactOnTop;

    // The initial apply (at startup, or subscription) only needs to set the
    // baseline the window starts in. Real transitions save the full-size
    // placement on the way IN and restore it on the way OUT, so the full
    // window comes back where the user left it rather than being re-centred.
    var initial = _compactApplied is null;
    // Repeated applies for the current mode are ignored. Without this, a CompactOnTop change would
    // save the placement again and reset the layout.
    if (_compactApplied == compact) {
      return;
    }
    _compactApplied = compact;

    if (compact) {
      if (!initial) {
        // Remember the full window's own settings before shrinking, so
        // leaving compact returns it to its prior size, state and place.
        _fullState = WindowState == WindowState.Minimized ? WindowState.Normal : WindowState;
        // The window is un-maximised before its size is read, so the saved size is the
        // normal-state size rather than the maximised one.
        WindowState = WindowState.Normal;
        _fullWidth = Width;
        _fullHeight = Height;
        _fullPosition = Position;
      }
      WindowState = WindowState.Normal;
      // The full-mode minimums (1020 by 660) are cleared first. Otherwise the 420 width would be
      // clamped back up.
      MinWidth = MinHeight = 0;
      CanResize = false;
      Width = CompactWidth;
      SizeToContent = SizeToContent.Height;
      Position = _compactPosition ?? TopRightOfScreen();
    } else {
      // The compact placement is saved on the way out, so the next switch into compact mode
      // reopens it where the user left it. Starting in full mode there is none yet.
      if (!initial) {
        _compactPosition = Position;
      }
      SizeToContent = SizeToContent.Manual;
      CanResize = true;
      MinWidth = 1020;
      MinHeight = 660;
      Width = _fullWidth;
      Height = _fullHeight;
      if (_fullPosition is Avalonia.PixelPoint p) {
        Position = p;
      } else {
        CentreOnScreen();
      }
      // The saved state is applied last, after size and position. A restored maximise then has the
      // right normal bounds underneath it.
      WindowState = _fullState;
    }
  }

  // Fall back to the primary screen when the window's own screen is unknown.
  Avalonia.Platform.Screen? CurrentScreen() =>
    Screens.ScreenFromWindow(this)
      ?? Screens.Primary;

  Avalonia.PixelPoint TopRightOfScreen() {
    var screen = CurrentScreen();
    if (screen is null) {
      // With no screen known, the window stays where it is.
      return Position;
    }
    var area = screen.WorkingArea;
    // The compact width scaled to the screen, so the window sits a fixed
    // margin in from the top-right corner of the working area.
    int width = (int)Math.Ceiling(CompactWidth * screen.Scaling);
    int margin = (int)(24 * screen.Scaling);
    return new Avalonia.PixelPoint(area.Right - width - margin, area.Y + margin);
  }

  void CentreOnScreen() {
    var screen = CurrentScreen();
    if (screen is null) {
      return;
    }
    var area = screen.WorkingArea;
    int width = (int)(_fullWidth * screen.Scaling);
    int height = (int)(_fullHeight * screen.Scaling);
    // Max(0, ...) keeps the top-left corner inside the working area when the window is larger than
    // it. For example, a 1280 px window on a 1000 px wide area is placed at area.X.
    Position = new Avalonia.PixelPoint(
      area.X + Math.Max(0, (area.Width - width) / 2),
      area.Y + Math.Max(0, (area.Height - height) / 2));
  }

  public TrayService? Tray { get; set; }

  protected override async void OnClosing(WindowClosingEventArgs e) {
    base.OnClosing(e);

    // With the tray in play the window's close button means "hide", so the
    // capture keeps running and the tray icon is the way back.
    var tray = Tray;
    // Only a user close (WindowClosing) is turned into a hide. Other close reasons, such as
    // application shutdown, fall through and still stop the recording.
    if (tray is not null && tray.KeepsRunning &&
        e.CloseReason == WindowCloseReason.WindowClosing) {
      // Cancel has to be set before the first await. The closing event reads it as soon as this
      // handler yields, so setting it later would let the window close with the recording still
      // open.
      e.Cancel = true;
      Hide();
      tray.NoteHiddenToTray();
      return;
    }

    if (!_closeConfirmed && Capture is { IsRecording: true } coordinator) {
      e.Cancel = true;
      // The user asked to close, so finalise rather than abandon. If the
      // whole point was to write the file, discarding it is never the right
      // answer here; that is available from the toolbar as an explicit act.
      await coordinator.StopRecordingAsync(null);
      // This is set before the second Close so that pass skips this branch and the window actually
      // closes, instead of stopping the recording again.
      _closeConfirmed = true;
      Close();
    }
  }
}
