using CaptureStudio.Media;
using CommunityToolkit.Mvvm.ComponentModel;

namespace CaptureStudio.App.ViewModels;

/// <summary>One zoom segment as shown in the editor list.</summary>
public sealed record ZoomRow(int Index, string Range, double Scale);
