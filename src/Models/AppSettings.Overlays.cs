/*
 * Holds the starting values of one observable settings object: global and per-overlay opacity,
 * hotkey labels, warning thresholds, hex color strings, graph and steer display options, placement
 * numbers for each overlay, and options for recording opponent laps. Each private field carries
 * [ObservableProperty], so the CommunityToolkit.Mvvm source generator creates a public property
 * for it that raises PropertyChanged when a different value is set. Because the class is partial,
 * those generated members join the rest of AppSettings. No logic runs here; each initializer is
 * the value a new instance starts with.
 */
using System.Collections.Generic;
using CommunityToolkit.Mvvm.ComponentModel;

namespace PaceMateApp.Models
{
    public partial class AppSettings : ObservableObject 
    {
        /// <summary>
        /// The generator drops the leading underscore and capitalizes the next letter, so this
        /// field becomes SoftwareRendering. Every field in the class is named the same way.
        /// </summary>
        [ObservableProperty] private bool _softwareRendering = true; 

        /// <summary>
        /// GlobalOpacity and each per-overlay opacity below all start at 0.80. Nothing in this
        /// class links them or limits them to a range, so any double can be stored.
        /// </summary>
        [ObservableProperty] private double _globalOpacity = 0.80;
        [ObservableProperty] private string _language = "de";

        /// <summary>
        /// Hotkeys are stored as strings, not key codes, and each one starts as the literal text
        /// "None".
        /// </summary>
        [ObservableProperty] private string _lockHotkeyText = "None"; 
        [ObservableProperty] private string _hideHotkeyText = "None";
        
        [ObservableProperty] private string _lineDiffZoomInHotkeyText = "None";
        [ObservableProperty] private string _lineDiffZoomOutHotkeyText = "None";

        [ObservableProperty] private double _opacityTelemetry = 0.80;
        [ObservableProperty] private double _opacityDelta = 0.80;
        [ObservableProperty] private double _opacityDeltaHistory = 0.80;
        [ObservableProperty] private double _opacitySectors = 0.80;
        [ObservableProperty] private double _opacityBrakeFlash = 0.80;
        [ObservableProperty] private double _opacitySpeedDiff = 0.80;
        [ObservableProperty] private double _opacityStats = 0.80;
        [ObservableProperty] private double _opacitySteerDiff = 0.80;
        [ObservableProperty] private double _opacityLineDiff = 0.80;
        [ObservableProperty] private double _opacityRotationDiff = 0.80; 
        [ObservableProperty] private double _opacityGForce = 0.80;
        [ObservableProperty] private double _opacityGForceCircle = 0.80;
        [ObservableProperty] private double _opacityCornerDelta = 0.80;
        [ObservableProperty] private double _opacityBrakeDistance = 0.80;
        [ObservableProperty] private double _opacityCornerBrakePreview = 0.80;
        [ObservableProperty] private double _opacityFuelSaveDistance = 0.80;
        [ObservableProperty] private double _opacityFuel = 0.80;

        /// <summary>
        /// The yellow threshold (2.0 seconds) starts above the orange one (1.0 second). Nothing
        /// here enforces that order, so readers of these values cannot count on yellow staying
        /// greater than orange after a change.
        /// </summary>
        [ObservableProperty] private float _yellowWarningSeconds = 2.0f;
        [ObservableProperty] private float _orangeWarningSeconds = 1.0f;
        /// <summary>
        /// Colors are kept as plain strings with six hex digits after the '#'. This class holds no
        /// parsed color values and accepts any string, whether or not it is a valid color.
        /// </summary>
        [ObservableProperty] private string _colorYellow = "#FFD700";
        [ObservableProperty] private string _colorOrange = "#FF8C00";
        [ObservableProperty] private string _colorBrakePro = "#a10000";
        [ObservableProperty] private string _colorBrakeUser = "#fa0202";        
        [ObservableProperty] private string _colorThrottlePro = "#219900";
        [ObservableProperty] private string _colorThrottleUser = "#38fa02";
        [ObservableProperty] private bool _warnBrake = true;
        [ObservableProperty] private float _brakeDistanceWarnMeters = 100.0f;
        [ObservableProperty] private string _colorBrakeDistanceWarn = "#FF8C00";
        [ObservableProperty] private float _cornerBrakePreviewMarginMeters = 50.0f;
        [ObservableProperty] private bool _cornerBrakePreviewSoftTransition = true;
        [ObservableProperty] private string _cornerBrakePreviewColorOwn = "#FF4A4A";
        [ObservableProperty] private string _cornerBrakePreviewColorRef = "#FFFFFF";
        [ObservableProperty] private float _fuelSaveWarnMeters = 100.0f;
        [ObservableProperty] private float _fuelSaveMinCoastMeters = 45.0f;
        [ObservableProperty] private string _colorFuelSaveWarn = "#4CD137";
        [ObservableProperty] private float _fuelTargetLitersPerLap = 3.0f;

