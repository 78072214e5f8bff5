using System.Diagnostics;
using System.Net.NetworkInformation;

namespace AlbeZo.Windows.Services;

public sealed class PingService : IPingService
{
    private readonly INitroApiClient _apiClient;

    public PingService(INitroApiClient apiClient)
    {
        _apiClient = apiClient;
    }

    /// <summary>
    /// One ICMP echo to the DNS server. When no reply comes (ICMP blocked, a bad address), one
    /// round trip of the API's public ping is timed instead; null when both fail. Never throws.
    /// </summary>
    public async Task<int?> MeasureLatencyMsAsync(string primaryDns, CancellationToken ct = default)
    {
        try
        {
            using var ping = new Ping();
            var reply = await ping.SendPingAsync(primaryDns, 2000);
            if (reply.Status == IPStatus.Success)
            {
                return (int)reply.RoundtripTime;
            }
        }
        catch
        {
            // fall back to the API round trip
        }

        try
        {
            var watch = Stopwatch.StartNew();
            await _apiClient.GetPublicPingAsync(ct);
            return (int)watch.ElapsedMilliseconds;
        }
        catch
        {
            return null;
        }
    }
}
