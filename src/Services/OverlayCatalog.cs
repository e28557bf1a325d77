/*
 * Builds the overlay list once, on first use of the class, and keeps it read-only. Small factory
 * methods fill each SettingDescriptor with its kind and only the slider, toggle, color or metric
 * fields that kind needs. Overlay then joins a key, its on/off setting, its geometry prefix,
 * whether it needs a reference lap and its rows. Most property names come from nameof on
 * AppSettings, so renaming such a setting fails to compile. The Key of each entry is what
 * OverlayFenster looks up to open the matching window.
 */
using System.Collections.Generic;
using PaceMateApp.Models;

namespace PaceMateApp.Services;

/// <summary>
/// Every overlay that has a view model: its on/off setting, the prefix of its saved geometry
/// (<c>{prefix}T/L/W/H</c>) and the settings rows its view model reads. The main window builds
/// its switches and rows, the overlay windows and the layout editor from this list.
/// </summary>
public static class OverlayCatalog
{
    /// <summary>
    /// Opacity slider of every overlay. It runs from SettingsManager.MinDeckkraft to 1.0 in steps
    /// of 0.05, and the format 0% multiplies by 100, so 0.85 shows as 85%.
    /// </summary>
    private static SettingDescriptor Deckkraft(string property) =>
        new() { Kind = SettingKind.Slider, PropertyName = property, LabelKey = "Txt_SetOpacity", Min = SettingsManager.MinDeckkraft, Max = 1.0, Step = 0.05, Format = "0%" };

    /// <summary>
    /// General slider row. The unit defaults to an empty string, so rows such as zoom or percentage
    /// sliders get no unit suffix.
    /// </summary>
    private static SettingDescriptor Regler(string property, string labelKey, double min, double max, double step, string format, string unit = "") =>
        new() { Kind = SettingKind.Slider, PropertyName = property, LabelKey = labelKey, Min = min, Max = max, Step = step, Format = format, Unit = unit };

    /// <summary>
    /// Toggle row for a bool setting. Only kind, property and label are set; every other descriptor
    /// field keeps its default.
    /// </summary>
    private static SettingDescriptor Schalter(string property, string labelKey) =>
        new() { Kind = SettingKind.Toggle, PropertyName = property, LabelKey = labelKey };

    /// <summary>
    /// Color row. Like a toggle, it sets only kind, property and label.
    /// </summary>
    private static SettingDescriptor Farbe(string property, string labelKey) =>
        new() { Kind = SettingKind.Color, PropertyName = property, LabelKey = labelKey };

    /// <summary>
    /// Metric row of the telemetry graph. Its four property names are built as strings from the
    /// channel, not with nameof. For channel Speed they are GraphShowSpeed and GraphColorSpeed for
    /// the live line and GraphShowSpeedRef and GraphColorSpeedRef for the reference line.
    /// AppSettings must therefore keep properties with exactly these names, and the compiler does
    /// not catch a rename there.
    /// </summary>
    private static SettingDescriptor Messwert(string kanal, string labelKey) =>
        new()
        {
            Kind = SettingKind.MetricRow, LabelKey = labelKey,
            LiveFlagProperty = "GraphShow" + kanal, LiveColorProperty = "GraphColor" + kanal,
            RefFlagProperty = "GraphShow" + kanal + "Ref", RefColorProperty = "GraphColor" + kanal + "Ref",
        };

    /// <summary>
    /// Builds one catalog entry. The title's text key comes from the overlay key, so Delta reads
    /// Txt_OvlDelta. The rows array is stored as passed, so the shared arrays below end up as one
    /// array instance in two entries.
    /// </summary>
    private static OverlayDescriptor Overlay(string key, string flag, string geometrie, bool referenz, params SettingDescriptor[] rows) =>
        new()
        {
            Key = key, NameKey = "Txt_Ovl" + key, SettingsFlag = flag, GeometryPrefix = geometrie,
            NeedsReferenceLap = referenz, Settings = rows,
        };

