using System;
using System.Collections.Generic;
using System.Collections.ObjectModel;
using System.ComponentModel;
using System.Linq;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PaceMateApp.Models;
using PaceMateApp.Services;
using PaceMateApp.Utils;

namespace PaceMateApp.ViewModels;

/// <summary>
/// The reference laps: the stored laps of the current track grouped by driver, filtered to the
/// drivers of the session (unless all drivers are wanted) and to the favourites (when asked).
/// Choosing a lap, or loading an .ibt file, makes it the reference.
/// </summary>
public sealed partial class LapsViewModel : ObservableObject, IDisposable
{
    private readonly AppSettings _settings;
    private readonly Func<HashSet<long>> _sessionFahrer;
    private int? _trackId;

    public AppSettings Settings => _settings;
    public ObservableCollection<DriverLapGroup> Gruppen { get; } = new();

    /// <summary>The chosen reference lap; null for none.</summary>
    [ObservableProperty]
    [NotifyPropertyChangedFor(nameof(ReferenzText))]
    private ReferenceDriverData? _referenz;

    /// <param name="sessionFahrer">The CustIds of the drivers in the current session.</param>
    public LapsViewModel(AppSettings settings, Func<HashSet<long>> sessionFahrer)
    {
        _settings = settings;
        _sessionFahrer = sessionFahrer;
        _settings.PropertyChanged += OnSettingsChanged;
    }

    /// <summary>"Driver · Car · Track · 1:23.456" of the reference, or a hint without one.</summary>
    public string ReferenzText => Referenz == null
        ? AppTexts.Get("Txt_LapsNoReference", "No reference lap chosen")
        : $"{Referenz.DriverName} · {Referenz.CarName} · {Referenz.TrackName} · {LapLibraryEntry.FormatLapTime(Referenz.LapTime)}";

    /// <summary>Reads the session info; when its track is new, the laps of that track are listed.</summary>
    public void ZeigeSession(string yaml)
    {
        TrackInfo? strecke = SessionParser.ParseTrackInfo(yaml);
        if (strecke == null || strecke.TrackId == _trackId) return;
        _trackId = strecke.TrackId;
        Aktualisiere();
    }

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName is nameof(AppSettings.DriverLapsShowAllDrivers) or nameof(AppSettings.DriverLapsOnlyFavorites)
            or nameof(AppSettings.FavoriteDriverIds))
            Aktualisiere();
    }

    /// <summary>Lists the stored laps of the current track again, with the filters applied.</summary>
    [RelayCommand]
    private void Aktualisiere()
    {
        Gruppen.Clear();
        if (_trackId == null) return;
        var favoriten = new HashSet<long>(_settings.FavoriteDriverIds ?? new List<long>());
        HashSet<long>? imRennen = _settings.DriverLapsShowAllDrivers ? null : _sessionFahrer();
        var gruppen = LapLibraryService.Instance.ListeRunden(_trackId.Value)
            .Where(r => r.LapTime > 0f)
            .GroupBy(r => r.CustId)
            .Where(g => imRennen == null || imRennen.Contains(g.Key))
            .Where(g => !_settings.DriverLapsOnlyFavorites || favoriten.Contains(g.Key))
            .Select(g =>
            {
                var runden = g.OrderBy(r => r.LapTime).ToList();
                var neueste = g.MaxBy(r => r.RecordedAtUtc)!;
                return new DriverLapGroup
                {
                    CustId = g.Key, DriverName = neueste.DriverName, CarName = neueste.CarName, CarNumber = neueste.CarNumber,
                    Laps = runden, BestLapTime = runden[0].LapTime, SelectedLap = runden[0], IsFavorite = favoriten.Contains(g.Key),
                };
            })
            .OrderBy(g => g.BestLapTime);
        foreach (var gruppe in gruppen) Gruppen.Add(gruppe);
    }

    /// <summary>Marks or unmarks the driver as a favourite (kept in FavoriteDriverIds).</summary>
    [RelayCommand]
    private void FavoritUmschalten(DriverLapGroup gruppe)
    {
        var favoriten = new List<long>(_settings.FavoriteDriverIds ?? new List<long>());
        if (!favoriten.Remove(gruppe.CustId)) favoriten.Add(gruppe.CustId);
        // A new list, so the change is seen (and saved) like any other setting.
        _settings.FavoriteDriverIds = favoriten;
    }

    /// <summary>Makes the group's selected lap the reference.</summary>
    [RelayCommand]
    private void WaehleRunde(DriverLapGroup gruppe)
    {
        if (gruppe.SelectedLap == null) return;
        var lap = LapLibraryService.Instance.LadeRunde(gruppe.SelectedLap);
        if (lap != null) Referenz = lap;
    }

    /// <summary>Makes the fastest complete lap of an .ibt file the reference; false when it has none.</summary>
    public bool LadeIbt(string pfad)
    {
        var lap = new LapFileService().LoadLapFile(pfad, true);
        if (lap == null) return false;
        Referenz = lap;
        return true;
    }

    public void Dispose() => _settings.PropertyChanged -= OnSettingsChanged;
}
