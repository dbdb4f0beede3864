/*
 * Two headless tests on the shared host from HostFixture: one resolves every listed view model
 * from its services as exactly that type, the other shows the main window and navigates to each
 * page, checking that the visible view belongs to that page.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Threading;
using Avalonia.VisualTree;
using CaptureStudio.App.ViewModels;
using CaptureStudio.App.Views;
using Xunit;

namespace CaptureStudio.Tests.App.Host;

/// <summary>The program's host on this machine, and its main window.</summary>
[Collection("Host")]
public sealed class HostTests(HostFixture host)
{
    [AvaloniaFact]
    public async Task ResolvesEveryViewModel()
    {
        await host.StartAsync();
        Type[] viewModels =
        [
            typeof(MainWindowViewModel), typeof(HomeViewModel), typeof(RecordViewModel), typeof(ScreenshotViewModel),
            typeof(ProjectsViewModel), typeof(SettingsViewModel), typeof(FfmpegSetupViewModel), typeof(MediaQueueViewModel),
            typeof(ConverterViewModel), typeof(EditorViewModel), typeof(TemplatesViewModel), typeof(CompressorViewModel),
            typeof(LicenceViewModel), typeof(AboutViewModel), typeof(UpdatesViewModel),
        ];
        // Assert.IsType needs the exact type, so a missing registration (null) or a subclass
        // fails.
        foreach (var type in viewModels)
            Assert.IsType(type, host.Services.GetService(type));
    }

    [AvaloniaFact]
    public async Task MainWindowOpensAndShowsEachPage()
    {
        await host.StartAsync();
        var vm = host.Get<MainWindowViewModel>();
        var window = new MainWindow { DataContext = vm };
        window.Show();
        foreach (var item in vm.NavItems)
        {
            vm.Navigate(item.Key);
            // Queued UI work and layout are run so the new page's view is in the visual tree
            // before it is searched for.
            Dispatcher.UIThread.RunJobs();
            window.UpdateLayout();
            // Each page's view model is shown by its view (App.axaml's data templates).
            var view = window.GetVisualDescendants().OfType<UserControl>().First(c => c.DataContext == item.Page && c.IsEffectivelyVisible);
            // The view's type name is the page's with ViewModel replaced, as HomeViewModel is
            // shown by HomeView.
            Assert.Equal(item.Page!.GetType().Name.Replace("ViewModel", "View"), view.GetType().Name);
        }
        window.Close();
    }
}
