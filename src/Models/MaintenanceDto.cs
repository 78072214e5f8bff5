namespace AlbeZo.Windows.Models;

public sealed class MaintenanceDto
{
    public bool Enabled { get; set; }
    public string? Title { get; set; }
    public string? Message { get; set; }
    public string? Eta { get; set; }
}
