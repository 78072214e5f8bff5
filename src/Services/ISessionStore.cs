/*
 * Persists a StoredSession through load, save and clear operations.
 */
namespace AlbeZo.Windows.Services;

public interface ISessionStore
{
    StoredSession Load();
    void Save(StoredSession session);
    void Clear();
}
