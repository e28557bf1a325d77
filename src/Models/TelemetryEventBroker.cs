using System;

namespace PaceMateApp.Models
{
    /// <summary>
    /// Static hub that hands telemetry, session info and settings messages to every current
    /// listener.
    /// </summary>
    public static class TelemetryEventBroker
    {
        // Weak Event Patterns would be better, but for this specific architecture,
        // we use a basic publisher-subscriber with clear unsubscription.

        public static event Action<TelemetryUpdateMessage>? TelemetryUpdated
        {
            // Each add or remove builds a new array under the lock, so a delivery that is already
            // running keeps working on its own unchanged snapshot.
            add { lock (_abonnentenSperre) _telemetrie = Angemeldet(_telemetrie, value!); }
            remove { lock (_abonnentenSperre) _telemetrie = Abgemeldet(_telemetrie, value!); }
        }

        public static event Action<SessionInfoMessage>? SessionInfoUpdated
        {
            add { lock (_abonnentenSperre) _sessionInfo = Angemeldet(_sessionInfo, value!); }
            remove { lock (_abonnentenSperre) _sessionInfo = Abgemeldet(_sessionInfo, value!); }
        }

        public static event Action<SettingsChangedMessage>? SettingsChanged
        {
            add { lock (_abonnentenSperre) _settings = Angemeldet(_settings, value!); }
            remove { lock (_abonnentenSperre) _settings = Abgemeldet(_settings, value!); }
        }

        // Abonnenten stehen im Snapshot. Der Aufruf verlässt die Sperre
        // und durchsucht somit keine Struktur, die ein anderer Thread ändert.
        private static readonly object _abonnentenSperre = new();
        /// <summary>
        /// Volatile, so a publisher on another thread reads the newest array reference without
        /// taking the lock.
        /// </summary>
        private static volatile Action<TelemetryUpdateMessage>[] _telemetrie = Array.Empty<Action<TelemetryUpdateMessage>>();
        private static volatile Action<SessionInfoMessage>[] _sessionInfo = Array.Empty<Action<SessionInfoMessage>>();
        private static volatile Action<SettingsChangedMessage>[] _settings = Array.Empty<Action<SettingsChangedMessage>>();

        public static void InvokeTelemetry(TelemetryUpdateMessage msg)
        {
            // The field is read once and that snapshot goes to InvokeSafely, so listeners added or
            // removed during delivery only count from the next message.
            InvokeSafely(_telemetrie, msg, nameof(TelemetryUpdated));
        }

        public static void InvokeSessionInfo(SessionInfoMessage msg)
        {
            InvokeSafely(_sessionInfo, msg, nameof(SessionInfoUpdated));
        }

        public static void InvokeSettings(SettingsChangedMessage msg)
        {
            InvokeSafely(_settings, msg, nameof(SettingsChanged));
        }

        /// <summary>
        /// Liefert einen neuen Snapshot mit dem zusätzlichen Abonnenten; der bisherige bleibt
        /// <b>unverändert</b>, eine laufende Zustellung arbeitet ihn weiter ab.
        /// </summary>
        private static Action<T>[] Angemeldet<T>(Action<T>[] bisher, Action<T> neu)
        {
            // A null handler leaves the list as it is, and no empty slot is ever stored.
            if (neu == null) return bisher; // wie Multicast: null meldet nichts an

            // Copy-on-write: the old array is never changed. Adding the same handler twice gives
            // two entries, and it is then called twice.
            var verlängert = new Action<T>[bisher.Length + 1];
            Array.Copy(bisher, verlängert, bisher.Length);
            verlängert[bisher.Length] = neu;
            return verlängert;
        }

        /// <summary>
        /// Liefert einen neuen Snapshot ohne das letzte gleiche Vorkommen des Abonnenten.
        /// </summary>
        private static Action<T>[] Abgemeldet<T>(Action<T>[] bisher, Action<T> weg)
        {
            // Removing from an empty list, or removing null, returns the same array instead of
            // allocating a new one.
            if (weg == null || bisher.Length == 0) return bisher;

            // The last match is removed, so after a duplicate subscription one remove leaves the
            // earlier entry in place.
            var stelle = Array.LastIndexOf(bisher, weg);
            if (stelle < 0) return bisher; // wie Multicast: nicht angemeldet, nichts geschieht

            var gekürzt = new Action<T>[bisher.Length - 1];
            // Copies the entries before and after the removed slot. For example, removing index 1
            // from [a,b,c] gives [a,c].
            Array.Copy(bisher, 0, gekürzt, 0, stelle);
            Array.Copy(bisher, stelle + 1, gekürzt, stelle, bisher.Length - stelle - 1);
            return gekürzt;
        }

        /// <summary>
        /// A throwing listener is logged and skipped for this message only; it stays subscribed and
        /// gets the next one.
        /// </summary>
        private static void InvokeSafely<T>(Action<T>[] abonnenten, T msg, string eventName)
        {
            // Ein Abonnent, der wirft, hält die Zustellung an die übrigen nicht auf.
            if (abonnenten == null || abonnenten.Length == 0) return;

            for (int i = 0; i < abonnenten.Length; i++)
            {
                try
                {
                    abonnenten[i](msg);
                }
                catch (Exception ex)
                {
                    PaceMateApp.Services.Log.Error($"[{nameof(TelemetryEventBroker)}] Abonnent von {eventName} hat eine Ausnahme geworfen und wurde fuer dieses Frame uebersprungen.", ex);
                }
            }
        }
    }
}
