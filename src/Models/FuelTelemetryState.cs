namespace PaceMateApp.Models;

/// <summary>Die Telemetriefelder, die die Verbrauchsberechnung braucht</summary>
public sealed class FuelTelemetryState
{
    /// <summary>
    /// Only the fields the fuel calculation reads, kept apart from the full telemetry sample.
    /// </summary>
    public float FuelLevel { get; set; }
    public float FuelUsePerHour { get; set; }
    public int Lap { get; set; }
}
