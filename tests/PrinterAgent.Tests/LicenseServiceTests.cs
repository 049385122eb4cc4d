/*
 * Drives LicenseService through its states: trial, ended trial, refused and accepted activation,
 * grace after expiry, a foreign machine fingerprint, revocation, an unreachable server and
 * deactivation. The service keeps its state in the config file, so the tests shape it with Store
 * before or between calls. They read it back through IConfigService.Load or through a second
 * service built over a new ConfigService. The fake server answers the activation, verification and
 * deactivation requests. Where no request should go out, a test asserts that Server.Requests stays
 * empty.
 */
using PrinterAgent.Core.Enums;
using PrinterAgent.Core.Models;
using PrinterAgent.Core.Services;
using PrinterAgent.Infrastructure.Configuration;
using PrinterAgent.Infrastructure.Platform;
using PrinterAgent.Infrastructure.Services;
using Microsoft.Extensions.Logging.Abstractions;

namespace PrinterAgent.Tests;

public class LicenseServiceTests
{
    /// <summary>
    /// Server answer for a successful activation: the far-off expiry keeps the license from
    /// counting as lapsed, and one feature on and one off let IsFeatureEnabled be checked both
    /// ways.
    /// </summary>
    private const string Accepted = "{\"tier\":\"Pro\",\"expiresAt\":\"2099-01-01T00:00:00Z\",\"licenseId\":\"L-1\",\"holderName\":\"Ada\",\"features\":{\"driver_scan\":true,\"fleet_management\":false}}";

    /// <summary>
    /// Loads the stored config, applies the change and saves it, so the service under test finds
    /// the edited values the next time it reads them.
    /// </summary>
    private static void Store(TestHost host, Action<AppConfig> change)
    {
        var configService = host.Get<IConfigService>();
        var config = configService.Load();
        change(config);
        configService.Save(config);
    }

    [Fact]
    public async Task FirstRunIsASevenDayTrialThatEnds()
    {
        using var host = new TestHost();
        await host.Get<IQueueService>().ScaffoldAsync();
        var license = host.Get<ILicenseService>();

        var info = await license.GetCurrentStateAsync();

        Assert.Equal(LicenseState.Trial, info.State);
        // The trial ends seven days after it starts; the one-minute window covers the time between
        // the service stamping the start and this assertion.
        Assert.InRange(info.ExpiresAt!.Value, DateTime.UtcNow.AddDays(7).AddMinutes(-1), DateTime.UtcNow.AddDays(7));
        // A start eight days back is past the seven-day limit, so the next read reports
        // TrialExpired without a new service.
        Store(host, c => c.TrialStartDate = DateTime.UtcNow.AddDays(-8));
        Assert.Equal(LicenseState.TrialExpired, (await license.GetCurrentStateAsync()).State);
        // Trial handling makes no server call.
        Assert.Empty(host.Server.Requests);
    }

    [Fact]
    public async Task RefusedActivationIsInvalidAndStoresNothing()
    {
        using var host = new TestHost();
        await host.Get<IQueueService>().ScaffoldAsync();
        host.Server.Respond = (_, _) => TestServer.Json(403, "{\"error\":\"Unknown license key\"}");
        var license = host.Get<ILicenseService>();
        // A first state read establishes the trial before the snapshot is taken, so the file
        // comparison sees only what the activation attempt would change.
        await license.GetCurrentStateAsync();
        var configPath = Path.Combine(host.DataDirectory, "config.json");
        var before = File.ReadAllText(configPath);

        var info = await license.ActivateAsync("PRO-FAKE");

        Assert.Equal(LicenseState.Invalid, info.State);
        Assert.Equal("Unknown license key", info.ErrorMessage);
        // The failed attempt returns Invalid, but the service's own current state stays Trial.
        Assert.Equal(LicenseState.Trial, license.CurrentState);
        Assert.Equal(before, File.ReadAllText(configPath));
    }

    [Fact]
    public async Task AcceptedActivationIsActiveAndLasts()
    {
        using var host = new TestHost();
        host.Server.Respond = (_, _) => TestServer.Json(200, Accepted);
        var license = host.Get<ILicenseService>();
        await license.GetCurrentStateAsync();
        var changes = new List<LicenseState>();
        // The handler is subscribed after the first read, so it records only the transitions that
        // the activation causes.
        license.StateChanged += (_, e) => changes.Add(e.NewState);

        var info = await license.ActivateAsync("PRO-1");

        Assert.Equal(LicenseState.Active, info.State);
        Assert.Equal("Pro", info.Tier);
        Assert.Equal("Ada", info.HolderName);
        Assert.Equal(new DateTime(2099, 1, 1, 0, 0, 0, DateTimeKind.Utc), info.ExpiresAt);
        Assert.Equal(new[] { LicenseState.Active }, changes);
        Assert.Contains("\"licenseKey\":\"PRO-1\"", Assert.Single(host.Server.RequestsTo("/licenses/activate")).Body);
        Assert.True(license.IsFeatureEnabled("driver_scan"));
        Assert.False(license.IsFeatureEnabled("fleet_management"));

        // A second service, built by hand over a new ConfigService, can read only what was saved;
        // this shows that key, state and features persist.
        var again = new LicenseService(host.Get<IApiClient>(), new ConfigService(), new HardwareIdService(), NullLogger<LicenseService>.Instance);
        var reloaded = await again.GetCurrentStateAsync();
        Assert.Equal(LicenseState.Active, reloaded.State);
        Assert.Equal("PRO-1", reloaded.LicenseKey);
        Assert.True(reloaded.Features["driver_scan"]);
    }

