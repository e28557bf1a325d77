using System.Collections.Generic;
using PaceMateApp.Models;
using PaceMateApp.Utils;

namespace PaceMateApp.Services
{
	/// <summary>
	/// Vergleicht pro Kurve die Werte der hinterlegten Bestrunde mit denen der laufenden
	/// Runde: hoechste Anfahrtsgeschwindigkeit, langsamster Punkt und Geschwindigkeit
	/// nach der Ausgangsdistanz.
	///
	/// Apex: jedes neue Minimum der eigenen Geschwindigkeit im Abschnitt setzt den
	/// eigenen Apex und die Ausgangsmessung neu (ohne Wartefrist - die Live-Anzeige
	/// soll sofort reagieren).
	/// </summary>
	public sealed class CornerComparisonTracker
	{
		private bool _nurBremskurven = true;
		private int _revision = -1;
		private ReferenceDriverData _quelle;
		private float _exitDistanz;
		private bool _mitLeichtenBremsungen;
		private float _streckenlaenge = 5000f;
		private List<CornerComparison> _kurven = new List<CornerComparison>();
		private CornerComparison _aktuelle;
		private float _eigenerApexMeter;
		private bool _eigenerExitGesetzt;
		private float _spitzeSeitLetztemApex;
		private bool _imAbschnitt;

		public CornerComparison Letzte { get; private set; }

		/// <summary>
		/// Die Kurve, die gerade ueberfahren wird - der Live-Wert waechst staendig.
		/// </summary>
		public CornerComparison Laufende => _aktuelle;

		/// <summary>
		/// Die aktuell ermittelten Anzeige-Kurven.
		/// </summary>
		public IReadOnlyList<CornerComparison> Kurven => _kurven;

