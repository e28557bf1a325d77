/*
 * Brake flash overlay with a slot index; its geometry is bound under the shared "BrakeFlash" stem
 * plus that slot.
 */
using System.Windows;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class BrakeFlashWindow : Window, IOverlayWindow
{
    private const string GeometrieStamm = "BrakeFlash";

    public int SlotIndex { get; }

    public BrakeFlashWindow() : this(0) { }

    public BrakeFlashWindow(int slotIndex)
    {
        InitializeComponent();
        SlotIndex = slotIndex;
        OverlayGeometry.Bind(this, GeometrieStamm, slotIndex);
        // Slot 0 keeps the plain title; slot 1 appends " 2".
        if (slotIndex > 0) Title += " " + (slotIndex + 1);
    }
}
