/*
 * Pings a host and returns the round-trip time in milliseconds, or null for a blank host, a
 * non-success reply or any error other than cancellation.
 */
using System.Net.NetworkInformation;

namespace Launcher.Infrastructure;

public static class HostPingClient
{
    public static async Task<int?> PingAsync(string host, int timeoutMs = 2500, CancellationToken cancellationToken = default)
    {
        if (string.IsNullOrWhiteSpace(host))
        {
            return null;
        }

        try
        {
            using var ping = new Ping();
            using var registration = cancellationToken.Register(() =>
            {
                try { ping.SendAsyncCancel(); } catch { }
            });
            var reply = await ping.SendPingAsync(host, timeoutMs);
            // A successful reply is floored at 1, so a 0 ms round trip reads as 1.
            return reply.Status == IPStatus.Success ? Math.Max(1, (int)reply.RoundtripTime) : null;
        }
        catch (OperationCanceledException)
        {
            throw;
        }
        catch
        {
            return null;
        }
    }
}
