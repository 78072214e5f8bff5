using System.Net.Http;
using System.Net.Http.Headers;
using System.Net.Http.Json;
using System.Text.Json;
using AlbeZo.Windows.Models;

namespace AlbeZo.Windows.Services;

/// <summary>
/// The PingRah API over HTTP with camelCase JSON. An answer that is not a success throws
/// ApiErrorException with its status code and the server's error text.
/// </summary>
public sealed class NitroApiClient : INitroApiClient
{
    private static readonly JsonSerializerOptions JsonOptions = new(JsonSerializerDefaults.Web);
    private readonly HttpClient _http;

    public NitroApiClient(AppConfig config)
    {
        _http = new HttpClient { BaseAddress = new Uri(config.ApiBaseUrl), Timeout = TimeSpan.FromSeconds(20) };
    }

    public Task<PublicConfigResponse> GetPublicConfigAsync(CancellationToken ct = default) =>
        SendAsync<PublicConfigResponse>(HttpMethod.Get, "/api/public/config", null, null, ct);

    public Task<PublicPingResponse> GetPublicPingAsync(CancellationToken ct = default) =>
        SendAsync<PublicPingResponse>(HttpMethod.Get, "/api/public/ping", null, null, ct);

    public Task<OtpRequestResponse> RequestOtpAsync(string phone, CancellationToken ct = default) =>
        SendAsync<OtpRequestResponse>(HttpMethod.Post, "/api/auth/otp/request", null, new { phone }, ct);

    public Task<AuthVerifyResponse> VerifyOtpAsync(string phone, string code, string deviceName = "PingRah Windows", CancellationToken ct = default) =>
        SendAsync<AuthVerifyResponse>(HttpMethod.Post, "/api/auth/otp/verify", null, new { phone, code, deviceName }, ct);

    public Task<ProfileResponse?> GetProfileAsync(string token, CancellationToken ct = default) =>
        SendAsync<ProfileResponse?>(HttpMethod.Get, "/api/profile", token, null, ct);

    public Task<ProfileResponse?> RegisterIpAsync(string token, string? ip = null, string deviceLabel = "PingRah Windows", CancellationToken ct = default) =>
        SendAsync<ProfileResponse?>(HttpMethod.Post, "/api/profile/ip", token, new { ip, label = deviceLabel }, ct);

    /// <summary>
    /// Best effort: the local session is cleared whatever the server answers.
    /// </summary>
    public async Task LogoutAsync(string token, CancellationToken ct = default)
    {
        try
        {
            await SendAsync<JsonElement>(HttpMethod.Post, "/api/auth/logout", token, null, ct);
        }
        catch
        {
            // ignore
        }
    }

    public Task<List<SupportTicketDto>> GetTicketsAsync(string token, CancellationToken ct = default) =>
        SendAsync<List<SupportTicketDto>>(HttpMethod.Get, "/api/tickets", token, null, ct);

    public Task<SupportTicketDto?> CreateTicketAsync(string token, string subject, string department, string message, CancellationToken ct = default) =>
        SendAsync<SupportTicketDto?>(HttpMethod.Post, "/api/tickets", token, new { subject, department, message }, ct);

    public Task<SupportTicketDto?> ReplyTicketAsync(string token, long ticketId, string message, CancellationToken ct = default) =>
        SendAsync<SupportTicketDto?>(HttpMethod.Post, $"/api/tickets/{ticketId}/replies", token, new { message }, ct);

    public Task<DomainRequestResponse?> SubmitDomainRequestAsync(string token, string domainOrGame, CancellationToken ct = default) =>
        SendAsync<DomainRequestResponse?>(HttpMethod.Post, "/api/domain-requests", token, new { domain = domainOrGame }, ct);

    private async Task<T> SendAsync<T>(HttpMethod method, string path, string? token, object? body, CancellationToken ct)
    {
        using var request = new HttpRequestMessage(method, path);
        if (!string.IsNullOrWhiteSpace(token))
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        if (body is not null)
        {
            request.Content = JsonContent.Create(body, options: JsonOptions);
        }

        using var response = await _http.SendAsync(request, ct);
        if (!response.IsSuccessStatusCode)
        {
            throw new ApiErrorException((int)response.StatusCode, await ReadErrorAsync(response, ct));
        }

        return (await response.Content.ReadFromJsonAsync<T>(JsonOptions, ct))!;
    }

    private static async Task<string> ReadErrorAsync(HttpResponseMessage response, CancellationToken ct)
    {
        try
        {
            var error = (await response.Content.ReadFromJsonAsync<JsonElement>(JsonOptions, ct)).GetProperty("error").GetString();
            if (!string.IsNullOrWhiteSpace(error))
            {
                return error;
            }
        }
        catch
        {
            // the body has no error text
        }

        return $"خطا در ارتباط با سرور پینگ‌راه (کد {(int)response.StatusCode}).";
    }
}
