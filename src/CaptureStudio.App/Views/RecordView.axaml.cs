/*
 * Connects the Record page to its RecordViewModel in three ways. Colour buttons and the cursor
 * gallery take their values from the view model and write user picks back to it. Each taskbar map
 * control is kept redrawn from the view model's TaskbarMap. A single monitor picker window is
 * opened on request. Changes to the view model, its Monitors collection or its map post
 * RefreshTaskbarMaps, which copies the map's values into the controls. Detaching from the visual
 * tree drops those subscriptions, and attaching again restores them.
 */
using System;
using System.Collections.Specialized;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.Presenters;
using Avalonia.Controls.Primitives;
using Avalonia.Media;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CommunityToolkit.Mvvm.Input;
using CaptureStudio.App.Controls;
using CaptureStudio.App.ViewModels;

namespace CaptureStudio.App.Views;

public partial class RecordView : UserControl
{
    /// <summary>
    /// Static, so every RecordView shares one picker window and at most one is tracked at a time.
    /// </summary>
    private static MonitorPickerWindow? s_openMonitorPicker;

    private readonly ColorButton _pointerColor = new("Pointer colour");
    private readonly ColorButton _cursorColor = new("Cursor colour");
    private readonly ColorButton _leftClickColor = new("Left click colour");
    private readonly ColorButton _rightClickColor = new("Right click colour");

    public RecordView()
    {
        InitializeComponent();
        // The colour wells and the cursor gallery are not bindable: they are set from the view
        // model when it arrives and write their picks back to it.
        PointerColorHost.Content = _pointerColor;
        CursorColorHost.Content = _cursorColor;
        LeftClickColorHost.Content = _leftClickColor;
        RightClickColorHost.Content = _rightClickColor;
        // Each handler looks up DataContext when it fires, so a pick made while no view model is
        // set is dropped and a replaced view model receives later picks.
        _pointerColor.ValueChanged += v => { if (DataContext is RecordViewModel vm) vm.PointerColor = v; };
        // A cursor colour change also recolours the gallery previews, which are not bound to the
        // view model.
        _cursorColor.ValueChanged += v => { if (DataContext is RecordViewModel vm) { vm.CursorColor = v; ApplyCursorPreviews(vm); } };
        _leftClickColor.ValueChanged += v => { if (DataContext is RecordViewModel vm) vm.LeftClickColor = v; };
        _rightClickColor.ValueChanged += v => { if (DataContext is RecordViewModel vm) vm.RightClickColor = v; };
        CursorStyles.SelectionChanged += style => { if (DataContext is RecordViewModel vm) vm.CursorStyle = style; };
        // The previews read their size from vm.SelectedCursorSize rather than from the event
        // arguments.
        CursorSizeBox.SelectionChanged += (_, _) => { if (DataContext is RecordViewModel vm) ApplyCursorPreviews(vm); };
        DataContextChanged += (_, _) =>
        {
            if (DataContext is RecordViewModel vm)
            {
                // The view model opens the picker through this delegate. Because OpenMonitorPicker
                // is static, the window does not depend on which view instance set it.
                vm.FocusPickerRequested = OpenMonitorPicker;
                _pointerColor.Value = vm.PointerColor;
                _cursorColor.Value = vm.CursorColor;
                _leftClickColor.Value = vm.LeftClickColor;
                _rightClickColor.Value = vm.RightClickColor;
                CursorStyles.Selected = vm.CursorStyle;
                ApplyCursorPreviews(vm);
            }
        };
        AttachedToVisualTree += OnViewAttached;
        // The level meters run only while the page is shown.
        DetachedFromVisualTree += (_, _) => { (DataContext as RecordViewModel)?.SetPageVisible(false); UnhookFromMapVm(); };
        // Loaded priority lets layout realise the monitor row containers before RefreshTaskbarMaps
        // searches them.
        AttachedToVisualTree += (_, _) => Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// A null _mapVmListenTarget shows that the detach handler unhooked everything. A synthetic
    /// TaskbarMap change then makes OnVmPropertyChanged subscribe again to the current view model.
    /// </summary>
    private void OnViewAttached(object? sender, VisualTreeAttachmentEventArgs e)
    {
        (DataContext as RecordViewModel)?.SetPageVisible(true);
        // Detaching dropped the view model's handlers; shown again with the same view model, they
        // are hooked again as for a new TaskbarMap.
        if (_mapVmListenTarget is null && DataContext is RecordViewModel vm)
            OnVmPropertyChanged(vm, new System.ComponentModel.PropertyChangedEventArgs(nameof(RecordViewModel.TaskbarMap)));
        Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);
    }

