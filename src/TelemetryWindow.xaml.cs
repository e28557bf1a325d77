using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

/// <summary>
/// Hosts the telemetry graph; the GraphControl inside passes its own size to the view model.
/// </summary>
public partial class TelemetryWindow : Window, IOverlayWindow
{
    public TelemetryWindow() => InitializeComponent();
}
