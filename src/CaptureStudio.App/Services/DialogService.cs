/*
 * Wraps the app's DialogWindow and the main window's storage provider behind awaitable calls.
 * Confirm, message and prompt each build a DialogWindow with different buttons and an optional
 * input value, pass it through ShowAsync, and read the result once it has closed. ShowAsync shows
 * the dialogue modal over a visible main window, or as a plain window otherwise. Every picker
 * needs the main window's StorageProvider and returns null, or an empty list, when there is none;
 * picked items come back as local paths.
 */
using System.Linq;
using Avalonia;
using Avalonia.Controls;
using Avalonia.Controls.ApplicationLifetimes;
using Avalonia.Media.Imaging;
using Avalonia.Platform.Storage;
using CaptureStudio.App.Overlays;

namespace CaptureStudio.App.Services;

/// <summary>The app's own confirmations, prompts and notices, plus the native file pickers.</summary>
public sealed class DialogService
{
    /// <summary>
    /// Confirmed is read only after ShowAsync returns, which happens once the dialogue has closed.
    /// </summary>
    public async Task<bool> ConfirmAsync(string title, string message, string confirmText = "OK", bool destructive = false)
    {
        var dialog = new DialogWindow(title, message, confirmText, "Cancel", destructive, null);
        await ShowAsync(dialog);
        return dialog.Confirmed;
    }

    public async Task ShowMessageAsync(string title, string message)
    {
        await ShowAsync(new DialogWindow(title, message, "OK", null, false, null));
    }

    /// <summary>The new text, or null when the field is cancelled.</summary>
    public async Task<string?> PromptAsync(string title, string message, string? initialValue, string confirmText = "Save")
    {
        var dialog = new DialogWindow(title, message, confirmText, "Cancel", false, initialValue);
        await ShowAsync(dialog);
        // A cancelled prompt yields null even if the text was edited, so callers can tell a cancel
        // apart from an empty entry.
        return dialog.Confirmed ? dialog.InputValue : null;
    }

    public async Task<string?> PickFolderAsync(string title)
    {
        if (AppWindows.Main is not { } window) return null;
        var folders = await window.StorageProvider.OpenFolderPickerAsync(new FolderPickerOpenOptions
        {
            Title = title, AllowMultiple = false
        });
        // Only the first pick counts, and an item that TryGetLocalPath cannot turn into a local
        // path comes back as null too.
        return folders.FirstOrDefault()?.TryGetLocalPath();
    }

    public async Task<string?> PickImageAsync(string title)
    {
        if (AppWindows.Main is not { } window) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType("Images")
            {
                Patterns = ["*.png", "*.jpg", "*.jpeg", "*.webp", "*.bmp", "*.gif"]
            }]
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// Clip-store files are recordings, GIFs, screenshots and dragged-in media all at
    /// once, so the picker offers the two honest filters rather than a guessed subset.
    /// </summary>
    public static readonly string[] MediaPatterns =
    [
        "*.mp4", "*.mov", "*.mkv", "*.webm", "*.avi", "*.wmv", "*.m4v", "*.gif",
        "*.mp3", "*.m4a", "*.wav", "*.aac", "*.flac", "*.ogg", "*.opus"
    ];

    public async Task<IReadOnlyList<string>> PickMediaFilesAsync(string title, bool multiple = true)
    {
        // With no main window there is nothing to host the picker, so the result is an empty list
        // rather than null.
        if (AppWindows.Main is not { } window) return [];

        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = multiple,
            FileTypeFilter =
            [
                new FilePickerFileType("Video and audio") { Patterns = MediaPatterns },
                new FilePickerFileType("All files") { Patterns = ["*"] }
            ]
        });
        // OfType<string> drops items that have no local path, so the list can be shorter than the
        // selection.
        return files.Select(f => f.TryGetLocalPath()).OfType<string>().ToList();
    }

    public async Task<string?> PickFileAsync(string title, string typeName, params string[] patterns)
    {
        if (AppWindows.Main is not { } window) return null;
        var files = await window.StorageProvider.OpenFilePickerAsync(new FilePickerOpenOptions
        {
            Title = title,
            AllowMultiple = false,
            FileTypeFilter = [new FilePickerFileType(typeName) { Patterns = patterns }]
        });
        return files.FirstOrDefault()?.TryGetLocalPath();
    }

    /// <summary>
    /// The extension is expected with its dot: ".gif" becomes DefaultExtension "gif" and the filter
    /// pattern "*.gif".
    /// </summary>
    public async Task<string?> SaveFileAsync(string title, string suggestedName, string typeName, string extension)
    {
        if (AppWindows.Main is not { } window) return null;
        var file = await window.StorageProvider.SaveFilePickerAsync(new FilePickerSaveOptions
        {
            Title = title,
            SuggestedFileName = suggestedName,
            DefaultExtension = extension.TrimStart('.'),
            ShowOverwritePrompt = true,
            FileTypeChoices = [new FilePickerFileType(typeName) { Patterns = ["*" + extension] }]
        });
        return file?.TryGetLocalPath();
    }

    private static async Task ShowAsync(Window dialog)
    {
        // A minimised owner is restored first, so the modal dialogue does not open out of sight.
        if (AppWindows.Main is { IsVisible: true } owner)
        {
            if (owner.WindowState == WindowState.Minimized) owner.WindowState = WindowState.Normal;
            await dialog.ShowDialog(owner);
            return;
        }

        // With the main window hidden into the tray there is nothing to be modal
        // over — keep the dialogue a plain window.
        var closed = new TaskCompletionSource();
        // TrySetResult tolerates the event firing more than once.
        dialog.Closed += (_, _) => closed.TrySetResult();
        dialog.Show();
        await closed.Task;
    }
}
