namespace AlbeZo.Windows.Models;

public sealed class DnsEndpointsDto
{
    public string? PrimaryIpv4 { get; set; }
    public string? SecondaryIpv4 { get; set; }
}
