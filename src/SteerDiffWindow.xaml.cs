using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class SteerDiffWindow : Window, IOverlayWindow
{
    public SteerDiffWindow() => InitializeComponent();

    /// <summary>
    /// The traces are drawn in window pixels, so the size goes to the view model, floored at 10
    /// and deferred to leave the current layout pass.
    /// </summary>
    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        if (DataContext is PaceMateApp.ViewModels.SteerDiffViewModel vm)
        {
            Application.Current.Dispatcher.BeginInvoke(new Action(() =>
            {
                vm.WindowWidth = Math.Max(10, e.NewSize.Width);
                vm.WindowHeight = Math.Max(10, e.NewSize.Height);
            }));
        }
    }
}
