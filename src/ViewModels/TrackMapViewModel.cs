using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels;

/// <summary>
/// The track map of the reference lap: its outline and one entry per corner. The user selects
/// corners on the map and joins them into one, splits them into their detected parts or hands
/// them back to the automatic; the choice is stored as custom groups of the track.
/// </summary>
public sealed partial class TrackMapViewModel : ObservableObject
{
    private ReferenceDriverData? _referenz;

    /// <summary>The corner clicked last; a Shift click selects the range from it.</summary>
    private TrackMapCornerViewModel? _anker;

    public IReadOnlyList<TrackMapCornerViewModel> Boegen { get; private set; } = [];

    public TrackMapGeometry? Karte { get; private set; }

    public bool HatKarte => Karte is not null;

    /// <summary>Counts the builds; its change notice tells the view that the corners are new.</summary>
    public int Aufbau { get; private set; }

    /// <summary>
    /// Shows the map and the corners of this reference lap; null clears both. Called on the UI
    /// thread, as the view redraws on the change notice.
    /// </summary>
    public void Zeige(ReferenceDriverData? referenz)
    {
        _referenz = referenz;
        Baue();
    }

    private void Baue()
    {
        var r = _referenz;
        var gruppen = r is null ? null : CustomCornerStore.Hole(r.TrackId, r.TotalTrackLength);
        var kurven = r is null ? [] : CornerSource.HoleMit(r, gruppen);
        var zuordnung = CustomCornerStore.Zuordnung(kurven, gruppen);
        float laenge = r?.TotalTrackLength ?? 0f;

        Karte = TrackMapGeometry.Aus(r?.LapPoints);
        Boegen = kurven.Select((k, i) => new TrackMapCornerViewModel
        {
            Index = i,
            StartPct = k.StartPct,
            EndPct = k.EndPct,
            ApexPct = k.GeometricApexPct,
            StartMeters = k.StartPct * laenge,
            EndMeters = k.EndPct * laenge,
            Abschnitt = "T" + k.Label,
            HatBremszone = k.HasBrakingZone,
            Gruppe = zuordnung[i],
            // A group of several parts was joined by the user; a group of one stands apart.
            Rolle = zuordnung[i] < 0 ? BogenRolle.Automatisch
                : k.PartCount > 1 ? BogenRolle.VomNutzerVerbunden : BogenRolle.VomNutzerGetrennt,
            IstTeilEinesKomplexes = k.PartCount > 1,
        }).ToList();
        _anker = null;

        Aufbau++;
        OnPropertyChanged(nameof(Karte));
        OnPropertyChanged(nameof(HatKarte));
        OnPropertyChanged(nameof(Boegen));
        OnPropertyChanged(nameof(Aufbau));
        AuswahlGeaendert();
    }

    /// <summary>
    /// A click on a corner selects only it, with Ctrl it is added or removed, with Shift the range
    /// from the corner clicked last is selected (added to the selection with Ctrl as well). A
    /// click beside the corners (null) clears the selection.
    /// </summary>
    public void Waehle(TrackMapCornerViewModel? bogen, bool ctrl, bool shift)
    {
        if (bogen is null)
        {
            foreach (var b in Boegen) b.IstAusgewaehlt = false;
            _anker = null;
        }
        else if (shift && _anker is not null)
        {
            int von = Math.Min(_anker.Index, bogen.Index), bis = Math.Max(_anker.Index, bogen.Index);
            foreach (var b in Boegen)
                if (b.Index >= von && b.Index <= bis) b.IstAusgewaehlt = true;
                else if (!ctrl) b.IstAusgewaehlt = false;
        }
        else
        {
            if (ctrl) bogen.IstAusgewaehlt = !bogen.IstAusgewaehlt;
            else foreach (var b in Boegen) b.IstAusgewaehlt = ReferenceEquals(b, bogen);
            _anker = bogen;
        }
        AuswahlGeaendert();
    }

    private List<TrackMapCornerViewModel> Ausgewaehlte() => Boegen.Where(b => b.IstAusgewaehlt).ToList();

    private bool MehrereAusgewaehlt() => Ausgewaehlte().Count > 1;

    private bool EinerAusgewaehlt() => Ausgewaehlte().Count > 0;

    private void AuswahlGeaendert()
    {
        VerbindeCommand.NotifyCanExecuteChanged();
        TrenneCommand.NotifyCanExecuteChanged();
        SetzeZurueckCommand.NotifyCanExecuteChanged();
    }

    /// <summary>Joins the selected corners, and those between them, into one custom group.</summary>
    [RelayCommand(CanExecute = nameof(MehrereAusgewaehlt))]
    private void Verbinde()
    {
        var wahl = Ausgewaehlte();
        Speichere(wahl, [new CustomCornerGroup { StartPct = wahl.Min(b => b.StartPct), EndPct = wahl.Max(Ende) }]);
    }

    /// <summary>
    /// Splits the selected corners into their detected parts, each a group of its own, so that
    /// none is joined with another.
    /// </summary>
    [RelayCommand(CanExecute = nameof(EinerAusgewaehlt))]
    private void Trenne()
    {
        var wahl = Ausgewaehlte();
        var teile = _referenz is null ? null : CornerCatalog.Hole(_referenz, new CornerDetectorOptions())?.RawCorners;
        Speichere(wahl, (teile ?? [])
            .Where(t => wahl.Any(b => t.GeometricApexPct >= b.StartPct && t.GeometricApexPct <= Ende(b)))
            .Select(t => new CustomCornerGroup { StartPct = t.StartPct, EndPct = t.EndPct })
            .ToList());
    }

    /// <summary>Hands the selected corners back to the automatic: their custom groups go.</summary>
    [RelayCommand(CanExecute = nameof(EinerAusgewaehlt))]
    private void SetzeZurueck() => Speichere(Ausgewaehlte(), []);

    /// <summary>
    /// Replaces the stored groups that reach into the selected corners or the new groups by the
    /// new groups, stores the set and builds the corners again.
    /// </summary>
    private void Speichere(List<TrackMapCornerViewModel> wahl, List<CustomCornerGroup> neue)
    {
        var r = _referenz;
        if (r is null) return;
        var satz = CustomCornerStore.Hole(r.TrackId, r.TotalTrackLength)?.Clone()
                   ?? new CustomCornerSet { TrackId = r.TrackId, TrackLengthMeters = r.TotalTrackLength };
        var bereiche = wahl.Select(b => (Von: b.StartPct, Bis: Ende(b)))
                           .Concat(neue.Select(g => (Von: g.StartPct, Bis: g.EndPct))).ToList();
        satz.Groups.RemoveAll(g => bereiche.Any(x => g.StartPct <= x.Bis && g.EndPct >= x.Von));
        satz.Groups.AddRange(neue);
        CustomCornerStore.Speichere(satz);
        Baue();
    }

    /// <summary>The end of a corner; one over the line ends at the line, as groups cannot cross it.</summary>
    private static float Ende(TrackMapCornerViewModel b) => b.EndPct < b.StartPct ? 1f : b.EndPct;
}
