namespace CaptureStudio.Core.Settings;

/// <summary>The user's settings: one shared, mutable <see cref="AppSettings"/> and a way to persist it.</summary>
public interface ISettingsStore
{
    AppSettings Current { get; }

    /// <summary>Raised after every save.</summary>
    event EventHandler? Changed;

    Task SaveAsync(CancellationToken ct = default);
}
