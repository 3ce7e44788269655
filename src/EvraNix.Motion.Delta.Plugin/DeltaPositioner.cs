using System.Buffers.Binary;
using System.Net.Sockets;
using Microsoft.Extensions.Logging;
using RocketWelder.SDK.Abstractions;

namespace RocketWelder.SDK.Devices.Motion.Delta;

/// <summary>
/// A tilt + turntable positioner: one Delta drive per axis over Modbus TCP, attached only while this station
/// holds every drive's FR-11 motion lease.
/// </summary>
public sealed class DeltaPositioner(
    DeviceId id, IReadOnlyList<DeltaAxisConfig> axes, ushort ownerId,
    IAxisStateStore? store, TimeSpan? leaseTimeout, ILogger? logger) : IPositioner
{
    /// <summary>D131, the lease owner (Delta maps PLC D registers from 0x1000); 0 means unowned.</summary>
    private const ushort LeaseRegister = 0x1000 + 131;

    private readonly List<ModbusLink> _drives = [];
    private CancellationTokenSource? _heartbeat;

    /// <summary>The station id the lease is held under.</summary>
    public ushort OwnerId => ownerId;

    /// <summary>True while every axis's lease is held.</summary>
    public bool IsConnected { get; private set; }

    /// <summary>
    /// Takes the lease on every axis's drive, restores the captured zeros and starts the heartbeat, which runs
    /// until the lease is lost or <paramref name="ct"/> is cancelled.
    /// </summary>
    /// <exception cref="MotionException">Another owner held a drive until the lease timeout.</exception>
    public async Task ConnectAsync(CancellationToken ct)
    {
        IReadOnlyDictionary<string, int>? zeros;
        try
        {
            foreach (var axis in axes)
            {
                var drive = await ModbusLink.OpenAsync(axis.Host, axis.Port, ct).ConfigureAwait(false);
                _drives.Add(drive);
                await ClaimAsync(axis, drive, ct).ConfigureAwait(false);
            }
            zeros = store?.Load();
        }
        catch
        {
            Close();
            throw;
        }

        IsConnected = true;
        foreach (var axis in axes)
        {
            if (zeros != null && zeros.TryGetValue(axis.Name, out var zero))
                logger?.LogInformation("Positioner {Device}: restored the captured zero of {Axis} at count {Zero}", id, axis.Name, zero);
            else
                logger?.LogInformation("Positioner {Device}: {Axis} has no captured zero and needs homing", id, axis.Name);
        }

        _heartbeat = CancellationTokenSource.CreateLinkedTokenSource(ct);
        _ = HeartbeatAsync(_heartbeat);
    }

    /// <summary>Claims D131 for <see cref="OwnerId"/>, retrying every heartbeat interval while another owner holds it.</summary>
    private async Task ClaimAsync(DeltaAxisConfig axis, ModbusLink drive, CancellationToken ct)
    {
        var deadline = DateTime.UtcNow + leaseTimeout;
        while (true)
        {
            var holder = await drive.ReadAsync(LeaseRegister, ct).ConfigureAwait(false);
            if (holder == 0 || holder == ownerId)
            {
                await drive.WriteAsync(LeaseRegister, ownerId, ct).ConfigureAwait(false);
                holder = await drive.ReadAsync(LeaseRegister, ct).ConfigureAwait(false);
                if (holder == ownerId)
                {
                    logger?.LogInformation(
                        "Positioner {Device}: holds the lease of {Axis} at {Host}:{Port} as owner {Owner}",
                        id, axis.Name, axis.Host, axis.Port, ownerId);
                    return;
                }
            }

            if (DateTime.UtcNow >= deadline)
                throw new MotionException(MotionError.LeaseHeld,
                    $"the lease of axis '{axis.Name}' (drive {axis.Host}:{axis.Port}) is held by owner {holder}");
            await Task.Delay(axis.HeartbeatInterval, ct).ConfigureAwait(false);
        }
    }

    /// <summary>Writes our id to every D131 that still holds it; a foreign id or an I/O failure detaches.</summary>
    private async Task HeartbeatAsync(CancellationTokenSource heartbeat)
    {
        using var _ = heartbeat;
        var ct = heartbeat.Token;
        try
        {
            using var timer = new PeriodicTimer(axes.Min(a => a.HeartbeatInterval));
            while (await timer.WaitForNextTickAsync(ct).ConfigureAwait(false))
            {
                for (var i = 0; i < axes.Count; i++)
                {
                    var holder = await _drives[i].ReadAsync(LeaseRegister, ct).ConfigureAwait(false);
                    if (holder != ownerId)
                        throw new MotionException(MotionError.LeaseHeld,
                            $"the lease of axis '{axes[i].Name}' is now held by owner {holder}");
                    await _drives[i].WriteAsync(LeaseRegister, ownerId, ct).ConfigureAwait(false);
                }
            }
        }
        catch (Exception ex) when (!ct.IsCancellationRequested)
        {
            logger?.LogWarning(ex, "Positioner {Device} lost the lease; detaching", id);
        }
        finally
        {
            Close();
        }
    }

    /// <summary>Stops the heartbeat and closes every drive connection.</summary>
    private void Close()
    {
        _heartbeat?.Cancel();
        _heartbeat = null;
        _drives.ForEach(d => d.Dispose());
        _drives.Clear();
        IsConnected = false;
    }

    /// <summary>A Modbus TCP link to one drive: functions 03 and 06, unit id 1.</summary>
    private sealed class ModbusLink(TcpClient client) : IDisposable
    {
        private readonly NetworkStream _stream = client.GetStream();
        private ushort _transaction;

        public static async Task<ModbusLink> OpenAsync(string host, int port, CancellationToken ct)
        {
            var client = new TcpClient();
            try
            {
                await client.ConnectAsync(host, port, ct).ConfigureAwait(false);
                return new ModbusLink(client);
            }
            catch
            {
                client.Dispose();
                throw;
            }
        }

        public async Task<ushort> ReadAsync(ushort address, CancellationToken ct)
        {
            var reply = await RequestAsync(0x03, address, 1, ct).ConfigureAwait(false);
            return BinaryPrimitives.ReadUInt16BigEndian(reply.AsSpan(2));   // function, byte count, value
        }

        public Task WriteAsync(ushort address, ushort value, CancellationToken ct) =>
            RequestAsync(0x06, address, value, ct);

        private async Task<byte[]> RequestAsync(byte function, ushort address, ushort value, CancellationToken ct)
        {
            var frame = new byte[12];
            BinaryPrimitives.WriteUInt16BigEndian(frame, ++_transaction);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(4), 6);   // unit id + PDU
            frame[6] = 1;
            frame[7] = function;
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(8), address);
            BinaryPrimitives.WriteUInt16BigEndian(frame.AsSpan(10), value);
            await _stream.WriteAsync(frame, ct).ConfigureAwait(false);

            var header = new byte[7];
            await _stream.ReadExactlyAsync(header, ct).ConfigureAwait(false);
            var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
            await _stream.ReadExactlyAsync(pdu, ct).ConfigureAwait(false);
            if (pdu[0] != function)
                throw new IOException($"Modbus exception {pdu[^1]} to function {function:X2} at {address:X4}");
            return pdu;
        }

        public void Dispose() => client.Dispose();
    }
}
