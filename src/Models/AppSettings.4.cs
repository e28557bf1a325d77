using CommunityToolkit.Mvvm.ComponentModel;
using System.Text.Json;

namespace PaceMateApp.Models
{
 // Represents user-configurable widget options persisted between sessions
    public partial class AppSettings : ObservableObject
 {
 // Telemetry bar widget rectangle
    [ObservableProperty]
    private double _telemetryW = 420;
    /// <summary>
    /// Each [ObservableProperty] field generates a public property (TelemetryH here) that raises
    /// PropertyChanged only when the assigned value differs, so setting the same number notifies
    /// nothing.
    /// </summary>
    [ObservableProperty]
    private double _telemetryH = 120;

    // Statistics widget rectangle
    [ObservableProperty]
    private double _statsT = 0; // top
    /// <summary>
    /// The generated property name drops the underscore and capitalises the first letter, so this
    /// becomes StatsL; renaming the field renames the property bindings use.
    /// </summary>
    [ObservableProperty]
    private double _statsL = 10; // left
    /// <summary>
    /// Values are plain doubles with no range check, so zero, negative or NaN sizes are stored and
    /// passed to bound views as given.
    /// </summary>
    [ObservableProperty]
    private double _statsW = 300; // width
    [ObservableProperty]
    private double _statsH = 160; // height

    // Delta widget rectangle
    [ObservableProperty]
    private double _deltaT = 0;
    /// <summary>
    /// Defaults of 0 for top and left place the widget at the origin until a saved value replaces
    /// them.
    /// </summary>
    [ObservableProperty]
    private double _deltaL = 0;
    [ObservableProperty]
    private double _deltaW = 280;
    [ObservableProperty]
    private double _deltaH = 170;

    // Delta history widget
    [ObservableProperty]
    private double _deltaHistoryT = 0;
    /// <summary>
    /// This widget alone defaults to a left offset of 400, beside a delta widget at 0 that is 280
    /// wide.
    /// </summary>
    [ObservableProperty]
    private double _deltaHistoryL = 400;
    [ObservableProperty]
    private double _deltaHistoryW = 150;
    [ObservableProperty]
    private double _deltaHistoryH = 100;
    // Corner Delta bar
    [ObservableProperty]
    private double _cornerDeltaT = 0;
    [ObservableProperty]
    private double _cornerDeltaL = 0;
    [ObservableProperty]
    private double _cornerDeltaW = 135;
    [ObservableProperty]
    private double _cornerDeltaH = 35;

    // Corner Speed Diff
    [ObservableProperty]
    private double _speedDiffT = 0;
    [ObservableProperty]
    private double _speedDiffL = 0;
    [ObservableProperty]
    private double _speedDiffW = 227;
    [ObservableProperty]
    private double _speedDiffH = 165;

    // Sectors widget
    [ObservableProperty]
    private double _sectorsT = 0;
    [ObservableProperty]
    private double _sectorsL = 0;
    [ObservableProperty]
    private double _sectorsW = 240;
    [ObservableProperty]
    private double _sectorsH = 160;

    // GForce widget
    [ObservableProperty]
    private double _gForceT = 0;
    [ObservableProperty]
    private double _gForceL = 0;
    [ObservableProperty]
    private double _gForceW = 200;
    [ObservableProperty]
    private double _gForceH = 200;

    // G-Force Circle widget
    [ObservableProperty]
    private double _gForceCircleT = 0;
    [ObservableProperty]
    private double _gForceCircleL = 0;
    [ObservableProperty]
    private double _gForceCircleW = 200;
    [ObservableProperty]
    private double _gForceCircleH = 200;

    // Brake Flash widget
    [ObservableProperty]
    private double _brakeFlashT = 0;
    [ObservableProperty]
    private double _brakeFlashL = 0;
    [ObservableProperty]
    private double _brakeFlashW = 200;
    [ObservableProperty]
    private double _brakeFlashH = 200;

    // Secondary brake flash instance
    [ObservableProperty]
    private double _brakeFlash2T = 0;
    }
}
