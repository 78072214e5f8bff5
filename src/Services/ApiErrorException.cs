namespace AlbeZo.Windows.Services;

/// <summary>
/// A non-success answer of the PingRah API. The message is the server's error text.
/// </summary>
public sealed class ApiErrorException : Exception
{
    public ApiErrorException(int statusCode, string message) : base(message)
    {
        StatusCode = statusCode;
    }

    public int StatusCode { get; }
}
