// Stand-in for the RenleBex backend API: a real UDP echo reflector on
// 127.0.0.1 standing for one catalog server's owned probe reflector; it sends every
// datagram back to its sender, after an optional delay.
using System.Net;
using System.Net.Sockets;

namespace RenleBex.Backend;

internal sealed class UdpEchoReflector : IDisposable
{
    private readonly UdpClient udp = new(new IPEndPoint(IPAddress.Loopback, 0));
    private readonly CancellationTokenSource stop = new();
    private readonly TimeSpan delay;
    private readonly Task loop;

    public UdpEchoReflector(int delayMilliseconds)
    {
        delay = TimeSpan.FromMilliseconds(Math.Max(0, delayMilliseconds));
        EndPoint = (IPEndPoint)udp.Client.LocalEndPoint!;
        loop = Task.Run(RunAsync);
    }

    public IPEndPoint EndPoint { get; }

    private async Task RunAsync()
    {
        while (!stop.IsCancellationRequested)
        {
            UdpReceiveResult received;
            try
            {
                received = await udp.ReceiveAsync(stop.Token);
            }
            catch (OperationCanceledException) { return; }
            catch (ObjectDisposedException) { return; }
            catch (SocketException) { continue; } // e.g. an ICMP port-unreachable reported on Windows
            _ = EchoAsync(received);
        }
    }

    private async Task EchoAsync(UdpReceiveResult received)
    {
        try
        {
            if (delay > TimeSpan.Zero) await Task.Delay(delay, stop.Token);
            await udp.SendAsync(received.Buffer, received.RemoteEndPoint, stop.Token);
        }
        catch (Exception exception) when (exception is OperationCanceledException or ObjectDisposedException or SocketException)
        {
        }
    }

    public void Dispose()
    {
        stop.Cancel();
        udp.Dispose();
        try { loop.Wait(TimeSpan.FromSeconds(2)); } catch (AggregateException) { }
        stop.Dispose();
    }
}
