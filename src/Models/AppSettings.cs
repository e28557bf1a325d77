/*
 * Holds user settings as observable state. The CommunityToolkit source generator turns each
 * [ObservableProperty] field into a public property (for example _showDelta becomes ShowDelta)
 * that raises PropertyChanging and PropertyChanged only when the new value differs from the
 * current one. The class must stay partial so the generated members can join it.
 */
using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json.Serialization;

namespace PaceMateApp.Models
{
    public partial class AppSettings : ObservableObject
    {
        // ── Prozesseinstellungen ──────────────────────────────────────────────
        [ObservableProperty] private bool _overlaysLocked;
        /// <summary>
        /// The hotkey ids are plain ints that start at 0 on a new instance; this class gives no
        /// meaning to any value.
        /// </summary>
        [ObservableProperty] private int _lockHotkeyId;
        [ObservableProperty] private int _hideHotkeyId;
        [ObservableProperty] private int _lineDiffZoomInHotkeyId;
        [ObservableProperty] private int _lineDiffZoomOutHotkeyId;

        // ── Sichtbarkeit der Fenster ──────────────────────────────────────────
        [ObservableProperty] private bool _showTelemetry;
        /// <summary>
        /// Every visibility flag starts false on a new instance, and each raises its own change
        /// notification, so toggling one window flag never notifies listeners of another.
        /// </summary>
        [ObservableProperty] private bool _showDelta;
        [ObservableProperty] private bool _showDeltaHistory;
        [ObservableProperty] private bool _showSpeedDiffWindow;
        [ObservableProperty] private bool _showSectors;
        [ObservableProperty] private bool _showStats;
        [ObservableProperty] private bool _showGForce;
        [ObservableProperty] private bool _showGForceCircle;
        [ObservableProperty] private bool _showBrake;
        [ObservableProperty] private bool _showBrake2;
        [ObservableProperty] private bool _showBrakeDistance;
        [ObservableProperty] private bool _showBrakeDistance2;
        [ObservableProperty] private bool _showSteerDiffWindow;
        [ObservableProperty] private bool _showLineDiffWindow;
        [ObservableProperty] private bool _showRotationDiffWindow;
        [ObservableProperty] private bool _showCornerDelta;
        [ObservableProperty] private bool _showCornerBrakePreview;
        [ObservableProperty] private bool _showFuelSaveDistance;
        [ObservableProperty] private bool _showFuel;

        // ── Anzeigeregeln ─────────────────────────────────────────────────────
        /// <summary>
        /// The field initializers here and below are the defaults for a new instance. Fields
        /// without one start at false, 0 or the enum's default.
        /// </summary>
        [ObservableProperty] private FuelReferenceMode _fuelReferenceMode = FuelReferenceMode.LastLap;
        [ObservableProperty] private bool _mainMaximized;
        [ObservableProperty] private bool _lineDiffShowCarWidth;
        /// <summary>
        /// This double starts at 0.0 and has no range check, so any value, including a negative
        /// one, is stored as given.
        /// </summary>
        [ObservableProperty] private double _lineDiffCarWidthOverride;
        [ObservableProperty] private bool _showFullThrottleCorners;
        [ObservableProperty] private bool _sequenceReferenceLap;
        /// <summary>
        /// These two flags are separate fields, and nothing here stops both from being true at
        /// once.
        /// </summary>
        [ObservableProperty] private bool _driverLapsShowAllDrivers;
        [ObservableProperty] private bool _driverLapsOnlyFavorites;
    }
}
