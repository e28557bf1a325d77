/*
 * Builds one metric row from four child rows, two toggles and two colour rows, each bound to its
 * own settings property named by the row's descriptor, and gives the same picker callback to both
 * colour rows. The row also exposes accessible names built from its label and resource text, and
 * disposes its children together with itself.
 */
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>One metric row: a Live and a Ref <b>cell</b>, each with its
/// own on/off and its own colour swatch.</summary>
public sealed class MetricRowViewModel : SettingRowViewModel
{
    public ToggleSettingViewModel LiveOn    { get; }
    public ColorSettingViewModel  LiveColor { get; }
    public ToggleSettingViewModel RefOn     { get; }
    public ColorSettingViewModel  RefColor  { get; }

    public MetricRowViewModel(SettingDescriptor d, AppSettings s, System.Action<string> pick) : base(d, s)
    {
        LiveOn    = new ToggleSettingViewModel(Sub(d.LiveFlagProperty, SettingKind.Toggle), s);
        LiveColor = new ColorSettingViewModel (Sub(d.LiveColorProperty, SettingKind.Color), s, pick);
        RefOn     = new ToggleSettingViewModel(Sub(d.RefFlagProperty,  SettingKind.Toggle), s);
        RefColor  = new ColorSettingViewModel (Sub(d.RefColorProperty,  SettingKind.Color), s, pick);
    }

    /// <summary>
    /// The child descriptors carry only a kind and a property name, which is all these child rows
    /// are given.
    /// </summary>
    private static SettingDescriptor Sub(string property, SettingKind kind) =>
        new() { Kind = kind, PropertyName = property };

    public override void Dispose()
    {
        base.Dispose();
        LiveOn.Dispose(); LiveColor.Dispose(); RefOn.Dispose(); RefColor.Dispose();
    }

    /// <summary>Accessible names for the four controls, so a screen reader knows what each is.</summary>
    public string LiveOnName    => Label + " " + Res("Txt_Live", "Live");
    public string LiveColorName => $"{Label} {Res("Txt_Live", "Live")} — {Res("Txt_Color", "colour")}";
    public string RefOnName     => Label + " " + Res("Txt_Ref",  "Reference");
    public string RefColorName  => $"{Label} {Res("Txt_Ref", "Reference")} — {Res("Txt_Color", "colour")}";

    /// <summary>
    /// Only the four accessible names are raised here; this method makes no call into the child
    /// rows.
    /// </summary>
    protected override void OnValueChangedExternally()
    {
        OnPropertyChanged(nameof(LiveOnName)); OnPropertyChanged(nameof(LiveColorName));
        OnPropertyChanged(nameof(RefOnName)); OnPropertyChanged(nameof(RefColorName));
    }
}
