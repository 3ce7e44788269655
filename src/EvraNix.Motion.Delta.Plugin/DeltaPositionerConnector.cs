/*
 * Keeps each tracked delta positioner connected by retrying its connection on a fixed timer for as
 * long as the hosted service runs. Track and Forget add and remove positioners in a concurrent
 * map, and the background loop reads that map on every pass. Each pass drops devices the optional
 * device query no longer knows, skips entries that are connected or were replaced, and calls
 * ConnectAsync through AttachAsync. A second map remembers which devices have already logged a
 * failure warning. That way a run of refusals gives one warning, then debug lines until a connect
 * succeeds, the device is seen connected, or it is forgotten.
 */
namespace EvraNix.Motion.Delta.Plugin;

using System.Collections.Concurrent;
using RocketWelder.SDK.Abstractions;
using RocketWelder.SDK.Automation;
using RocketWelder.SDK.Devices.Motion;
using RocketWelder.SDK.Devices.Motion.Delta;
using Microsoft.Extensions.Hosting;
using Microsoft.Extensions.Logging;

/// <summary>
/// Opens the lease every positioner we built is entitled to hold.
///
/// It runs as a hosted service and goes through every tracked positioner every five
/// seconds, for the lifetime of the process, attaching any that is not connected.
///
/// "Attaches" means <see cref="DeltaPositioner.ConnectAsync"/>.
/// </summary>
public sealed class DeltaPositionerConnector : BackgroundService
{
    private static readonly TimeSpan Interval = TimeSpan.FromSeconds(5);

    /// <summary>
    /// One positioner per id; calling Track again with the same id overwrites the earlier instance,
    /// and the pass then skips the stale one.
    /// </summary>
    private readonly ConcurrentDictionary<DeviceId, DeltaPositioner> _devices = new();
    /// <summary>
    /// Used as a set: an id is present once its current failure streak has logged its warning.
    /// </summary>
    private readonly ConcurrentDictionary<DeviceId, byte> _reported = new();
    /// <summary>
    /// When null, the removal check is skipped and a device is retried until Forget is called.
    /// </summary>
    private readonly IDeviceQuery? _devicesQuery;

    public DeltaPositionerConnector(
        IDeviceQuery? devicesQuery = null,
        ILogger<DeltaPositionerConnector>? logger = null)
    {
        _devicesQuery = devicesQuery;
        _logger = logger;
    }

    private readonly ILogger<DeltaPositionerConnector>? _logger;

    /// <summary>
    /// Registers a positioner to be brought up when the machine is ready.
    /// </summary>
    public void Track(DeviceId id, DeltaPositioner positioner)
    {
        _devices[id] = positioner;
        _logger?.LogInformation("Tracking positioner {Device} for connection", id);
    }

    /// <summary>Stops retrying a device the automation platform has removed.</summary>
    public void Forget(DeviceId id)
    {
        // Clearing the warning marker lets a device tracked again under the same id warn afresh on
        // its next failure.
        _reported.TryRemove(id, out _);
        if (_devices.TryRemove(id, out _))
            _logger?.LogInformation("No longer tracking positioner {Device}", id);
    }

    protected override async Task ExecuteAsync(CancellationToken stoppingToken)
    {
        _logger?.LogInformation(
            "Delta positioner connector running (retry every {Seconds}s)", Interval.TotalSeconds);

        try
        {
            using var timer = new PeriodicTimer(Interval);
            // The do/while runs the first pass at once instead of waiting one full interval.
            do
            {
                // Errors are caught per device, so one failing positioner does not stop the others
                // in the same pass.
                foreach (var (id, positioner) in _devices)
                {
                    try
                    {
                        await ReconcileAsync(id, positioner, stoppingToken).ConfigureAwait(false);
                    }
                    catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
                    {
                        return;
                    }
                    catch (Exception ex)
                    {
                        // Reached by errors that AttachAsync does not handle, such as a throwing
                        // device query or a cancellation not caused by shutdown.
                        _logger?.LogWarning(ex, "Positioner {Device} could not be attached", id);
                    }
                }
            }
            while (await timer.WaitForNextTickAsync(stoppingToken).ConfigureAwait(false));
        }
        catch (OperationCanceledException) when (stoppingToken.IsCancellationRequested)
        {
            // Shutting down.
        }
    }

    private async Task ReconcileAsync(
        DeviceId id, DeltaPositioner positioner, CancellationToken ct)
    {
        // Removed from the automation platform: stop trying.
        if (_devicesQuery != null && _devicesQuery.GetById(id) == null)
        {
            Forget(id);
            return;
        }

        // Replaced or forgotten since this pass started.
        if (!_devices.TryGetValue(id, out var current) || !ReferenceEquals(current, positioner))
            return;

        // Finding the device already connected ends any failure streak, so a later outage warns
        // again.
        if (positioner.IsConnected)
        {
            _reported.TryRemove(id, out _);
            return;
        }

        await AttachAsync(
            id,
            positioner.OwnerId,
            connect: c => positioner.ConnectAsync(c),
            ct: ct).ConfigureAwait(false);
    }

    internal async Task AttachAsync(
        DeviceId id, ushort ownerId, Func<CancellationToken, Task> connect, CancellationToken ct)
    {
        try
        {
            await connect(ct).ConfigureAwait(false);
            _reported.TryRemove(id, out _);
            _logger?.LogInformation("Positioner {Device} attached as owner {Owner}", id, ownerId);
        }
        catch (MotionException ex) when (ex.Error == MotionError.LeaseHeld)
        {
            _logger?.LogInformation(
                "Positioner {Device} is held by another commander: {Reason}", id, ex.Message);
        }
        catch (Exception ex) when (ex is not OperationCanceledException)
        {
            ReportFailure(id, ex);
        }
    }

    internal void ReportFailure(DeviceId id, Exception ex)
    {
        // The reason is the MotionError name for motion faults, otherwise the exception type name,
        // e.g. "TimeoutException".
        var reason = ex is MotionException motion ? motion.Error.ToString() : ex.GetType().Name;

        if (FirstFailure(id))
        {
            _logger?.LogWarning(ex,
                "Positioner {Device} refused to attach ({Reason}); retrying every {Seconds}s",
                id, reason, Interval.TotalSeconds);
            return;
        }

        _logger?.LogDebug(ex, "Positioner {Device} still refusing to attach ({Reason})", id, reason);
    }

    /// <summary>
    /// TryAdd succeeds only for the first failure since the marker was last cleared, e.g. warning
    /// on pass one, debug on passes two and three.
    /// </summary>
    private bool FirstFailure(DeviceId id) => _reported.TryAdd(id, 0);
}
