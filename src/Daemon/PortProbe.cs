using System.Net;
using System.Net.Sockets;

namespace DalvaLin.Desktop.Daemon;

/// <summary>
/// Loopback TCP checks for the ports ssg serve may listen on.
/// </summary>
public static class PortProbe
{
    /// <summary>The fixed loopback ports ssg serve uses, scanned in this order.</summary>
    public static readonly int[] DefaultPorts = { 47821, 47822, 47823, 47824, 47825 };

    /// <summary>Per-port connect limit when looking for a free port.</summary>
    private const int FreePortProbeTimeoutMs = 250;

    /// <summary>
    /// True when something accepts a TCP connection on 127.0.0.1:<paramref name="port"/> within
    /// <paramref name="timeoutMs"/>. Never throws.
    /// </summary>
    public static async Task<bool> ProbePortAsync(int port, int timeoutMs)
    {
        var client = new TcpClient(AddressFamily.InterNetwork);
        try
        {
            var connect = client.ConnectAsync(IPAddress.Loopback, port);
            var winner = await Task.WhenAny(connect, Task.Delay(timeoutMs)).ConfigureAwait(false);
            if (winner != connect)
            {
                // Observe the abandoned connect so its fault (after Dispose) is never unobserved.
                _ = connect.ContinueWith(t => _ = t.Exception, TaskContinuationOptions.OnlyOnFaulted);
                return false;
            }
            await connect.ConfigureAwait(false);
            return client.Connected;
        }
        catch
        {
            return false;
        }
        finally
        {
            client.Close();
        }
    }

    /// <summary>
    /// The first default port nothing listens on, or null when all are taken.
    /// </summary>
    public static async Task<int?> FindFreePortAsync()
    {
        foreach (var port in DefaultPorts)
        {
            if (!await ProbePortAsync(port, FreePortProbeTimeoutMs).ConfigureAwait(false)) return port;
        }
        return null;
    }

    /// <summary>
    /// Polls the port up to <paramref name="attempts"/> times, <paramref name="intervalMs"/>
    /// apart, each connect bounded by <paramref name="pingTimeoutMs"/>; true once it answers.
    /// </summary>
    public static async Task<bool> WaitForPortAsync(int port, int attempts, int intervalMs, int pingTimeoutMs)
    {
        for (var i = 0; i < attempts; i++)
        {
            if (await ProbePortAsync(port, pingTimeoutMs).ConfigureAwait(false)) return true;
            if (i < attempts - 1) await Task.Delay(intervalMs).ConfigureAwait(false);
        }
        return false;
    }
}
