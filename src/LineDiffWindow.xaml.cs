/*
 * Overlay window that passes each resize to its view model and turns the mouse wheel over the map
 * into zoom steps.
 */
using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class LineDiffWindow : Window, IOverlayWindow
{
    public LineDiffWindow() => InitializeComponent();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is PaceMateApp.ViewModels.LineDiffViewModel vm)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                vm.WindowWidth = Math.Max(10, e.NewSize.Width);
                vm.WindowHeight = Math.Max(10, e.NewSize.Height);
                // The canvas is the window less 20 wide and 68 high, e.g. 300×200 gives 280×132;
                // each value floors at 10.
                vm.CanvasWidth = Math.Max(10, e.NewSize.Width - 20);
                vm.CanvasHeight = Math.Max(10, e.NewSize.Height - 68);
            }));
        }
    }

    private void MapBorder_MouseWheel(object sender, System.Windows.Input.MouseWheelEventArgs e)
    {
        if (DataContext is PaceMateApp.ViewModels.LineDiffViewModel vm)
        {
            // Wheel up multiplies the zoom by 1.2, down by 0.8333 (about its inverse), so one step
            // up and one down nearly cancel.
            double factor = e.Delta > 0 ? 1.2 : 0.8333;
            // The zoom stays within 0.2 to 35, and the event is marked handled.
            vm.MapZoom = Math.Clamp(vm.MapZoom * factor, 0.2, 35);
            e.Handled = true;
        }
    }
}
