// Stand-in for the RocketWelder SDK, which can't be had here: device ids and the device query.
namespace RocketWelder.SDK.Abstractions;

/// <summary>A device's id on the platform.</summary>
public readonly record struct DeviceId(string Value)
{
    public override string ToString() => Value;
}

/// <summary>Looks up the devices the platform has.</summary>
public interface IDeviceQuery
{
    /// <summary>The device with this id, or null when the platform has none.</summary>
    object? GetById(DeviceId id);
}
