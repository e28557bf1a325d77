using System.Windows;
using System.Windows.Data;

namespace PaceMateApp.Services;

/// <summary>
/// Ties an overlay window's position and size to its settings, both ways: a saved geometry
/// places the window, and moving or resizing it writes the settings back.
/// </summary>
public static class OverlayGeometry
{
    /// <summary>
    /// Binds Top/Left/Width/Height to the AppSettings properties <c>{prefix}T/L/W/H</c>; slot 1
    /// and up use <c>{prefix}{slot+1}T...</c> (e.g. BrakeFlash2T).
    /// </summary>
    public static void Bind(Window window, string prefix, int slot)
    {
        var settings = SettingsManager.Instance.Current;
        string stamm = slot > 0 ? prefix + (slot + 1) : prefix;
        Binde(window, Window.TopProperty, settings, stamm + "T");
        Binde(window, Window.LeftProperty, settings, stamm + "L");
        Binde(window, FrameworkElement.WidthProperty, settings, stamm + "W");
        Binde(window, FrameworkElement.HeightProperty, settings, stamm + "H");
    }

    private static void Binde(Window window, DependencyProperty ziel, object settings, string name)
    {
        window.SetBinding(ziel, new Binding(name)
        {
            Source = settings,
            Mode = BindingMode.TwoWay,
            UpdateSourceTrigger = UpdateSourceTrigger.PropertyChanged,
        });
    }
}
