using CaptureStudio.Core.Licensing;
using Xunit;

namespace CaptureStudio.Tests.Licensing;

/// <summary>Which edition LicenceService hands out, for the keys a user can hold.</summary>
public sealed class LicenceServiceTests
{
    private readonly TestLicensing _keys = new();

    [Fact]
    public void NoKeyRunsTheFreeEdition()
    {
        var service = _keys.Service();

        Assert.Equal(LicenceStatus.Free, service.State.Status);
        Assert.False(service.IsEnabled("editor.advanced"));
    }

    [Fact]
    public void ValidKeyForThisDeviceIsActiveAndKept()
    {
        var service = _keys.Service();
        var key = _keys.Licence("pro");

        var state = service.Activate(key);

        Assert.Equal(LicenceStatus.Active, state.Status);
        Assert.True(state.IsPaid);
        Assert.True(service.IsEnabled("editor.advanced"));
        Assert.Equal(key, _keys.Store.Key);
    }

    [Fact]
    public void AnotherDevicesKeyIsRefusedAndNotKept()
    {
        var service = _keys.Service();

        var state = service.Activate(_keys.Licence("pro", device: "1111-2222-3333-4444-5555"));

        Assert.Equal(LicenceStatus.WrongDevice, state.Status);
        Assert.Equal(LicenceStatus.Free, service.State.Status);
        Assert.Null(_keys.Store.Key);
    }

    [Fact]
    public void TrialPastItsEndFallsBackToFree()
    {
        _keys.Store.Save(_keys.Licence("trial", TestLicensing.Now.AddDays(-1)));

        var service = _keys.Service();

        Assert.Equal(LicenceStatus.Expired, service.State.Status);
        Assert.Equal("free", service.State.Edition.Id);
        Assert.False(service.IsEnabled("editor.advanced"));
    }

    [Fact]
    public void PaidLicenceKeepsWorkingForTheGraceDaysThenExpires()
    {
        var service = _keys.Service();

        var inGrace = service.Evaluate(_keys.Licence("pro", TestLicensing.Now.AddDays(-3)));
        var pastGrace = service.Evaluate(_keys.Licence("pro", TestLicensing.Now.AddDays(-15)));

        Assert.Equal(LicenceStatus.GracePeriod, inGrace.Status);
        Assert.Equal("pro", inGrace.Edition.Id);
        Assert.Equal(LicenceStatus.Expired, pastGrace.Status);
        Assert.Equal("free", pastGrace.Edition.Id);
    }
}
