using System.Windows.Controls;

namespace PaceMateApp.Views;

public partial class LapsView : UserControl
{
    /// <summary>
    /// Placeholder view with an empty grid.
    /// </summary>
    public LapsView()
    {
        InitializeComponent();
    }
}
