using System;
using System.Collections.Generic;
using System.ComponentModel;
using System.Windows;
using System.Windows.Controls;
using System.Windows.Input;
using System.Windows.Media;
using System.Windows.Shapes;
using PaceMateApp.Utils;
using PaceMateApp.ViewModels;

namespace PaceMateApp.Views;

/// <summary>
/// Die Strecke als Selbstzeichner — kein Bild. Jeder Bogen bekommt seinen
/// eigenen Strich, damit einzelne Bögen anklickbar und in ihrer Farbe
/// veränderbar sind; ein Bild könnte das nicht.
///
/// Gezeichnet wird durch die Punkte der Karte; Y wird dabei gespiegelt, weil
/// es auf dem Bildschirm nach unten wächst.
/// </summary>
public partial class TrackMapView : UserControl
{
    public TrackMapView()
    {
        InitializeComponent();

        Loaded += (_, _) => Anhaengen();
        Unloaded += (_, _) => Abhaengen();
        DataContextChanged += (_, _) => Anhaengen();
    }

    /// <summary>
    /// The view only works through MainViewModel.TrackMap; any other DataContext leaves the map
    /// empty.
    /// </summary>
    private TrackMapViewModel? Vm => (DataContext as MainViewModel)?.TrackMap;

    // Die Strecke liegt in Kartenkoordinaten; die Anzeige rechnet Pixel draus.
    // Dieselbe Abbildung für Linien und Beschriftung, sonst sitzen die Nummern
    // daneben.
    private Matrix _abbildung = Matrix.Identity;

    // Strich und Nummer je Bogen, in der Reihenfolge der Bögen; der Index des
    // Bogens greift direkt hinein.
    private readonly List<Path> _bogenPfade = [];
    private readonly List<TextBlock> _bogenZahlen = [];
    private TrackMapViewModel? _beobachtet;

    private const double KartenRand = 24;

    private void Anhaengen()
    {
        // Loaded feuert auch bei reinem Im-Baum-Ummontieren. Dann hängt die
        // Ansicht schon am ViewModel und muss nur neu aufbauen.
        if (ReferenceEquals(_beobachtet, Vm)) { NeuAufbauen(); return; }

        // Detach before attaching so that handlers are never registered twice on the same
        // ViewModel.
        Abhaengen();

        _beobachtet = Vm;
        if (_beobachtet is null) return;

        _beobachtet.PropertyChanged += OnVmChanged;
        // Je Bogen ein Strich; jeder meldet, wenn sich seine Auswahl ändert.
        foreach (var bogen in _beobachtet.Boegen)
            bogen.PropertyChanged += OnBogenChanged;

        NeuAufbauen();
    }

    private void Abhaengen()
    {
        if (_beobachtet is null) return;

        _beobachtet.PropertyChanged -= OnVmChanged;
        foreach (var bogen in _beobachtet.Boegen)
            bogen.PropertyChanged -= OnBogenChanged;
        _beobachtet = null;
    }

    private void OnVmChanged(object? sender, PropertyChangedEventArgs e)
    {
        // Ein neuer Aufbau bringt neue Bögen: neu anhängen und neu zeichnen.
        if (e.PropertyName != nameof(TrackMapViewModel.Aufbau)) return;

        // _beobachtet must be cleared first. Otherwise Anhaengen sees the same ViewModel, takes
        // its shortcut, and never subscribes to the new corners.
        Abhaengen();
        Anhaengen();
    }

    private void OnBogenChanged(object? sender, PropertyChangedEventArgs e)
    {
        if (e.PropertyName != nameof(TrackMapCornerViewModel.IstAusgewaehlt)) return;

        // Nur der eine Bogen wird neu gefärbt, nicht die ganze Strecke.
        if (sender is TrackMapCornerViewModel bogen)
            FaerbeEinen(bogen);
    }

