using CommunityToolkit.Mvvm.ComponentModel;
using System;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net.Http;
using System.Reflection;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Threading;

namespace PaceMateApp.Services
{
    /// <summary>Inhalt des Update-Manifests. Die Felder kommen aus dem signierten Payload.</summary>
    public sealed class UpdateInfo
    {
        [JsonPropertyName("version")] public string? Version { get; set; }
        [JsonPropertyName("sha256")]  public string? Sha256  { get; set; }
        [JsonPropertyName("url")]     public string? Url     { get; set; }
        [JsonPropertyName("notes")]   public string? Notes   { get; set; }
        /// <summary>
        /// Unix time in seconds.
        /// </summary>
        [JsonPropertyName("issued")]  public long    Issued  { get; set; }
    }

    /// <summary>
    /// Payload holds the JSON text of UpdateInfo. It is parsed only after its signature has been
    /// verified.
    /// </summary>
    internal sealed class SignedManifest
    {
        [JsonPropertyName("payload")]   public string? Payload   { get; set; }
        [JsonPropertyName("signature")] public string? Signature { get; set; }
    }

    /// <summary>
    /// Die drei Stufen eines Updates. Nur bei <see cref="Download"/> werden Bytezahlen gemeldet.
    /// </summary>
    public enum UpdateStep
    {
        Download = 0,
        Checksum = 1,
        Launch   = 2
    }

    /// <summary>Fortschrittsmeldung eines laufenden Updates.</summary>
    public sealed class UpdateProgressInfo
    {
        public UpdateStep Step  { get; init; }
        /// <summary>Bisher geladene Bytes. Nur bei <see cref="UpdateStep.Download"/> belegt.</summary>
        public long BytesLoaded { get; init; }
        /// <summary>Erwartete Gesamtgroesse laut Content-Length. 0, wenn der Server keine angibt.</summary>
        public long BytesTotal  { get; init; }
    }

    /// <summary>
    /// Beschreibung eines fehlgeschlagenen Updates fuer das Updatefenster.
    /// </summary>
    public sealed class UpdateFailure
    {
        /// <summary>Schluessel der uebersetzten Meldung.</summary>
        public string TextKey  { get; init; }
        /// <summary>
        /// Ersatztext, falls der Schluessel fehlt.
        /// </summary>
        public string Fallback { get; init; }
        /// <summary>Werte fuer Platzhalter in der Meldung, z.B. die Versionsnummer.</summary>
        public object?[] Args  { get; init; }
        /// <summary>
        /// Technische Ursache zum Protokoll.
        /// </summary>
        public string? Detail  { get; init; }
        /// <summary>true, wenn ein erneuter Versuch sinnvoll ist. Hash- und Signaturfehler bleiben false.</summary>
        public bool CanRetry   { get; init; }
        /// <summary>Kennzeichnet sicherheitsrelevante Fehler.</summary>
        public bool IsSecurity { get; init; }
    }

    /// <summary>
    /// Update flow: fetch the manifest, verify the signature, check fields, age and version,
    /// download, compare the hash, then start the setup.
    /// </summary>
    public static class UpdateService
    {
        /// <summary>
        /// Oeffentlicher ECDSA-Schluessel, mit dem die Signatur des Manifests geprueft wird.
        /// </summary>
        private const string PublicKeyBase64 = "MFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAESzJMOvYUQ/U+0rB/wK4cVyJx5T40PY2KHnrI/Wx1jBqYM33gJWLJUBpiVshgvG4Lw98GWewwMj6KNJ5rvCP0GA==";

        private const string ManifestUrl = "https://updates.example/updates/update.json";

        /// <summary>
        /// Obergrenze fuer die Groesse der Update-Datei.
        /// </summary>
        private const long MaxDownloadBytes = 250L * 1024 * 1024;

        /// <summary>
        /// Wie alt ein Manifest hoechstens sein darf. Aeltere Manifeste werden verworfen.
        /// </summary>
        private static readonly TimeSpan MaxManifestAlter = TimeSpan.FromDays(365);

        /// <summary>
        /// Zeitlimit fuer das Holen des Manifests.
        /// </summary>
        private static readonly TimeSpan ManifestZeitlimit = TimeSpan.FromSeconds(30);

        /// <summary>
        /// Inaktivitaetsgrenze waehrend des Downloads. Jeder empfangene Datenblock setzt sie zurueck.
        /// </summary>
        private static readonly TimeSpan InaktivitaetsGrenze = TimeSpan.FromSeconds(60);