        /// <summary>
        /// GraphDistanceWindow is an int (600), while GraphLivePosPct is a fraction (0.70). The
        /// steer settings further down repeat this pairing with 150 and 0.20.
        /// </summary>
        [ObservableProperty] private int _graphDistanceWindow = 600;
        [ObservableProperty] private double _graphLivePosPct = 0.70;
        [ObservableProperty] private double _opacityGraphRef = 0.40;
        [ObservableProperty] private double _graphZoom = 1.0;
        /// <summary>
        /// Each trace has a live flag and a matching Ref flag, and all of them start true. The Ref
        /// colors start equal to the live ones, so live and Ref traces share a color until one of
        /// them is changed.
        /// </summary>
        [ObservableProperty] private bool _graphCombineLines = true;
        [ObservableProperty] private bool _graphShowSpeed = true;
        [ObservableProperty] private bool _graphShowThrottle = true;
        [ObservableProperty] private bool _graphShowBrake = true;
        [ObservableProperty] private bool _graphShowSteer = true;
        [ObservableProperty] private bool _graphShowSpeedRef = true;
        [ObservableProperty] private bool _graphShowThrottleRef = true;
        [ObservableProperty] private bool _graphShowBrakeRef = true;
        [ObservableProperty] private bool _graphShowSteerRef = true;
        [ObservableProperty] private string _graphColorSpeed = "#00AAFF";
        [ObservableProperty] private string _graphColorThrottle = "#32CD32";
        [ObservableProperty] private string _graphColorBrake = "#FF4A4A";
        [ObservableProperty] private string _graphColorSteer = "#FFD700";
        [ObservableProperty] private string _graphColorSpeedRef = "#00AAFF";
        [ObservableProperty] private string _graphColorThrottleRef = "#32CD32";
        [ObservableProperty] private string _graphColorBrakeRef = "#FF4A4A";
        [ObservableProperty] private string _graphColorSteerRef = "#FFD700";

        [ObservableProperty] private string _colorSteerUser = "#FFD700";
        [ObservableProperty] private string _colorSteerPro = "#FFFFFF";
        [ObservableProperty] private float _maxLateralG = 5.0f;

        [ObservableProperty] private bool _statsHorizontal = true;

