/*
 * Carries a LoadRefusal reason alongside the message, so callers such as SaveDump can report why a
 * stored world was refused.
 */
namespace ObroLor.Core.Persistence;

/// <summary>
/// The stored form is not in a state this build can restore; <see cref="Reason"/> says why.
/// </summary>
internal sealed class SaveLoadException : Exception
{
    public SaveLoadException(LoadRefusal reason, string message) : base(message)
    {
        Reason = reason;
    }

    public LoadRefusal Reason { get; }
}
