namespace PaceMateApp.Core.Services;

/// <summary>
/// Shared opacity values for the brake markers, kept in one place so a setting default and the
/// overlays that fade a marker agree.
/// </summary>
public static class BrakeOpacity
{
    /// <summary>
    /// Opacity a brake marker fades to once it is idle (it replaced the literal 0.33).
    /// </summary>
    public const double IdleEnd = 0.33;
}
