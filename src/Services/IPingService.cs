/*
 * Measures latency to a primary DNS address in milliseconds; a null result means no value.
 */
namespace AlbeZo.Windows.Services;

public interface IPingService
{
    Task<int?> MeasureLatencyMsAsync(string primaryDns, CancellationToken ct = default);
}
