/*
 * Interface for keeping one tester code across launcher starts: load it, save it, or clear it.
 */
namespace ObroLor.Launcher.Core.Platform;

/// <summary>
/// Remembers the tester code between starts.
/// </summary>
public interface ICodeStore
{
    /// <returns>The saved code, or null.</returns>
    string? Load();
    void Save(string code);
    void Clear();
}
