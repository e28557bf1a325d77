using CommunityToolkit.Mvvm.ComponentModel;

namespace PaceMateApp.ViewModels;

/// <summary>
/// ViewModel für eine einzelne Kurve in der Streckenansicht.
/// Enthält alle Informationen einer Kurve plus UI-Zustände (ausgewählt,
/// Bremszone, Komplex-Zugehörigkeit).
/// </summary>
public sealed partial class TrackMapCornerViewModel : ObservableObject
{
    /// <summary>
    /// Index der Kurve in der Liste (wird auch als Kurvennummer angezeigt).
    /// </summary>
    public int Index { get; init; }

    /// <summary>Nummer der Kurve für die Anzeige (Index + 1).</summary>
    public string Nummer => (Index + 1).ToString();

    /// <summary>
    /// Wenn true: Diese Kurve ist gerade ausgewählt (Fokus).
    /// </summary>
    [ObservableProperty]
    private bool _istAusgewaehlt;

    /// <summary>
    /// Komplex-Gruppen-Zuordnung: Alle Kurven mit demselben Wert
    /// gehören zusammen.
    /// -1 bedeutet: Die Kurve ist keine Komplex-Kurve.
    /// </summary>
    [ObservableProperty]
    private int _gruppe = -1;

    /// <summary>
    /// Die Rolle der Kurve.
    /// </summary>
    [ObservableProperty]
    private BogenRolle _rolle;

    /// <summary>
    /// Der Name des Abschnitts.
    /// </summary>
    [ObservableProperty]
    private string _abschnitt = "";

    /// <summary>
    /// True, wenn die Kurve einen Bremszone-Marker hat.
    /// </summary>
    [ObservableProperty]
    private bool _hatBremszone;

    /// <summary>True, wenn die Kurve zu einem Komplex gehört.</summary>
    [ObservableProperty]
    private bool _istTeilEinesKomplexes;

    /// <summary>
    /// Positions-Infos der Kurve auf der Strecke:
    /// - StartPct / EndPct: Anfang und Ende der Kurve in Prozent.
    /// - ApexPct: Lage des Scheitelpunkts in Prozent.
    /// - TurnAngleDeg: Kurswechsel in Grad.
    /// - MinRadiusMeters: Kleinster Radius der Kurve in Metern.
    /// - Direction: Richtung der Kurve.
    /// - StartMeters / EndMeters: Distanz vom Start der Strecke in Metern.
    /// </summary>
    public float StartPct { get; init; }
    /// <summary>
    /// These geometry values are init-only, so they are fixed once the object is built and raise no
    /// change notification, unlike the observable UI states above. Changing a corner's geometry
    /// means creating a new view model.
    /// </summary>
    public float EndPct { get; init; }
    public float ApexPct { get; init; }
    public float TurnAngleDeg { get; init; }
    public float MinRadiusMeters { get; init; }
    /// <summary>
    /// Direction is a plain int with no value set defined here, so the meaning of each value comes
    /// entirely from the code that fills it.
    /// </summary>
    public int Direction { get; init; }
    /// <summary>
    /// The meter values describe the same span as StartPct and EndPct in another unit. Nothing here
    /// keeps the two pairs consistent, so the caller must supply matching values.
    /// </summary>
    public float StartMeters { get; init; }
    public float EndMeters { get; init; }
}