        /// <summary>
        /// One client for the whole process. The two-minute connection lifetime makes pooled
        /// connections pick up DNS changes.
        /// </summary>
        private static readonly HttpClient Http;

        /// <summary>
        /// Verhindert, dass zwei Update-Pruefungen gleichzeitig laufen.
        /// 0 = frei, 1 = belegt.
        /// </summary>
        private static int _updateInProgress;

        static UpdateService()
        {
            // Kein Gesamt-Timeout: der Download wird ueber die Inaktivitaetsgrenze begrenzt, das Manifest ueber
            // ManifestZeitlimit.
            var handler = new SocketsHttpHandler
            {
                PooledConnectionLifetime = TimeSpan.FromMinutes(2),
                ConnectTimeout           = TimeSpan.FromSeconds(20)
            };
            Http = new HttpClient(handler) { Timeout = Timeout.InfiniteTimeSpan };
        }

        public static string CurrentVersion
        {
            get
            {
                // Without an assembly version the result is "0.0.0", so any parsable manifest
                // version counts as newer.
                var version = Assembly.GetExecutingAssembly().GetName().Version ?? new Version(0, 0, 0);
                return $"{version.Major}.{version.Minor}.{version.Build}";
            }
        }

        /// <summary>
        /// Fragt das Manifest ab und zeigt das Updatefenster, wenn die Version neuer ist als die laufende.
        /// </summary>
        public static async Task PruefeUndBieteAnAsync()
        {
            // Exchange returns the previous value. A second caller returns immediately and does
            // not wait for the running check.
            if (Interlocked.Exchange(ref _updateInProgress, 1) == 1)
                return;

            try
            {
                var (info, failure) = await PruefeAufUpdateAsync().ConfigureAwait(false);
                if (info == null)
                {
                    if (failure != null)
                        Log.Info("[UpdateService] Update-Suche ohne Ergebnis: " + failure.TextKey);
                    return;
                }

                var dispatcher = Application.Current?.Dispatcher;
                if (dispatcher == null)
                {
                    Log.Warn("[UpdateService] Kein UI-Thread vorhanden - Update wird nicht angeboten.");
                    return;
                }

                Log.Info("[UpdateService] Neuere Fassung gefunden: " + info.Version + ".");
                // Invoke blocks until the modal window closes, so the busy flag stays set and a
                // second check cannot open another window.
                dispatcher.Invoke(() => UpdateWindow.ZeigeModal(info));
            }
            catch (Exception ex)
            {
                Log.Error($"[UpdateService] Unerwarteter Fehler bei der Update-Suche: {ex}");
            }
            finally
            {
                Interlocked.Exchange(ref _updateInProgress, 0);
            }
        }

        /// <summary>
        /// Prueft das signierte Manifest und liefert es, wenn es eine neuere Version beschreibt.
        /// </summary>
        internal static async Task<(UpdateInfo? info, UpdateFailure? failure)> PruefeAufUpdateAsync()
        {
            if (PublicKeyBase64.StartsWith("PASTE_", StringComparison.Ordinal))
            {
                Log.Error("[UpdateService] ABBRUCH: Kein Public Key einkompiliert.");
                return (null, new UpdateFailure
                {
                    TextKey  = "Txt_UpdErrNoKey",
                    Fallback = "This build was created without a signature key, so no update can be verified. Please download the current version manually.",
                    CanRetry = false
                });
            }

            // HoleUndPruefeManifestAsync returns no failure only together with a non-null info.
            var (info, failure) = await HoleUndPruefeManifestAsync().ConfigureAwait(false);
            if (failure != null) return (null, failure);
            info = info!;

            // IsNewer is also false when either version cannot be parsed. That case ends quietly
            // without a failure.
            if (!IsNewer(info.Version!, CurrentVersion))
            {
                Log.Info($"[UpdateService] Kein Update noetig (lokal {CurrentVersion}, Manifest {info.Version}).");
                return (null, null);
            }

            return (info, null);
        }

