namespace PaceMateApp.Services;

/// <summary>
/// Marks a window as an overlay, so WindowManager can open, find, hide and click-through it.
/// </summary>
public interface IOverlayWindow
{
}
