using System.IO;
using System.Text.Json;

namespace AlbeZo.Windows.Services;

/// <summary>
/// Keeps the signed-in session as JSON in session.json, under the user's roaming AppData in the
/// AlbeZo folder unless another directory is given.
/// </summary>
public sealed class SessionStore : ISessionStore
{
    private readonly string _file;

    public SessionStore(string? directory = null)
    {
        var dir = string.IsNullOrWhiteSpace(directory)
            ? Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "AlbeZo")
            : directory;
        _file = Path.Combine(dir, "session.json");
    }

    /// <summary>
    /// No file, or one that can't be read, gives an empty session.
    /// </summary>
    public StoredSession Load()
    {
        try
        {
            return JsonSerializer.Deserialize<StoredSession>(File.ReadAllText(_file)) ?? Empty;
        }
        catch
        {
            return Empty;
        }
    }

    public void Save(StoredSession session)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(_file)!);
        File.WriteAllText(_file, JsonSerializer.Serialize(session));
    }

    public void Clear() => File.Delete(_file);

    private static StoredSession Empty => new(string.Empty, string.Empty, string.Empty);
}
