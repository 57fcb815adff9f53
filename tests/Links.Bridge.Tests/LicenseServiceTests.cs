/*
 * Builds LicenseService instances over the shared data folder and checks when a bay may arm: with
 * licensing disabled, with an unreachable server both with and without a stored token, and against
 * a server that refuses every check-in. Each test creates or deletes the token and sim id files
 * itself, and the collection keeps these tests from running alongside the others that touch that
 * folder.
 */
using Links.Bridge.Licensing;
using Microsoft.Extensions.Logging.Abstractions;
using Microsoft.Extensions.Options;

namespace Links.Bridge.Tests;

[Collection("data folder")]
public sealed class LicenseServiceTests
{
    private static LicenseService Service(LicenseOptions options)
    {
        AppPaths.EnsureCreated();
        return new LicenseService(NullLogger<LicenseService>.Instance, Options.Create(options));
    }

    [Fact]
    public async Task OnlyADisabledOrVerifiedLicenseLetsTheBayArm()
    {
        // Default options leave licensing disabled, so arming is allowed without any check-in.
        Assert.True(Service(new LicenseOptions()).CanArm);

        // Port 1 on loopback has no listener, so the server is unreachable.
        var offline = new LicenseOptions { Enabled = true, ServerUrl = "http://127.0.0.1:1", LicenseKey = "BAY-KEY" };
        File.Delete(AppPaths.LicenseTokenFile);
        var service = Service(offline);
        await service.CheckInAsync(CancellationToken.None);
        Assert.Equal(LicenseState.Unlicensed, service.State);

        File.WriteAllText(AppPaths.LicenseTokenFile, "eyJzaW1JZCI6IngifQ.c2lnbmF0dXJl");
        service = Service(offline);
        // A stored token alone does not allow arming before a check-in has verified it.
        Assert.False(service.CanArm);
        await service.CheckInAsync(CancellationToken.None);
        Assert.Equal(LicenseState.Unlicensed, service.State);
        File.Delete(AppPaths.LicenseTokenFile);
    }

    [Fact]
    public async Task RefusalUnlicensesAndTheSimIdIsKept()
    {
        using var server = new RefusingLicenseServer();
        var options = new LicenseOptions { Enabled = true, ServerUrl = server.Url, LicenseKey = "BAY-KEY" };
        File.Delete(AppPaths.SimIdFile);
        File.WriteAllText(AppPaths.LicenseTokenFile, "not.verified");

        var first = Service(options);
        await first.CheckInAsync(CancellationToken.None);
        Assert.Equal(LicenseState.Unlicensed, first.State);
        Assert.Equal(RefusingLicenseServer.Reason, first.StateReason);
        Assert.False(File.Exists(AppPaths.LicenseTokenFile));

        // A fresh service must reuse the sim id that the first one wrote, so both check-ins report
        // the same value and it matches the file.
        await Service(options).CheckInAsync(CancellationToken.None);
        var simIds = server.SimIds;
        Assert.Equal(2, simIds.Count);
        Assert.Equal(simIds[0], simIds[1]);
        Assert.Equal(simIds[0], File.ReadAllText(AppPaths.SimIdFile));
    }
}
