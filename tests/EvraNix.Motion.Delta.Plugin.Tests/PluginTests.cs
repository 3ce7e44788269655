/*
 * Checks the registered positioner type, the factory's parsing of typed and axis lines, and its
 * refusal of bad values with an ArgumentException naming the line and value.
 */
using RocketWelder.SDK.Devices.Motion;

namespace EvraNix.Motion.Delta.Plugin.Tests;

public class PluginTests
{
    [Fact]
    public void Configure_registers_the_positioner_type_with_its_schema_and_both_axes()
    {
        using var host = new TestHost();

        var type = host.Type;
        Assert.Equal("IPositioner", type.Interface);
        Assert.Equal(typeof(IPositioner), type.Contract);
        Assert.Equal(["PositionerOwnerId", "PositionerLeaseTimeoutSeconds", "PositionerStateStorePath"], type.Schema.Select(s => s.Name));
        Assert.Equal(["tilt", "turntable"], type.Axes.Select(a => a.Name));
        Assert.Equal("360", type.Axes[1].Properties.Single(p => p.Name == "axis.turntable.Max").DefaultValue);
    }

    [Fact]
    public void Factory_builds_a_positioner_from_typed_and_axis_lines()
    {
        using var host = new TestHost();

        // "axis.Tilt.Port" still binds because AxisConfigKey.Read ignores case; the padded host is
        // expected in the log trimmed, and turntable's missing port is expected to become 502.
        var positioner = host.Create("p", """
            { "PositionerOwnerId": 7, "axis.tilt.Host": "127.0.0.1", "axis.Tilt.Port": 5020, "axis.turntable.Host": " 127.0.0.1 " }
            """);

        Assert.Equal(7, positioner.OwnerId);
        Assert.Contains("Building positioner p as owner 7: tilt@127.0.0.1:5020, turntable@127.0.0.1:502", host.Logs);
        // TestHost.Json adds no owner line, so the owner falls to DefaultOwnerId.
        Assert.Equal(DeltaPositionerPlugin.DefaultOwnerId, host.Create("q", TestHost.Json(5020, 5021)).OwnerId);
    }

    [Theory]
    [InlineData("\"PositionerOwnerId\": 0,", "'PositionerOwnerId' is '0'")]
    [InlineData("\"PositionerLeaseTimeoutSeconds\": -1,", "'PositionerLeaseTimeoutSeconds' is '-1'")]
    [InlineData("\"axis.tilt.GearRatio\": \"fast\",", "'axis.tilt.GearRatio' is 'fast'")]
    [InlineData("\"axis.tilt.LimitInputs\": \"5\",", "'axis.tilt.LimitInputs' is '5'")]
    [InlineData("\"axis.tilt.Min\": 100,", "Axis 'tilt': Min must be below Max")]
    public void Factory_refuses_a_bad_value_naming_it(string line, string message)
    {
        using var host = new TestHost();

        // Each bad line goes ahead of an otherwise valid config, so it is the only fault.
        var ex = Assert.Throws<ArgumentException>(() => host.Create("p", TestHost.Json(5020, 5021, line)));
        Assert.Contains(message, ex.Message);
    }
}
