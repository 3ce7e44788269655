// Stand-in for the RocketWelder SDK, which can't be had here: the plugin contract and the context a host hands in.
using Microsoft.Extensions.DependencyInjection;
using RocketWelder.SDK.Devices.Motion;

namespace RocketWelder.SDK.Automation.Plugins;

/// <summary>A plugin the platform loads.</summary>
public interface IPlugin
{
    void ConfigureServices(IServiceCollection services);

    void Configure(IPluginContext context);
}

/// <summary>What the platform hands a plugin once its services are built.</summary>
public interface IPluginContext
{
    IServiceProvider Services { get; }

    DeviceRegistry Devices { get; }
}

/// <summary>The context a host builds from its services and its device registry.</summary>
public sealed record PluginContext(IServiceProvider Services, DeviceRegistry Devices) : IPluginContext;

/// <summary>Marks a plugin with its id.</summary>
[AttributeUsage(AttributeTargets.Class)]
public sealed class RocketWelderPluginAttribute(string id) : Attribute
{
    public string Id => id;
}