    /// <summary>
    /// Rows shared by both brake flash slots. Both entries get this one array, so the two windows
    /// edit the same AppSettings properties: changing the opacity or the warning seconds in one
    /// changes them for the other. Static initializers run in textual order, so this field must
    /// stay above Alle; placed below it, Alle would capture null.
    /// </summary>
    private static readonly SettingDescriptor[] BremsFlash =
    {
        Deckkraft(nameof(AppSettings.OpacityBrakeFlash)),
        Schalter(nameof(AppSettings.WarnBrake), "Txt_SetWarnBrake"),
        Regler(nameof(AppSettings.YellowWarningSeconds), "Txt_SetYellowSeconds", 0, 5, 0.1, "0.0", "s"),
        Regler(nameof(AppSettings.OrangeWarningSeconds), "Txt_SetOrangeSeconds", 0, 5, 0.1, "0.0", "s"),
        Farbe(nameof(AppSettings.ColorYellow), "Txt_SetColorYellow"),
        Farbe(nameof(AppSettings.ColorOrange), "Txt_SetColorOrange"),
        Farbe(nameof(AppSettings.ColorBrakePro), "Txt_SetColorBrakeRef"),
        Farbe(nameof(AppSettings.ColorBrakeUser), "Txt_SetColorBrakeOwn"),
        Farbe(nameof(AppSettings.ColorThrottlePro), "Txt_SetColorThrottleRef"),
        Farbe(nameof(AppSettings.ColorThrottleUser), "Txt_SetColorThrottleOwn"),
    };

    /// <summary>
    /// Rows shared by both brake distance slots. The same sharing and ordering rule as BremsFlash
    /// applies.
    /// </summary>
    private static readonly SettingDescriptor[] BremsAbstand =
    {
        Deckkraft(nameof(AppSettings.OpacityBrakeDistance)),
        Regler(nameof(AppSettings.BrakeDistanceWarnMeters), "Txt_SetWarnMeters", 10, 300, 5, "0", "m"),
        Farbe(nameof(AppSettings.ColorBrakeDistanceWarn), "Txt_SetColorWarn"),
    };

