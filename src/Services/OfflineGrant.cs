namespace PaceMateApp.Services;

/// <summary>What a valid offline pass allows: a start without the server for a few more days.</summary>
public sealed class OfflineGrant
{
    /// <summary>Whole days until the pass expires, at least 1.</summary>
    public int RemainingDays { get; init; }
}
