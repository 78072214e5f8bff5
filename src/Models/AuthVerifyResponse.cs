namespace AlbeZo.Windows.Models;

/// <summary>
/// A successful verification also carries the profile of the signed-in account.
/// </summary>
public sealed class AuthVerifyResponse : ProfileResponse
{
    public bool Ok { get; set; }
    public string? Token { get; set; }
    public string? Error { get; set; }
}
