/*
 * Brake-distance overlay whose position and size are stored per slot. It passes its height on to
 * its view model.
 */
using System;
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class BrakeDistanceWindow : Window, IOverlayWindow
{
    private const string GeometrieStamm = "BrakeDistance";

    public int SlotIndex { get; }

    public BrakeDistanceWindow() : this(0) { }

    public BrakeDistanceWindow(int slotIndex)
    {
        InitializeComponent();
        SlotIndex = slotIndex;
        OverlayGeometry.Bind(this, GeometrieStamm, slotIndex);
        // Slot 0 keeps the plain title; slot 1 gets " 2" appended.
        if (slotIndex > 0) Title += " " + (slotIndex + 1);
    }

    private void Window_SizeChanged(object sender, SizeChangedEventArgs e)
        { if (DataContext is PaceMateApp.ViewModels.BrakeDistanceViewModel vm) Application.Current.Dispatcher.BeginInvoke(new Action(() => vm.WindowHeight = Math.Max(10, e.NewSize.Height))); }
}
