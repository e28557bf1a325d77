/*
 * Pairs a sector number with its SectorStartPct value.
 */
namespace PaceMateApp.Models;

public class SectorDef
{
    public int SectorNum { get; set; }
    public float SectorStartPct { get; set; }
}
