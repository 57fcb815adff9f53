using Links.Bridge;
using Links.Bridge.GSPro;
using Links.Bridge.Hardware;
using Links.Bridge.Licensing;
using Microsoft.Extensions.Configuration;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Options;

AppPaths.EnsureCreated();

var builder = Host.CreateApplicationBuilder(args);
// The machine-wide settings file sits under the defaults; the command line is added again so it still wins.
builder.Configuration.AddJsonFile(AppPaths.SettingsFile, optional: true).AddCommandLine(args);
builder.Services.Configure<BridgeOptions>(builder.Configuration.GetSection("Bridge"));
builder.Services.Configure<GSProOptions>(builder.Configuration.GetSection("GSPro"));
builder.Services.Configure<LicenseOptions>(builder.Configuration.GetSection("License"));
builder.Services.AddWindowsService(options => options.ServiceName = "Links Bridge");

builder.Services.AddSingleton<GSProClient>();
builder.Services.AddSingleton<ShotLog>();
builder.Services.AddSingleton<LicenseService>();
// Registered before the bridge, so the license check-ins are running when it starts.
builder.Services.AddHostedService(services => services.GetRequiredService<LicenseService>());
// The monitor is made here rather than registered: BridgeService disposes it when it stops, and
// the container would dispose it a second time.
builder.Services.AddHostedService(services =>
{
    var options = services.GetRequiredService<IOptions<BridgeOptions>>().Value;
    ILaunchMonitor monitor = options.UseMockLaunchMonitor
        ? ActivatorUtilities.CreateInstance<MockLaunchMonitor>(services, TimeSpan.FromSeconds(options.MockShotIntervalSeconds))
        : ActivatorUtilities.CreateInstance<PdsLaunchMonitor>(services, options);
    return ActivatorUtilities.CreateInstance<BridgeService>(services, monitor);
});

builder.Build().Run();
