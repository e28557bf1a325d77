/*
 * Observable row holding a lap label, its delta text and a brush, which starts as DeltaSchneller
 * until it is assigned.
 */
using System.Windows.Media;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels
{
    public partial class DeltaHistoryRow : ObservableObject
    {
        [ObservableProperty]
        private string _lapLabel = "";

        [ObservableProperty]
        private string _deltaText = "";

        [ObservableProperty]
        private SolidColorBrush _deltaColor = BrushCache.DeltaSchneller;
    }
}
