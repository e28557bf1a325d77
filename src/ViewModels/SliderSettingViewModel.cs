/*
 * The slider works in double for every numeric type: values are read through reflection and
 * converted, and writes are clamped, snapped and converted back to the property's own type.
 */
using System;
using System.Globalization;
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>
/// A slider bound to a numeric setting (double, float or int), with its value shown in the
/// descriptor's format and unit.
/// </summary>
public sealed class SliderSettingViewModel : SettingRowViewModel
{
    public SliderSettingViewModel(SettingDescriptor d, AppSettings s) : base(d, s) { }

    public double Value
    {
        get => Property == null ? 0 : Convert.ToDouble(Property.GetValue(Settings), CultureInfo.InvariantCulture);
        set
        {
            if (Property == null) return;
            double wert = Math.Clamp(value, Descriptor.Min, Descriptor.Max);
            // Snaps to steps counted from Min, not from zero: with Min 0, Step 0.5 and 1.3, (1.3 -
            // 0) / 0.5 is 2.6, which rounds to 3, giving 1.5.
            if (Descriptor.Step > 0)
                wert = Descriptor.Min + Math.Round((wert - Descriptor.Min) / Descriptor.Step) * Descriptor.Step;
            Property.SetValue(Settings, Convert.ChangeType(wert, Property.PropertyType, CultureInfo.InvariantCulture));
        }
    }

    public string ValueText =>
        Value.ToString(string.IsNullOrEmpty(Descriptor.Format) ? "0.##" : Descriptor.Format, CultureInfo.CurrentCulture)
        + (string.IsNullOrEmpty(Descriptor.Unit) ? "" : " " + Descriptor.Unit);

    /// <summary>
    /// Both are raised, so the shown text follows a value set elsewhere.
    /// </summary>
    protected override void OnValueChangedExternally()
    {
        OnPropertyChanged(nameof(Value));
        OnPropertyChanged(nameof(ValueText));
    }
}
