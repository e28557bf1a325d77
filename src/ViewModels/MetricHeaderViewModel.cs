using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

public sealed partial class MetricHeaderViewModel : SettingRowViewModel
{
    [ObservableProperty] private string _liveColumn = "";
    [ObservableProperty] private string _refColumn  = "";

    public MetricHeaderViewModel(SettingDescriptor d, AppSettings s) : base(d, s) { }

    protected override void OnValueChangedExternally()
    {
        // Column titles are refreshed here rather than in the constructor, so they stay empty
        // until the base raises an external change.
        LiveColumn = Res("Txt_Live", "Live");
        RefColumn  = Res("Txt_Ref",  "Reference");
    }
}
