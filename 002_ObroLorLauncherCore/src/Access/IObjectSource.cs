namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// Where the bytes behind a link come from.
/// </summary>
/// <remarks>
/// Returns <c>(body, length)</c> from <c>offset</c> on: <c>offset = 0</c> for a fresh download, or
/// the size of a partly-written file to resume.
/// </remarks>
public interface IObjectSource
{
    /// <summary>Opens the object at <paramref name="link"/> from <paramref name="offset"/>.</summary>
    Task<(Stream Body, long Length)> OpenAsync(Uri link, long offset, CancellationToken cancellation);
}
