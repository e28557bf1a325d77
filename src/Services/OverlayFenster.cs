/*
 * Maps each catalog key to one switch action and sends open and close requests through
 * WindowManager. Each dictionary entry fixes the window type, the slot and the geometry prefix,
 * and hands a factory to the generic Schalte. Schalte either closes by type and slot, or opens the
 * window and then applies the lock state. A new overlay needs both a catalog entry and an entry
 * here with the same key.
 */
using System;
using System.Collections.Generic;
using System.Windows;
using PaceMateApp.Models;
using PaceMateApp.Utils;
using PaceMateApp.ViewModels;

namespace PaceMateApp.Services;

/// <summary>
/// Opens and closes the overlay window of each catalog entry: opened through WindowManager with
/// a new view model as DataContext and its geometry bound to the settings, closed again (the
/// view model is then disposed by WindowManager).
/// </summary>
public static class OverlayFenster
{
    /// <summary>
    /// Keys must match the OverlayCatalog keys exactly; the dictionary's default string comparer is
    /// case-sensitive. Each of the two brake window types appears twice, at slots 0 and 1, and that
    /// slot is the only thing that tells the two windows apart in WindowManager.
    /// </summary>
    private static readonly Dictionary<string, Action<bool, bool>> _schalter = new()
    {
        ["Telemetry"] = (an, g) => Schalte(an, g, 0, "Telemetry", () => new TelemetryWindow { DataContext = new GraphViewModel() }),
        ["Delta"] = (an, g) => Schalte(an, g, 0, "Delta", () => new DeltaWindow { DataContext = new DeltaViewModel() }),
        ["DeltaHistory"] = (an, g) => Schalte(an, g, 0, "DeltaHistory", () => new DeltaHistoryWindow { DataContext = new DeltaHistoryViewModel() }),
        ["SpeedDiff"] = (an, g) => Schalte(an, g, 0, "SpeedDiff", () => new SpeedDiffWindow { DataContext = new SpeedDiffViewModel() }),
        ["Stats"] = (an, g) => Schalte(an, g, 0, "Stats", () => new StatsWindow { DataContext = new StatsViewModel() }),
        ["GForce"] = (an, g) => Schalte(an, g, 0, "GForce", () => new GForceWindow { DataContext = new GForceViewModel() }),
        ["GForceCircle"] = (an, g) => Schalte(an, g, 0, "GForceCircle", () => new GForceCircleWindow { DataContext = new GForceCircleViewModel() }),
        // The brake windows bind their geometry themselves, by slot.
        ["BrakeFlash"] = (an, g) => Schalte(an, g, 0, null, () => new BrakeFlashWindow(0) { DataContext = new BrakeFlashViewModel() }),
        ["BrakeFlash2"] = (an, g) => Schalte(an, g, 1, null, () => new BrakeFlashWindow(1) { DataContext = new BrakeFlashViewModel() }),
        ["BrakeDistance"] = (an, g) => Schalte(an, g, 0, null, () => new BrakeDistanceWindow(0) { DataContext = new BrakeDistanceViewModel() }),
        ["BrakeDistance2"] = (an, g) => Schalte(an, g, 1, null, () => new BrakeDistanceWindow(1) { DataContext = new BrakeDistanceViewModel() }),
        ["SteerDiff"] = (an, g) => Schalte(an, g, 0, "SteerDiff", () => new SteerDiffWindow { DataContext = new SteerDiffViewModel() }),
        ["LineDiff"] = (an, g) => Schalte(an, g, 0, "LineDiff", () => new LineDiffWindow { DataContext = new LineDiffViewModel() }),
        ["CornerDelta"] = (an, g) => Schalte(an, g, 0, "CornerDelta", () => new CornerDeltaWindow { DataContext = new CornerDeltaViewModel() }),
        ["CornerBrakePreview"] = (an, g) => Schalte(an, g, 0, "CornerBrakePreview", () => new CornerBrakePreviewWindow { DataContext = new CornerBrakePreviewViewModel() }),
        ["FuelSaveDistance"] = (an, g) => Schalte(an, g, 0, "FuelSaveDistance", () => new FuelSaveDistanceWindow { DataContext = new FuelSaveDistanceViewModel() }),
        ["Fuel"] = (an, g) => Schalte(an, g, 0, "Fuel", () => new FuelWindow { DataContext = new FuelViewModel() }),
    };

    /// <summary>Opens (<paramref name="an"/>) or closes the overlay of <paramref name="d"/>.</summary>
    /// <param name="gesperrt">Overlays are locked: a newly opened window lets clicks through.</param>
    public static void Setze(OverlayDescriptor d, bool an, bool gesperrt)
    {
        // An unknown key only logs a warning. Nothing opens or closes, and no exception reaches
        // the caller.
        if (_schalter.TryGetValue(d.Key, out var schalte)) schalte(an, gesperrt);
        else Log.Warn($"[OverlayFenster] Kein Fenster zu '{d.Key}'.");
    }

    /// <summary>
    /// T comes from the factory's return type. Closing therefore looks up the same window type the
    /// factory would create, at the given slot.
    /// </summary>
    private static void Schalte<T>(bool an, bool gesperrt, int slot, string? geometrie, Func<T> erzeuge)
        where T : Window, IOverlayWindow
    {
        if (!an)
        {
            WindowManager.Instance.CloseWindow<T>(slot);
            return;
        }
        var fenster = WindowManager.Instance.ShowWindow(slot, () =>
        {
            var neu = erzeuge();
            // The binding is made inside the factory, so it applies only to a window built here.
            // At slot 0 the prefix stays as is, so Delta binds DeltaT, DeltaL, DeltaW and DeltaH.
            if (geometrie != null) OverlayGeometry.Bind(neu, geometrie, slot);
            return neu;
        });
        // Runs on every open request with the current lock state, whether gesperrt is true or
        // false. The close path returns earlier and leaves click-through untouched.
        Win32Helper.SetClickThrough(fenster, gesperrt);
    }
}