    [Fact]
    public async Task PassedExpiryGivesSevenDaysOfGraceThenExpires()
    {
        using var host = new TestHost();
        var license = host.Get<ILicenseService>();
        Store(host, c =>
        {
            c.LicenseKey = "PRO-1";
            c.CachedLicenseExpiry = DateTime.UtcNow.AddDays(-3);
            c.Features["driver_scan"] = true;
        });

        var grace = await license.GetCurrentStateAsync();
        Assert.Equal(LicenseState.GracePeriod, grace.State);
        // The expiry was three days ago, inside the seven-day grace, so 7 − 3 = 4 days remain and
        // features stay on.
        Assert.Equal(4, grace.GraceDaysRemaining);
        Assert.True(license.IsFeatureEnabled("driver_scan"));

        // Eight days past expiry is beyond the grace, so the state becomes Expired and the stored
        // feature is reported off.
        Store(host, c => c.CachedLicenseExpiry = DateTime.UtcNow.AddDays(-8));
        Assert.Equal(LicenseState.Expired, (await license.GetCurrentStateAsync()).State);
        Assert.False(license.IsFeatureEnabled("driver_scan"));
    }

    [Fact]
    public async Task FingerprintOfAnotherMachineIsInvalidHardware()
    {
        using var host = new TestHost();
        Store(host, c =>
        {
            c.LicenseKey = "PRO-1";
            // Sixty-four characters, the length of a fingerprint, but not one that this machine
            // produces.
            c.MachineFingerprint = new string('A', 64);
            c.Features["driver_scan"] = true;
        });
        var license = host.Get<ILicenseService>();

        Assert.Equal(LicenseState.InvalidHardware, (await license.GetCurrentStateAsync()).State);
        Assert.False(license.IsFeatureEnabled("driver_scan"));
    }

    [Fact]
    public async Task RefusedVerificationRevokesAndRemovesTheKey()
    {
        using var host = new TestHost();
        Store(host, c =>
        {
            c.LicenseKey = "PRO-1";
            c.LastLicenseCheck = DateTime.UtcNow.AddHours(-1);
        });
        var license = host.Get<ILicenseService>();
        // A check one hour old is answered from the stored state with no request, as the next
        // assertion confirms.
        Assert.Equal(LicenseState.Active, (await license.VerifyAsync()).State);
        Assert.Empty(host.Server.Requests);
        host.Server.Respond = (_, _) => TestServer.Json(403, "{\"error\":\"License revoked\"}");

        // forceOnline sends the request despite the recent check, so the 403 reaches the service;
        // it reports Revoked with the server's message and removes the stored key.
        var info = await license.VerifyAsync(forceOnline: true);

        Assert.Equal(LicenseState.Revoked, info.State);
        Assert.Equal("License revoked", info.ErrorMessage);
        Assert.Null(host.Get<IConfigService>().Load().LicenseKey);
    }

    [Fact]
    public async Task UnreachableServerKeepsTheStoredLicence()
    {
        using var host = new TestHost();
        Store(host, c => c.LicenseKey = "PRO-1");
        host.Server.Respond = (_, _) => throw new HttpRequestException("unreachable");

        // A thrown request is treated as an unreachable server, not as a refusal, so the key stays
        // stored and the state is still Active.
        var info = await host.Get<ILicenseService>().VerifyAsync();

        Assert.Equal(LicenseState.Active, info.State);
        Assert.Equal("PRO-1", host.Get<IConfigService>().Load().LicenseKey);
    }

    [Fact]
    public async Task DeactivateBringsTheTrialBackAndTellsTheServer()
    {
        using var host = new TestHost();
        await host.Get<IQueueService>().ScaffoldAsync();
        Store(host, c => c.LicenseKey = "PRO-1");
        var license = host.Get<ILicenseService>();
        Assert.Equal(LicenseState.Active, (await license.GetCurrentStateAsync()).State);

        // Deactivate is called without await: the local state and the stored key change at once,
        // but the notice to the server arrives later, so the test polls for it.
        license.Deactivate();

        Assert.Equal(LicenseState.Trial, license.CurrentState);
        Assert.Null(host.Get<IConfigService>().Load().LicenseKey);
        await TestHost.Until(() => host.Server.RequestsTo("/licenses/deactivate").Count == 1);
        Assert.Contains("PRO-1", Assert.Single(host.Server.RequestsTo("/licenses/deactivate")).Body);
    }
}
