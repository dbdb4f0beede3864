using CaptureStudio.Core.Editing;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaptureStudio.App.ViewModels;

/// <summary>One annotation (marker) on the timeline.</summary>
public sealed record AnnotationRow(Guid Id, string Label, string Range, string Color);
