using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

/// <summary>A section heading or an info line; it shows only its label.</summary>
public sealed class LabelSettingViewModel : SettingRowViewModel
{
    public LabelSettingViewModel(SettingDescriptor d, AppSettings s) : base(d, s) { }
}
