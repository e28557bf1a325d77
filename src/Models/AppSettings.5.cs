using CommunityToolkit.Mvvm.ComponentModel;

namespace PaceMateApp.Models;

/// <summary>用户可调设置（对应 Config.json）</summary>
public partial class AppSettings : ObservableObject
{
    /// <summary>
    /// Widget settings come in groups named by suffix: T = top, L = left, W = width, H = height.
    /// This first group has no top value.
    /// </summary>
    [ObservableProperty] private double _brakeFlash2L = 40;
    [ObservableProperty] private double _brakeFlash2W = 60;
    [ObservableProperty] private double _brakeFlash2H = 80;

    [ObservableProperty] private double _brakeDistanceT = 100;
    [ObservableProperty] private double _brakeDistanceL = 30;
    [ObservableProperty] private double _brakeDistanceW = 60;
    [ObservableProperty] private double _brakeDistanceH = 90;

    /// <summary>
    /// Generated properties raise change notifications, so each edit reaches the bound overlay at
    /// once without manual refresh calls.
    /// </summary>
    [ObservableProperty] private double _brakeDistance2T = 2;
    [ObservableProperty] private double _brakeDistance2L = 10;
    [ObservableProperty] private double _brakeDistance2W = 40;
    [ObservableProperty] private double _brakeDistance2H = 80;

    [ObservableProperty] private double _cornerBrakePreviewT = 200;
    [ObservableProperty] private double _cornerBrakePreviewL = 30;
    [ObservableProperty] private double _cornerBrakePreviewW = 60;
    [ObservableProperty] private double _cornerBrakePreviewH = 90;

    [ObservableProperty] private double _fuelSaveDistanceT = 300;
    [ObservableProperty] private double _fuelSaveDistanceL = 300;
    [ObservableProperty] private double _fuelSaveDistanceW = 600;
    [ObservableProperty] private double _fuelSaveDistanceH = 900;

    /// <summary>
    /// Defaults are plain field initializers; values loaded from the config file replace them, and
    /// any key missing from the file keeps the value given here.
    /// </summary>
    [ObservableProperty] private double _fuelT = 230;
    [ObservableProperty] private double _fuelL = 200;
    [ObservableProperty] private double _fuelW = 80;
    [ObservableProperty] private double _fuelH = 50;

    [ObservableProperty] private double _steerDiffT = 50;
    [ObservableProperty] private double _steerDiffL = 180;
    [ObservableProperty] private double _steerDiffW = 230;
    [ObservableProperty] private double _steerDiffH = 270;

    /// <summary>前剩余米数窗口半宽（内部逆槽位模式专用）</summary>
    [ObservableProperty] private int _steerDistanceWindow = 10;
    /// <summary>
    /// 角度轴缩放倍率。SteerZoom ≥ 1 → 整条横条按比例放大（越大指针越灵敏）
    /// 最大偏差仍对应满宽；SteerZoom &lt; 1 → 满宽除以倍率（整条缩小）。
    /// </summary>
    [ObservableProperty] private double _steerZoom = 1.0;

    /// <summary>
    /// 实时指针位置：相对横条 [0,1]，0 = 滑块最左（＝理想方向），
    /// 1 = 滑块最右（＝最大偏差）。
    /// </summary>
    [ObservableProperty] private double _steerLivePosPct = 0.5;

    // ── RotationDiff ──────────────────────────────────────────────────────
    [ObservableProperty] private double _rotationDiffT = 200;
    /// <summary>
    /// Default width 130 and height 100 give the rotation widget a landscape shape, unlike the
    /// taller steering widget (230 × 270).
    /// </summary>
    [ObservableProperty] private double _rotationDiffL = 170;
    [ObservableProperty] private double _rotationDiffW = 130;
    [ObservableProperty] private double _rotationDiffH = 100;

    /// <summary>
    /// Colour strings use #AARRGGBB form, so the leading FF is full alpha; dropping it to six
    /// digits changes how the channels are read.
    /// </summary>
    [ObservableProperty] private string _colorRotationDiff    = "#FF40E0D0";  // 青绿（turquoise）
    [ObservableProperty] private string _colorRotationDiffRef = "#FFFFD700";  // 黄色（gold）

    // ── LineDiffRef（行车线外圈色）────────────────────────────────────────
    [ObservableProperty] private string _colorLineDiffRef = "#FFFF1493";      // 紫红（deep pink）
}
