using System.Globalization;
using CaptureStudio.App.Resources;
using Serilog;

namespace CaptureStudio.App.Services;

/// <summary>Chooses which language the interface is drawn in.</summary>
public static class Localisation
{
    /// <summary>
    /// The languages this build can show: English, which is always compiled in, plus every translation that
    /// the build pipeline actually produced.
    /// </summary>
    /// <remarks>
    /// A translation is a satellite assembly (<c>&lt;lang&gt;/CaptureStudio.resources.dll</c>) sitting next to
    /// the executable. Offering a language whose assembly isn't there would be worse than not offering it —
    /// the user would pick Français and silently keep seeing English.
    /// </remarks>
    public static IReadOnlyList<CultureInfo> Available()
    {
        // English comes first and is always offered, even with no satellite folders present.
        var result = new List<CultureInfo> { CultureInfo.GetCultureInfo("en") };
        foreach (var folder in Directory.EnumerateDirectories(AppContext.BaseDirectory))
        {
            // Only folders holding the resource assembly count; other subfolders of the app
            // directory are skipped.
            if (!File.Exists(Path.Combine(folder, "CaptureStudio.resources.dll"))) continue;
            try { result.Add(CultureInfo.GetCultureInfo(Path.GetFileName(folder))); }
            catch (CultureNotFoundException) { /* Not a language folder we can use. */ }
        }
        return result;
    }

    /// <summary>
    /// Applies <paramref name="cultureName"/> ("en", "fr", …) as the UI language. Call on the UI thread, before
    /// the windows open — the generated <see cref="Strings"/> resolve each string when it is read.
    /// </summary>
    public static void Apply(string cultureName)
    {
        if (string.IsNullOrWhiteSpace(cultureName)) return; // an unset preference keeps the system language
        try
        {
            var culture = CultureInfo.GetCultureInfo(cultureName);
            // Sets both the default for new threads and the current thread, so background work
            // formats like the UI does.
            CultureInfo.DefaultThreadCurrentUICulture = culture;
            CultureInfo.CurrentUICulture = culture;
            // Strings.Culture is set as well, so the generated resource lookups use this culture
            // directly.
            Strings.Culture = culture;
        }
        catch (CultureNotFoundException)
        {
            Log.Warning("Unknown UI language {Language}; using the system language", cultureName);
        }
    }
}
