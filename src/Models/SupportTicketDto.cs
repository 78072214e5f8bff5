namespace AlbeZo.Windows.Models;

public sealed class SupportTicketDto
{
    public long Id { get; set; }
    public string Subject { get; set; } = string.Empty;
    public string Department { get; set; } = string.Empty;
    public string Status { get; set; } = string.Empty;
    public DateTime CreatedAt { get; set; }
}
