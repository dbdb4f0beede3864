using System.Text.Json;
using CaptureStudio.Core.Common;
using CaptureStudio.Core.Projects;
using Microsoft.Extensions.Logging;

namespace CaptureStudio.Core.Settings;

/// <summary>
/// Persists <see cref="AppSettings"/> as JSON in the per-user data directory.
/// <see cref="Current"/> is loaded once at construction; writes go through a temp-file
/// rename so a crash mid-save leaves the previous file intact.
/// </summary>
public sealed class JsonSettingsStore : ISettingsStore
{
    private readonly string _path;
    private readonly ILogger<JsonSettingsStore> _logger;
    private readonly SemaphoreSlim _gate = new(1, 1);

    public JsonSettingsStore(string path, ILogger<JsonSettingsStore> logger)
    {
        _path = path;
        _logger = logger;
        Current = Load();
    }

    public AppSettings Current { get; }
    public event EventHandler? Changed;

    public async Task SaveAsync(CancellationToken ct = default)
    {
        await _gate.WaitAsync(ct);
        try
        {
            // Normalise runs inside the gate and before serialising, so the file only ever holds
            // normalised values and two concurrent saves cannot interleave their writes.
            Current.Normalise();
            var json = JsonSerializer.Serialize(Current, ProjectSerializer.Options);
            await FileSystemHelper.WriteAllTextAtomicAsync(_path, json, ct);
        }
        finally
        {
            _gate.Release();
        }
        // Raised after the gate is released, so a handler that saves again does not wait on the
        // semaphore this call still holds.
        Changed?.Invoke(this, EventArgs.Empty);
    }

    private AppSettings Load()
    {
        AppSettings loaded;
        try
        {
            // A missing file is the normal first run, not an error: defaults are used without
            // logging or copying anything. A file holding JSON null also yields defaults.
            if (!File.Exists(_path))
                loaded = new AppSettings();
            else
                loaded = JsonSerializer.Deserialize<AppSettings>(File.ReadAllText(_path), ProjectSerializer.Options)
                         ?? new AppSettings();
        }
        catch (Exception ex) when (ex is JsonException or IOException or UnauthorizedAccessException)
        {
            // A corrupt settings file must never stop the app from starting; fall back
            // to defaults and keep the bad file next to the new one for inspection.
            _logger.LogWarning(ex, "Settings file {Path} could not be read; using defaults", _path);
            // The copy overwrites any earlier .corrupt file, so only the most recent unreadable
            // version is kept; a failed copy is ignored so startup still proceeds.
            TryPreserveCorruptFile();
            loaded = new AppSettings();
        }
        // Applied to every path, including defaults and deserialised files, so Current is always
        // normalised from construction on.
        loaded.Normalise();
        return loaded;
    }

    private void TryPreserveCorruptFile()
    {
        try { File.Copy(_path, _path + ".corrupt", overwrite: true); }
        catch (Exception ex) when (ex is IOException or UnauthorizedAccessException) { }
    }
}