    private void NeuAufbauen()
    {
        Leinwand.Children.Clear();
        Beschriftung.Children.Clear();
        _bogenPfade.Clear();
        _bogenZahlen.Clear();

        var vm = Vm;
        var karte = vm?.Karte;

        if (vm is null || karte is null || !vm.HatKarte) return;
        // Before the first layout the frame has no size, so there is nothing to fit.
        // Rahmen_SizeChanged builds again once it has one.
        if (Rahmen.ActualWidth <= 1 || Rahmen.ActualHeight <= 1) return;

        // Das Streckenband unter den Bögen, als geschlossene Runde.
        var band = new Path
        {
            Stroke = Pinsel("PmBorderStrong"),
            StrokeLineJoin = PenLineJoin.Round,
            StrokeStartLineCap = PenLineCap.Round,
            StrokeEndLineCap = PenLineCap.Round,
            Data = BaueLinie(karte, 0, karte.Count - 1, schliessen: true)
        };
        Leinwand.Children.Add(band);

        // Die Bögen obendrauf, gleiche Transformation wie der Boden.
        foreach (var bogen in vm.Boegen)
        {
            var pfad = new Path
            {
                StrokeLineJoin = PenLineJoin.Round,
                StrokeStartLineCap = PenLineCap.Round,
                StrokeEndLineCap = PenLineCap.Round,
                Data = BaueLinie(karte, karte.IndexFuer(bogen.StartPct), karte.IndexFuer(bogen.EndPct)),
                Tag = bogen
            };
            _bogenPfade.Add(pfad);
            Leinwand.Children.Add(pfad);

            var zahl = new TextBlock
            {
                Text = bogen.Nummer,
                FontSize = 11,
                FontWeight = FontWeights.Bold,
                IsHitTestVisible = false
            };
            _bogenZahlen.Add(zahl);
            Beschriftung.Children.Add(zahl);
        }

        Einpassen();
    }

    /// <summary>Der Bogen von Kartenindex <paramref name="von"/> bis
    /// <paramref name="bis"/> als Linie durch die Punkte der Karte.</summary>
    /// <param name="schliessen">Bei der Strecke kommt der Start ans Ende - die
    /// Runde endet dort, wo sie begonnen hat. Die Bögen brauchen das nicht.</param>
    private static Geometry BaueLinie(TrackMapGeometry karte, int von, int bis, bool schliessen = false)
    {
        var geo = new StreamGeometry();
        var anzahl = karte.Count;
        var laenge = bis - von;
        // A corner that runs across the start of the map has its end index below its start index.
        // Adding the point count wraps it. For example, with 100 points, 95 to 3 gives 8 steps.
        if (laenge < 0) laenge += anzahl;

        var punkte = new List<Point>(laenge + 1);
        for (var i = 1; i <= laenge; i++)
        {
            var idx = von + i;
            if (idx >= anzahl) idx -= anzahl;
            punkte.Add(new Point(karte.X[idx], -karte.Y[idx])); // Y gespiegelt: auf dem Bildschirm wächst es nach unten
        }

        if (schliessen) punkte.Add(new Point(karte.X[von], -karte.Y[von]));

        // A corner whose start and end fall on the same index still gets one segment, so it stays
        // a visible dot and can be styled.
        if (punkte.Count == 0) punkte.Add(new Point(karte.X[von], -karte.Y[von]));

        using (var ctx = geo.Open())
        {
            // The figure starts at the first index, which is why the loop above begins at step 1.
            // It is neither filled nor closed; only the band is closed, by the extra point added
            // above.
            ctx.BeginFigure(new Point(karte.X[von], -karte.Y[von]), false, false);
            ctx.PolyLineTo(punkte, isStroked: true, isSmoothJoin: false);
        }

        // The geometry is frozen because it never changes after this; zooming only swaps the
        // transform.
        geo.Freeze();
        return geo;
    }

    /// <summary>
    /// If the resource is missing, or no application is running, the stroke falls back to grey
    /// instead of staying invisible.
    /// </summary>
    private static Brush Pinsel(string schluessel)
        => Application.Current?.TryFindResource(schluessel) as Brush ?? Brushes.Gray;

