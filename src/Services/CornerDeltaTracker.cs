using System;
using System.Collections.Generic;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services
{
	/// <summary>
	/// Ein Kurvenabschnitt mit seinen drei Delta-Werten (Eingang, Ausgang, Gerade).
	/// Die Messung beginnt fruehestens hinter dem Ende der Vorkurve und endet die
	/// Ausgangsdistanz nach dem Scheitelpunkt.
	/// </summary>
	public sealed class CornerDeltaSegment
	{
		public int Nummer;
		public string Label = "";
		/// <summary>Anfang des Kurvenabschnitts</summary>
		public float StartPct;
		/// <summary>Start der Messung - ab hier zaehlt der Lauf</summary>
		public float MessStartPct;
		public float EndPct;
		public bool HatBremszone;
		public CornerSpeedClass Tempoklasse;

		/// <summary>Delta Eingang (Start bis Scheitelpunkt)</summary>
		public double EntryApex;
		/// <summary>Delta Ausgang (Scheitelpunkt bis Ausgangsdistanz)</summary>
		public double ApexExit;
		/// <summary>Delta Gerade vom Kurvenausgang bis zur naechsten Kurve</summary>
		public double ExitEntry;

		/// <summary>LiveDelta zu Beginn der Anfahrt</summary>
		internal double DeltaEntry;
		/// <summary>LiveDelta im Scheitelpunkt (Basis fuer Apex-Exit)</summary>
		internal double DeltaApex;
		/// <summary>LiveDelta am Ausgang (Ausgangsdistanz nach dem Scheitelpunkt)</summary>
		internal double DeltaExit;
		internal bool ExitGesetzt;
		internal bool ApexBestaetigt;
		internal bool AnfahrtVerankert;
		/// <summary>Ausgangsdelta der vorigen Kurve - Basis fuer den Geraden-Wert
		/// vor dem Verankern der Anfahrt</summary>
		internal double GeradeStartDelta = double.NaN;
		internal float ApexMeter;
		internal float ApexSpeed;
		/// <summary>Alle drei Teilwerte sind gesetzt</summary>
		public bool Vollstaendig;
	}

	/// <summary>
	/// Berechnet die laufenden Delta-Werte je Kurve aus den Telemetriedaten.
	/// Alle Werte sind Zeitdifferenzen in Sekunden aus dem LiveDelta: Eingang und
	/// Ausgang innerhalb des Abschnitts, die Gerade vom Ausgang bis zum Beginn der
	/// naechsten Kurve.
	/// </summary>
	public sealed class CornerDeltaTracker
	{
		/// <summary>Strecke nach dem Apex, ab der er als gesichert gilt</summary>
		private const float ApexBestaetigungMeter = 10f;

		/// <summary>
		/// Eigene Bremse ab hier als "gebremst" zaehlen - kleinere Werte wuerden die
		/// Anfahrt schon auf der Geraden verankern.
		/// </summary>
		private const float BremsSchwelle = 0.04f;

		private bool _nurBremskurven = true;
		private int _revision = -1;
		private ReferenceDriverData _quelle;
		private float _exitDistanz;
		private List<CornerDeltaSegment> _kurven = new List<CornerDeltaSegment>();
		private int _aktuellerIndex = -1;
		private bool _imAbschnitt;
		/// <summary>zuletzt bestaetigter LiveDelta-Wert</summary>
		private double _bestaetigterLiveDelta = double.NaN;
		/// <summary>Rohwert des vorigen Frames</summary>
		private double _letzterRoherLiveDelta = double.NaN;
		/// Mehr als 1,5 s Sprung gegenueber dem bestaetigten Wert ist innerhalb eines
		/// Frames nicht plausibel.
		private const double MaxPlausiblerLiveDeltaSprung = 1.5;

		public CornerDeltaSegment Letzte { get; private set; }

		/// <summary>
		/// Die Kurve, die gerade ueberfahren wird. Null, solange keine Kurve
		/// aktiv ist.
		/// </summary>
		public CornerDeltaSegment Laufende => _aktuellerIndex >= 0 ? _kurven[_aktuellerIndex] : null;

		/// <summary>
		/// Speist die Kurven aus der Referenz fuer die aktuelle Strecke (einmal pro Runde
		/// aufzurufen - liefert true, wenn fuer diese Strecke ueberhaupt Kurven bekannt
		/// sind). nurBremskurven: nur Kurven mit Bremszone messen.
		/// </summary>
		public bool StelleKurvenSicher(ReferenceDriverData referenz, float exitDistanzMeter, bool nurBremskurven)
		{
			// Same early return as in the comparison tracker. Rebuilding would throw away the
			// running segment's deltas.
			if (_quelle == referenz && Math.Abs(_exitDistanz - exitDistanzMeter) < 0.01f &&
				_nurBremskurven == nurBremskurven && _revision == CornerSource.Revision)
			{
				return _kurven.Count > 0;
			}

			// gleiche Strecke bei geaendertem Filter: eigene laufende Runde behalten
			bool gleicheStrecke = _quelle != null && referenz != null &&
				_quelle.TrackId == referenz.TrackId &&
				Math.Abs(_quelle.TotalTrackLength - referenz.TotalTrackLength) < 1f &&
				_revision == CornerSource.Revision;
			var alteKurven = gleicheStrecke ? _kurven : null;
			int? sichereAktuelleNummer = gleicheStrecke && _aktuellerIndex >= 0 ? _kurven[_aktuellerIndex].Nummer : null;
			int? sichereLetzteNummer = gleicheStrecke ? Letzte?.Nummer : null;
			// Saved before the reset so a restored current segment keeps its in-section state.
			bool alteImAbschnitt = _imAbschnitt;

			_quelle = referenz;
			_exitDistanz = exitDistanzMeter;
			_nurBremskurven = nurBremskurven;
			_revision = CornerSource.Revision;
			_aktuellerIndex = -1;
			_imAbschnitt = false;
			Letzte = null;
			_kurven = new List<CornerDeltaSegment>();

			var punkte = referenz?.LapPoints;
			if (punkte == null || punkte.Count < 50) return false;

			var regionen = CornerSource.Hole(referenz);
			if (nurBremskurven)
			{
				bool gibtEs = regionen.Exists(k => k.HasBrakingZone);
				// The filter is only switched off locally. _nurBremskurven keeps the requested
				// value, so the next call with the same arguments returns early.
				if (!gibtEs) nurBremskurven = false; // lieber messen als gar nichts
			}

			foreach (var region in regionen)
			{
				if (nurBremskurven && !region.HasBrakingZone) continue;

				// MessStartPct wird danach in SetzeMessbeginn festgelegt
				var neu = new CornerDeltaSegment
				{
					Nummer = region.Number,
					Label = region.Label,
					StartPct = region.StartPct,
					MessStartPct = region.StartPct,
					EndPct = region.EndPct,
					HatBremszone = region.HasBrakingZone,
					Tempoklasse = region.SpeedClass
				};

				// bereits gemessene Werte uebernehmen
				var alt = alteKurven?.Find(k => k.Nummer == neu.Nummer);
				if (alt != null)
				{
					// All intermediate fields are copied too, because Update goes on using
					// DeltaEntry, DeltaApex and the flags of a restored running segment.
					neu.EntryApex = alt.EntryApex;
					neu.ApexExit = alt.ApexExit;
					neu.ExitEntry = alt.ExitEntry;
					neu.Vollstaendig = alt.Vollstaendig;
					neu.DeltaEntry = alt.DeltaEntry;
					neu.DeltaApex = alt.DeltaApex;
					neu.DeltaExit = alt.DeltaExit;
					neu.ExitGesetzt = alt.ExitGesetzt;
					neu.ApexBestaetigt = alt.ApexBestaetigt;
					neu.AnfahrtVerankert = alt.AnfahrtVerankert;
					neu.GeradeStartDelta = alt.GeradeStartDelta;
					neu.ApexMeter = alt.ApexMeter;
					neu.ApexSpeed = alt.ApexSpeed;
				}
				_kurven.Add(neu);
				if (sichereAktuelleNummer.HasValue && neu.Nummer == sichereAktuelleNummer.Value)
				{
					_aktuellerIndex = _kurven.Count - 1;
					_imAbschnitt = alteImAbschnitt;
				}
				if (sichereLetzteNummer.HasValue && neu.Nummer == sichereLetzteNummer.Value)
					Letzte = neu;
			}
			// This must run after the list is filled, because the measurement start depends on the
			// previous list entry's EndPct.
			SetzeMessbeginn(regionen);
			return _kurven.Count > 0;
		}

		/// <summary>
		/// Messbeginn eines Abschnitts: liegt der Bremspunkt vor dem Kurvenanfang, beginnt
		/// die Messung am Bremspunkt, fruehestens aber die Ausgangsdistanz hinter dem Ende
		/// der Vorkurve (hoechstens am Kurvenanfang).
		/// </summary>
		private void SetzeMessbeginn(List<CornerSegment> regionen)
		{
			if (_kurven.Count == 0) return;
			// Same 5000 m fallback as elsewhere, so the meter conversions never divide by zero.
			float strecke = _quelle != null && _quelle.TotalTrackLength > 0 ? _quelle.TotalTrackLength : 5000f;
			for (int i = 0; i < _kurven.Count; i++)
			{
				var kurve = _kurven[i];
				var region = regionen.Find(r => r.Number == kurve.Nummer);
				kurve.MessStartPct = kurve.StartPct;
				if (region == null || !region.HasBrakingZone || float.IsNaN(region.BrakeStartPct)) continue;

				// The previous corner is the previous entry in the filtered list, wrapping around.
				// Distances are taken forward from its end.
				float vorEnde = _kurven[(i - 1 + _kurven.Count) % _kurven.Count].EndPct;
				float bisStartMeter = Vorwaerts(vorEnde, kurve.StartPct) * strecke;
				float bisBremsMeter = Vorwaerts(vorEnde, region.BrakeStartPct) * strecke;
				// A brake point after the corner start leaves the measurement start at StartPct.
				if (bisBremsMeter > bisStartMeter) continue; // Bremspunkt erst nach dem Kurvenanfang
				// The start is set to the brake point, but no earlier than the exit distance after
				// the previous end, and no later than the corner start. Example: start 200 m on,
				// brake at 120 m, exit distance 150 m gives 150 m.
				float puffer = Math.Min(_exitDistanz, bisStartMeter);
				float abstandMeter = Math.Max(bisBremsMeter, puffer);
				float punkt = vorEnde + abstandMeter / strecke;
				// Wraps the result back into [0, 1).
				kurve.MessStartPct = punkt - (float)Math.Floor(punkt);
			}
			MeldeUeberlappungen();
		}

		private void MeldeUeberlappungen()
		{
			for (int i = 0; i < _kurven.Count; i++)
			{
				var aktuelle = _kurven[i];
				var naechste = _kurven[(i + 1) % _kurven.Count];
				// With a single segment, the next one is the same object, so no overlap check is
				// made.
				if (ReferenceEquals(aktuelle, naechste)) break;
				float aktuellerEnde = Vorwaerts(aktuelle.EndPct, naechste.MessStartPct);
				float naechsterStart = Vorwaerts(aktuelle.MessStartPct, naechste.MessStartPct);
				if (aktuellerEnde > naechsterStart)
				{
					Log.Warn($"[CornerDeltaTracker] Abschnitt T{aktuelle.Nummer} " +
						$"({aktuelle.MessStartPct:0.0000}-{aktuelle.EndPct:0.0000}) ueberlappt T{naechste.Nummer} " +
						$"(ab {naechste.MessStartPct:0.0000}) - die Anzeige wird an dieser Stelle zurueckspringen.");
					break; // eine Warnung pro Strecke reicht
				}
			}
		}

		private static float Vorwaerts(float vonPct, float bisPct)
		{
			// Forward distance in lap fraction, always in [0, 1). Example: from 0.98 to 0.02 gives
			// 0.04.
			float d = bisPct - vonPct;
			if (d < 0f) d += 1f;
			return d;
		}

		/// <summary>
		/// Verarbeitet einen Frame und fuehrt die Zeitdifferenzen aus dem LiveDelta nach:
		/// Eingang und Ausgang im Abschnitt, Gerade ab dem Ausgang der vorigen Kurve.
		/// meterDurchgehend: zurueckgelegte Strecke ohne Rundenuebergang.
		/// </summary>
		public void Update(float lapDistPct, float meineGeschwindigkeit, float meterDurchgehend, double liveDelta, float meineBremse)
		{
			if (_kurven.Count == 0) return;
			if (float.IsNaN(lapDistPct)) return;

			// Smoothing comes first, so every stored delta below comes from the smoothed value.
			liveDelta = GeglaettetesLiveDelta(liveDelta);

			int index = FindeKurveIndex(lapDistPct);

			// Geraden-Wert und Ausgangsdelta der vorigen Kurve als Startwerte der neuen
			double vorigerGeradenWert = double.NaN;
			double naechsterStartDelta = double.NaN;
			// Re-entering the segment last left (the only one on its track) starts it anew too.
			if (index >= 0 && (index != _aktuellerIndex || !_imAbschnitt))
			{
				if (_aktuellerIndex >= 0)
				{
					var akt = _kurven[_aktuellerIndex];
					// Ausgang muss je Abschnitt geschlossen sein, auch wenn die
					// Ausgangsdistanz noch nicht erreicht ist
					bool ausgangFehlt = !akt.ExitGesetzt;
					// ausgangFehlt is read before this call, because the call sets ExitGesetzt.
					SchliesseAusgangFalls(akt, liveDelta);
					if (ausgangFehlt)
					{
						Log.Info($"[CornerDeltaTracker] T{akt.Nummer} ZWANGSWEISE geschlossen bei nur " +
							$"+{meterDurchgehend - akt.ApexMeter:0} m (Ziel {_exitDistanz:0} m) - " +
							$"naechste Kurve T{_kurven[index].Nummer} beginnt schon");
						// When closed by force, the straight has zero length: DeltaExit equals
						// liveDelta, so this gives 0.
						akt.ExitEntry = liveDelta - akt.DeltaExit;
					}
					akt.Vollstaendig = true;
					Letzte = akt;
					vorigerGeradenWert = akt.ExitEntry;
					// The next segment gets a straight base only if an exit was set. The value is
					// NaN if no previous segment was active.
					naechsterStartDelta = akt.ExitGesetzt ? akt.DeltaExit : double.NaN;
				}
				_aktuellerIndex = index;
				var neu = _kurven[index];
				neu.DeltaEntry = liveDelta;
				neu.DeltaApex = liveDelta;
				neu.ApexSpeed = meineGeschwindigkeit;
				neu.ApexMeter = meterDurchgehend;
				neu.ExitGesetzt = false;
				neu.ApexBestaetigt = false;
				neu.AnfahrtVerankert = false;
				neu.GeradeStartDelta = naechsterStartDelta;
				neu.Vollstaendig = false;
				// Reste einer vorigen Runde duerfen nicht in die Anzeige laufen
				neu.EntryApex = 0;
				neu.ApexExit = 0;
				// Shows the previous straight value until the entry is anchored. It is NaN on the
				// first segment after a reset.
				neu.ExitEntry = vorigerGeradenWert;
				_imAbschnitt = true;
			}
			else if (index < 0)
				_imAbschnitt = false;

			if (_aktuellerIndex < 0) return;

			var kurve = _kurven[_aktuellerIndex];

			// Scheitelpunkt: langsamster Wert des Abschnitts
			if (_imAbschnitt && meineGeschwindigkeit < kurve.ApexSpeed)
			{
				kurve.ApexSpeed = meineGeschwindigkeit;
				kurve.ApexMeter = meterDurchgehend;
				kurve.DeltaApex = liveDelta;
				kurve.ExitGesetzt = false;
				kurve.ApexBestaetigt = false;
			}

			// Runs every frame. This call also keeps the live EntryApex, ApexExit and ExitEntry
			// values up to date.
			kurve.ApexBestaetigt |= IstApexBestaetigt(kurve, meineGeschwindigkeit, meterDurchgehend, liveDelta, meineBremse);

			// Ausgang: exakt die Ausgangsdistanz AB dem Apex
			if (!kurve.ExitGesetzt && meterDurchgehend >= kurve.ApexMeter + _exitDistanz)
			{
				kurve.DeltaExit = liveDelta;
				kurve.ExitGesetzt = true;
				kurve.EntryApex = kurve.DeltaApex - kurve.DeltaEntry;
				kurve.ApexExit = kurve.DeltaExit - kurve.DeltaApex;
				kurve.ExitEntry = liveDelta - kurve.DeltaExit;
				Letzte = kurve; // fertig - wartet auf die naechste Kurve
			}
			else if (kurve.ExitGesetzt)
				// Geraden-Wert laeuft ab dem Ausgang mit dem LiveDelta mit
				kurve.ExitEntry = liveDelta - kurve.DeltaExit;
		}

		/// <summary>
		/// Nutzt bei einem offensichtlichen Ausreisser dieses Frames den letzten
		/// bestaetigten LiveDelta-Wert. Stimmen zwei aufeinanderfolgende Rohwerte
		/// ueberein, wird der neue Wert uebernommen.
		/// </summary>
		private double GeglaettetesLiveDelta(double liveDelta)
		{
			double roherVorwert = _letzterRoherLiveDelta;
			_letzterRoherLiveDelta = liveDelta;
			// A first value, or a jump within 1.5 s of the confirmed value, is taken as is.
			if (double.IsNaN(_bestaetigterLiveDelta) ||
				Math.Abs(liveDelta - _bestaetigterLiveDelta) <= MaxPlausiblerLiveDeltaSprung)
			{
				_bestaetigterLiveDelta = liveDelta;
				return liveDelta;
			}
			// A larger jump is taken only when two raw frames in a row agree within 0.05 s.
			// Example: confirmed 0.2, raw 2.0 then 2.03 means the second frame takes 2.03.
			if (!double.IsNaN(roherVorwert) && Math.Abs(liveDelta - roherVorwert) <= 0.05)
			{
				_bestaetigterLiveDelta = liveDelta;
			}
			return _bestaetigterLiveDelta;
		}

		/// <summary>
		/// Schliesst den Ausgang ab, falls er fehlt - beim Wechsel in die naechste Kurve
		/// vor Erreichen der Ausgangsdistanz
		/// </summary>
		private static void SchliesseAusgangFalls(CornerDeltaSegment kurve, double liveDelta)
		{
			if (kurve.ExitGesetzt) return;
			kurve.DeltaExit = liveDelta;
			kurve.ExitGesetzt = true;
			kurve.EntryApex = kurve.DeltaApex - kurve.DeltaEntry;
			kurve.ApexExit = kurve.DeltaExit - kurve.DeltaApex;
		}

		private bool IstApexBestaetigt(CornerDeltaSegment kurve, float meineGeschwindigkeit, float meterDurchgehend, double liveDelta, float meineBremse)
		{
			bool apexBestaetigt = false;
			if (!kurve.ExitGesetzt)
			{
				float apexBestaetigungMeter = Math.Min(ApexBestaetigungMeter, _exitDistanz);
				if (!kurve.ApexBestaetigt)
				{
					// Anfahrt verankern: die eigene Bremsung setzt den Eingang
					if (!kurve.AnfahrtVerankert)
					{
						// The brake sets a fresh base: the entry delta and the apex tracking
						// restart from this frame.
						if (meineBremse >= BremsSchwelle)
						{
							kurve.AnfahrtVerankert = true;
							kurve.DeltaEntry = liveDelta;
							kurve.EntryApex = 0;
							kurve.ApexSpeed = meineGeschwindigkeit;
							kurve.ApexMeter = meterDurchgehend;
							kurve.DeltaApex = liveDelta;
						}
						else
						{
							// solange am Gas: Eingang bleibt 0, der Geraden-Wert laeuft
							// ab dem Ausgang der vorigen Kurve weiter
							kurve.EntryApex = 0;
							if (!double.IsNaN(kurve.GeradeStartDelta))
								kurve.ExitEntry = liveDelta - kurve.GeradeStartDelta;
						}
					}
					if (kurve.AnfahrtVerankert)
					{
						kurve.EntryApex = liveDelta - kurve.DeltaEntry;
						kurve.ApexExit = 0;
					}
					// Apex gilt als gesichert, sobald die Bestaetigungsstrecke danach gefahren ist
					if ((kurve.AnfahrtVerankert || !_imAbschnitt) && meterDurchgehend >= kurve.ApexMeter + apexBestaetigungMeter)
					{
						kurve.ApexBestaetigt = true;
						kurve.EntryApex = kurve.DeltaApex - kurve.DeltaEntry;
						apexBestaetigt = true;
					}
				}
				else
				{
					// After confirmation, ApexExit runs live until the exit distance is reached.
					kurve.ApexExit = liveDelta - kurve.DeltaApex;
				}
			}

			return apexBestaetigt;
		}

		private int FindeKurveIndex(float pct)
		{
			for (int i = 0; i < _kurven.Count; i++)
			{
				var k = _kurven[i];
				// Uses MessStartPct, so a segment that starts before its corner is matched from
				// the measurement start. Wrap works as in the comparison tracker.
				bool treffer = k.MessStartPct <= k.EndPct
					? pct >= k.MessStartPct && pct <= k.EndPct
					: pct >= k.MessStartPct || pct <= k.EndPct; // ueber die Runde
				if (treffer) return i;
			}
			return -1;
		}

		/// <summary>
		/// Laufende Runde abbrechen (Boxenstopp, Rundenunterbrechung).
		/// Referenz und bereits gemessene Delta-Werte bleiben erhalten, die
		/// LiveDelta-Glaettung startet neu.
		/// </summary>
		public void SetzeLaufendeZurueck()
		{
			_aktuellerIndex = -1;
			_imAbschnitt = false;
			// Clearing the smoothing means the first value after the reset is accepted whatever
			// its size.
			_bestaetigterLiveDelta = double.NaN;
			_letzterRoherLiveDelta = double.NaN;
		}

		/// <summary>
		/// Harter Referenz-Wechsel - alles zurueck.
		/// </summary>
		public void SetzeAllesZurueck()
		{
			SetzeLaufendeZurueck();
			Letzte = null;
			foreach (var k in _kurven)
			{
				k.EntryApex = 0;
				k.ApexExit = 0;
				k.ExitEntry = 0;
				k.Vollstaendig = false;
				k.ExitGesetzt = false;
				k.ApexBestaetigt = false;
				k.AnfahrtVerankert = false;
				k.GeradeStartDelta = double.NaN;
			}
		}
	}
}
