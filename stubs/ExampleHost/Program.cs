// Stand-in for the RocketWelder platform, which can't be had here: it does the host's part of loading the
// Delta positioner plugin and no more. Usage: ExampleHost <device config .json>
using System.Text.Json;
using EvraNix.Motion.Delta.Plugin;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Hosting;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;
using RocketWelder.SDK.Devices.Motion;

var builder = Host.CreateApplicationBuilder();
var registry = new DeviceRegistry();
builder.Services.AddSingleton<IDeviceQuery>(registry);
var plugin = new DeltaPositionerPlugin();
plugin.ConfigureServices(builder.Services);

using var host = builder.Build();
plugin.Configure(new PluginContext(host.Services, registry));

var config = JsonSerializer.Deserialize<ConfigSet>(File.ReadAllText(args[0]))!;
registry.Create(DeltaPositionerPlugin.DeviceType, config, new DeviceId("positioner"));
await host.RunAsync();
