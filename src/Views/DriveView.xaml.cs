using System.Windows.Controls;

namespace PaceMateApp.Views;

public partial class DriveView : UserControl
{
    /// <summary>
    /// Placeholder view with an empty grid.
    /// </summary>
    public DriveView()
    {
        InitializeComponent();
    }
}
