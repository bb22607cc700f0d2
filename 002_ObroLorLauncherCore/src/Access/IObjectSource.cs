namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// Where the bytes behind a link come from.
/// </summary>
/// <remarks>
/// Returns <c>(body, offset)</c>: the body from the asked <c>offset</c> on (<c>0</c> for a fresh
/// download, or the size of a partly-written file to resume), and the offset it really starts at,
/// which is 0 when the server sent the whole object instead.
/// </remarks>
public interface IObjectSource
{
    /// <summary>Opens the object at <paramref name="link"/> from <paramref name="offset"/>.</summary>
    Task<(Stream Body, long Offset)> OpenAsync(Uri link, long offset, CancellationToken cancellation);
}