		/// <summary>
		/// Stellt die Kurven aus der Referenz auf (einmal pro Runde). Die Bestwerte
		/// kommen aus der BESTRUNDE - die ist die Zielrunde, keine statistische Zahl.
		/// </summary>
		public bool StelleKurvenSicher(
			ReferenceDriverData referenz, float exitDistanzMeter,
			bool nurBremskurven, bool mitLeichtenBremsungen = false)
		{
			// Everything that shapes the corners is unchanged, including the catalog revision, so
			// the built list stays as it is. Without this early return every call would rebuild
			// the list and drop the live apex state.
			if (_quelle == referenz && System.Math.Abs(_exitDistanz - exitDistanzMeter) < 0.01f &&
				_nurBremskurven == nurBremskurven && _mitLeichtenBremsungen == mitLeichtenBremsungen &&
				_revision == CornerSource.Revision)
			{
				return _kurven.Count > 0;
			}

			// Same track means the same TrackId, a length within 1 m and an unchanged catalog
			// revision. Only then can corner numbers match the old list, so own values can be
			// carried over by number.
			bool gleicheStrecke = _quelle != null && referenz != null &&
				_quelle.TrackId == referenz.TrackId &&
				System.Math.Abs(_quelle.TotalTrackLength - referenz.TotalTrackLength) < 1f &&
				_revision == CornerSource.Revision;

			// eigene laufende Runde ueber den Aufbau hinweg behalten
			var erhalten = gleicheStrecke ? _kurven : null;
			// The numbers are saved before the reset below clears _aktuelle and Letzte. They are
			// used to point both fields at the matching new objects.
			int? sichereAktuelleNummer = gleicheStrecke ? _aktuelle?.Nummer : null;
			int? sichereLetzteNummer = gleicheStrecke ? Letzte?.Nummer : null;
			// Saved before the reset so a restored current corner keeps its in-section and exit state.
			bool alteImAbschnitt = _imAbschnitt, alterExitGesetzt = _eigenerExitGesetzt;

			_quelle = referenz;
			_exitDistanz = exitDistanzMeter;
			_nurBremskurven = nurBremskurven;
			_mitLeichtenBremsungen = mitLeichtenBremsungen;
			_revision = CornerSource.Revision;
			_aktuelle = null;
			_imAbschnitt = false;
			_eigenerExitGesetzt = false;
			Letzte = null;
			_kurven = new List<CornerComparison>();

			var punkte = referenz?.LapPoints;
			// Fewer than 50 reference points give no usable corners. The tracker is left empty,
			// and Update returns at once while the list is empty.
			if (punkte == null || punkte.Count < 50) return false;

			// A missing or non-positive track length falls back to 5000 m. Otherwise the
			// exit-distance fraction would divide by zero.
			_streckenlaenge = referenz.TotalTrackLength > 0 ? referenz.TotalTrackLength : 5000f;

			var regionen = CornerSource.Hole(referenz);
			if (nurBremskurven)
			{
				var brems = regionen.FindAll(k => k.HasBrakingZone || (mitLeichtenBremsungen && k.HasUnmeasuredBraking));
				// If the braking filter would leave no corners, all regions are kept, so the
				// display never goes blank.
				if (brems.Count > 0) regionen = brems;
			}

			// Apex-Index je Kurve in der Referenzrunde (der gesicherte Index, sonst die Geometrie)
			var apexIdx = new int[regionen.Count];
			for (int i = 0; i < regionen.Count; i++)
			{
				// A stored apex index is clamped to the last point, since it may come from a
				// longer point list. With no stored index (below zero), the apex is looked up from
				// the geometric percentage.
				apexIdx[i] = regionen[i].RefApexIndex >= 0
					? System.Math.Min(regionen[i].RefApexIndex, punkte.Count - 1)
					: CornerCatalog.FindeIndex(punkte, regionen[i].GeometricApexPct);
			}

			for (int j = 0; j < regionen.Count; j++)
			{
				var region = regionen[j];
				// Wraps around, so the first corner takes the last corner's apex as its
				// predecessor. The entry peak is then searched across start/finish.
				int vorher = (j - 1 + regionen.Count) % regionen.Count;

				var neu = new CornerComparison
				{
					Nummer = region.Number,
					Label = region.Label,
					StartPct = region.StartPct,
					BremsStartPct = region.BrakeStartPct,
					BremsZoneStartPct = region.BrakeZoneStartPct,
					BremsZoneEndPct = region.BrakeZoneEndPct,
					EndPct = region.EndPct,
					HatBremszone = region.HasBrakingZone,
					HatLeichteBremsung = region.HasUnmeasuredBraking,
					Tempoklasse = region.SpeedClass,
					Referenz = MissReferenz(punkte, apexIdx[j], apexIdx[vorher]),
					Ich = CornerValues.Leer
				};

				// eigene (beendete oder aufgebaute) Werte uebernehmen
				var alt = erhalten?.Find(k => k.Nummer == neu.Nummer);
				if (alt != null)
				{
					// Own values and the complete flag move over. Live fields such as
					// _eigenerApexMeter are not stored per corner, so they stay in the tracker.
					neu.Ich = alt.Ich;
					neu.Vollstaendig = alt.Vollstaendig;
				}

				_kurven.Add(neu);
				if (sichereAktuelleNummer.HasValue && neu.Nummer == sichereAktuelleNummer.Value)
				{
					_aktuelle = neu;
					_imAbschnitt = alteImAbschnitt;
					_eigenerExitGesetzt = alterExitGesetzt;
				}
				if (sichereLetzteNummer.HasValue && neu.Nummer == sichereLetzteNummer.Value)
					Letzte = neu;
			}
			return _kurven.Count > 0;
		}

		/// <summary>
		/// Misst die Referenz einer Kurve: langsamster Punkt (der Apex), hoechste
		/// Geschwindigkeit der Anfahrt und Geschwindigkeit genau die
		/// Ausgangsdistanz nach dem Apex.
		/// </summary>
		private CornerValues MissReferenz(List<ReferencePoint> punkte, int apexIdx, int vorherigerApexIdx)
		{
			var wert = new CornerValues
			{
				MinSpeed = punkte[apexIdx].SpeedKmh,
				MinPct = punkte[apexIdx].DistancePct,
				TopSpeed = SucheEinfahrtSpitze(punkte, vorherigerApexIdx, apexIdx)
			};
			wert.ExitSpeed = GeschwindigkeitNachMinimum(punkte, wert.MinPct);
			return wert;
		}

