namespace ObroLor.Launcher.Core.Access;

/// <summary>The tester service refused this tester; <see cref="Reason"/> says which way.</summary>
public sealed class AccessDeniedException : Exception
{
    /// <summary>A refused tester code.</summary>
    public AccessDeniedException(string message) : this(message, AccessDeniedReason.Code, null)
    {
    }

    public AccessDeniedException(string message, AccessDeniedReason reason, string? discordName = null) : base(message)
    {
        Reason = reason;
        DiscordName = discordName;
    }

    public AccessDeniedReason Reason { get; }

    /// <summary>The Discord name the service knows the tester by, when it said.</summary>
    public string? DiscordName { get; }
}

/// <summary>The tester service could not be used; nothing about the tester or the build was learnt.</summary>
public sealed class AccessUnavailableException : Exception
{
    public AccessUnavailableException(string message) : base(message)
    {
    }

    public AccessUnavailableException(string message, Exception innerException) : base(message, innerException)
    {
    }
}
