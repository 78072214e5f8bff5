namespace AlbeZo.Windows.Models;

public sealed class AnnouncementDto
{
    public bool Enabled { get; set; }
    public string? Target { get; set; }
    public string? Title { get; set; }
    public string? Body { get; set; }
    public string? Type { get; set; }
    public int Version { get; set; }
    public bool Dismissible { get; set; }
    public string? CtaText { get; set; }
    public string? CtaUrl { get; set; }
}
