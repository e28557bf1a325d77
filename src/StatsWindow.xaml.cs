/*
 * WPF window implementing IOverlayWindow; its constructor just loads the layout defined in its
 * XAML.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class StatsWindow : Window, IOverlayWindow
{
    public StatsWindow() => InitializeComponent();
}