    /// <summary>Farbe eines Bogens: ausgewählt vor Rolle, Rolle vor
    /// Bremszone.</summary>
    private static string PinselFuer(TrackMapCornerViewModel bogen)
    {
        // Selection overrides every role colour.
        if (bogen.IstAusgewaehlt) return "PmAccent";

        return bogen.Rolle switch
        {
            BogenRolle.VomNutzerVerbunden => "PmPositive",
            BogenRolle.VomNutzerGetrennt => "PmWarning",
            _ => bogen.HatBremszone
                ? (bogen.IstTeilEinesKomplexes ? "PmTextPrimary" : "PmTextSecondary")
                : "PmTextMuted"
        };
    }

    private void FaerbeAlles()
    {
        var vm = Vm;
        if (vm is null) return;

        foreach (var bogen in vm.Boegen)
            FaerbeEinen(bogen);

        // Die Dicke durch den Massstab teilen, damit das Band auf dem
        // Bildschirm gleich breit bleibt, wie weit auch gezoomt ist.
        if (Leinwand.Children.Count > 0 && Leinwand.Children[0] is Path band)
            band.StrokeThickness = StrichBand / Massstab();
    }

    /// <summary>Den Strich und die Nummer eines Bogens neu einfärben. Von
    /// FaerbeAlles aus für alle, beim Auswählen nur für den einen.</summary>
    private void FaerbeEinen(TrackMapCornerViewModel bogen)
    {
        var i = bogen.Index;
        // A selection event can arrive while the strokes are being rebuilt or belong to an older
        // layout. Indices outside the lists are ignored.
        if (i < 0 || i >= _bogenPfade.Count) return;

        var massstab = Massstab();
        // The thickness is divided by this value, so a zero scale would produce an infinite width.
        if (massstab <= 0) return;

        var pfad = _bogenPfade[i];
        pfad.Stroke = Pinsel(PinselFuer(bogen));
        // Breiter als das Streckenband, der ausgewählte am breitesten; durch
        // den Massstab geteilt, damit die Breite auf dem Bildschirm gleich bleibt.
        pfad.StrokeThickness = (bogen.IstAusgewaehlt ? StrichAusgewaehlt : StrichBogen) / massstab;

        SetzeEineBeschriftung(bogen);
    }

    /// <summary>Wie vergrößert die Leinwand steht.</summary>
    private double Massstab()
        => _abbildung.M11 == 0 ? 1 : Math.Abs(_abbildung.M11);

    private void Einpassen()
    {
        var karte = Vm?.Karte;
        if (karte is null || Rahmen.ActualWidth <= 1 || Rahmen.ActualHeight <= 1) return;

        var faktor = EingepassterMassstab();
        if (faktor <= 0) return;

        var cx = (karte.MinX + karte.MaxX) / 2.0;
        // Negated because all points are drawn with Y mirrored.
        var cy = -(karte.MinY + karte.MaxY) / 2.0;

        // Erst den Kartenmittelpunkt in den Ursprung schieben, skalieren, dann
        // in die Mitte des Rahmens legen.
        _abbildung = Matrix.Identity;
        // Matrix.Translate and Scale append, so these run in the order written: centre, scale,
        // then move to the frame centre.
        _abbildung.Translate(-cx, -cy);
        _abbildung.Scale(faktor, faktor);
        _abbildung.Translate(Rahmen.ActualWidth / 2.0, Rahmen.ActualHeight / 2.0);

        WendeAn();
    }

    private void WendeAn()
    {
        // Only the line canvas is transformed. The labels are placed in pixel coordinates so the
        // text keeps its size at any zoom.
        Leinwand.RenderTransform = new MatrixTransform(_abbildung);
        FaerbeAlles();
        SetzeBeschriftung();
    }

    private void SetzeBeschriftung()
    {
        var vm = Vm;
        if (vm is null) return;

        foreach (var bogen in vm.Boegen)
            SetzeEineBeschriftung(bogen);
    }

