/*
 * Declares the client for the remote API. Config and ping are public calls with no token. Phone
 * sign-in uses RequestOtpAsync and then VerifyOtpAsync. Every other call takes a token string for
 * profile, IP registration, logout, support tickets and domain requests.
 */
using AlbeZo.Windows.Models;

namespace AlbeZo.Windows.Services;

public interface INitroApiClient
{
    Task<PublicConfigResponse> GetPublicConfigAsync(CancellationToken ct = default);
    Task<PublicPingResponse> GetPublicPingAsync(CancellationToken ct = default);

    Task<OtpRequestResponse> RequestOtpAsync(string phone, CancellationToken ct = default);
    /// <summary>
    /// When callers omit them, deviceName here and deviceLabel on RegisterIpAsync share the same default
    /// text.
    /// </summary>
    Task<AuthVerifyResponse> VerifyOtpAsync(string phone, string code, string deviceName = "PingRah Windows", CancellationToken ct = default);

    /// <summary>
    /// Profile, IP registration, ticket create and reply, and domain request all return nullable
    /// results, so callers must handle null.
    /// </summary>
    Task<ProfileResponse?> GetProfileAsync(string token, CancellationToken ct = default);
    /// <summary>
    /// ip defaults to null, so callers may leave out the address.
    /// </summary>
    Task<ProfileResponse?> RegisterIpAsync(string token, string? ip = null, string deviceLabel = "PingRah Windows", CancellationToken ct = default);
    Task LogoutAsync(string token, CancellationToken ct = default);

    Task<List<SupportTicketDto>> GetTicketsAsync(string token, CancellationToken ct = default);
    Task<SupportTicketDto?> CreateTicketAsync(string token, string subject, string department, string message, CancellationToken ct = default);
    Task<SupportTicketDto?> ReplyTicketAsync(string token, long ticketId, string message, CancellationToken ct = default);

    Task<DomainRequestResponse?> SubmitDomainRequestAsync(string token, string domainOrGame, CancellationToken ct = default);
}
