using RocketWelder.SDK.Automation;

namespace EvraNix.Motion.Delta.Plugin;

/// <summary>Names and reads the per-axis config lines, <c>axis.&lt;axis&gt;.&lt;suffix&gt;</c>.</summary>
internal static class AxisConfigKey
{
    internal static string For(string axis, string suffix) => $"axis.{axis}.{suffix}";

    /// <summary>The line's value as text, its name compared ignoring case; null when absent or blank.</summary>
    internal static string? Read(ConfigSet config, string axis, string suffix)
    {
        var key = For(axis, suffix);
        var value = config.FirstOrDefault(l => l.Name.Equals(key, StringComparison.OrdinalIgnoreCase)).Value?.Value?.ToString();
        return string.IsNullOrWhiteSpace(value) ? null : value;
    }
}

/// <summary>The value an <c>axis.</c> config line becomes: its raw text.</summary>
internal sealed record AxisConfigValue(string Name, string Value) : IConfigValue
{
    object? IConfigValue.Value => Value;
}
