/*
 * Holds one immutable row: a name, a description and an inclusion flag.
 */
using Microsoft.Extensions.Logging;

namespace CaptureStudio.App.ViewModels;

public sealed record FeatureRow(string Name, string Description, bool Included);
