namespace PaceMateApp.Utils;

/// <summary>
/// Settings of the corner detection: the sampling of the track geometry and the thresholds that
/// decide what counts as a braking zone on a lap. The defaults find the braking zones of a real
/// lap; the "touch" pair finds a light brush of the brake where no full zone exists.
/// </summary>
public class CornerDetectorOptions
{
    /// <summary>Spacing of the geometry samples along the lap, in metres.</summary>
    public float StepMeters { get; set; } = 2f;

    /// <summary>Distance over which the heading change gives the curvature, in metres.</summary>
    public float BaselineMeters { get; set; } = 20f;

    /// <summary>Brake input (0..1) from which a point counts as braking.</summary>
    public float BrakeThreshold { get; set; } = 0.15f;

    /// <summary>Brake input from which a point counts as a light touch of the brake.</summary>
    public float TouchBrakeThreshold { get; set; } = 0.03f;

    /// <summary>Shortest braking run that makes a braking zone, in metres.</summary>
    public float MinBrakeDistanceMeters { get; set; } = 10f;

    /// <summary>Shortest run above the touch threshold that counts as light braking, in metres.</summary>
    public float TouchMinBrakeDistanceMeters { get; set; } = 3f;

    /// <summary>Release of the brake inside a zone that still keeps the zone open, in metres.</summary>
    public float BrakeGapToleranceMeters { get; set; } = 8f;

    /// <summary>How far before a corner its braking may start, in metres.</summary>
    public float MaxApproachMeters { get; set; } = 250f;
}
