using CaptureStudio.App.Platform;
using CaptureStudio.App.Resources;
using CaptureStudio.App.Services;
using CaptureStudio.Core.Settings;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using CommunityToolkit.Mvvm.Messaging;

namespace CaptureStudio.App.ViewModels;

/// <summary>A single question and answer in the in-app help.</summary>
/// <param name="Question">The question.</param>
/// <param name="Answer">The answer.</param>
public sealed record HelpTopic(string Question, string Answer);

/// <summary>The About page: version, what the app does, privacy, support and help.</summary>
public sealed partial class AboutViewModel : ObservableObject
{
    /// <summary>
    /// Site and CompanySite must stay absolute https addresses, or Open ignores them.
    /// </summary>
    private const string Site = "https://product.example/";
    private const string CompanySite = "https://vendor.example/";
    /// <summary>
    /// This address is used both for the mailto link and for the plain text shown on the page.
    /// </summary>
    private const string SupportEmail = "support@vendor.example";

    private readonly IPlatformIntegration _platform;

    /// <summary>The app version.</summary>
    public string Version { get; } = typeof(AboutViewModel).Assembly.GetName().Version?.ToString(3) ?? "0.1.0";

    /// <summary>What the product does.</summary>
    public IReadOnlyList<string> WhatItDoes { get; } =
    [
        Strings.About_Does1,
        Strings.About_Does2,
        Strings.About_Does3,
        Strings.About_Does4,
        Strings.About_Does5,
    ];

    /// <summary>Privacy statements.</summary>
    public IReadOnlyList<string> PrivacyPoints { get; } =
    [
        Strings.About_Private1,
        Strings.About_Private2,
        Strings.About_Private3,
        Strings.About_Private4,
    ];

    /// <summary>The in-app help, as question and answer pairs.</summary>
    public IReadOnlyList<HelpTopic> HelpTopics { get; } =
    [
        new(Strings.Help_Q_Files, Strings.Help_A_Files),
        new(Strings.Help_Q_Black, Strings.Help_A_Black),
        new(Strings.Help_Q_Space, Strings.Help_A_Space),
        new(Strings.Help_Q_Shortcut, Strings.Help_A_Shortcut),
        new(Strings.Help_Q_Ffmpeg, Strings.Help_A_Ffmpeg),
        new(Strings.Help_Q_Export, Strings.Help_A_Export),
        new(Strings.Help_Q_Pro, Strings.Help_A_Pro),
        new(Strings.Help_Q_Move, Strings.Help_A_Move),
        new(Strings.Help_Q_Report, Strings.Help_A_Report),
    ];

    /// <summary>Creates the About view model.</summary>
    /// <param name="platform">The platform hooks.</param>
    /// <param name="licence">The <see cref="LicenceViewModel"/> shown on this page.</param>
    public AboutViewModel(IPlatformIntegration platform, LicenceViewModel licence)
    {
        // The constructor keeps the platform hooks because the commands open links and folders
        // through them later.
        _platform = platform;
        Licence = licence;
        PlatformName = platform.IsMac ? "macOS" : OperatingSystem.IsWindows() ? "Windows" : "Linux";
    }

    /// <summary>The licence view model.</summary>
    public LicenceViewModel Licence { get; }

    /// <summary>Which platform the app is running on.</summary>
    public string PlatformName { get; }

    /// <summary>The version and platform line.</summary>
    public string VersionText =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.About_VersionFormat, Version, PlatformName);

    /// <summary>The copyright line for the current year.</summary>
    public string Copyright =>
        string.Format(System.Globalization.CultureInfo.CurrentCulture, Strings.About_CopyrightFormat, DateTime.Now.Year);

    /// <summary>The support address, shown as text even where mailto fails.</summary>
    public string SupportAddress => SupportEmail;

    /// <summary>Opens the browser edition of the user guide.</summary>
    [RelayCommand]
    private void OpenGuide() => Open("https://product.example/guide.html");

    /// <summary>Opens the PDF product guide.</summary>
    [RelayCommand]
    private void OpenProductGuide() => Open("https://product.example/Product-Guide.pdf");

    /// <summary>Opens the product page.</summary>
    [RelayCommand]
    private void OpenWebsite() => Open(Site);

    /// <summary>Opens the privacy policy.</summary>
    [RelayCommand]
    private void OpenPrivacy() => Open("https://product.example/privacy/");

    /// <summary>Opens the terms of service.</summary>
    [RelayCommand]
    private void OpenTerms() => Open("https://product.example/terms/");

    /// <summary>Opens the end-user licence agreement.</summary>
    [RelayCommand]
    private void OpenEula() => Open("https://product.example/eula/");

    /// <summary>Opens the company page.</summary>
    [RelayCommand]
    private void OpenMelvoroLabs() => Open(CompanySite);

    /// <summary>Opens the mail client addressed to support.</summary>
    [RelayCommand]
    private void EmailSupport()
    {
        // Only the subject is escaped, so spaces and brackets in it cannot break the mailto query.
        // For version 1.2.3 on Windows the subject is "CaptureStudio%201.2.3%20(Windows)".
        Open($"mailto:{SupportEmail}?subject=" + Uri.EscapeDataString($"CaptureStudio {Version} ({PlatformName})"));
    }

    /// <summary>Opens the folder holding the log files.</summary>
    [RelayCommand]
    private void OpenLogs()
    {
        // The folder is created first, so the file manager has something to show before any log
        // has been written. This does nothing if the folder exists already.
        Directory.CreateDirectory(AppPaths.LogsDirectory);
        _platform.RevealInFileManager(AppPaths.LogsDirectory);
    }

    /// <summary>Opens the licence page.</summary>
    [RelayCommand]
    private void OpenLicence() => WeakReferenceMessenger.Default.Send(new NavigateMessage("licence"));

    /// <summary>Opens the settings page.</summary>
    [RelayCommand]
    private void OpenSettings() => WeakReferenceMessenger.Default.Send(new NavigateMessage("settings"));

    /// <summary>
    /// Every link and the support mail go through here; anything that does not parse as an absolute
    /// URI with the https or mailto scheme is dropped without any message to the user.
    /// </summary>
    private void Open(string url)
    {
        // Only https and mailto are opened, never file paths or other schemes.
        if (!Uri.TryCreate(url, UriKind.Absolute, out var uri) ||
            (uri.Scheme != Uri.UriSchemeHttps && uri.Scheme != Uri.UriSchemeMailto))
        {
            return;
        }

        // AbsoluteUri hands over the escaped form, so the encoded subject from EmailSupport
        // reaches the mail client as it was built.
        _platform.OpenWithDefaultApp(uri.AbsoluteUri);
    }
}
