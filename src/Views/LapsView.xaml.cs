using System.Windows;
using System.Windows.Controls;
using PaceMateApp.Services;
using PaceMateApp.ViewModels;

namespace PaceMateApp.Views;

public partial class LapsView : UserControl
{
    /// <summary>
    /// The reference laps of the current track and the loading of an .ibt file as reference.
    /// </summary>
    public LapsView()
    {
        InitializeComponent();
    }

    private void IbtLaden_Click(object sender, RoutedEventArgs e)
    {
        if (DataContext is not MainViewModel { Laps: var laps }) return;
        var dialog = new Microsoft.Win32.OpenFileDialog { Filter = "Telemetry (*.ibt)|*.ibt" };
        if (dialog.ShowDialog() != true) return;
        if (!laps.LadeIbt(dialog.FileName))
            MessageBox.Show(AppTexts.Get("Txt_LapsIbtNoLap", "The file holds no complete lap."), "PaceMate",
                MessageBoxButton.OK, MessageBoxImage.Information);
    }
}
