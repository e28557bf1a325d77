using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;

#nullable enable

namespace PaceMateApp.ViewModels;

public sealed partial class MetricHeaderViewModel : SettingRowViewModel
{
    [ObservableProperty] private string _liveColumn = "";
    [ObservableProperty] private string _refColumn  = "";

    public MetricHeaderViewModel(SettingDescriptor d, AppSettings s) : base(d, s) => OnValueChangedExternally();

    protected override void OnValueChangedExternally()
    {
        // Column titles are set when built and refreshed on each external change (a language change).
        LiveColumn = Res("Txt_Live", "Live");
        RefColumn  = Res("Txt_Ref",  "Reference");
    }
}
