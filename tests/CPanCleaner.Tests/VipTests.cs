/*
 * Checks VipAuthService against MemberServerStandIn, which refuses every member call, and against
 * a loopback address with no listener. The same tests also cover LaunchGateService and
 * ClientTelemetryService. Each test gives the services its own TempDirectory as the log and state
 * folder, and a fingerprint delegate that returns this-device. Results are collected first and
 * asserted at the end, so the VipLicenseState passed to every call carries the combined effect of
 * all the calls.
 */
using System.Net.Http;
using CPanCleaner.Models;
using CPanCleaner.Services;
using CPanCleaner.Stubs;

namespace CPanCleaner.Tests;

public class VipTests
{
    /// <summary>A loopback address with nothing listening.</summary>
    private const string DownServer = "http://127.0.0.1:9";

    [Fact]
    public async Task EveryMemberCallIsRefusedByTheStandInAndGrantsNothing()
    {
        using var temp = new TempDirectory();
        using var server = new MemberServerStandIn();
        var service = new VipAuthService(new LogService(temp.Path), temp.Path, () => "this-device");
        // The state starts as a VIP with a year left, so the test can see the refusal strip it.
        var state = new VipLicenseState { ApiBaseUrl = server.BaseUrl, MachineFingerprint = "device", IsVip = true, ExpiresAt = DateTime.Now.AddYears(1) };

        var login = await service.DeviceLoginAsync(state);
        // This is captured at once, before VIP is granted again, and is checked both on the object
        // and on what Load reads back.
        var clearedByLogin = !state.IsVip && state.ExpiresAt is null && !service.Load().IsVip;
        // Granting VIP again means the final asserts show that the later calls leave it revoked as
        // well.
        state.IsVip = true;
        state.ExpiresAt = DateTime.Now.AddYears(1);
        var results = new[]
        {
            login,
            await service.RefreshProfileAsync(state),
            await service.ActivateAsync(state, "CODE-1234"),
            await service.UnlockBasicCleanAsync(state, "口令"),
        };
        var payment = await service.CreatePaymentAsync(state, "lifetime");
        var check = await service.CheckPaymentAsync(state);

        // Relies on VipAuthResult equality: each result is a failure carrying the server's refusal
        // text.
        Assert.All(results, r => Assert.Equal(new VipAuthResult(false, MemberServerStandIn.RefusalMessage), r));
        Assert.All(new[] { payment, check }, p => Assert.Equal(MemberServerStandIn.RefusalMessage, p.Message));
        Assert.False(payment.Success || check.Success || check.Paid);
        Assert.True(clearedByLogin);
        Assert.False(state.IsVip || state.IsFollowUnlocked || state.IsLoggedIn);
        Assert.Null(state.ExpiresAt);
        Assert.Equal(string.Empty, state.LastOrderNo);
        Assert.Equal(MemberServerStandIn.RefusalMessage, state.LastMessage);
    }

    [Fact]
    public async Task AnUnreachableServerThrowsWhatUserFacingMessageMaps()
    {
        using var temp = new TempDirectory();
        var service = new VipAuthService(new LogService(temp.Path), temp.Path, () => "this-device");
        var state = new VipLicenseState { ApiBaseUrl = DownServer };

        // An unreachable server shows up as an exception rather than a failed result, and
        // UserFacingMessage maps it to the connection message instead of the fallback.
        var ex = await Assert.ThrowsAsync<HttpRequestException>(() => service.RefreshProfileAsync(state));

        Assert.Equal("暂时无法连接服务，请检查网络后重试。", UserFacingMessage.FromException(ex, "fallback"));
        Assert.False(state.IsVip);
    }

    [Fact]
    public async Task TheStateIsSavedAndLoadedBackWithThisProgramsServer()
    {
        using var temp = new TempDirectory();
        using var server = new MemberServerStandIn();
        var service = new VipAuthService(new LogService(temp.Path), temp.Path, () => "this-device");
        // The fingerprint and API URL set here are not what comes back: Load yields
        // ApiEndpoint.BaseUrl and the delegate's this-device, while the order number and
        // follow-unlock survive.
        var state = new VipLicenseState { ApiBaseUrl = server.BaseUrl, LastOrderNo = "A1", IsFollowUnlocked = true, MachineFingerprint = "copied" };

        await service.RefreshProfileAsync(state);
        var loaded = service.Load();

        Assert.Equal("A1", loaded.LastOrderNo);
        Assert.True(loaded.IsFollowUnlocked);
        Assert.Equal(MemberServerStandIn.RefusalMessage, loaded.LastMessage);
        Assert.Equal(ApiEndpoint.BaseUrl, loaded.ApiBaseUrl);
        Assert.Equal("this-device", loaded.MachineFingerprint);
    }

    [Fact]
    public void TheLaunchGateRefusesASecondInstanceWhileTheFirstHoldsIt()
    {
        // The first gate is never released here, so the second Check finds it held.
        Assert.True(new LaunchGateService().Check().IsAllowed);
        Assert.False(new LaunchGateService().Check().IsAllowed);
    }

    [Fact]
    public async Task TelemetryNeverThrowsWhileTheServerIsDown()
    {
        using var temp = new TempDirectory();
        var telemetry = new ClientTelemetryService(new LogService(temp.Path), temp.Path);
        var state = new VipLicenseState { ApiBaseUrl = DownServer };

        Assert.False(await telemetry.TrackAsync(state, "app_start", new Dictionary<string, object?> { ["isAdmin"] = false }));
        await telemetry.TrackFirstOpenAsync(state, null);

        // A failed first-open report leaves no flag file behind.
        Assert.False(File.Exists(Path.Combine(temp.Path, "first-open.flag")));
    }
}
