/*
 * Runs positioners against in-process DeltaDrive servers on loopback ports chosen by port 0, or
 * against port 1 where nothing listens, and checks the outcome through the drives' registers and
 * the host's log lines. The plugin acts once the host starts; TestHost.Until then polls for
 * connection state or log text.
 */
using DeltaDriveStandIn;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Motion.Delta;

namespace EvraNix.Motion.Delta.Plugin.Tests;

public class ConnectTests
{
    /// <summary>
    /// The drive watchdog clears D131 when it goes this long unwritten, so holding the lease
    /// depends on the 100 ms heartbeat that TestHost.Json sets.
    /// </summary>
    private static readonly TimeSpan StallWindow = TimeSpan.FromSeconds(1);

    [Fact]
    public async Task Connector_attaches_under_the_lease_and_detaches_when_a_drive_stops()
    {
        using var tilt = new DeltaDrive(0, StallWindow);
        using var turntable = new DeltaDrive(0, StallWindow);
        using var host = new TestHost();
        var positioner = host.Create("p", TestHost.Json(tilt.Port, turntable.Port, "\"PositionerOwnerId\": 7,"));

        await host.Host.StartAsync();
        await TestHost.Until(() => positioner.IsConnected);
        // The indexer reads D131 straight from each drive, so this checks what the drive holds
        // rather than what the positioner reports.
        Assert.Equal(7, tilt[DeltaDrive.LeaseRegister]);
        Assert.Equal(7, turntable[DeltaDrive.LeaseRegister]);

        // Another station: refused at its lease timeout, or kept waiting until cancelled when it has none.
        using var other = new TestHost();
        // With a 1 s timeout, the claim retries every 100 ms while owner 7 keeps writing D131,
        // then fails with LeaseHeld.
        var refused = other.Create("q", TestHost.Json(tilt.Port, turntable.Port, "\"PositionerOwnerId\": 8, \"PositionerLeaseTimeoutSeconds\": 1,"));
        var ex = await Assert.ThrowsAsync<MotionException>(() => refused.ConnectAsync(CancellationToken.None));
        Assert.Equal(MotionError.LeaseHeld, ex.Error);
        Assert.Contains("axis 'tilt'", ex.Message);
        Assert.Contains("held by owner 7", ex.Message);
        var waiting = other.Create("r", TestHost.Json(tilt.Port, turntable.Port, "\"PositionerOwnerId\": 9, \"PositionerLeaseTimeoutSeconds\": 0,"));
        // The 1.5 s wait added to the 1 s refusal outlasts the stall window, so the checks below
        // show owner 7 kept the lease through more than one window.
        using var cancel = new CancellationTokenSource(TimeSpan.FromSeconds(1.5));
        // ThrowsAny is needed because the cancellation may come from Task.Delay or a pending
        // socket read, which can raise TaskCanceledException rather than the base type.
        await Assert.ThrowsAnyAsync<OperationCanceledException>(() => waiting.ConnectAsync(cancel.Token));

        // Heartbeats kept the lease well past the drives' stall window.
        Assert.True(positioner.IsConnected);
        Assert.Equal(7, tilt[DeltaDrive.LeaseRegister]);

        // Dropping the turntable's connection makes the next heartbeat read fail; HeartbeatAsync
        // then calls Close, which clears IsConnected.
        turntable.Dispose();
        await TestHost.Until(() => !positioner.IsConnected);
    }

    [Fact]
    public async Task Connector_warns_once_while_a_positioner_keeps_failing()
    {
        using var host = new TestHost();
        // Nothing listens on port 1, so every attempt to attach fails.
        host.Create("p", TestHost.Json(1, 1));

        await host.Host.StartAsync();
        await TestHost.Until(() => host.Logs.Any(l => l.Contains("still refusing to attach")));
        // "still refusing to attach" does not contain "refused to attach", so this counts only the
        // first warning and expects exactly one.
        Assert.Single(host.Logs, l => l.Contains("refused to attach"));
    }

    [Fact]
    public async Task Connector_forgets_a_device_the_platform_no_longer_has()
    {
        using var host = new TestHost();
        // Calling the factory directly skips Registry.Create, so GetById("gone") returns null.
        host.Type.Factory(TestHost.Config(TestHost.Json(1, 1)), new DeviceId("gone"));

        await host.Host.StartAsync();
        await TestHost.Until(() => host.Logs.Contains("No longer tracking positioner gone"));
        Assert.DoesNotContain(host.Logs, l => l.Contains("refused to attach"));
    }

    [Fact]
    public async Task Connect_restores_the_captured_zero_from_the_store_file()
    {
        using var tilt = new DeltaDrive(0, StallWindow);
        using var turntable = new DeltaDrive(0, StallWindow);
        var path = Path.GetTempFileName();
        // Only tilt has a zero, so the test expects tilt to restore count 1234 and turntable to
        // need homing.
        File.WriteAllText(path, """{ "tilt": 1234 }""");
        using var host = new TestHost();
        var positioner = host.Create("p", TestHost.Json(tilt.Port, turntable.Port, $"\"PositionerStateStorePath\": \"{path}\","));

        await host.Host.StartAsync();
        await TestHost.Until(() => positioner.IsConnected);
        Assert.Contains("Positioner p: restored the captured zero of tilt at count 1234", host.Logs);
        Assert.Contains("Positioner p: turntable has no captured zero and needs homing", host.Logs);
    }
}