		/// <summary>
		/// Hoechste Geschwindigkeit zwischen dem vorigen Apex und diesem Apex
		/// (auch ueber den Rundenuebergang hinweg).
		/// </summary>
		private float SucheEinfahrtSpitze(List<ReferencePoint> punkte, int vorherigerApexIdx, int apexIdx)
		{
			// The search starts at the apex speed, so the result is never below the minimum.
			int anzahl = punkte.Count;
			float spitze = punkte[apexIdx].SpeedKmh;

			void Betrachte(int indexPos)
			{
				float kmh = punkte[indexPos].SpeedKmh;
				if (kmh > spitze) spitze = kmh;
			}

			// The window starts one point after the previous apex and ends at this apex,
			// inclusive. If only one corner exists, both apexes match and the whole lap is
			// scanned.
			int start = vorherigerApexIdx + 1;
			if (start >= anzahl) start -= anzahl;

			// When start is greater than apexIdx the window crosses start/finish. It is then
			// scanned in two parts: from start to the end, then from 0 to the apex.
			if (start <= apexIdx)
			{
				for (int i = start; i <= apexIdx; i++) Betrachte(i);
			}
			else
			{
				for (int i = start; i < anzahl; i++) Betrachte(i);
				for (int i = 0; i <= apexIdx; i++) Betrachte(i);
			}
			return spitze;
		}

		private float GeschwindigkeitNachMinimum(List<ReferencePoint> punkte, float minPct)
		{
			// Exit distance as a lap fraction. Example: 50 m on a 5000 m lap is 0.01, so an apex
			// at 0.995 gives 1.005, which wraps to 0.005.
			float zielPct = minPct + _exitDistanz / _streckenlaenge;
			if (zielPct >= 1f) zielPct -= 1f; // Ziel hinter S/F - am Rundenanfang suchen

			// Lower-bound binary search for the first point with DistancePct >= zielPct. The
			// points must be sorted by DistancePct.
			int lo = 0, hi = punkte.Count - 1;
			while (lo <= hi)
			{
				int mid = lo + (hi - lo) / 2;
				if (punkte[mid].DistancePct < zielPct) lo = mid + 1;
				else hi = mid - 1;
			}
			// If zielPct lies past the last point, lo equals Count, so the index is clamped to the
			// last point.
			int index = System.Math.Clamp(lo, 0, punkte.Count - 1);
			return punkte[index].SpeedKmh;
		}

