namespace EvraNix.Motion.Delta.Plugin;

using System.Text.Json.Serialization;
using Microsoft.Extensions.DependencyInjection;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Automation.Plugins;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Motion.Delta;

/// <summary>
/// Delta Positioner plugin: registers the tilt + turntable positioner device type and hands
/// every positioner it builds to the <see cref="DeltaPositionerConnector"/>.
/// </summary>
[RocketWelderPlugin("RocketWelder.Motion.Delta")]
public sealed class DeltaPositionerPlugin : IPlugin
{
    /// <summary>The type name this plugin registers under.</summary>
    public const string DeviceType = "DeltaPositioner";

    /// <summary>The contract this type registers as.</summary>
    public const string PositionerInterface = "IPositioner";

    /// <summary>Property name for the station id.</summary>
    public static string OwnerIdKey => PositionerOwnerIdProperty.Name;

    /// <summary>Property name for the lease timeout in seconds.</summary>
    public static string LeaseTimeoutSecondsKey => PositionerLeaseTimeoutSecondsProperty.Name;

    /// <summary>Property name for the captured-zero file. Without it the captured zero lives in memory only and every axis must be re-homed after a restart.</summary>
    public static string StateStorePathKey => PositionerStateStorePathProperty.Name;

    /// <summary>
    /// The station id this plugin uses when none is configured.
    ///
    /// <para>
    /// It is only ever a default, and only for a lone machine: a second controller attached
    /// to the same drives would take the identical lease and the FR-11 ownership check could
    /// not tell them apart. <see cref="ReadOwnerId"/> says so at boot whenever it applies
    /// this value.
    /// </para>
    /// </summary>
    public const int DefaultOwnerId = 1;

    /// <inheritdoc />
    public void ConfigureServices(IServiceCollection services)
    {
        // Teaches the SDK to bind 'axis.' lines to per-axis config values.
        ConfigPropertyJsonConverter.RegisterPrefixHandler("axis.",
            (name, raw) => (name, new AxisConfigValue(name, raw)));

        // The hosted service is resolved from this singleton, so the connector that Configure
        // feeds through Track is the instance that runs. AddHostedService<T>() would build a
        // second one.
        services.AddSingleton<DeltaPositionerConnector>();
        services.AddHostedService(sp => sp.GetRequiredService<DeltaPositionerConnector>());
    }

    /// <inheritdoc />
    public void Configure(IPluginContext context)
    {
        var services = context.Services;
        var loggerFactory = services.GetService<ILoggerFactory>();
        var logger = loggerFactory?.CreateLogger<DeltaPositionerPlugin>();
        // This is null when the connector is not registered. Devices are then built but never
        // tracked, so nothing attaches them.
        var connector = services.GetService<DeltaPositionerConnector>();

        // The two templates: tilt and turntable.
        IReadOnlyList<DeltaAxisConfig> templates =
            [DeltaPositionerDefaults.Tilt, DeltaPositionerDefaults.Turntable];

        // Axes declared by name, each carrying its schema instance.
        var axes = templates
            .Select(t => new AxisDeclaration(t.Name, AxisKind.Drive, DeltaAxisProperties.Declare(t)))
            .ToArray();

        // The owner default comes from DefaultOwnerId, so the panel shows the value ReadOwnerId
        // applies.
        var schema = new ConfigPropertySchema[]
        {
            new(OwnerIdKey, "Station id for the motion lease (1–65535)", "int", false, DefaultOwnerId.ToString(), "Positioner — Watchdog"),
            new(LeaseTimeoutSecondsKey, "Give up waiting for the lease after (s)", "int", false, "30", "Positioner — Watchdog"),
            new(StateStorePathKey, "Captured-zero file (blank = re-home after every restart)", "string", false, null, "Positioner — Persistence"),
        };

        var deviceType = new MotionDeviceTypeInfo(
            DeviceType, PositionerInterface,
            "Delta Positioner (tilt + turntable)",
            typeof(IPositioner),
            schema,
            (config, id) =>
            {
                // Every device built is handed to the connector. A rebuild under the same id
                // replaces the earlier positioner in its tracking.
                var device = Build(config, id, templates, loggerFactory, logger);
                connector?.Track(id, device);
                return device;
            })
        {
            Axes = axes
        };

        context.Devices.Register(deviceType);
        logger?.LogInformation(
            "Registered device type {DeviceType} as {Interface} with axes {Axes}",
            DeviceType, PositionerInterface, string.Join(", ", deviceType.Axes.Select(a => a.Name)));
    }

