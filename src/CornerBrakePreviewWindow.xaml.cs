/*
 * Overlay window that hands each new size, floored at 10 per side, to its corner-brake preview
 * view model.
 */
using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class CornerBrakePreviewWindow : Window, IOverlayWindow
{
    public CornerBrakePreviewWindow() => InitializeComponent();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // The values are set later via the dispatcher rather than inside the size event; without
        // that view model the resize is ignored.
        if (DataContext is PaceMateApp.ViewModels.CornerBrakePreviewViewModel vm)
            Application.Current.Dispatcher.BeginInvoke(new Action(() => { vm.WindowWidth = Math.Max(10, e.NewSize.Width); vm.WindowHeight = Math.Max(10, e.NewSize.Height); }));
    }
}
