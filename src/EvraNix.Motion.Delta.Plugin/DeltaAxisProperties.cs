/*
 * Declares each editable axis property once, as an AxisProperty holding its key suffix, label,
 * value type, panel group and required flag, a formatter that reads the current value from a
 * config, and an applier that parses text into a new config. Declare turns this catalogue into
 * schema entries whose defaults are the template's values, written with invariant-culture
 * formatting. Bind reads each key back from a ConfigSet and folds every present value onto the
 * template in catalogue order. The formatters and parsers are paired, so a default that Declare
 * writes parses back through Bind. All is assigned by the static constructor before either method
 * can run.
 */
using System.Globalization;
using EvraNix.Drawing;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Devices.Motion.Delta;

namespace EvraNix.Motion.Delta.Plugin;

/// <summary>
/// Engineer-editable configuration properties of an axis. One <see cref="AxisProperty"/> per property, so
/// the schema and the binder read names, defaults and parsing from the same declaration.
/// </summary>
internal static class DeltaAxisProperties
{
    // Settings-panel section headings.
    private const string GroupConnection = "Connection";
    private const string GroupIdentity = "Identity";
    private const string GroupTravel = "Travel";
    private const string GroupMechanics = "Mechanics";
    private const string GroupSpeeds = "Speeds (drive Hz)";
    private const string GroupCalibration = "Calibration";
    private const string GroupIo = "I/O";
    private const string GroupApproach = "Approach";
    private const string GroupWatchdog = "Watchdog";

    /// <summary>Key suffix of the travel-limit inputs property.</summary>
    internal const string LimitInputs = "LimitInputs";

    /// <summary>The value the travel-limit property takes for an axis without limit switches.</summary>
    internal const string NoLimits = "none";

    /// <summary>Declares an axis's editable properties as schema entries, keyed per axis, with the
    /// template's current values as defaults.</summary>
    internal static ConfigPropertySchema[] Declare(DeltaAxisConfig template)
    {
        // Entries come out in All's order, each keyed by axis name plus suffix. The description
        // joins the axis label and group, so an axis labelled "Tilt" gets "Tilt — Travel" for its
        // travel properties.
        return All.Select(p => new ConfigPropertySchema(
            AxisConfigKey.For(template.Name, p.Suffix),
            p.DisplayName,
            p.ValueType,
            p.Required,
            p.Default(template),
            $"{template.DisplayName} — {p.Group}"))
        .ToArray();
    }

    /// <summary>
    /// Overlays every <b>present, valid</b> editable value onto the controller's own template; an absent value
    /// keeps the template value.
    /// </summary>
    /// <remarks>
    /// A present value the property's own type cannot carry is reported once, naming the key and the raw value.
    /// A missing key is not an error.
    /// </remarks>
    /// <exception cref="ArgumentException">
    /// A present value is not a valid number / integer / degree / frequency / boolean.
    /// </exception>
    internal static DeltaAxisConfig Bind(DeltaAxisConfig template, ConfigSet config)
    {
        // Each applier uses a with-expression, so every step yields a new config and the template
        // passed in is not modified.
        var bound = template;
        foreach (var property in All)
        {
            // A null from Read counts as an absent key, so the value bound so far is kept and no
            // error is raised.
            var raw = AxisConfigKey.Read(config, template.Name, property.Suffix);
            if (raw is null)
                continue;

            try
            {
                // The appliers are chained, so each one sees the result of the earlier ones. This
                // matters for SpeedIntercept, which rebuilds SpeedCalibration from the slope
                // already in bound, so a SpeedSlope set just before it survives.
                bound = property.Apply(bound, raw);
            }
            catch (Exception ex) when (ex is FormatException or OverflowException)
            {
                // Only format and overflow failures are rewrapped here; other exception types pass
                // through unchanged. The first bad value stops binding, so no partly bound config
                // is returned. Example message: "'…' is 'abc', which is not a valid double."
                throw new ArgumentException(
                    $"'{AxisConfigKey.For(template.Name, property.Suffix)}' is '{raw}', which is not a valid {property.ValueType}.",
                    nameof(config), ex);
            }
        }
        return bound;
    }

    // Invariant-culture formatting and parsing.
    private static string Num(double value) => value.ToString("R", CultureInfo.InvariantCulture);
    /// <summary>
    /// Integers are written without group separators, so ParseInt reads them back unchanged.
    /// </summary>
    private static string Int(int value) => value.ToString(CultureInfo.InvariantCulture);
    /// <summary>
    /// Writes lowercase text. bool.TryParse ignores case, so "True" also binds.
    /// </summary>
    private static string Bool(bool value) => value ? "true" : "false";
    /// <summary>
    /// A malformed number surfaces as the FormatException from ParseDouble, which Bind turns into
    /// an ArgumentException naming the key.
    /// </summary>
    private static Frequency<double> Hz(string raw) => Frequency<double>.FromHertz(ParseDouble(raw));