		/// <summary>
		/// Verarbeitet einen Frame (meterDurchgehend: Strecke ohne Rundenuebergang). Ist die
		/// Ausgangsgeschwindigkeit gesetzt und der Abschnitt verlassen, werden die Werte
		/// eingefroren (Letzte).
		/// </summary>
		public void Update(float lapDistPct, float meineGeschwindigkeit, float meterDurchgehend)
		{
			if (_kurven.Count == 0) return;
			if (float.IsNaN(lapDistPct)) return;

			// The peak is tracked on every frame, also between corners. When a new corner starts
			// it becomes that corner's TopSpeed.
			if (meineGeschwindigkeit > _spitzeSeitLetztemApex)
				_spitzeSeitLetztemApex = meineGeschwindigkeit;

			// Corner ranges may overlap. The first matching corner in list order wins.
			var kurve = FindeKurve(lapDistPct);

			// neue Kurve betreten: die vorige wird eingefroren
			if (kurve != null && kurve != _aktuelle)
			{
				// The previous corner is finished first. If its exit was not reached yet, the
				// current speed becomes its ExitSpeed.
				FriereEin(meineGeschwindigkeit);
				_aktuelle = kurve;
				_imAbschnitt = true;
				_aktuelle.Ich = new CornerValues
				{
					TopSpeed = _spitzeSeitLetztemApex,
					MinSpeed = meineGeschwindigkeit,
					MinPct = lapDistPct,
					ExitSpeed = 0
				};
				_aktuelle.Vollstaendig = false;
				_eigenerApexMeter = meterDurchgehend;
				_eigenerExitGesetzt = false;
			}
			else if (kurve == null)
				_imAbschnitt = false;

			// Between corners, after a freeze, nothing is left to update.
			if (_aktuelle == null) return;

			// Minimum nur im Abschnitt messen - ein neuer Tiefpunkt setzt den eigenen
			// Apex und die Ausgangsmessung neu.
			if (_imAbschnitt)
			{
				// CornerValues is copied, changed and written back. The write-back keeps this
				// correct if CornerValues is a value type.
				var ich = _aktuelle.Ich;
				if (meineGeschwindigkeit < ich.MinSpeed)
				{
					ich.MinSpeed = meineGeschwindigkeit;
					ich.MinPct = lapDistPct;
					_eigenerApexMeter = meterDurchgehend;
					_eigenerExitGesetzt = false;
					// The entry peak restarts at the new minimum, so the next corner's TopSpeed
					// counts only what comes after this apex.
					_spitzeSeitLetztemApex = meineGeschwindigkeit;
				}
				_aktuelle.Ich = ich;
			}

			// Ausgang: Geschwindigkeit genau die Ausgangsdistanz nach dem eigenen Apex
			if (!_eigenerExitGesetzt && meterDurchgehend >= _eigenerApexMeter + _exitDistanz)
			{
				var ich = _aktuelle.Ich;
				ich.ExitSpeed = meineGeschwindigkeit;
				_aktuelle.Ich = ich;
				_eigenerExitGesetzt = true;
			}

			// The corner freezes only once it has been left and the exit has been measured.
			// Whichever of the two happens later triggers it.
			if (!_imAbschnitt && _eigenerExitGesetzt)
				FriereEin(meineGeschwindigkeit);
		}

		private void FriereEin(float aktuelleGeschwindigkeit)
		{
			if (_aktuelle == null) return;
			// Ausgangsdistanz noch nicht erreicht: dann zaehlt die aktuelle Geschwindigkeit
			if (!_eigenerExitGesetzt)
			{
				var ich = _aktuelle.Ich;
				ich.ExitSpeed = aktuelleGeschwindigkeit;
				_aktuelle.Ich = ich;
				_eigenerExitGesetzt = true;
			}
			_aktuelle.Vollstaendig = true;
			Letzte = _aktuelle;
			_aktuelle = null;
		}

		private CornerComparison FindeKurve(float pct)
		{
			foreach (var k in _kurven)
			{
				// If StartPct is greater than EndPct, the corner crosses start/finish and matches
				// at both ends of the lap.
				bool treffer = k.StartPct <= k.EndPct
					? pct >= k.StartPct && pct <= k.EndPct
					: pct >= k.StartPct || pct <= k.EndPct;
				if (treffer) return k;
			}
			return null;
		}

		/// <summary>
		/// Laufende Runde abbrechen (Boxenstopp, Rundenunterbrechung). Uebernommene
		/// Referenz und Bestrunden-Minima bleiben, die laufende Kurve startet neu.
		/// </summary>
		public void SetzeLaufendeZurueck()
		{
			_aktuelle = null;
			_eigenerExitGesetzt = false;
			_imAbschnitt = false;
			// Set to zero so the next corner's TopSpeed is built only from speeds after the reset.
			_spitzeSeitLetztemApex = 0f;
		}

		/// <summary>
		/// Harter Referenz-Wechsel - ALLES zurueck, die eigenen Zahlen muessen zur neuen
		/// Bestzeit passen (SetzeLaufendeZurueck + gesetzte eigene Werte + Letzte leeren).
		/// </summary>
		public void SetzeAllesZurueck()
		{
			SetzeLaufendeZurueck();
			Letzte = null;
			foreach (var k in _kurven)
			{
				// Own values are cleared, but the corner list and the reference values stay.
				k.Ich = CornerValues.Leer;
				k.Vollstaendig = false;
			}
		}
	}
}
