namespace AlbeZo.Windows.Models;

public sealed class RemoteLinksDto
{
    public string? Website { get; set; }
    public string? Plans { get; set; }
    public string? TelegramChannel { get; set; }
}
