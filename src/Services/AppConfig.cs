using AlbeZo.Windows.Models;

namespace AlbeZo.Windows.Services;

public sealed class AppConfig
{
    /// <summary>
    /// PINGRAH_API_URL points a run at another server, such as the stand-in on this machine.
    /// </summary>
    public string ApiBaseUrl { get; set; } =
        Environment.GetEnvironmentVariable("PINGRAH_API_URL") is { Length: > 0 } url ? url : "https://api.pingrah.example/";

    // Placeholders from the 192.0.2.0/24 documentation range: the server's config replaces them.
    public string PrimaryDns { get; set; } = "192.0.2.53";
    public string SecondaryDns { get; set; } = "192.0.2.54";

    public string WebsiteUrl { get; private set; } = "https://pingrah.example/";
    public string PlansUrl { get; private set; } = "https://pingrah.example/plans";
    public string TelegramBotUrl { get; private set; } = "https://t.me/";
    public string TelegramChannelUrl { get; private set; } = "https://t.me/";

    public void UpdateTelegramBot(string? username)
    {
        if (!string.IsNullOrWhiteSpace(username))
        {
            TelegramBotUrl = "https://t.me/" + username.Trim().TrimStart('@');
        }
    }

    /// <summary>
    /// Each link is taken only when the server sends a non-empty https address.
    /// </summary>
    public void ApplyRemoteLinks(RemoteLinksDto? links)
    {
        WebsiteUrl = HttpsOr(links?.Website, WebsiteUrl);
        PlansUrl = HttpsOr(links?.Plans, PlansUrl);
        TelegramChannelUrl = HttpsOr(links?.TelegramChannel, TelegramChannelUrl);
    }

    private static string HttpsOr(string? url, string current) =>
        url is not null && url.Trim().StartsWith("https://", StringComparison.OrdinalIgnoreCase) ? url.Trim() : current;
}
