using System;
using System.Collections.Generic;
using System.Linq;
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>
/// One overlay in the main window's list: its on/off switch (the overlay's Show* setting) and
/// the rows of its settings, one row view model per descriptor kind.
/// </summary>
public sealed class OverlaySettingsViewModel : IDisposable
{
    public OverlayDescriptor Descriptor { get; }
    public ToggleSettingViewModel Schalter { get; }
    public IReadOnlyList<SettingRowViewModel> Zeilen { get; }

    /// <param name="farbeWaehlen">Opens the colour picker for the named settings property.</param>
    public OverlaySettingsViewModel(OverlayDescriptor descriptor, AppSettings settings, Action<string> farbeWaehlen)
    {
        Descriptor = descriptor;
        Schalter = new ToggleSettingViewModel(
            new SettingDescriptor { Kind = SettingKind.Toggle, PropertyName = descriptor.SettingsFlag, LabelKey = descriptor.NameKey }, settings);
        Zeilen = descriptor.Settings.Select(d => ErzeugeZeile(d, settings, farbeWaehlen)).ToList();
    }

    private static SettingRowViewModel ErzeugeZeile(SettingDescriptor d, AppSettings s, Action<string> farbeWaehlen) => d.Kind switch
    {
        SettingKind.Toggle => new ToggleSettingViewModel(d, s),
        SettingKind.Slider => new SliderSettingViewModel(d, s),
        SettingKind.Color => new ColorSettingViewModel(d, s, farbeWaehlen),
        SettingKind.MetricHeader => new MetricHeaderViewModel(d, s),
        SettingKind.MetricRow => new MetricRowViewModel(d, s, farbeWaehlen),
        _ => new LabelSettingViewModel(d, s),
    };

    public void Dispose()
    {
        Schalter.Dispose();
        foreach (var zeile in Zeilen) zeile.Dispose();
    }
}
