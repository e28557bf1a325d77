using CommunityToolkit.Mvvm.ComponentModel;

using PaceMateApp.Core.Services;

namespace PaceMateApp.Models
{
    public partial class AppSettings : ObservableObject
    {
        // === WSG-25: OPACITY (Doppel-Sicherung) ===
        [ObservableProperty] private double _opacityTelemetry = 0.8;
        /// <summary>
        /// Every panel opacity starts at the same 0.8. Each field gets its own generated property
        /// and change notification, so a slider change affects only the panel bound to that
        /// property.
        /// </summary>
        [ObservableProperty] private double _opacityDelta = 0.8;
        [ObservableProperty] private double _opacityDeltaHistory = 0.8;
        [ObservableProperty] private double _opacitySectors = 0.8;
        [ObservableProperty] private double _opacityBrakeFlash = 0.8;
        [ObservableProperty] private double _opacitySpeedDiff = 0.8;
        [ObservableProperty] private double _opacityStats = 0.8;

        // WSG-22: Steer-Diff + Rotation-Diff + G-Force Opacity
        [ObservableProperty] private double _opacitySteerDiff = 0.8;
        [ObservableProperty] private double _opacityLineDiff = 0.8;
        [ObservableProperty] private double _opacityRotationDiff = 0.8;
        [ObservableProperty] private double _opacityGForce = 0.8;
        [ObservableProperty] private double _opacityGForceCircle = 0.8;

        // WSG-27: Corner Delta Opacity
        [ObservableProperty] private double _opacityCornerDelta = 0.8;
        /// <summary>
        /// These brake-distance, corner-preview, fuel-save and fuel opacities are separate from the
        /// brake distance warning and fuel-save thresholds further down, so changing a panel's
        /// transparency leaves its warning distances alone.
        /// </summary>
        [ObservableProperty] private double _opacityBrakeDistance = 0.8;
        [ObservableProperty] private double _opacityCornerBrakePreview = 0.8;
        [ObservableProperty] private double _opacityFuelSaveDistance = 0.8;
        [ObservableProperty] private double _opacityFuel = 0.8;

        // === WSG-29: COLOR SENSITIVITY ===
        [ObservableProperty] private float _yellowWarningSeconds = 0.02f;
        /// <summary>
        /// Both warning thresholds are in seconds. The orange value (0.05) sits above the yellow
        /// one (0.02), so keep that ordering when changing either.
        /// </summary>
        [ObservableProperty] private float _orangeWarningSeconds = 0.05f;

        /// <summary>
        /// Colours are stored as "#AARRGGBB" strings, and the leading FF means fully opaque. The
        /// yellow and orange defaults hold the same value, so both warning levels show one colour
        /// until the user sets them apart.
        /// </summary>
        [ObservableProperty] private string _colorYellow = "#FFFFA500";
        [ObservableProperty] private string _colorOrange = "#FFFFA500";
        /// <summary>
        /// The reference (Pro) and user brake markers share one default colour, so they look alike
        /// until one of them is changed.
        /// </summary>
        [ObservableProperty] private string _colorBrakePro = "#FFFF0000";
        [ObservableProperty] private string _colorBrakeUser = "#FFFF0000";
        // CR-EOA XS: gekoppelt an zentrales BrakeOpacity.Idle (Methode 3). Single Source statt fester 0.33-Literal —
        // bei Anpassung von BrakeOpacity.Idle folgt dieser Setting-Default automatisch (H2-Bugfix 140626).
        [ObservableProperty] private double _myBrakeOpacity = BrakeOpacity.IdleEnd;
        /// <summary>
        /// The throttle markers follow the same pattern, with the reference and user sharing one
        /// default green until edited.
        /// </summary>
        [ObservableProperty] private string _colorThrottlePro = "#FF00C800";
        [ObservableProperty] private string _colorThrottleUser = "#FF00C800";

        // === WSG-146E: Brake-Marker Distance-Warning ===
        /// <summary>Schalter für Brake-Marker-Distance-Eingrenzung. OFF = keine Distance-Eingrenzung,
        /// Phase 1 wirkt für alle Marker (Farbe + Opacity 0.5).</summary>
        [ObservableProperty] private bool _warnBrake = true;

        /// <summary>Default 50m (Design-Wahl: Notbremse muss früh kommen, Trail Braking ist hier unsinnig).</summary>
        [ObservableProperty] private float _brakeDistanceWarnMeters = 50f;

        /// <summary>Farbe für Marker mit LOS >= Threshold UND Distance < Warn-Threshold. Default reines Rot.</summary>
        [ObservableProperty] private string _colorBrakeDistanceWarn = "#FFFF0000";

        /// <summary>Red-Fill-Invertierung: true = vollständig rote Füllung (Logik umgekehrt); false = rote Restzone (Default).</summary>
        [ObservableProperty] private bool _brakeDistanceInvertFill = false;

        // === WSG-27c v2 Schritt 5: Corner Brake-Preview (Methode 3 Setting) ===
        /// <summary>Metern-Marge vor T_Ref für Preview-Modus (Default 20m, CR-finalisiert v2).</summary>
        [ObservableProperty] private float _cornerBrakePreviewMarginMeters = 20f;

        /// <summary>Pulse-Mode: false = force on (Default)/off, true = soft 30%↔100% Pulsen.</summary>
        [ObservableProperty] private bool _cornerBrakePreviewSoftTransition = false;

        /// <summary>Farbe Own-Marker in Preview-Zone (Default Cyan #00FFFF).</summary>
        [ObservableProperty] private string _cornerBrakePreviewColorOwn = "#FF00FFFF";

        /// <summary>Farbe Ref-Marker in Preview-Zone (Default Magenta #FF00FF).</summary>
        [ObservableProperty] private string _cornerBrakePreviewColorRef = "#FFFF00FF";

        // === WSG-27c v2 Schritt 5 (14.5.2026): Save-Fuel-Preview Distance-Warning ===
        // Symmetrisch zu WSG-146E Brake-Marker-Distance-Warning. Single-Marker (Save Fuel zeigt nur Own).

        /// <summary>Schwelle für Save-Fuel-Preview-Warning in Metern (Default 75m).</summary>
        [ObservableProperty] private float _fuelSaveWarnMeters = 75f;
    }
}
