using System.Text.RegularExpressions;
using CaptureStudio.Core.Licensing;
using Xunit;

namespace CaptureStudio.Tests.Licensing;

/// <summary>The licensing assets the App ships, copied beside the tests by the project file.</summary>
public sealed class ShippedAssetsTests
{
    [Fact]
    public void ShippedAssetsStartFreeAndRefuseAMadeUpKey()
    {
        var store = new InMemoryLicenceStore();
        var service = new LicenceService(Asset("public.pem"), Asset("entitlements.lic"), store,
            DeviceIdentity.CodeFor("test-machine"), null, Asset("server-public-key.txt"));

        // Shaped like a signed key (a payload naming "pro", a signature of the right length), but not
        // signed by anyone.
        var state = service.Activate("eyJlZGl0aW9uIjoicHJvIn0." + new string('A', 86));

        Assert.Equal(LicenceStatus.Invalid, state.Status);
        Assert.Equal(LicenceStatus.Free, service.State.Status);
        Assert.Null(store.Key);
        Assert.All(service.Catalog.Features, f => Assert.False(service.IsEnabled(f.Id)));
        Assert.Equal(9, service.Catalog.Features.Count);
        // Every feature the code asks for is one the catalog names and each edition decides.
        var asked = FeaturesTheCodeAsksFor();
        Assert.Contains("export.4k", asked);
        Assert.All(asked, id =>
        {
            Assert.Contains(id, service.Catalog.Features.Select(f => f.Id));
            Assert.All(service.Catalog.Editions, e => Assert.True(e.Features.ContainsKey(id), $"{e.Id} lacks {id}"));
        });
    }

    /// <summary>The ids the product's source passes to LicenceService.IsEnabled, ProGate.Has and
    /// ProGate.RequireAsync, where every feature check is written.</summary>
    private static HashSet<string> FeaturesTheCodeAsksFor()
    {
        var root = new DirectoryInfo(AppContext.BaseDirectory);
        while (!File.Exists(Path.Combine(root.FullName, "CaptureStudio.sln"))) root = root.Parent!;
        return new[] { "src", "stubs" }.Select(d => new DirectoryInfo(Path.Combine(root.FullName, d)))
            .SelectMany(d => d.EnumerateFiles("*.cs", SearchOption.AllDirectories))
            .SelectMany(f => Regex.Matches(File.ReadAllText(f.FullName), @"\b(?:IsEnabled|Has|RequireAsync)\(\s*""([^""]+)""").Select(m => m.Groups[1].Value))
            .ToHashSet();
    }

    private static string Asset(string name) =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Licensing", name));
}
