namespace AlbeZo.Windows.Models;

public sealed class DomainRequestResponse
{
    public string? Message { get; set; }
    public string? MessageFa { get; set; }
}