    /// <summary>The gallery's previews follow the cursor colour and size chosen in the video.</summary>
    private void ApplyCursorPreviews(RecordViewModel vm) => CursorStyles.Apply(vm.CursorColor, vm.SelectedCursorSize.Value);

    /// <summary>
    /// Unhooking first keeps a view model from being subscribed twice and stops an old one from
    /// driving this view.
    /// </summary>
    protected override void OnDataContextChanged(EventArgs e)
    {
        base.OnDataContextChanged(e);
        UnhookFromMapVm();
        if (DataContext is RecordViewModel vm)
        {
            _mapVmListenTarget = vm;
            vm.PropertyChanged += OnVmPropertyChanged;
            vm.Monitors.CollectionChanged += OnMonitorsChanged;
            _mapListenTarget = vm.TaskbarMap;
            if (_mapListenTarget != null)
                _mapListenTarget.PropertyChanged += OnTaskbarMapPropertyChanged;
            Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);
        }
    }

    /// <summary>
    /// The view model whose events are currently hooked. It is null when nothing is hooked.
    /// </summary>
    private RecordViewModel? _mapVmListenTarget;
    /// <summary>The map that was hooked, which the view model may since have replaced.</summary>
    private TaskbarMapViewModel? _mapListenTarget;

    /// <summary>
    /// The map is unhooked only inside the view model check, because it is hooked only together
    /// with a view model. Both fields are cleared either way.
    /// </summary>
    private void UnhookFromMapVm()
    {
        if (_mapVmListenTarget != null)
        {
            _mapVmListenTarget.PropertyChanged -= OnVmPropertyChanged;
            _mapVmListenTarget.Monitors.CollectionChanged -= OnMonitorsChanged;
            if (_mapListenTarget != null)
                _mapListenTarget.PropertyChanged -= OnTaskbarMapPropertyChanged;
        }
        _mapVmListenTarget = null;
        _mapListenTarget = null;
    }

    /// <summary>
    /// Resubscribes to the sender whenever its map or monitor set may have changed. This moves the
    /// map handler to a replaced TaskbarMap and the collection handler to a replaced Monitors list.
    /// </summary>
    private void OnVmPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(RecordViewModel.TaskbarMap)
            or nameof(RecordViewModel.MonitorCountText)
            or nameof(RecordViewModel.Monitors))
        {
            UnhookFromMapVm();
            if (sender is RecordViewModel vm)
            {
                _mapVmListenTarget = vm;
                vm.PropertyChanged += OnVmPropertyChanged;
                vm.Monitors.CollectionChanged += OnMonitorsChanged;
                _mapListenTarget = vm.TaskbarMap;
                if (_mapListenTarget != null)
                    _mapListenTarget.PropertyChanged += OnTaskbarMapPropertyChanged;
            }
            // A Monitors replacement only rehooks here. The refresh for it comes once the new
            // collection raises CollectionChanged.
            if (e.PropertyName is nameof(RecordViewModel.TaskbarMap)
                or nameof(RecordViewModel.MonitorCountText))
                Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);
        }
    }

    private void OnMonitorsChanged(object? sender, NotifyCollectionChangedEventArgs e)
        => Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);

    private void OnTaskbarMapPropertyChanged(object? sender, System.ComponentModel.PropertyChangedEventArgs e)
    {
        // Only these map properties post a redraw. Changes to any other property of the map are
        // not acted on here.
        if (e.PropertyName is nameof(TaskbarMapViewModel.ShowMap)
            or nameof(TaskbarMapViewModel.ScreenW)
            or nameof(TaskbarMapViewModel.ScreenH)
            or nameof(TaskbarMapViewModel.PrimaryHLeft)
            or nameof(TaskbarMapViewModel.PrimaryHRight)
            or nameof(TaskbarMapViewModel.PrimaryVTop)
            or nameof(TaskbarMapViewModel.PrimaryVBottom)
            or nameof(TaskbarMapViewModel.FocusX)
            or nameof(TaskbarMapViewModel.FocusY))
            Dispatcher.UIThread.Post(RefreshTaskbarMaps, DispatcherPriority.Loaded);
    }

    /// <summary>
    /// Exceptions are swallowed, so a failed refresh leaves the controls showing their previous
    /// values.
    /// </summary>
    private void RefreshTaskbarMaps()
    {
        try
        {
            var vm = DataContext as RecordViewModel;
            if (vm == null)
                return;
            var map = vm.TaskbarMap;
            if (map == null)
                return;

            var rows = this.FindControl<ItemsControl>("MonitorRowList");
            // When the row list exists and holds monitors, only the per-row maps are updated and
            // the single TaskbarMapEdge control is left alone. With zero monitors, the single
            // control is used instead.
            if (rows != null && vm.Monitors.Count > 0)
            {
                foreach (var item in vm.Monitors)
                {
                    // Rows whose container is not realised yet are skipped and pick up values on a
                    // later refresh.
                    var container = rows.ContainerFromItem(item) as ContentPresenter;
                    if (container == null)
                        continue;
                    var mapControl = FindDescendantByName<TaskbarMapControl>(container, "MonitorRowMap");
                    if (mapControl != null)
                        BindMapControl(mapControl, map);
                }
                return;
            }

            var single = this.FindControl<TaskbarMapControl>("TaskbarMapEdge");
            if (single != null)
                BindMapControl(single, map);
        }
        catch
        {
            /* non-fatal UI refresh */
        }
    }

    /// <summary>
    /// Copies a snapshot of the map's values. The control does not follow later changes, which is
    /// why every relevant change posts a new refresh.
    /// </summary>
    private static void BindMapControl(TaskbarMapControl mapControl, TaskbarMapViewModel map)
    {
        mapControl.ScreenW = map.ScreenW;
        mapControl.ScreenH = map.ScreenH;
        mapControl.OriginX = map.OriginX;
        mapControl.Edge = map.Edge;
        mapControl.HLeft = map.HLeft;
        mapControl.HRight = map.HRight;
        mapControl.VTop = map.VTop;
        mapControl.VBottom = map.VBottom;
        mapControl.FocusX = map.FocusX;
        mapControl.FocusY = map.FocusY;
        mapControl.InvalidateVisual();
    }

    /// <summary>
    /// Depth-first search that tests the root itself first and returns the first match. Visuals
    /// that are not Controls are skipped together with their subtrees.
    /// </summary>
    private static T? FindDescendantByName<T>(Control root, string name) where T : Control
    {
        if (root is T match && match.Name == name)
            return match;
        foreach (var child in root.GetVisualChildren())
        {
            if (child is not Control control)
                continue;
            var found = FindDescendantByName<T>(control, name);
            if (found != null)
                return found;
        }
        return null;
    }

    public static void OpenMonitorPicker(RecordViewModel vm)
    {
        // A picker that is still visible is brought to the front instead of opening a second one.
        if (s_openMonitorPicker is { IsVisible: true })
        {
            s_openMonitorPicker.Activate();
            return;
        }

        // A tracked window that is no longer visible is closed before a new one replaces it.
        var existing = s_openMonitorPicker;
        if (existing != null)
            existing.Close();

        var picker = new MonitorPickerWindow(new MonitorPickerViewModel(vm));
        s_openMonitorPicker = picker;
        picker.Closed += (_, _) =>
        {
            // The reference check stops a window closed after being replaced from clearing the
            // field that now holds its successor.
            if (ReferenceEquals(s_openMonitorPicker, picker))
                s_openMonitorPicker = null;
        };
        // The picker is owned by the main window's top level when that is a Window. Otherwise it
        // is shown without an owner.
        if (TopLevel.GetTopLevel(vm.MainWindow!) is Window owner)
            picker.Show(owner);
        else
            picker.Show();
    }
}
