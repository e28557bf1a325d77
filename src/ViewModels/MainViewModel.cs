using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Linq;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using CommunityToolkit.Mvvm.Input;
using PaceMateApp.Models;
using PaceMateApp.Services;

namespace PaceMateApp.ViewModels;

/// <summary>
/// The main window's state: starts the telemetry pipeline and the sim services, opens and closes
/// the overlays by their Show* settings, and carries the overlays' settings rows.
/// </summary>
public sealed partial class MainViewModel : ObservableObject, IDisposable
{
    private readonly TelemetryPublisher _publisher;

    public AppSettings Settings { get; }
    public IReadOnlyList<OverlaySettingsViewModel> Overlays { get; }
    public LapsViewModel Laps { get; }
    public TrackMapViewModel TrackMap { get; } = new();

    /// <summary>The overlays on a scaled picture of the screen (layout editor).</summary>
    public IReadOnlyList<LayoutItemViewModel> Layout { get; }

    /// <summary>The sim is connected (live or a replayed file).</summary>
    [ObservableProperty] private bool _isConnected;

    /// <summary>The overlays are shown; the hide/show command switches it.</summary>
    [ObservableProperty] private bool _overlaysVisible = true;

    /// <param name="farbeWaehlen">Opens the colour picker for a colour setting.</param>
    public MainViewModel(Action<string> farbeWaehlen)
    {
        Settings = SettingsManager.Instance.Current;
        // The recorder subscribes to the session info before the publisher, so it has read a
        // session's drivers before the publisher's message lets the laps list filter by them.
        Laps = new LapsViewModel(Settings, OpponentRecorderService.Instance.GetSessionCustIds);
        _publisher = new TelemetryPublisher(Settings, SettingsManager.Instance.SaveDeferred);
        Overlays = OverlayCatalog.Alle.Select(d => new OverlaySettingsViewModel(d, Settings, farbeWaehlen)).ToList();
        Layout = OverlayCatalog.Alle.Select(d => new LayoutItemViewModel(d, Settings)).ToList();
        Laps.PropertyChanged += OnLapsChanged;
        TelemetryEventBroker.SessionInfoUpdated += OnSessionInfo;
        AppTexts.Subscribe(OnLanguageChanged);

        TelemetryLoader.Instance.OnConnected += OnConnected;
        TelemetryLoader.Instance.OnDisconnected += OnDisconnected;
        Settings.PropertyChanged += OnSettingsChanged;

        OpponentRecorderService.Instance.SetEnabled(Settings.RecordOpponentLaps);
        // IbtWatcher's timer starts with the instance and follows the replays from then on.
        _ = IbtWatcher.Instance;
        TelemetryLoader.Instance.Start();
        IsConnected = TelemetryLoader.Instance.IsConnected;

        foreach (var d in OverlayCatalog.Alle)
            OverlayFenster.Setze(d, IstAn(d), Settings.OverlaysLocked);
    }

    private void OnLapsChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(LapsViewModel.Referenz)) return;
        _publisher.Referenz = Laps.Referenz;
        TrackMap.Zeige(Laps.Referenz);
    }

    private void OnSessionInfo(SessionInfoMessage m)
    {
        if (m.YamlInfo != null) Application.Current?.Dispatcher.BeginInvoke(() => Laps.ZeigeSession(m.YamlInfo));
    }

    private void OnLanguageChanged()
    {
        foreach (var item in Layout) item.Refresh();
    }

    private bool IstAn(OverlayDescriptor d) =>
        typeof(AppSettings).GetProperty(d.SettingsFlag)?.GetValue(Settings) is true;

    private void OnConnected() => Application.Current?.Dispatcher.BeginInvoke(() => IsConnected = true);

    private void OnDisconnected() => Application.Current?.Dispatcher.BeginInvoke(() => IsConnected = false);

    private void OnSettingsChanged(object? sender, PropertyChangedEventArgs e)
    {
        switch (e.PropertyName)
        {
            case nameof(AppSettings.OverlaysLocked):
                WindowManager.Instance.SetClickThroughAll(Settings.OverlaysLocked);
                return;
            case nameof(AppSettings.RecordOpponentLaps):
                OpponentRecorderService.Instance.SetEnabled(Settings.RecordOpponentLaps);
                return;
            case nameof(AppSettings.RecordOnlySameCarClass):
                OpponentRecorderService.Instance.InvalidateDriverFilter();
                return;
        }
        foreach (var d in OverlayCatalog.Alle)
            if (d.SettingsFlag == e.PropertyName)
                OverlayFenster.Setze(d, IstAn(d), Settings.OverlaysLocked);
    }

    [RelayCommand]
    private void ToggleOverlays()
    {
        OverlaysVisible = !OverlaysVisible;
        WindowManager.Instance.ToggleVisibilityAll(OverlaysVisible);
    }

    public void Dispose()
    {
        TelemetryLoader.Instance.OnConnected -= OnConnected;
        TelemetryLoader.Instance.OnDisconnected -= OnDisconnected;
        Settings.PropertyChanged -= OnSettingsChanged;
        Laps.PropertyChanged -= OnLapsChanged;
        TelemetryEventBroker.SessionInfoUpdated -= OnSessionInfo;
        AppTexts.Unsubscribe(OnLanguageChanged);
        _publisher.Dispose();
        foreach (var o in Overlays) o.Dispose();
        foreach (var item in Layout) item.Dispose();
        Laps.Dispose();
        TelemetryLoader.Instance.Stop();
        WindowManager.Instance.CloseAll();
    }
}
