namespace AlbeZo.Windows.Services;

public interface IDnsAdapterService
{
    /// <summary>
    /// True while the DNS settings from before the last change are kept and not yet restored.
    /// </summary>
    bool HasPendingBackup();
    Task<DnsOperationResult> ApplyDnsAsync(string primaryDns, string secondaryDns);
    Task<DnsOperationResult> RestoreDnsAsync();
}

public sealed record DnsOperationResult(bool Success, string Message);
