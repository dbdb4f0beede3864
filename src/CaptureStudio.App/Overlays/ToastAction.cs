namespace CaptureStudio.App.Overlays;

/// <summary>
/// A clickable follow-up on a toast: <see cref="Execute"/> runs when it is clicked.
/// </summary>
public sealed record ToastAction(string Label, Action Execute);
