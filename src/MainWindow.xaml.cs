using System;
using System.ComponentModel;
using System.Windows;
using System.Windows.Media;
using PaceMateApp.Services;
using PaceMateApp.ViewModels;

namespace PaceMateApp;

/// <summary>
/// The main window: switches and settings of the overlays, the laps, the connection state.
/// Minimising hides it to the tray; its place and size are kept in the settings.
/// </summary>
public partial class MainWindow : Window
{
    private readonly MainViewModel _vm;

    public MainWindow()
    {
        InitializeComponent();
        _vm = new MainViewModel(WaehleFarbe);
        DataContext = _vm;
        if (_vm.Settings.MainMaximized) WindowState = WindowState.Maximized;
        _vm.PropertyChanged += (_, e) => { if (e.PropertyName == nameof(MainViewModel.IsConnected)) ZeigeVerbindung(); };
        ZeigeVerbindung();
        TrayIconService.Instance.Attach(this);
    }

    private void ZeigeVerbindung()
    {
        TxtVerbindung.Text = _vm.IsConnected
            ? AppTexts.Get("Txt_SimConnected", "Sim connected")
            : AppTexts.Get("Txt_SimWaiting", "Waiting for the sim...");
        TxtVerbindung.Foreground = (Brush)FindResource(_vm.IsConnected ? "PmPositive" : "PmTextMuted");
    }

    protected override void OnStateChanged(EventArgs e)
    {
        base.OnStateChanged(e);
        if (WindowState == WindowState.Minimized)
        {
            TrayIconService.Instance.HideToTray();
            return;
        }
        _vm.Settings.MainMaximized = WindowState == WindowState.Maximized;
    }

    protected override void OnClosed(EventArgs e)
    {
        _vm.Dispose();
        base.OnClosed(e);
    }

    /// <summary>
    /// Colour picker for a colour setting; the chosen colour is written as "#AARRGGBB", keeping
    /// the alpha the setting had.
    /// </summary>
    private void WaehleFarbe(string property)
    {
        var info = typeof(PaceMateApp.Models.AppSettings).GetProperty(property);
        if (info == null) return;
        byte alpha = 0xFF;
        try
        {
            var alt = (Color)ColorConverter.ConvertFromString(info.GetValue(_vm.Settings) as string ?? "");
            alpha = alt.A;
        }
        catch { }
        using var dialog = new System.Windows.Forms.ColorDialog { FullOpen = true };
        if (dialog.ShowDialog() != System.Windows.Forms.DialogResult.OK) return;
        var c = dialog.Color;
        info.SetValue(_vm.Settings, $"#{alpha:X2}{c.R:X2}{c.G:X2}{c.B:X2}");
    }
}
