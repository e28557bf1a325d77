using CommunityToolkit.Mvvm.ComponentModel;

using PaceMateApp.Core.Services;

namespace PaceMateApp.Models
{
    public partial class AppSettings : ObservableObject
    {
        // Gekoppelt an zentrales BrakeOpacity.IdleEnd. Single Source statt fester 0.33-Literal —
        // bei Anpassung von BrakeOpacity.IdleEnd folgt dieser Setting-Default automatisch.
        [ObservableProperty] private double _myBrakeOpacity = BrakeOpacity.IdleEnd;

        // Brake-Marker Distance-Warning
        /// <summary>Red-Fill-Invertierung: true = vollständig rote Füllung (Logik umgekehrt); false = rote Restzone (Default).</summary>
        [ObservableProperty] private bool _brakeDistanceInvertFill = false;
    }
}
