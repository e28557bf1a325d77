/*
 * Reads and writes its bool setting through reflection; a row without a bound property shows off
 * and ignores writes.
 */
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>An on/off switch bound to a bool setting.</summary>
public sealed class ToggleSettingViewModel : SettingRowViewModel
{
    public ToggleSettingViewModel(SettingDescriptor d, AppSettings s) : base(d, s) { }

    public bool Value
    {
        get => Property?.GetValue(Settings) is true;
        set => Property?.SetValue(Settings, value);
    }

    /// <summary>
    /// Also raised on a language change.
    /// </summary>
    protected override void OnValueChangedExternally() => OnPropertyChanged(nameof(Value));
}
