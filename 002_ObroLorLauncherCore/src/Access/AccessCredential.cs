namespace ObroLor.Launcher.Core.Access;

/// <summary>
/// What a request to the tester service is made with: a Discord session's token or a tester code,
/// never both.
/// </summary>
public sealed record AccessCredential
{
    private AccessCredential(string? code, string? session)
    {
        Code = code;
        Session = session;
    }

    /// <summary>The tester code, when that is how the tester signed in.</summary>
    public string? Code { get; }

    /// <summary>The Discord session's token, when that is how the tester signed in.</summary>
    public string? Session { get; }

    public static AccessCredential FromCode(string code) => new(code ?? throw new ArgumentNullException(nameof(code)), null);

    public static AccessCredential FromSession(string token) => new(null, token ?? throw new ArgumentNullException(nameof(token)));
}