        private static async Task<(UpdateInfo? info, UpdateFailure? failure)> HoleUndPruefeManifestAsync()
        {
            string manifestJson;
            try
            {
                // One token covers headers and body, so the whole fetch has 30 seconds in total.
                using var abbruch = new CancellationTokenSource(ManifestZeitlimit);
                using var resp = await Http.GetAsync(ManifestUrl, abbruch.Token).ConfigureAwait(false);
                resp.EnsureSuccessStatusCode();
                manifestJson = await resp.Content.ReadAsStringAsync(abbruch.Token).ConfigureAwait(false);
            }
            catch (Exception ex)
            {
                Log.Warn("[UpdateService] Manifest nicht erreichbar: " + ex.Message);
                return (null, new UpdateFailure
                {
                    TextKey  = "Txt_UpdErrServer",
                    Fallback = "The update server could not be reached.",
                    Detail   = ex.Message,
                    CanRetry = true
                });
            }

            SignedManifest? signed;
            // A JSON literal "null" gives a null result and is caught by the completeness check
            // below.
            try { signed = JsonSerializer.Deserialize<SignedManifest>(manifestJson); }
            catch (Exception ex)
            {
                Log.Warn("[UpdateService] Manifest unlesbar: " + ex.Message);
                return (null, UpdateService.FehlerManifestDefekt(ex.Message));
            }

            if (signed?.Payload == null || signed.Signature == null)
                return (null, UpdateService.FehlerManifestUnvollstaendig());

            // The signature covers the UTF-8 bytes of the decoded payload string, so the signer
            // must sign that exact text, not its JSON-escaped form.
            var payloadBytes = Encoding.UTF8.GetBytes(signed.Payload);
            byte[] signatureBytes;
            try { signatureBytes = Convert.FromBase64String(signed.Signature); }
            catch { return (null, UpdateService.FehlerSignaturUngueltig()); }

            // Signatur des Payloads mit dem eingebauten oeffentlichen Schluessel pruefen.
            bool verified;
            try
            {
                using var ecdsa = ECDsa.Create();
                // The key is base64 SubjectPublicKeyInfo. VerifyData expects the r||s signature
                // format here; a DER-encoded signature does not verify.
                ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
                verified = ecdsa.VerifyData(payloadBytes, signatureBytes, HashAlgorithmName.SHA256);
            }
            catch (Exception ex)
            {
                Log.Warn("[UpdateService] Signaturpruefung fehlgeschlagen: " + ex.Message);
                // Failures of import or verification count as an invalid signature.
                verified = false;
            }

            if (!verified)
            {
                Log.Error("[UpdateService] SIGNATUR UNGUELTIG - Update abgebrochen.");
                return (null, UpdateService.FehlerSignaturUngueltig());
            }

            UpdateInfo? info;
            try { info = JsonSerializer.Deserialize<UpdateInfo>(signed.Payload); }
            catch (Exception ex) { return (null, UpdateService.FehlerManifestDefekt(ex.Message)); }

            // Version, Url and Sha256 are required. Notes may be missing.
            if (info == null || string.IsNullOrWhiteSpace(info.Version) ||
                string.IsNullOrWhiteSpace(info.Url) || string.IsNullOrWhiteSpace(info.Sha256))
                return (null, UpdateService.FehlerManifestUnvollstaendig());

            // Die Download-Adresse muss eine absolute HTTPS-Adresse sein.
            if (!Uri.TryCreate(info.Url, UriKind.Absolute, out var targetUri) || targetUri.Scheme != Uri.UriSchemeHttps)
            {
                Log.Error("[UpdateService] Unsichere Download-Adresse im Manifest.");
                return (null, new UpdateFailure
                {
                    TextKey    = "Txt_UpdErrInsecureUrl",
                    Fallback   = "The update manifest contains an insecure download address. Nothing was downloaded.",
                    CanRetry   = false,
                    IsSecurity = true
                });
            }

            // Ein SHA-256-Hash in Hex-Schreibweise hat genau 64 Zeichen.
            if (info.Sha256.Length != 64)
                return (null, new UpdateFailure
                {
                    TextKey  = "Txt_UpdErrBadChecksumField",
                    Fallback = "The update manifest contains an invalid checksum.",
                    CanRetry = false
                });

            // Zu alte oder in der Zukunft datierte Manifeste werden verworfen.
            if (info.Issued > 0)
            {
                // Values above 253402300799 throw here. The exception is not caught in this method
                // and reaches the caller.
                var ausgestelltAm = DateTimeOffset.FromUnixTimeSeconds(info.Issued);
                // A negative age means a future date. Example: 36 hours ahead is -1.5 days and is
                // rejected; 20 hours ahead is accepted.
                var alter = DateTimeOffset.UtcNow - ausgestelltAm;

                // Mehr als ein Tag in der Zukunft wird nicht mehr als Uhrabweichung hingenommen.
                if (alter < TimeSpan.FromDays(-1))
                {
                    Log.Warn($"[UpdateService] Manifest ist auf {ausgestelltAm:u} datiert und damit in der Zukunft - wird verworfen.");
                    return (null, UpdateService.FehlerManifestVeraltet());
                }
                if (alter > MaxManifestAlter)
                {
                    Log.Warn($"[UpdateService] Manifest ist vom {ausgestelltAm:u} und damit aelter als {MaxManifestAlter.TotalDays:F0} Tage - wird verworfen.");
                    return (null, UpdateService.FehlerManifestVeraltet());
                }
            }

            return (info, null);
        }

