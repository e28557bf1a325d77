/*
 * Overlay window with no logic beyond loading its markup.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class CornerDeltaWindow : Window, IOverlayWindow
{
    public CornerDeltaWindow() => InitializeComponent();
}
