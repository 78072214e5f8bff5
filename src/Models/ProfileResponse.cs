namespace AlbeZo.Windows.Models;

public class ProfileResponse
{
    public UserDto? User { get; set; }
    public SubscriptionDto? Subscription { get; set; }
    public DnsEndpointsDto? DnsServers { get; set; }
    public string? CurrentIp { get; set; }
    public bool IsPublicIp { get; set; }
    public bool IsCurrentIpRegistered { get; set; }
}
