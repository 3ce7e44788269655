// Stand-in for the Delta drives, which can't be had here: one drive per port on 127.0.0.1 until Ctrl+C.
// Usage: DeltaDriveStandIn <port>... [--stall-ms <window, default 1000>]
using DeltaDriveStandIn;

var stallWindow = TimeSpan.FromMilliseconds(1000);
var ports = new List<int>();
for (var i = 0; i < args.Length; i++)
{
    if (args[i] == "--stall-ms")
        stallWindow = TimeSpan.FromMilliseconds(int.Parse(args[++i]));
    else
        ports.Add(int.Parse(args[i]));
}

foreach (var port in ports)
    Console.WriteLine($"Delta drive stand-in on 127.0.0.1:{new DeltaDrive(port, stallWindow).Port}");
Thread.Sleep(Timeout.Infinite);
