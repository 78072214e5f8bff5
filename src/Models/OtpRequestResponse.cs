namespace AlbeZo.Windows.Models;

public sealed class OtpRequestResponse
{
    public string? Phone { get; set; }
    public string? TestOtpHint { get; set; }
}
