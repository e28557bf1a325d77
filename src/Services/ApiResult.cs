namespace PaceMateApp.Services;

/// <summary>Answer of a <see cref="PaceMateApi"/> call.</summary>
public sealed class ApiResult
{
    public ApiOutcome Outcome { get; init; }

    /// <summary>The server's error code on <see cref="ApiOutcome.Rejected"/>, e.g. "session_expired".</summary>
    public string? ErrorCode { get; init; }

    /// <summary>The session the server handed out; set only when <see cref="Ok"/>.</summary>
    public StoredSession? Session { get; init; }

    public bool Ok => Outcome == ApiOutcome.Ok;

    public bool Unreachable => Outcome == ApiOutcome.Unreachable;
}
