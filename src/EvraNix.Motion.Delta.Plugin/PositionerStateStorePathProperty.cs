using System.Text.Json.Serialization;
using RocketWelder.SDK.Automation;

namespace EvraNix.Motion.Delta.Plugin;

/// <summary>
/// Config property for the positioner state store file path.
/// </summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record PositionerStateStorePathProperty(string Value) : ConfigProperty<string, PositionerStateStorePathProperty>(Value), IConfigProperty<PositionerStateStorePathProperty>
{
    /// <summary>
    /// Display name for the configuration property.
    /// </summary>
    public static string Name => "PositionerStateStorePath";
}
