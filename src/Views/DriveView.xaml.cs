using System.Windows.Controls;

namespace PaceMateApp.Views;

public partial class DriveView : UserControl
{
    /// <summary>
    /// The overlays with their switches and settings rows; the DataContext is the MainViewModel.
    /// </summary>
    public DriveView()
    {
        InitializeComponent();
    }
}
