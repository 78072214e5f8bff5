namespace AlbeZo.Windows.Models;

public sealed class SubscriptionDto
{
    public string? Status { get; set; }
    public string? PlanId { get; set; }
    public int RemainingDays { get; set; }
    public int RemainingHours { get; set; }
}
