using System.Windows;
using System.Windows.Controls;
using System.Windows.Controls.Primitives;
using PaceMateApp.ViewModels;

namespace PaceMateApp.Views;

/// <summary>
/// Layout editor: the overlays on a scaled picture of the screen; dragging a box moves its
/// overlay (the item writes the overlay's position settings).
/// </summary>
public partial class LayoutView : UserControl
{
    public LayoutView()
    {
        InitializeComponent();
        // The picture covers the whole desktop, so every overlay position has its place.
        Bildschirm.Width = SystemParameters.VirtualScreenWidth;
        Bildschirm.Height = SystemParameters.VirtualScreenHeight;
    }

    private void Verschieben(object sender, DragDeltaEventArgs e)
    {
        if ((sender as Thumb)?.DataContext is not LayoutItemViewModel item) return;
        item.X += e.HorizontalChange;
        item.Y += e.VerticalChange;
    }
}