    /// <summary>
    /// The period is always the decimal separator, whatever the host culture. Under the default
    /// number style a comma is read as a group separator, so "1,5" parses as 15.
    /// </summary>
    internal static double ParseDouble(string raw) => double.Parse(raw, CultureInfo.InvariantCulture);
    /// <summary>
    /// Text beyond the int range, such as "99999999999", throws OverflowException, which Bind's
    /// filter also catches.
    /// </summary>
    internal static int ParseInt(string raw) => int.Parse(raw, CultureInfo.InvariantCulture);
    /// <summary>
    /// Turns a failed TryParse into a FormatException so Bind's exception filter reports it like
    /// the other parse failures.
    /// </summary>
    internal static bool ParseBool(string raw) =>
        bool.TryParse(raw, out var value) ? value : throw new FormatException($"'{raw}' is not a boolean");

    /// <summary>
    /// The <c>low,high</c> pair of limit-switch inputs an axis with travel limits carries, or
    /// <see langword="null"/> for <see cref="NoLimits"/>.
    /// </summary>
    internal static (int Low, int High)? ParseLimits(string raw)
    {
        // Trimming first lets " none " match the no-limits keyword.
        var text = raw.Trim();
        // The comparison ignores case, so "None" and "NONE" also mean the axis has no limit
        // switches.
        if (text.Equals(NoLimits, StringComparison.OrdinalIgnoreCase))
            return null;

        // Entries are trimmed and empty ones dropped. "5, 6" gives two parts, "5,,6" also gives
        // two, "5," gives one, and an empty string gives none.
        var parts = text.Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries);
        // Anything other than exactly two parts is rejected, including "5,6,7" and a blank value.
        if (parts.Length != 2)
            throw new FormatException(
                $"'{raw}' is not a travel-limit pair; write the two input indices as 'low,high' " +
                $"(for example '5,6'), or '{NoLimits}' for an axis with no limit switches");