        /// <summary>
        /// Laedt das Setup, prueft den Hash gegen das signierte Manifest und startet es.
        /// </summary>
        internal static async Task<UpdateFailure?> LadeUndStarteAsync(UpdateInfo info, IProgress<UpdateProgressInfo>? fortschritt)
        {
            var updateDir = Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                "PaceMate", "Updates");

            // Die Version aus dem Manifest wird bereinigt, bevor sie in den Dateinamen kommt.
            var dateiname = $"PaceMate_Setup_{SanitizeVersion(info.Version!)}.exe";
            // Version "2.0.1" gives PaceMate_Setup_2.0.1.exe. Separators are stripped, so "1/../2"
            // becomes "1..2" and the file stays in updateDir.
            var path      = Path.Combine(updateDir, dateiname);

            try
            {
                Directory.CreateDirectory(updateDir);
                // Needed because CreateNew below throws if the file exists.
                if (File.Exists(path)) File.Delete(path);

                Melde(fortschritt, UpdateStep.Download);

                // ResponseHeadersRead: die Datei wird gestreamt statt vollstaendig im Speicher gepuffert.
                using (var stillstand = new CancellationTokenSource(InaktivitaetsGrenze))
                using (var resp = await Http.GetAsync(info.Url!, HttpCompletionOption.ResponseHeadersRead, stillstand.Token).ConfigureAwait(false))
                {
                    // The inactivity token also covers connecting and waiting for headers: 60
                    // seconds from its creation until the first block.
                    resp.EnsureSuccessStatusCode();

                    // Angekuendigte Groesse vorab pruefen, bevor etwas auf die Platte geschrieben wird.
                    var angekuendigt = resp.Content.Headers.ContentLength ?? 0L;
                    // The limit is 250 × 1024 × 1024 = 262,144,000 bytes. A missing Content-Length
                    // counts as 0 and passes; the real size is enforced while copying.
                    if (angekuendigt > MaxDownloadBytes)
                        throw new IOException($"Die Update-Datei ist unerwartet gross ({angekuendigt} Bytes).");

                    using (var src = await resp.Content.ReadAsStreamAsync(stillstand.Token).ConfigureAwait(false))
                    // CreateNew: eine bereits vorhandene Datei wird nicht ueberschrieben.
                    using (var dst = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                    {
                        // The token source itself is passed so the copy loop can push the deadline
                        // back.
                        await CopyWithLimitAsync(src, dst, MaxDownloadBytes, angekuendigt, fortschritt, stillstand).ConfigureAwait(false);
                    }
                }

                // Hash gegen das signierte Manifest pruefen, bevor die Datei gestartet wird. Die Datei bleibt dabei bis
                // zum Start gegen Schreibzugriffe gesperrt.
                Melde(fortschritt, UpdateStep.Checksum);

                // FileShare.Read allows other readers but no writers while this handle is open,
                // and it stays open through Process.Start.
                using (var locked = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
                {
                    var erwartet = info.Sha256;
                    var hashBytes = await SHA256.HashDataAsync(locked).ConfigureAwait(false);
                    // FromHexString accepts either letter case. A non-hex character throws and
                    // ends in the general catch below.
                    byte[] erwartetBytes = Convert.FromHexString(erwartet!);

                    // Comparison time does not depend on where the bytes differ. Different lengths
                    // give false.
                    if (!CryptographicOperations.FixedTimeEquals(hashBytes, erwartetBytes))
                    {
                        Log.Error("[UpdateService] HASH-MISMATCH - Datei wird verworfen.");
                        // The handle must be closed before the file can be deleted. The later
                        // Dispose from the using block is then a no-op.
                        TryDeleteAfterClose(locked, path);
                        return new UpdateFailure
                        {
                            TextKey    = "Txt_UpdErrHash",
                            Fallback   = "The downloaded file does not match the signed checksum. It was deleted and NOT executed.",
                            CanRetry   = false,
                            IsSecurity = true
                        };
                    }

                    Log.Info("[UpdateService] Update " + info.Version + " verifiziert, starte Setup.");
                    Melde(fortschritt, UpdateStep.Launch);

                    await Task.Delay(400).ConfigureAwait(false);

                    // With shell execute, Windows can show the elevation prompt an installer may
                    // require.
                    Process.Start(new ProcessStartInfo(path) { UseShellExecute = true });

                    // Vor dem harten Beenden Einstellungen sichern und das Taskleistensymbol entfernen.
                    AufraeumenVorHartemBeenden();
                    // Exit skips the normal WPF shutdown, which is why the cleanup runs first.
                    Environment.Exit(0);
                    return null;
                }
            }
            catch (OperationCanceledException)
            {
                // Ausgeloest durch die Inaktivitaetsgrenze.
                Log.Warn($"[UpdateService] Download steht seit {InaktivitaetsGrenze.TotalSeconds:F0}s still - abgebrochen.");
                // Removes the partially written file.
                try { if (File.Exists(path)) File.Delete(path); }
                catch { /* best effort */ }
                return new UpdateFailure
                {
                    TextKey  = "Txt_UpdErrStalled",
                    Fallback = "The download stopped receiving data and was cancelled. Please try again.",
                    CanRetry = true
                };
            }
            catch (Exception ex)
            {
                Log.Error($"[UpdateService] Download fehlgeschlagen: {ex}");
                try { if (File.Exists(path)) File.Delete(path); }
                catch { /* best effort */ }
                return new UpdateFailure
                {
                    TextKey  = "Txt_UpdErrDownload",
                    Fallback = "The update could not be downloaded.",
                    Detail   = ex.Message,
                    CanRetry = true
                };
            }
        }

        /// <summary>
        /// Step changes carry no byte counts; both stay 0.
        /// </summary>
        private static void Melde(IProgress<UpdateProgressInfo>? fortschritt, UpdateStep schritt)
            => fortschritt?.Report(new UpdateProgressInfo { Step = schritt });

        /// <summary>
        /// Sichert vor Environment.Exit die Einstellungen, gibt das Taskleistensymbol frei und faehrt das Protokoll
        /// herunter. Die Aufraeumarbeit laeuft auf dem UI-Thread, falls einer vorhanden ist.
        /// </summary>
        private static void AufraeumenVorHartemBeenden()
        {
            try
            {
                var dispatcher = Application.Current?.Dispatcher;
                // After ConfigureAwait(false) this usually runs on a pool thread. Invoke blocks
                // until the cleanup has finished, so Exit cannot overtake it.
                if (dispatcher != null && !dispatcher.CheckAccess())
                    dispatcher.Invoke(AufraeumenKern);
                else
                    AufraeumenKern();
            }
            catch (Exception ex)
            {
                Log.Warn("[UpdateService] Aufraeumen vor dem Neustart unvollstaendig", ex);
            }
            finally
            {
                // Runs even if the cleanup threw.
                Log.Shutdown();
            }
        }

        private static void AufraeumenKern()
        {
            // Separate try blocks so a failed flush still lets the icon be removed.
            try { SettingsManager.Instance.Flush(); }
            catch (Exception ex) { Log.Warn("[UpdateService] Einstellungen konnten nicht gesichert werden", ex); }

            try { TrayIconService.Instance.Dispose(); }
            catch (Exception ex) { Log.Warn("[UpdateService] Taskleistensymbol konnte nicht freigegeben werden", ex); }
        }

        /// <summary>
        /// Kopiert den Download mit Groessengrenze. Jeder empfangene Block setzt die <see cref="InaktivitaetsGrenze"/>
        /// zurueck; Fortschritt wird hoechstens alle 100 ms gemeldet.
        /// </summary>
        private static async Task CopyWithLimitAsync(Stream source, Stream destination, long maxBytes, long angekuendigt,
            IProgress<UpdateProgressInfo>? fortschritt, CancellationTokenSource stillstand)
        {
            // 81920 bytes stays below the 85,000-byte large object heap threshold.
            byte[] buffer = new byte[81920];
            long total = 0, letzteMeldung = 0;
            int gelesen;
            while ((gelesen = await source.ReadAsync(buffer, stillstand.Token).ConfigureAwait(false)) > 0)
            {
                // Nur Inaktivitaet wird begrenzt, nicht die Gesamtdauer.
                stillstand.CancelAfter(InaktivitaetsGrenze);

                total += gelesen;
                // Checked before writing, so no byte beyond the limit reaches disk, whatever
                // Content-Length claimed.
                if (total > maxBytes)
                    throw new IOException("Die Update-Datei ueberschreitet die zulaessige Groesse.");

                await destination.WriteAsync(buffer.AsMemory(0, gelesen), stillstand.Token).ConfigureAwait(false);

                if (fortschritt != null)
                {
                    var jetzt = Environment.TickCount64;
                    // The first block reports at once because letzteMeldung starts at 0. After
                    // that reports come about ten per second at most.
                    if (jetzt - letzteMeldung >= 100)
                    {
                        letzteMeldung = jetzt;
                        fortschritt.Report(new UpdateProgressInfo
                        {
                            Step        = UpdateStep.Download,
                            BytesLoaded = total,
                            BytesTotal  = angekuendigt
                        });
                    }
                }
            }

            // Abschliessende Meldung mit dem Endstand.
            fortschritt?.Report(new UpdateProgressInfo
            {
                Step        = UpdateStep.Download,
                BytesLoaded = total,
                BytesTotal  = angekuendigt
            });
        }

        private static void TryDeleteAfterClose(FileStream handle, string path)
        {
            try
            {
                handle.Dispose();
                if (File.Exists(path)) File.Delete(path);
            }
            catch (Exception ex)
            {
                Log.Warn("[UpdateService] Konnte verworfene Datei nicht loeschen: " + ex.Message);
            }
        }

        /// <summary>
        /// Vergleicht zwei Versionsangaben. Ein fuehrendes 'v' wird ignoriert, eine Angabe ohne Punkt um ".0" ergaenzt.
        /// </summary>
        internal static bool IsNewer(string candidate, string current)
        {
            // Version.TryParse needs at least two parts: "v2" becomes "2.0".
            static string Normalize(string v)
            {
                v = (v ?? "").Trim().TrimStart('v', 'V');
                return v.Contains('.') ? v : v + ".0";
            }

            // Missing parts rank lower: current "2.1.0" against manifest "2.1" is not newer, but
            // manifest "2.1.0" is newer than "2.1".
            return Version.TryParse(Normalize(candidate), out var a)
                && Version.TryParse(Normalize(current), out var b)
                && a > b;
        }

        /// <summary>
        /// Laesst nur Buchstaben, Ziffern, '.', '-' und '_' stehen; bleibt nichts uebrig, wird <c>"unknown"</c> geliefert.
        /// </summary>
        internal static string SanitizeVersion(string version)
        {
            // char.IsLetterOrDigit also accepts non-ASCII letters and digits. "///" also ends as
            // "unknown".
            if (string.IsNullOrEmpty(version)) return "unknown";

            var sb = new StringBuilder(version.Length);
            foreach (var c in version)
                if (char.IsLetterOrDigit(c) || c == '.' || c == '-' || c == '_') sb.Append(c);

            return sb.Length > 0 ? sb.ToString() : "unknown";
        }

        /// <summary>Manifest nicht lesbar.</summary>
        internal static UpdateFailure FehlerManifestDefekt(string detail) => new()
        {
            TextKey  = "Txt_UpdErrManifest",
            Fallback = "The update manifest is damaged.",
            Detail   = detail,
            CanRetry = true
        };

        /// <summary>Pflichtfelder im Manifest fehlen.</summary>
        internal static UpdateFailure FehlerManifestUnvollstaendig() => new()
        {
            TextKey  = "Txt_UpdErrIncomplete",
            Fallback = "The update manifest is incomplete.",
            CanRetry = false
        };

        /// <summary>
        /// Manifest zu alt oder in der Zukunft datiert.
        /// </summary>
        internal static UpdateFailure FehlerManifestVeraltet() => new()
        {
            TextKey    = "Txt_UpdErrStaleManifest",
            Fallback   = "The update information on the server is out of date and was not used. Please download the current version from the website.",
            CanRetry   = false,
            IsSecurity = true
        };

        /// <summary>Signatur ungueltig oder nicht lesbar.</summary>
        internal static UpdateFailure FehlerSignaturUngueltig() => new()
        {
            TextKey    = "Txt_UpdErrSignature",
            Fallback   = "The signature of the update is invalid. The update was aborted and nothing was downloaded.\n\nOnly download PaceMate from the official source.",
            CanRetry   = false,
            IsSecurity = true
        };
    }
}
