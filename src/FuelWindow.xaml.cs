/*
 * Overlay window whose code only loads its markup.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class FuelWindow : Window, IOverlayWindow
{
    public FuelWindow() => InitializeComponent();
}
