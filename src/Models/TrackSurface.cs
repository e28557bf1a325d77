/*
 * Integer track surface codes, from NotInWorld (-1) to OnTrack (3).
 */
namespace PaceMateApp.Models;

public static class TrackSurface
{
    public const int NotInWorld = -1;
    public const int OffTrack = 0;
    public const int InPitStall = 1;
    public const int ApproachingPits = 2;
    public const int OnTrack = 3;
}
