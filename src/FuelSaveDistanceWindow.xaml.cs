/*
 * Fuel-save overlay that passes its current height on to its view model.
 */
using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class FuelSaveDistanceWindow : Window, IOverlayWindow
{
    public FuelSaveDistanceWindow() => InitializeComponent();

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // Does nothing until the view model is set. The height is applied later and clamped to at
        // least 10.
        if (DataContext is PaceMateApp.ViewModels.FuelSaveDistanceViewModel vm)
            Application.Current.Dispatcher.BeginInvoke(new Action(() => 
            { 
                vm.WindowHeight = Math.Max(10, e.NewSize.Height); 
            }));
    }
}
