/*
 * Checks TemplateStore, which keeps the user's branding templates as JSON files in a folder and
 * lists them after BuiltInTemplates. LoadAll gives the built-ins first, then saved ones by name
 * with alpha before Zed, skipping unreadable files. Built-ins cannot be saved, and Find marks each
 * result with IsBuiltIn.
 */
using CaptureStudio.Core.Editing;
using Xunit;

namespace CaptureStudio.Tests.Core;

/// <summary>Branding templates: the built-ins, then the user's own JSON files.</summary>
public sealed class TemplateStoreTests : IDisposable
{
    private readonly TempFolder _dir = new();
    private readonly TemplateStore _store;

    /// <summary>
    /// The templates folder is not created here; the refused save below must still leave it absent.
    /// </summary>
    public TemplateStoreTests() => _store = new TemplateStore(_dir.File("templates"));

    public void Dispose() => _dir.Dispose();

    [Fact]
    public void SavedTemplateIsFoundAfterTheBuiltInsAndADeletedOneIsGone()
    {
        var zed = new VideoTemplate { Name = "Zed", Intro = new TitleCard { Title = "Welcome" } };
        var alpha = new VideoTemplate { Name = "alpha", Watermark = new Watermark { Text = "(c) Us", Corner = OverlayCorner.TopLeft } };
        _store.Save(zed);
        _store.Save(alpha);

        // The list and lookup are taken before Delete, so both still hold alpha.
        var all = _store.LoadAll().ToList();
        var found = _store.Find(alpha.Id);
        _store.Delete(alpha.Id);

        Assert.Equal([.. BuiltInTemplates.All.Select(t => t.Id), alpha.Id, zed.Id], all.Select(t => t.Id));
        Assert.Equal("Welcome", _store.Find(zed.Id)!.Intro!.Title);
        Assert.False(found!.IsBuiltIn);
        Assert.Equal(OverlayCorner.TopLeft, found.Watermark!.Corner);
        Assert.Null(_store.Find(alpha.Id));
        Assert.True(_store.Find("builtin-daylight")!.IsBuiltIn);
    }

    [Fact]
    public void BuiltInTemplateIsRefused()
    {
        Assert.Throws<InvalidOperationException>(() => _store.Save(BuiltInTemplates.All[0]));
        Assert.False(Directory.Exists(_dir.File("templates")));
    }

    [Fact]
    public void UnreadableFileIsSkipped()
    {
        var kept = new VideoTemplate { Name = "Kept" };
        _store.Save(kept);
        // A broken JSON file in the same folder is passed over without an exception.
        File.WriteAllText(Path.Combine(_dir.File("templates"), "broken.json"), "{ \"name\": ");

        Assert.Equal(kept.Id, _store.LoadAll().Last().Id);
        Assert.Equal(BuiltInTemplates.All.Count + 1, _store.LoadAll().Count());
    }
}
