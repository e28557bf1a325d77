/*
 * Overlay window whose code only loads its markup.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class DeltaHistoryWindow : Window, IOverlayWindow
{
    public DeltaHistoryWindow() => InitializeComponent();
}
