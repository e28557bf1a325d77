namespace PaceMateApp.Models;

/// <summary>Vorhersage des Verbrauchs gegenüber einer Vergleichsgröße</summary>
public sealed class FuelPrediction
{
    /// <summary>Es gibt eine Vergleichsgröße</summary>
    public bool HasReference { get; set; }
    /// <summary>Die Vergleichsgröße ist kalibriert</summary>
    public bool IsCalibrated { get; set; }

    /// <summary>
    /// Read these values only when HasReference is true; otherwise they stay at their default of
    /// zero.
    /// </summary>
    public float PredictedLitersPerLap { get; set; }
    public float ReferenceLitersPerLap { get; set; }
    /// <summary>
    /// Reference and predicted values are compared here in litres, and in DeltaLaps as a number of
    /// laps.
    /// </summary>
    public float DeltaLiters { get; set; }
    public float DeltaLaps { get; set; }
}
