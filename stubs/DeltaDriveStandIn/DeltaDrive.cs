// Stand-in for a Delta drive, which can't be had here: a Modbus TCP server on 127.0.0.1 with 65536 holding
// registers, functions 03 and 06 (any other answers exception 01), and the FR-11 watchdog that returns the
// lease owner D131 to 0 when it is not written for the stall window.
using System.Buffers.Binary;
using System.Net;
using System.Net.Sockets;

namespace DeltaDriveStandIn;

public sealed class DeltaDrive : IDisposable
{
    /// <summary>D131, the lease owner: Delta maps PLC D registers from 0x1000.</summary>
    public const int LeaseRegister = 0x1000 + 131;

    private readonly ushort[] _registers = new ushort[65536];
    private readonly TcpListener _listener;
    private readonly List<TcpClient> _clients = [];
    private readonly Timer _watchdog;
    private readonly TimeSpan _stallWindow;
    private long _leaseWrittenAt;

    /// <summary>Starts serving on <paramref name="port"/>, 0 for a free one.</summary>
    public DeltaDrive(int port, TimeSpan stallWindow)
    {
        _listener = new TcpListener(IPAddress.Loopback, port);
        _listener.Start();
        _stallWindow = stallWindow;
        _watchdog = new Timer(_ => Watch(), null, TimeSpan.Zero, stallWindow / 10);
        _ = AcceptAsync();
    }

    public int Port => ((IPEndPoint)_listener.LocalEndpoint).Port;

    public ushort this[int address]
    {
        get { lock (_registers) return _registers[address]; }
    }

    private async Task AcceptAsync()
    {
        try
        {
            while (true)
            {
                var client = await _listener.AcceptTcpClientAsync();
                lock (_clients) _clients.Add(client);
                _ = ServeAsync(client);
            }
        }
        catch (Exception ex) when (ex is SocketException or ObjectDisposedException)
        {
            // Stopped.
        }
    }

    private async Task ServeAsync(TcpClient client)
    {
        using var _ = client;
        var stream = client.GetStream();
        var header = new byte[7];
        try
        {
            while (true)
            {
                await stream.ReadExactlyAsync(header);
                var pdu = new byte[BinaryPrimitives.ReadUInt16BigEndian(header.AsSpan(4)) - 1];
                await stream.ReadExactlyAsync(pdu);
                var reply = Handle(pdu);
                BinaryPrimitives.WriteUInt16BigEndian(header.AsSpan(4), (ushort)(reply.Length + 1));
                await stream.WriteAsync(header.Concat(reply).ToArray());
            }
        }
        catch (Exception ex) when (ex is IOException or ObjectDisposedException)
        {
            // The commander or the drive closed the connection.
        }
    }

    private byte[] Handle(byte[] pdu)
    {
        var address = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(1));
        var value = BinaryPrimitives.ReadUInt16BigEndian(pdu.AsSpan(3));
        lock (_registers)
        {
            switch (pdu[0])
            {
                case 0x03:   // read holding registers: value is the count
                    // The count is used as sent here. The Modbus standard instead answers
                    // exception 03 to a read of more than 125 registers.
                    var reply = new byte[2 + 2 * value];
                    reply[0] = 0x03;
                    reply[1] = (byte)(2 * value);
                    for (var i = 0; i < value; i++)
                        BinaryPrimitives.WriteUInt16BigEndian(reply.AsSpan(2 + 2 * i), _registers[(address + i) & 0xFFFF]);
                    return reply;
                case 0x06:   // write single register
                    if (address == LeaseRegister)
                    {
                        if (value != 0 && value != _registers[address])
                            Console.WriteLine($"Drive :{Port}: lease taken by owner {value}");
                        _leaseWrittenAt = Environment.TickCount64;
                    }
                    _registers[address] = value;
                    return pdu;
                default:
                    return [(byte)(pdu[0] | 0x80), 0x01];
            }
        }
    }

    private void Watch()
    {
        lock (_registers)
        {
            if (_registers[LeaseRegister] == 0 || Environment.TickCount64 - _leaseWrittenAt < _stallWindow.TotalMilliseconds)
                return;
            Console.WriteLine($"Drive :{Port}: lease of owner {_registers[LeaseRegister]} expired");
            _registers[LeaseRegister] = 0;
        }
    }

    /// <summary>Stops serving and drops every connection.</summary>
    public void Dispose()
    {
        _watchdog.Dispose();
        _listener.Stop();
        lock (_clients) _clients.ForEach(c => c.Dispose());
    }
}
