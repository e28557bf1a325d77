using CommunityToolkit.Mvvm.ComponentModel;

using PaceMateApp.Core.Services;

namespace PaceMateApp.Models
{
    public partial class AppSettings : ObservableObject
    {
        // CR-EOA XS: gekoppelt an zentrales BrakeOpacity.Idle (Methode 3). Single Source statt fester 0.33-Literal —
        // bei Anpassung von BrakeOpacity.Idle folgt dieser Setting-Default automatisch (H2-Bugfix 140626).
        [ObservableProperty] private double _myBrakeOpacity = BrakeOpacity.IdleEnd;

        // === WSG-146E: Brake-Marker Distance-Warning ===
        /// <summary>Red-Fill-Invertierung: true = vollständig rote Füllung (Logik umgekehrt); false = rote Restzone (Default).</summary>
        [ObservableProperty] private bool _brakeDistanceInvertFill = false;
    }
}
