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
        Assert.Equal(8, service.Catalog.Features.Count);
    }

    private static string Asset(string name) =>
        File.ReadAllText(Path.Combine(AppContext.BaseDirectory, "Assets", "Licensing", name));
}