        // The first part becomes Low and the second becomes High in the order written, so "5,6"
        // gives (5, 6). A non-numeric part throws FormatException from ParseInt.
        return (ParseInt(parts[0]), ParseInt(parts[1]));
    }

    /// <summary>
    /// Both Declare and Bind walk this list, so its order is both the panel order and the order of
    /// application. Each formatter writes the text its own applier parses. For example, LimitInputs
    /// writes "low,high" or NoLimits, which ParseLimits reads back. The nested Pulse updates use
    /// with, so the other pulse fields are carried over. The millisecond formatters cast to int,
    /// which drops any fraction: a 250.7 ms interval is shown as 250.
    /// </summary>
    static DeltaAxisProperties()
    {
        // One entry per property, in panel order. The group decides where the panel places it.
        All =
        [
            new("Host", "Drive host", "string", GroupConnection, Required: true,
                c => c.Host, (c, v) => c with { Host = v.Trim() }),
            new("Port", "Modbus TCP port", "int", GroupConnection, Required: false,
                c => Int(c.Port), (c, v) => c with { Port = ParseInt(v) }),

            new("DisplayName", "Axis label", "string", GroupIdentity, Required: false,
                c => c.DisplayName, (c, v) => c with { DisplayName = v.Trim() }),

            new("Min", "Lower bound (°)", "double", GroupTravel, Required: false,
                c => Num((double)c.Min), (c, v) => c with { Min = Degree<double>.Create(ParseDouble(v)) }),
            new("Max", "Upper bound (°)", "double", GroupTravel, Required: false,
                c => Num((double)c.Max), (c, v) => c with { Max = Degree<double>.Create(ParseDouble(v)) }),
            new("Continuous", "Endless rotation (wraps at 360°)", "bool", GroupTravel, Required: false,
                c => Bool(c.Continuous), (c, v) => c with { Continuous = ParseBool(v) }),
            new("RequiresHoming", "Absolute moves require homing", "bool", GroupTravel, Required: false,
                c => Bool(c.RequiresHoming), (c, v) => c with { RequiresHoming = ParseBool(v) }),

            new("CountsPerRevolution", "Encoder counts per axis revolution", "int", GroupMechanics, Required: false,
                c => Int(c.CountsPerRevolution), (c, v) => c with { CountsPerRevolution = ParseInt(v) }),
            new("GearRatio", "Gear ratio (must match Pr.10-04/05)", "double", GroupMechanics, Required: false,
                c => Num(c.GearRatio), (c, v) => c with { GearRatio = ParseDouble(v) }),
            new("InvertAngle", "Mounting: positive angle decreases the count", "bool", GroupMechanics, Required: false,
                c => Bool(c.InvertAngle), (c, v) => c with { InvertAngle = ParseBool(v) }),
            new("InvertDirection", "Wiring: drive forward decreases the count", "bool", GroupMechanics, Required: false,
                c => Bool(c.InvertDirection), (c, v) => c with { InvertDirection = ParseBool(v) }),

            new("SeekHz", "Home seek speed (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.SeekHz.Hertz), (c, v) => c with { SeekHz = Hz(v) }),
            new("MoveHz", "Default traverse speed (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.MoveHz.Hertz), (c, v) => c with { MoveHz = Hz(v) }),
            new("MaxMoveHz", "Maximum traverse speed (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.MaxMoveHz.Hertz), (c, v) => c with { MaxMoveHz = Hz(v) }),
            new("MinJogHz", "Minimum usable speed (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.MinJogHz.Hertz), (c, v) => c with { MinJogHz = Hz(v) }),
            new("NudgeHz", "Micro-pulse speed (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.NudgeHz.Hertz), (c, v) => c with { NudgeHz = Hz(v) }),
            new("MaxJogHz", "Hard speed ceiling (Hz)", "double", GroupSpeeds, Required: false,
                c => Num(c.MaxJogHz.Hertz), (c, v) => c with { MaxJogHz = Hz(v) }),

            new("SpeedSlope", "Speed fit slope ((°/s) per Hz)", "double", GroupCalibration, Required: false,
                c => Num(c.SpeedCalibration.Slope),
                (c, v) => c with { SpeedCalibration = new SpeedCalibration(ParseDouble(v), c.SpeedCalibration.Intercept) }),
            new("SpeedIntercept", "Speed fit intercept (°/s, negative = dead band)", "double", GroupCalibration, Required: false,
                c => Num(c.SpeedCalibration.Intercept),
                (c, v) => c with { SpeedCalibration = new SpeedCalibration(c.SpeedCalibration.Slope, ParseDouble(v)) }),
            new("PulseSlope", "Micro-pulse slope (°/s once moving)", "double", GroupCalibration, Required: false,
                c => Num(c.Pulse.Slope), (c, v) => c with { Pulse = c.Pulse with { Slope = ParseDouble(v) } }),
            new("PulseDeadTime", "Micro-pulse breakaway dead time (s)", "double", GroupCalibration, Required: false,
                c => Num(c.Pulse.DeadTime), (c, v) => c with { Pulse = c.Pulse with { DeadTime = ParseDouble(v) } }),
            new("PulseMinSeconds", "Shortest usable micro-pulse (s)", "double", GroupCalibration, Required: false,
                c => Num(c.Pulse.MinSeconds), (c, v) => c with { Pulse = c.Pulse with { MinSeconds = ParseDouble(v) } }),
            new("PulseMaxSeconds", "Longest micro-pulse (s)", "double", GroupCalibration, Required: false,
                c => Num(c.Pulse.MaxSeconds), (c, v) => c with { Pulse = c.Pulse with { MaxSeconds = ParseDouble(v) } }),
            new("Tolerance", "In-position tolerance (°)", "double", GroupCalibration, Required: false,
                c => Num((double)c.Tolerance), (c, v) => c with { Tolerance = Degree<double>.Create(ParseDouble(v)) }),

            new("HomeSensorInput", "Home sensor input (X…)", "int", GroupIo, Required: false,
                c => Int(c.HomeSensorInput), (c, v) => c with { HomeSensorInput = ParseInt(v) }),
            new(LimitInputs, "Travel-limit inputs, low,high (X…) — 'none' if the axis has none", "string", GroupIo, Required: false,
                c => c.LimitInputs is var (low, high) ? $"{low},{high}" : NoLimits,
                (c, v) => c with { LimitInputs = ParseLimits(v) }),

            new("SmoothApproach", "Decelerate continuously into the target", "bool", GroupApproach, Required: false,
                c => Bool(c.SmoothApproach), (c, v) => c with { SmoothApproach = ParseBool(v) }),
            new("SmoothDecelerationFraction", "Fraction of drive deceleration used", "double", GroupApproach, Required: false,
                c => Num(c.SmoothDecelerationFraction), (c, v) => c with { SmoothDecelerationFraction = ParseDouble(v) }),
            new("SmoothHandover", "Hand over to micro-pulses at (°)", "double", GroupApproach, Required: false,
                c => Num((double)c.SmoothHandover), (c, v) => c with { SmoothHandover = Degree<double>.Create(ParseDouble(v)) }),

            new("HeartbeatIntervalMs", "FR-11 heartbeat interval (ms)", "int", GroupWatchdog, Required: false,
                c => Int((int)c.HeartbeatInterval.TotalMilliseconds),
                (c, v) => c with { HeartbeatInterval = TimeSpan.FromMilliseconds(ParseInt(v)) }),
            new("WatchdogStallWindowMs", "Drive-side stall window / lease expiry (ms)", "int", GroupWatchdog, Required: false,
                c => Int((int)c.WatchdogStallWindow.TotalMilliseconds),
                (c, v) => c with { WatchdogStallWindow = TimeSpan.FromMilliseconds(ParseInt(v)) }),
        ];
    }

    /// <summary>The full editable catalogue, in one declared order.</summary>
    internal static readonly IReadOnlyList<AxisProperty> All;

    /// <summary>One editable property: its schema identity, how to read it from the template, and how to
    /// fold an engineer's edit back into a config.</summary>
    internal sealed record AxisProperty(
        string Suffix,
        string DisplayName,
        string ValueType,
        string Group,
        bool Required,
        Func<DeltaAxisConfig, string> Default,
        Func<DeltaAxisConfig, string, DeltaAxisConfig> Apply);
}