        /// <summary>
        /// One attribute on a field declaration with several variables applies to every variable in
        /// it. This line therefore yields four generated properties, MainT, MainL, MainW and MainH,
        /// and each placement line below works the same way.
        /// </summary>
        [ObservableProperty] private double _mainT = 100, _mainL = 100, _mainW = 1150, _mainH = 800;
        [ObservableProperty] private double _telemetryT = 200, _telemetryL = 200, _telemetryW = 750, _telemetryH = 300;
        [ObservableProperty] private double _statsT = 450, _statsL = 300, _statsW = 260, _statsH = 100;
        [ObservableProperty] private double _deltaT = 300, _deltaL = 300, _deltaW = 180, _deltaH = 60;
        [ObservableProperty] private double _deltaHistoryT = 300, _deltaHistoryL = 860, _deltaHistoryW = 220, _deltaHistoryH = 260; 
        [ObservableProperty] private double _cornerDeltaT = 300, _cornerDeltaL = 500, _cornerDeltaW = 420, _cornerDeltaH = 70;
        [ObservableProperty] private double _speedDiffT = 800, _speedDiffL = 1500, _speedDiffW = 150, _speedDiffH = 60;
        [ObservableProperty] private double _sectorsT = 380, _sectorsL = 300, _sectorsW = 300, _sectorsH = 45;
        [ObservableProperty] private double _gForceT = 580, _gForceL = 300, _gForceW = 300, _gForceH = 40;
        [ObservableProperty] private double _gForceCircleT = 650, _gForceCircleL = 300, _gForceCircleW = 250, _gForceCircleH = 250;
        [ObservableProperty] private double _brakeFlashT = 10, _brakeFlashL = 10, _brakeFlashW = 200, _brakeFlashH = 150;
        /// <summary>
        /// BrakeFlash and BrakeFlash2 share T 10 and a size of 200 by 150. Their L values, 10 and
        /// 220, differ by 210, which is the W value of 200 plus 10.
        /// </summary>
        [ObservableProperty] private double _brakeFlash2T = 10, _brakeFlash2L = 220, _brakeFlash2W = 200, _brakeFlash2H = 150;
        /// <summary>
        /// BrakeDistance, BrakeDistance2, FuelSaveDistance and Fuel continue that row at T 10, with
        /// L values 430, 530, 630 and 730. Each step is 100, the preceding 90 W value plus 10.
        /// </summary>
        [ObservableProperty] private double _brakeDistanceT = 10, _brakeDistanceL = 430, _brakeDistanceW = 90, _brakeDistanceH = 220;
        [ObservableProperty] private double _brakeDistance2T = 10, _brakeDistance2L = 530, _brakeDistance2W = 90, _brakeDistance2H = 220;
        [ObservableProperty] private double _cornerBrakePreviewT = 300, _cornerBrakePreviewL = 900, _cornerBrakePreviewW = 260, _cornerBrakePreviewH = 150;
        [ObservableProperty] private double _fuelSaveDistanceT = 10, _fuelSaveDistanceL = 630, _fuelSaveDistanceW = 90, _fuelSaveDistanceH = 220;
        [ObservableProperty] private double _fuelT = 10, _fuelL = 730, _fuelW = 220, _fuelH = 260;
        [ObservableProperty] private double _steerDiffT = 700, _steerDiffL = 800, _steerDiffW = 300, _steerDiffH = 90;
        
        [ObservableProperty] private int _steerDistanceWindow = 150;
        [ObservableProperty] private double _steerZoom = 1.0;
        [ObservableProperty] private double _steerLivePosPct = 0.20;
        [ObservableProperty] private double _rotationDiffT = 700, _rotationDiffL = 1150, _rotationDiffW = 150, _rotationDiffH = 170;
        
        [ObservableProperty] private string _colorRotationDiff = "#39C5FF";
        [ObservableProperty] private string _colorRotationDiffRef = "#FFFFFF";
        
        /// <summary>
        /// These two colors are written with eight hex digits, unlike the six-digit colors
        /// elsewhere in this class.
        /// </summary>
        [ObservableProperty] private string _colorLineDiffRef = "#FFFFFFFF"; 
        [ObservableProperty] private string _colorLineDiffLive = "#FF00E5FF"; 
        
        [ObservableProperty] private double _lineDiffT = 200, _lineDiffL = 800, _lineDiffW = 340, _lineDiffH = 70;
        [ObservableProperty] private float _statsExitDistanceMeters = 40.0f;
        [ObservableProperty] private float _cornerDeltaExitDistanceMeters = 40.0f;

        [ObservableProperty] private string _telemetryFolderPath = "";       

        [ObservableProperty] private bool _recordOpponentLaps = true;
        [ObservableProperty] private int  _opponentSampleRateHz = 10;
        [ObservableProperty] private bool _recordOnlySameCarClass = true;
        /// <summary>
        /// The generated FavoriteDriverIds property raises PropertyChanged only when a different
        /// list is assigned. Adding or removing IDs in the existing list raises no notification.
        /// Each new AppSettings starts with its own empty list.
        /// </summary>
        [ObservableProperty] private List<long> _favoriteDriverIds = new List<long>();
    }
}
