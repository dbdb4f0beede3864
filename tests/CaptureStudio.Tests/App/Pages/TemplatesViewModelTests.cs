/*
 * Drives the Templates page view model through a whole template life cycle against a template
 * store in a temporary folder. The view model writes to the store and refreshes the editor view
 * model's template list, so the test checks both after saving and after deleting. The editor is
 * built with only a few real dependencies and nulls elsewhere. Delete opens a confirmation window,
 * which the test answers by clicking a button in it.
 */
using Avalonia.Controls;
using Avalonia.Headless.XUnit;
using Avalonia.Interactivity;
using Avalonia.LogicalTree;
using Avalonia.Threading;
using CaptureStudio.App.Services;
using CaptureStudio.App.ViewModels;
using CaptureStudio.Core.Editing;
using CaptureStudio.Core.Settings;
using CaptureStudio.Media;
using Microsoft.Extensions.Logging.Abstractions;
using Xunit;

namespace CaptureStudio.Tests.App.Pages;

/// <summary>The Templates page, through the template store it writes and the editor list it refreshes.</summary>
public sealed class TemplatesViewModelTests : IDisposable
{
    private readonly string _dir = Directory.CreateTempSubdirectory("templates-vm-").FullName;

    /// <summary>
    /// xUnit creates a new instance for each test, so each test gets its own folder and Dispose
    /// removes it recursively.
    /// </summary>
    public void Dispose() => Directory.Delete(_dir, true);

    [AvaloniaFact]
    public async Task CustomTemplateIsCreatedEditedSavedAndDeletedAndABuiltInIsNotSaved()
    {
        var store = new TemplateStore(Path.Combine(_dir, "templates"));
        var editor = Editor(store);
        var vm = new TemplatesViewModel(store, new DialogService(), editor);

        // The page starts on a built-in template, and saving is disabled while a built-in is
        // selected.
        Assert.True(vm.SelectedTemplate!.IsBuiltIn);
        Assert.False(vm.SaveCommand.CanExecute(null));
        Assert.NotNull(vm.PreviewImage);

        await vm.NewTemplateCommand.ExecuteAsync(null);
        var id = vm.SelectedTemplate!.Id;
        Assert.True(vm.SaveCommand.CanExecute(null));
        vm.EditName = "Launch";
        vm.IntroEnabled = true;
        vm.IntroTitle = "Hello";
        vm.WatermarkEnabled = true;
        // The first listed corner must map to OverlayCorner.TopLeft, as the check after saving
        // expects.
        vm.SelectedWatermarkCorner = vm.WatermarkCorners[0];
        await vm.SaveCommand.ExecuteAsync(null);

        var saved = store.Find(id)!;
        // The tuple compares three fields at once; Intro and Watermark are non-null because both
        // were enabled.
        Assert.Equal(("Launch", "Hello", OverlayCorner.TopLeft), (saved.Name, saved.Intro!.Title, saved.Watermark!.Corner));
        Assert.Null(saved.Outro);
        // The editor's list shows the new id under the edited name, so saving also refreshed it.
        Assert.Contains(editor.Templates, t => t.Value == id && t.Label == "Launch");

        // Delete asks first; the test answers with the dialog's confirm button.
        Window? dialog = null;
        using (Window.WindowOpenedEvent.AddClassHandler<Window>((window, _) => dialog = window))
        {
            var delete = vm.DeleteCommand.ExecuteAsync(null);
            // Runs pending dispatcher work so the confirmation window opens and the handler sets
            // dialog before the click.
            Dispatcher.UIThread.RunJobs();
            // The last button in logical order is taken as the confirm button.
            dialog!.GetLogicalDescendants().OfType<Button>().Last().RaiseEvent(new RoutedEventArgs(Button.ClickEvent));
            await delete;
        }
        Assert.Null(store.Find(id));
        Assert.DoesNotContain(editor.Templates, t => t.Value == id);
        // With the custom template gone, the selection falls back to a built-in one.
        Assert.True(vm.SelectedTemplate!.IsBuiltIn);
    }

    /// <summary>The editor as the program builds it, with only what its template list touches.</summary>
    private EditorViewModel Editor(TemplateStore store)
    {
        var toolkit = new MediaToolkit(() => string.Empty, Path.Combine(_dir, "tools"), NullLoggerFactory.Instance);
        var settings = new JsonSettingsStore(Path.Combine(_dir, "settings.json"), NullLogger<JsonSettingsStore>.Instance);
        var dialogs = new DialogService();
        return new EditorViewModel(toolkit, new FfmpegSetupViewModel(toolkit, settings, dialogs, null!),
            new MediaQueueViewModel(toolkit, null!, null!), null!, dialogs, null!, store, null!, null!,
            NullLogger<EditorViewModel>.Instance);
    }
}
