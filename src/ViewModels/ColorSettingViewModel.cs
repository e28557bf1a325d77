/*
 * Shows one colour setting as its stored hex string and as a brush, and passes the setting's
 * property name to the supplied picker callback when the Pick command runs. After an external
 * change it raises change notifications for both values so bindings read them again.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PaceMateApp.Models;
using PaceMateApp.Utils;

#nullable enable

namespace PaceMateApp.ViewModels;

public sealed partial class ColorSettingViewModel : SettingRowViewModel
{
    private readonly System.Action<string> _pick;

    public ColorSettingViewModel(SettingDescriptor d, AppSettings s, System.Action<string> pick)
        : base(d, s) => _pick = pick;

    /// <summary>
    /// Empty when there is no property or the stored value is not a string.
    /// </summary>
    public string Hex => Property?.GetValue(Settings) as string ?? "";

    public Brush Swatch
    {
        get
        {
            // Text the converter cannot parse falls back to a transparent swatch instead of
            // throwing from the getter.
            try
            {
                var h = Hex;
                return string.IsNullOrWhiteSpace(h) ? Brushes.Transparent
                    : BrushCache.Frozen((Color)ColorConverter.ConvertFromString(h));
            }
            catch { return Brushes.Transparent; }
        }
    }

    [RelayCommand]
    private void Pick() => _pick?.Invoke(Descriptor.PropertyName);

    protected override void OnValueChangedExternally()
    { OnPropertyChanged(nameof(Hex)); OnPropertyChanged(nameof(Swatch)); }
}
