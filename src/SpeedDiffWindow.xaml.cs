/*
 * WPF window implementing IOverlayWindow; its constructor only loads the layout defined in its
 * XAML.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class SpeedDiffWindow : Window, IOverlayWindow
{
    public SpeedDiffWindow() => InitializeComponent();
}
