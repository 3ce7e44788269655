// Stand-in for the RocketWelder SDK, which can't be had here: the motion device contract, its type info and the
// platform's device registry.
using System.Collections.Concurrent;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;

namespace RocketWelder.SDK.Devices.Motion;

/// <summary>A welding positioner.</summary>
public interface IPositioner;

public enum MotionError
{
    LeaseHeld,
}

/// <summary>A motion command or connection refused for a <see cref="MotionError"/>.</summary>
public sealed class MotionException(MotionError error, string message) : Exception(message)
{
    public MotionError Error => error;
}

public enum AxisKind
{
    Drive,
}

/// <summary>An axis a device type declares, with its own config schema.</summary>
public sealed record AxisDeclaration(string Name, AxisKind Kind, IReadOnlyList<ConfigPropertySchema> Properties);

/// <summary>A motion device type: its contract, its config schema and the factory that builds a device.</summary>
public sealed record MotionDeviceTypeInfo(
    string Name, string Interface, string DisplayName, Type Contract,
    IReadOnlyList<ConfigPropertySchema> Schema, Func<ConfigSet, DeviceId, object> Factory)
{
    public IReadOnlyList<AxisDeclaration> Axes { get; init; } = [];
}

/// <summary>The platform's devices: the registered types and the devices built through them.</summary>
public sealed class DeviceRegistry : IDeviceQuery
{
    private readonly ConcurrentDictionary<DeviceId, object> _devices = new();

    public ConcurrentDictionary<string, MotionDeviceTypeInfo> Types { get; } = new();

    public void Register(MotionDeviceTypeInfo type) => Types[type.Name] = type;

    /// <summary>Builds a device through its type's factory and keeps it.</summary>
    public object Create(string typeName, ConfigSet config, DeviceId id) =>
        _devices[id] = Types[typeName].Factory(config, id);

    public object? GetById(DeviceId id) => _devices.GetValueOrDefault(id);
}
