namespace AlbeZo.Windows.Services;

/// <summary>
/// An empty Token means no one is signed in.
/// </summary>
public sealed record StoredSession(string Token, string Phone, string DisplayName);