    /// <summary>Die Nummer eines Bogens zeigen oder verbergen, einfärben und
    /// neben seinen Scheitel setzen.</summary>
    private void SetzeEineBeschriftung(TrackMapCornerViewModel bogen)
    {
        var karte = Vm?.Karte;
        if (karte is null) return;

        var i = bogen.Index;
        if (i < 0 || i >= _bogenZahlen.Count) return;
        var zahl = _bogenZahlen[i];

        // All three points use the current transform, so the length check happens in on-screen
        // pixels.
        var anfang = _abbildung.Transform(KartenPunkt(karte, bogen.StartPct));
        var ende = _abbildung.Transform(KartenPunkt(karte, bogen.EndPct));
        var scheitel = _abbildung.Transform(KartenPunkt(karte, bogen.ApexPct));

        // Ist ein Bogen in der Anzeige zu kurz, bleibt die Zahl weg - es sei
        // denn, er ist ausgewählt.
        if ((ende - anfang).Length < ZahlAbLaenge && !bogen.IstAusgewaehlt)
        {
            zahl.Visibility = Visibility.Collapsed;
            return;
        }
        zahl.Visibility = Visibility.Visible;
        // Die Schrift bekommt die Farbe des Strichs, nur nie die gedämpfte:
        // sonst wäre sie nicht mehr lesbar.
        var pinsel = PinselFuer(bogen);
        // Muted corners have their label raised to the secondary colour.
        zahl.Foreground = Pinsel(pinsel == "PmTextMuted" ? "PmTextSecondary" : pinsel);

        // Neben den Scheitel, seitlich versetzt.
        Canvas.SetLeft(zahl, scheitel.X + 6);
        Canvas.SetTop(zahl, scheitel.Y - 8);
    }

    private static Point KartenPunkt(TrackMapGeometry karte, float pct)
    {
        var i = karte.IndexFuer(pct);
        return new Point(karte.X[i], -karte.Y[i]); // dieselbe Spiegelung wie beim Zeichnen
    }

    private void Rahmen_SizeChanged(object sender, SizeChangedEventArgs e)
    {
        // No strokes yet means the earlier build bailed out for lack of size or map, so build now.
        // Otherwise only the view has to be refitted.
        if (_bogenPfade.Count == 0)
            NeuAufbauen();
        else
            Einpassen();
    }

    private void Einpassen_Click(object sender, RoutedEventArgs e) => Einpassen();

    private void Rahmen_MouseWheel(object sender, MouseWheelEventArgs e)
    {
        if (Vm?.Karte is null) return;

        var faktor = e.Delta > 0 ? 1.15 : 1 / 1.15;

        // Nicht weiter raus als knapp unter eingepasst, nicht weiter rein als 60fach.
        var massstab = Massstab();
        // Zoom-out stops just below the fitted scale, and zoom-in at 60 times it. For example,
        // fitted at 2, the allowed range is 1.8 to 120.
        if (massstab * faktor < EingepassterMassstab() * 0.9 && faktor < 1) return;
        if (massstab * faktor > EingepassterMassstab() * 60 && faktor > 1) return;

        var zeiger = e.GetPosition(Rahmen);
        var m = _abbildung;
        // The zoom is centred on the pointer, so the map point under the cursor stays where it is.
        m.Translate(-zeiger.X, -zeiger.Y);
        m.Scale(faktor, faktor);
        m.Translate(zeiger.X, zeiger.Y);
        _abbildung = m;

        WendeAn();
        e.Handled = true;
    }

    /// <summary>Der Massstab, bei dem die ganze Strecke gerade in den Rahmen
    /// passt.</summary>
    private double EingepassterMassstab()
    {
        var karte = Vm?.Karte;
        if (karte is null || Rahmen.ActualWidth <= 1 || Rahmen.ActualHeight <= 1) return 1;

        // At least 1 map unit on each side, so a map with no extent in one direction cannot divide
        // by zero.
        var breite = Math.Max(1, karte.MaxX - karte.MinX);
        var hoehe = Math.Max(1, karte.MaxY - karte.MinY);

        // The smaller ratio wins, so both directions fit inside the margin. For example, a 600 px
        // wide frame leaves 552 px for the track width.
        return Math.Min((Rahmen.ActualWidth - 2 * KartenRand) / breite,
                        (Rahmen.ActualHeight - 2 * KartenRand) / hoehe);
    }

