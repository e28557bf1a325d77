using System.Text.Json.Serialization;

namespace PaceMateApp.Utils;

/// <summary>
/// One corner (or a group of corners driven as one) as a stretch of the lap. Positions are lap
/// fractions (0..1); a corner over the line has <see cref="StartPct"/> &gt; <see cref="EndPct"/>.
/// The geometry part comes from the track, the reference part from one lap; NaN (or -1 for the
/// index) marks a value that is not set. Stored as JSON in the corner catalog.
/// </summary>
[JsonNumberHandling(JsonNumberHandling.AllowNamedFloatingPointLiterals)]
public class CornerSegment
{
    public int Number { get; set; }
    public string Label { get; set; } = "";
    public float StartPct { get; set; }
    public float EndPct { get; set; }

    /// <summary>Point of the highest curvature.</summary>
    public float GeometricApexPct { get; set; }

    /// <summary>The tight part of the corner, around the geometric apex.</summary>
    public float TightStartPct { get; set; }
    public float TightEndPct { get; set; }

    /// <summary>The detected curvature region the corner came from.</summary>
    public int RegionId { get; set; }

    /// <summary>Slowest point of the reference lap in the corner.</summary>
    public float RefApexPct { get; set; } = float.NaN;
    public float RefApexSpeedKmh { get; set; }
    public int RefApexIndex { get; set; } = -1;

    public bool HasBrakingZone { get; set; }

    /// <summary>No braking zone, but a light touch of the brake.</summary>
    public bool HasUnmeasuredBraking { get; set; }

    /// <summary>Where the braking starts ahead of the corner.</summary>
    public float BrakeStartPct { get; set; } = float.NaN;
    public float BrakeZoneStartPct { get; set; } = float.NaN;
    public float BrakeZoneEndPct { get; set; } = float.NaN;

    public CornerSpeedClass SpeedClass { get; set; } = CornerSpeedClass.Medium;

    /// <summary>Number of detected corners this one is made of.</summary>
    public int PartCount { get; set; } = 1;

    /// <summary>Made by a group the user set; never merged automatically.</summary>
    public bool IstBenutzerdefiniert { get; set; }

    /// <summary>An independent copy (every member is a value).</summary>
    public CornerSegment Clone() => (CornerSegment)MemberwiseClone();
}
