using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class DeltaWindow : Window, IOverlayWindow
{
    /// <summary>
    /// Code-behind is empty; all display logic comes through bindings on the DataContext.
    /// </summary>
    public DeltaWindow() => InitializeComponent();
}

public partial class DeltaHistoryWindow : Window, IOverlayWindow
{
    public DeltaHistoryWindow() => InitializeComponent();
}

public partial class FuelWindow : Window, IOverlayWindow
{
    public FuelWindow() => InitializeComponent();
}
