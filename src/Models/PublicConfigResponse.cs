namespace AlbeZo.Windows.Models;

public sealed class PublicConfigResponse
{
    public DnsEndpointsDto? DnsServers { get; set; }
    public PaymentMethodsDto? PaymentMethods { get; set; }
    public RemoteLinksDto? Links { get; set; }
    public MaintenanceDto? Maintenance { get; set; }
    public AnnouncementDto? Announcement { get; set; }
    public string? DetectedIp { get; set; }
}