    private void Rahmen_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        var vm = Vm;
        if (vm?.Karte is null) return;

        var zeiger = e.GetPosition(Rahmen);
        var treffer = FindeBogen(zeiger);

        var nebenher = (Keyboard.Modifiers & ModifierKeys.Control) != 0;
        var umschalt = (Keyboard.Modifiers & ModifierKeys.Shift) != 0;

        if (treffer is not null)
        {
            vm.Waehle(treffer, nebenher, umschalt);
            return;
        }

        // Auf die leere Fläche: Auswahl weg - und Ziehen starten, dazu die Maus
        // am Rahmen fangen.
        if (!nebenher && !umschalt) vm.Waehle(null, false, false);

        _zieht = true;
        _zieherStart = zeiger;
        // The mouse is captured so that the drag keeps receiving moves and the release even
        // outside the frame.
        Rahmen.CaptureMouse();
        Rahmen.Cursor = Cursors.SizeAll;
    }

    private void Rahmen_MouseMove(object sender, MouseEventArgs e)
    {
        // This also stops panning if the button was released without the frame receiving the
        // button-up.
        if (!_zieht || e.LeftButton != MouseButtonState.Pressed) return;

        var zeiger = e.GetPosition(Rahmen);
        var m = _abbildung;
        // The shift is in screen pixels and is appended after the scale, so the map follows the
        // pointer one to one at any zoom.
        m.Translate(zeiger.X - _zieherStart.X, zeiger.Y - _zieherStart.Y);
        _abbildung = m;
        // Resetting the start point makes each move apply only the step since the last one.
        _zieherStart = zeiger;

        WendeAn();
    }

    private void Rahmen_MouseLeftButtonUp(object sender, MouseButtonEventArgs e)
    {
        if (!_zieht) return;
        _zieht = false;
        Rahmen.ReleaseMouseCapture();
        Rahmen.Cursor = Cursors.Arrow;
    }

    private bool _zieht;
    private Point _zieherStart;

    /// <summary>Strichbreiten und Trefferabstand in Pixeln.</summary>
    private const double StrichBand = 2;
    private const double StrichBogen = 4;
    private const double StrichAusgewaehlt = 6;
    private const double TrefferPixel = 12.0;

    /// <summary>Die Nummer steht nur dort, wo der Bogen in der Anzeige lang
    /// genug ist, um sie nicht aufs Nächste zu drucken.</summary>
    private const double ZahlAbLaenge = 26.0;

    /// <summary>Alle Punkte aller Bögen durchsuchen; das läuft nur auf Klick.
    /// Der nächste Punkt innerhalb des Trefferabstands gewinnt.</summary>
    private TrackMapCornerViewModel? FindeBogen(Point zeiger)
    {
        var vm = Vm;
        var karte = vm?.Karte;
        if (karte is null) return null;

        TrackMapCornerViewModel? bestBogen = null;
        // The search compares squared distances, so no square root is needed. 12 px becomes 144.
        double bestAbstand = TrefferPixel * TrefferPixel;

        var anzahl = karte.Count;

        foreach (var bogen in vm!.Boegen)
        {
            var von = karte.IndexFuer(bogen.StartPct);
            var laenge = karte.IndexFuer(bogen.EndPct) - von;
            if (laenge < 0) laenge += anzahl;

            // "<=" includes the end point, matching the points that BaueLinie draws.
            for (var i = 0; i <= laenge; i++)
            {
                var idx = von + i;
                if (idx >= anzahl) idx -= anzahl;

                // The points are transformed into the same pixel space as the pointer, so the hit
                // radius stays 12 px on screen regardless of zoom.
                var punkt = _abbildung.Transform(new Point(karte.X[idx], -karte.Y[idx]));
                var dx = punkt.X - zeiger.X;
                var dy = punkt.Y - zeiger.Y;
                var d = dx * dx + dy * dy;

                if (d < bestAbstand)
                {
                    bestAbstand = d;
                    bestBogen = bogen;
                }
            }
        }

        return bestBogen;
    }
}
