/*
 * Presents one overlay's position and size in the layout editor by reading and writing four
 * AppSettings properties, found by reflection from the descriptor's GeometryPrefix plus "T", "L",
 * "W" or "H". The constructor resolves these properties, subscribes to the settings'
 * PropertyChanged and calls Refresh. Geometry changes in the settings are forwarded as change
 * notifications for X, Y, Width and Height, and flag changes update IsOn. Dispose must be called
 * to remove the subscription.
 */
using System;
using System.ComponentModel;
using System.Reflection;
using System.Windows;
using CommunityToolkit.Mvvm.ComponentModel;
using PaceMateApp.Models;
using PaceMateApp.Services;

namespace PaceMateApp.ViewModels
{
    /// <summary>
    /// Eine Overlay-Adapter-VM fuer eine Position im Layout-Editor. <c>X/Y/Width/Height</c> spiegeln je einen
    /// Geometrie-Satz (<c>…T/…L/…W/…H</c>) der AppSettings; Aenderungen dieser Einstellungen werden ueber
    /// PropertyChanged an die Anzeige weitergereicht.
    /// </summary>
    public sealed partial class LayoutItemViewModel : ObservableObject, IDisposable
    {
        private readonly AppSettings _settings;
        /// <summary>
        /// Any of these may be null when the settings lack the property; reads then return 0 and
        /// writes do nothing.
        /// </summary>
        private readonly PropertyInfo? _top;
        private readonly PropertyInfo? _left;
        private readonly PropertyInfo? _width;
        private readonly PropertyInfo? _height;

        public OverlayDescriptor Descriptor { get; }

        [ObservableProperty] private string _name = "";
        [ObservableProperty] private bool _isSelected;
        [ObservableProperty] private bool _isOn;

        public LayoutItemViewModel(OverlayDescriptor descriptor, AppSettings settings)
        {
            Descriptor = descriptor ?? throw new ArgumentNullException(nameof(descriptor));
            _settings = settings ?? throw new ArgumentNullException(nameof(settings));
            var t = typeof(AppSettings);
            _top = t.GetProperty(descriptor.GeometryPrefix + "T");
            _left = t.GetProperty(descriptor.GeometryPrefix + "L");
            _width = t.GetProperty(descriptor.GeometryPrefix + "W");
            _height = t.GetProperty(descriptor.GeometryPrefix + "H");
            if (_top == null || _left == null || _width == null || _height == null)
                Log.Warn($"[LayoutItem] Geometrie zu '{descriptor.GeometryPrefix}' unvollstaendig.");
            // The settings object now holds a reference to this instance until Dispose
            // unsubscribes.
            _settings.PropertyChanged += OnSettingsPropertyChanged;
            Refresh();
        }

        public void Dispose()
        {
            _settings.PropertyChanged -= OnSettingsPropertyChanged;
            GC.SuppressFinalize(this);
        }

        private void OnSettingsPropertyChanged(object? sender, PropertyChangedEventArgs e)
        {
            var p = e.PropertyName;
            // A change to any one of the four geometry properties raises notifications for all
            // four bound values.
            if (p == Descriptor.GeometryPrefix + "T" || p == Descriptor.GeometryPrefix + "L"
                || p == Descriptor.GeometryPrefix + "W" || p == Descriptor.GeometryPrefix + "H")
            {
                OnPropertyChanged(nameof(X)); OnPropertyChanged(nameof(Y));
                OnPropertyChanged(nameof(Width)); OnPropertyChanged(nameof(Height));
            }
            else if (p == Descriptor.SettingsFlag)
            {
                IsOn = LiesSchalter();
            }
        }

        private bool LiesSchalter()
        {
            var prop = typeof(AppSettings).GetProperty(Descriptor.SettingsFlag);
            // A flag property that is missing or not a bool counts as off.
            return prop is not null && prop.PropertyType == typeof(bool) && (bool)prop.GetValue(_settings)!;
        }

        /// <summary>
        /// X maps to the "L" property and Y to the "T" property, not in T/L order.
        /// </summary>
        public double X { get => Lies(_left); set => Schreib(_left, value); }
        public double Y { get => Lies(_top); set => Schreib(_top, value); }
        public double Width { get => Lies(_width); set => Schreib(_width, value); }
        public double Height { get => Lies(_height); set => Schreib(_height, value); }

        private double Lies(PropertyInfo? p)
        {
            if (p == null) return 0;
            // A value that cannot be read or converted to double is shown as 0.
            try { return Convert.ToDouble(p.GetValue(_settings)); } catch { return 0; }
        }

        private void Schreib(PropertyInfo? p, double wert)
        {
            if (p == null) return;
            try
            {
                var cur = Convert.ToDouble(p.GetValue(_settings));
                // Example: stored 100 and new 100.4 differ by 0.4, so nothing is written; 100.6
                // differs by 0.6 and is written.
                if (Math.Abs(cur - wert) < 0.5) return;   // Aenderungen unter einem halben Pixel ignorieren
                p.SetValue(_settings, wert);
            }
            catch (Exception ex) { Log.Debug($"[LayoutItem] {p.Name} schreiben: {ex.Message}"); }
        }

        /// <summary>Lokalisierte Anzeige + "an-/aus"-Snapshot nach UI-Sprachwechsel.</summary>
        public void Refresh()
        {
            // Falls back to Key when NameKey is empty, there is no running Application, or the
            // resource is missing or not a string.
            Name = string.IsNullOrEmpty(Descriptor.NameKey)
                ? Descriptor.Key
                : Application.Current?.TryFindResource(Descriptor.NameKey) as string ?? Descriptor.Key;
            IsOn = LiesSchalter();
            // Forces bindings to reread the geometry, since the getters read the settings directly
            // and keep no cached value.
            OnPropertyChanged(nameof(X)); OnPropertyChanged(nameof(Y));
            OnPropertyChanged(nameof(Width)); OnPropertyChanged(nameof(Height));
        }
    }
}