    /// <summary>
    /// Throws out of the device factory on any invalid axis or line. Nothing is tracked then, since
    /// Track runs only after Build returns.
    /// </summary>
    internal static DeltaPositioner Build(
        ConfigSet config, DeviceId id,
        IReadOnlyList<DeltaAxisConfig> templates, ILoggerFactory? loggerFactory, ILogger? logger)
    {
        var axes = new List<DeltaAxisConfig>(templates.Count);
        foreach (var template in templates)
        {
            var axis = DeltaAxisProperties.Bind(template, config);
            axis.Validate();   // a typo'd sign or midpoint must fail here, not home to a wrong pose
            axes.Add(axis);
        }

        // Config is read in this order, so a bad owner id or timeout throws before any state store
        // is created.
        var ownerId = ReadOwnerId(config, id, logger);
        var timeout = ReadLeaseTimeout(config);
        var store = ReadStateStore(config, id, loggerFactory, logger);

        logger?.LogInformation(
            "Building positioner {Device} as owner {Owner}: {Axes}",
            id, ownerId, string.Join(", ", axes.Select(a => $"{a.Name}@{a.Host}:{a.Port}")));

        return new DeltaPositioner(
            id, axes, ownerId, store, timeout, loggerFactory?.CreateLogger<DeltaPositioner>());
    }

    /// <summary>
    /// The station id for this box: the configured owner id, or <see cref="DefaultOwnerId"/>
    /// when none is configured.
    /// </summary>
    private static ushort ReadOwnerId(ConfigSet config, DeviceId id, ILogger? logger)
    {
        var raw = ReadDeviceValue(config, OwnerIdKey);

        if (raw == null)
        {
            if (logger != null)
            {
                logger.LogInformation(
                    "Positioner {Device}: no {Key} configured — using {Default}. A second controller "
                    + "attached to the same drives must be given its own id, or the FR-11 lease cannot "
                    + "tell the two apart.",
                    id, OwnerIdKey, DefaultOwnerId);
            }
            return DefaultOwnerId;
        }

        // ushort parsing rejects negatives and anything above 65535: "7" gives 7, while "0" and
        // "70000" throw. A missing or blank line already took the default above.
        if (!ushort.TryParse(raw, out var owner) || owner == 0)
            throw new ArgumentException(
                $"'{OwnerIdKey}' is '{raw}'; it must be a whole number in 1–65535 (0 is D131's "
                + "unowned marker).", nameof(config));

        return owner;
    }

    /// <summary>The lease timeout line: seconds, or 0 to retry until the caller cancels.</summary>
    private static TimeSpan? ReadLeaseTimeout(ConfigSet config)
    {
        var raw = ReadDeviceValue(config, LeaseTimeoutSecondsKey);
        if (raw == null) return null;

        if (!int.TryParse(raw, out var seconds) || seconds < 0)
            throw new ArgumentException(
                $"'{LeaseTimeoutSecondsKey}' is '{raw}'; it must be a whole number of seconds, or "
                + "blank to retry until the caller cancels.", nameof(config));

        // Missing, blank and "0" all give null, which means no timeout; "30" gives 30 seconds.
        // Negatives throw above.
        return seconds == 0 ? null : TimeSpan.FromSeconds(seconds);
    }

    private static IAxisStateStore? ReadStateStore(
        ConfigSet config, DeviceId id, ILoggerFactory? loggerFactory, ILogger? logger)
    {
        var path = ReadDeviceValue(config, StateStorePathKey);
        if (path == null)
        {
            if (logger != null)
                logger.LogWarning(
                    "Positioner {Device}: no {Key} configured, so the captured zero lives in "
                    + "memory only and every axis must be re-homed after a restart. Point it at a "
                    + "file on a mounted volume — a path inside the container is deleted by the "
                    + "next deployment.",
                    id, StateStorePathKey);
            return null;
        }

        return new JsonAxisStateStore(path, loggerFactory?.CreateLogger<JsonAxisStateStore>());
    }

    /// <summary>
    /// The first non-blank value for a property name, compared with
    /// <see cref="StringComparison.OrdinalIgnoreCase"/>.
    /// </summary>
    private static string? ReadDeviceValue(ConfigSet config, string name)
    {
        // The first line whose name matches decides: a blank one gives null even when a later
        // duplicate has text. Non-string values go through ToString, so an int 7 reads as "7".
        foreach (var (propName, instance) in config)
        {
            if (!propName.Equals(name, StringComparison.OrdinalIgnoreCase)) continue;
            var value = instance.Value?.ToString();
            return string.IsNullOrWhiteSpace(value) ? null : value;
        }
        return null;
    }
}

/// <summary>The station id the motion lease is keyed on.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record PositionerOwnerIdProperty(int Value)
    : ConfigProperty<int, PositionerOwnerIdProperty>(Value), IConfigProperty<PositionerOwnerIdProperty>
{
    /// <summary>
    /// OwnerIdKey reads this name. Renaming it renames the config line and the schema entry
    /// together, and config under the old name stops being read.
    /// </summary>
    public static string Name => "PositionerOwnerId";
}

/// <summary>How long to wait for the lease before giving up, in seconds. 0 retries until the caller cancels.</summary>
[JsonConverter(typeof(ConfigPropertyJsonConverter))]
public record PositionerLeaseTimeoutSecondsProperty(int Value)
    : ConfigProperty<int, PositionerLeaseTimeoutSecondsProperty>(Value), IConfigProperty<PositionerLeaseTimeoutSecondsProperty>
{
    /// <summary>
    /// The same holds for LeaseTimeoutSecondsKey.
    /// </summary>
    public static string Name => "PositionerLeaseTimeoutSeconds";
}