    /// <summary>
    /// Each GeometryPrefix names the settings directly. BrakeFlash2 points at BrakeFlash2T/L/W/H,
    /// the same names OverlayGeometry.Bind derives from prefix BrakeFlash at slot 1. Some settings
    /// sit in more than one overlay: MaxLateralG is in both g-force overlays and
    /// ShowFullThrottleCorners is in Stats and CornerDelta, so one control moves both. Only GForce,
    /// GForceCircle and Fuel pass false for the reference-lap flag.
    /// </summary>
    public static IReadOnlyList<OverlayDescriptor> Alle { get; } = new[]
    {
        Overlay("Telemetry", nameof(AppSettings.ShowTelemetry), "Telemetry", true,
            Deckkraft(nameof(AppSettings.OpacityTelemetry)),
            Regler(nameof(AppSettings.OpacityGraphRef), "Txt_SetOpacityRef", 0, 1, 0.05, "0%"),
            Regler(nameof(AppSettings.GraphDistanceWindow), "Txt_SetDistanceWindow", 100, 2000, 50, "0", "m"),
            Regler(nameof(AppSettings.GraphLivePosPct), "Txt_SetLivePos", 0.1, 0.9, 0.05, "0%"),
            Regler(nameof(AppSettings.GraphZoom), "Txt_SetZoom", 0.5, 4, 0.1, "0.0x"),
            Schalter(nameof(AppSettings.GraphCombineLines), "Txt_SetCombineLines"),
            new SettingDescriptor { Kind = SettingKind.MetricHeader, LabelKey = "Txt_SetChannels" },
            Messwert("Speed", "Txt_SetSpeed"),
            Messwert("Throttle", "Txt_SetThrottle"),
            Messwert("Brake", "Txt_SetBrake"),
            Messwert("Steer", "Txt_SetSteering")),
        Overlay("Delta", nameof(AppSettings.ShowDelta), "Delta", true,
            Deckkraft(nameof(AppSettings.OpacityDelta))),
        Overlay("DeltaHistory", nameof(AppSettings.ShowDeltaHistory), "DeltaHistory", true,
            Deckkraft(nameof(AppSettings.OpacityDeltaHistory))),
        Overlay("SpeedDiff", nameof(AppSettings.ShowSpeedDiffWindow), "SpeedDiff", true,
            Deckkraft(nameof(AppSettings.OpacitySpeedDiff))),
        Overlay("Stats", nameof(AppSettings.ShowStats), "Stats", true,
            Deckkraft(nameof(AppSettings.OpacityStats)),
            Schalter(nameof(AppSettings.StatsHorizontal), "Txt_SetHorizontal"),
            Schalter(nameof(AppSettings.ShowFullThrottleCorners), "Txt_SetFullThrottleCorners"),
            Regler(nameof(AppSettings.StatsExitDistanceMeters), "Txt_SetExitMeters", 10, 150, 5, "0", "m")),
        Overlay("GForce", nameof(AppSettings.ShowGForce), "GForce", false,
            Deckkraft(nameof(AppSettings.OpacityGForce)),
            Regler(nameof(AppSettings.MaxLateralG), "Txt_SetMaxG", 1, 6, 0.1, "0.0", "g")),
        Overlay("GForceCircle", nameof(AppSettings.ShowGForceCircle), "GForceCircle", false,
            Deckkraft(nameof(AppSettings.OpacityGForceCircle)),
            Regler(nameof(AppSettings.MaxLateralG), "Txt_SetMaxG", 1, 6, 0.1, "0.0", "g")),
        Overlay("BrakeFlash", nameof(AppSettings.ShowBrake), "BrakeFlash", true, BremsFlash),
        Overlay("BrakeFlash2", nameof(AppSettings.ShowBrake2), "BrakeFlash2", true, BremsFlash),
        Overlay("BrakeDistance", nameof(AppSettings.ShowBrakeDistance), "BrakeDistance", true, BremsAbstand),
        Overlay("BrakeDistance2", nameof(AppSettings.ShowBrakeDistance2), "BrakeDistance2", true, BremsAbstand),
        Overlay("SteerDiff", nameof(AppSettings.ShowSteerDiffWindow), "SteerDiff", true,
            Deckkraft(nameof(AppSettings.OpacitySteerDiff)),
            Regler(nameof(AppSettings.SteerDistanceWindow), "Txt_SetDistanceWindow", 50, 500, 10, "0", "m"),
            Regler(nameof(AppSettings.SteerLivePosPct), "Txt_SetLivePos", 0, 1, 0.05, "0%"),
            Regler(nameof(AppSettings.SteerZoom), "Txt_SetZoom", 0.5, 4, 0.1, "0.0x"),
            Farbe(nameof(AppSettings.ColorSteerUser), "Txt_SetColorOwn"),
            Farbe(nameof(AppSettings.ColorSteerPro), "Txt_SetColorRef")),
        Overlay("LineDiff", nameof(AppSettings.ShowLineDiffWindow), "LineDiff", true,
            Deckkraft(nameof(AppSettings.OpacityLineDiff)),
            Schalter(nameof(AppSettings.LineDiffShowCarWidth), "Txt_SetShowCarWidth"),
            Regler(nameof(AppSettings.LineDiffCarWidthOverride), "Txt_SetCarWidth", 0, 3, 0.05, "0.00", "m"),
            Farbe(nameof(AppSettings.ColorLineDiffLive), "Txt_SetColorOwn"),
            Farbe(nameof(AppSettings.ColorLineDiffRef), "Txt_SetColorRef")),
        Overlay("CornerDelta", nameof(AppSettings.ShowCornerDelta), "CornerDelta", true,
            Deckkraft(nameof(AppSettings.OpacityCornerDelta)),
            Schalter(nameof(AppSettings.ShowFullThrottleCorners), "Txt_SetFullThrottleCorners"),
            Regler(nameof(AppSettings.CornerDeltaExitDistanceMeters), "Txt_SetExitMeters", 10, 150, 5, "0", "m")),
        Overlay("CornerBrakePreview", nameof(AppSettings.ShowCornerBrakePreview), "CornerBrakePreview", true,
            Deckkraft(nameof(AppSettings.OpacityCornerBrakePreview)),
            Regler(nameof(AppSettings.CornerBrakePreviewMarginMeters), "Txt_SetMarginMeters", 0, 200, 5, "0", "m"),
            Schalter(nameof(AppSettings.CornerBrakePreviewSoftTransition), "Txt_SetSoftTransition"),
            Farbe(nameof(AppSettings.CornerBrakePreviewColorOwn), "Txt_SetColorOwn"),
            Farbe(nameof(AppSettings.CornerBrakePreviewColorRef), "Txt_SetColorRef")),
        Overlay("FuelSaveDistance", nameof(AppSettings.ShowFuelSaveDistance), "FuelSaveDistance", true,
            Deckkraft(nameof(AppSettings.OpacityFuelSaveDistance)),
            Regler(nameof(AppSettings.FuelSaveWarnMeters), "Txt_SetWarnMeters", 10, 300, 5, "0", "m"),
            Regler(nameof(AppSettings.FuelSaveMinCoastMeters), "Txt_SetMinCoastMeters", 10, 300, 5, "0", "m"),
            Farbe(nameof(AppSettings.ColorFuelSaveWarn), "Txt_SetColorWarn")),
        Overlay("Fuel", nameof(AppSettings.ShowFuel), "Fuel", false,
            Deckkraft(nameof(AppSettings.OpacityFuel)),
            Regler(nameof(AppSettings.FuelTargetLitersPerLap), "Txt_SetFuelTarget", 0.5, 10, 0.1, "0.0", "l")),
    };
}
