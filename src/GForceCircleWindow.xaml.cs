/*
 * Overlay window that copies each new size, at least 10 per side, into its g-force circle view
 * model.
 */
using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class GForceCircleWindow : Window, IOverlayWindow
{
    public GForceCircleWindow() => InitializeComponent();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is PaceMateApp.ViewModels.GForceCircleViewModel vm)
        {
            // The values are queued on the dispatcher, not set inside the size event; with another
            // data context nothing happens.
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                vm.WindowWidth = Math.Max(10, e.NewSize.Width);
                vm.WindowHeight = Math.Max(10, e.NewSize.Height);
            }));
        }
    }
}
