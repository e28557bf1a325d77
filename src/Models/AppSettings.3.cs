using CommunityToolkit.Mvvm.ComponentModel;

namespace PaceMateApp.Models;

public partial class AppSettings : ObservableObject
{
    /// <summary>
    /// The toolkit generates a public property with change notification from each underscore field,
    /// so the class must stay partial and the field names keep their prefix.
    /// </summary>
    [ObservableProperty] private float _fuelSaveMinCoastMeters = 120.0f;
    [ObservableProperty] private string _colorFuelSaveWarn = "#00F3FF"; // Cyan

    // --- 燃料管理モード ---
    [ObservableProperty] private FuelReferenceMode _fuelReferenceMode = FuelReferenceMode.BEST_LAP;
    [ObservableProperty] private float _fuelTargetLitersPerLap = 2.5f;

    // Graph
    [ObservableProperty] private int _graphDistanceWindow = 50;
    [ObservableProperty] private double _graphLivePosPct = 50.0;
    [ObservableProperty] private double _opacityGraphRef = 0.8;
    [ObservableProperty] private double _graphZoom = 1.0;
    [ObservableProperty] private bool _graphCombineLines = false;
    /// <summary>
    /// The attribute applies to every field in a multi-field declaration, so this line yields three
    /// separate properties.
    /// </summary>
    [ObservableProperty] private bool _graphShowSpeed = true, _graphShowThrottle = true, _graphShowBrake = true;
    [ObservableProperty] private bool _graphShowSteer = false;
    [ObservableProperty] private bool _graphShowSpeedRef = true, _graphShowThrottleRef = true, _graphShowBrakeRef = true, _graphShowSteerRef = false;
    [ObservableProperty] private string _graphColorSpeed = "#00FFFF";
    [ObservableProperty] private string _graphColorThrottle = "#00FF00";
    [ObservableProperty] private string _graphColorBrake = "#FF0000";
    [ObservableProperty] private string _graphColorSteer = "#FF00FF";
    /// <summary>
    /// Reference colours default to the same values as the live channels above.
    /// </summary>
    [ObservableProperty] private string _graphColorSpeedRef = "#00FFFF";
    [ObservableProperty] private string _graphColorThrottleRef = "#00FF00";
    [ObservableProperty] private string _graphColorBrakeRef = "#FF0000";
    [ObservableProperty] private string _graphColorSteerRef = "#FF00FF";

    // Other
    [ObservableProperty] private string _colorSteerUser = "#FF00FF";
    [ObservableProperty] private string _colorSteerPro = "#00FFFF";
    [ObservableProperty] private float _maxLateralG = 1.8f;

    [ObservableProperty] private bool _statsHorizontal = false;

    // ★追加: メインウィンドウのゲージ座標
    [ObservableProperty] private double _mainT = 100, _mainL = 100, _mainW = 650, _mainH = 250;
    [ObservableProperty] private bool _mainMaximized = false;

    // ★追加: テレメトリ小窓の座標
    [ObservableProperty] private double _telemetryT = 100, _telemetryL = 100;
}
