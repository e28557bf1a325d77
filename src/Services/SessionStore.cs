/*
 * Keeps one login session in the per-user application data folder, encrypted with Windows DPAPI
 * for the current user plus a fixed entropy value. Save serializes the session to JSON, protects
 * it and writes it through a temporary file. Load reverses these steps, and any read, decrypt or
 * parse failure moves the file aside so later loads start clean instead of failing again. A
 * session without a refresh token counts as no session when loading and when saving.
 * RaeumeAltbestaendeAuf deletes other files from the same folder and does not touch the session
 * file.
 */
using System;
using System.IO;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Security.Cryptography;

namespace PaceMateApp.Services
{
    public static class SessionStore
    {
        /// <summary>
        /// Passed to both Protect and Unprotect; data protected with other entropy cannot be
        /// unprotected with this value, so Entschluesseln makes a second attempt.
        /// </summary>
        private static readonly byte[] Entropie = Encoding.UTF8.GetBytes("PaceMate-Session-v1");

        private static readonly string[] Altdateien = { "license.dat", "license.txt", "grace.dat" };

        private static string Ordner =>
            Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData), "PaceMateApp");

        private static string Pfad => Path.Combine(Ordner, "session.dat");

        public static StoredSession Load()
        {
            try
            {
                if (!File.Exists(Pfad)) return null;
                var klartext   = Entschluesseln(File.ReadAllBytes(Pfad));
                var gespeichert = JsonSerializer.Deserialize<StoredSession>(klartext);
                // A file that decrypts and parses but has a blank refresh token yields null, the
                // same as a missing file, and is left in place.
                return string.IsNullOrWhiteSpace(gespeichert?.RefreshToken) ? null : gespeichert;
            }
            catch (Exception ex)
            {
                Log.Warn("[SessionStore] Gespeicherte Sitzung nicht lesbar (Rechner-/Benutzerwechsel?)", ex);
                // Renaming keeps the unreadable bytes but makes File.Exists false, so the next
                // Load returns null at once.
                Beiseitelegen(Pfad);
                return null;
            }
        }

        public static bool Save(StoredSession stand)
        {
            // Returns false without touching the disk, so an existing session file is kept when an
            // incomplete session is passed.
            if (string.IsNullOrWhiteSpace(stand?.RefreshToken)) return false;
            try
            {
                Directory.CreateDirectory(Ordner);
                var klartext = JsonSerializer.SerializeToUtf8Bytes(stand);
                var geschuetzt = ProtectedData.Protect(klartext, Entropie, DataProtectionScope.CurrentUser);
                SchreibeUnteilbar(Pfad, geschuetzt);
                return true;
            }
            catch (Exception ex)
            {
                Log.Error("[SessionStore] Sitzung konnte nicht gespeichert werden", ex);
                return false;
            }
        }

        public static void Clear()
        {
            try { if (File.Exists(Pfad)) File.Delete(Pfad); }
            catch (Exception ex) { Log.Warn("[SessionStore] Sitzung konnte nicht verworfen werden", ex); }
        }

        /// <summary>
        /// Decrypts and parses the whole file to get one field; Load handles its own failures, so
        /// null here means no file, an unreadable file or a session without an email.
        /// </summary>
        public static string LetzteEmail()
        {
            try { return Load()?.Email; }
            catch { return null; }
        }

        public static void RaeumeAltbestaendeAuf()
        {
            // Fixed names first, each deletion logged on its own; a failure on one name does not
            // stop the others.
            foreach (var name in Altdateien)
            {
                var pfad = Path.Combine(Ordner, name);
                try
                {
                    if (!File.Exists(pfad)) continue;
                    File.Delete(pfad);
                    Log.Info($"[SessionStore] Altdatei '{name}' entfernt (Zeit der Lizenzschluessel).");
                }
                catch (Exception ex) { Log.Warn($"[SessionStore] Altdatei '{name}' liess sich nicht entfernen", ex); }
            }
            try
            {
                if (!Directory.Exists(Ordner)) return;
                // The wildcard passes remove any further files with these prefixes and ignore
                // single failures; only a failure to list the folder is logged below.
                foreach (var datei in Directory.EnumerateFiles(Ordner, "license.*"))
                    try { File.Delete(datei); } catch { }
                foreach (var datei in Directory.EnumerateFiles(Ordner, "grace.*"))
                    try { File.Delete(datei); } catch { }
            }
            catch (Exception ex)
            {
                Log.Warn("[SessionStore] Altbestaende nicht vollstaendig aufraeumbar", ex);
            }
        }

        private static byte[] Entschluesseln(byte[] geschuetzt)
        {
            try
            {
                return ProtectedData.Unprotect(geschuetzt, Entropie, DataProtectionScope.CurrentUser);
            }
            catch (CryptographicException)
            {
                // Accepts data protected without entropy; if this also fails, the
                // CryptographicException reaches Load, which moves the file aside. The plaintext
                // is rewritten with entropy only on the next Save.
                var kompatibel = ProtectedData.Unprotect(geschuetzt, null, DataProtectionScope.CurrentUser);
                Log.Info("[SessionStore] Sitzung stammt aus einer aelteren Fassung - wird beim naechsten Speichern umgestellt.");
                return kompatibel;
            }
        }

        private static void SchreibeUnteilbar(string pfad, byte[] inhalt)
        {
            // The full content goes to a sibling temp file and is forced to disk before the swap,
            // so a crash while writing leaves the previous session file in place.
            var temp = pfad + ".tmp";
            using (var strom = new FileStream(temp, FileMode.Create, FileAccess.Write, FileShare.None))
            {
                strom.Write(inhalt, 0, inhalt.Length);
                strom.Flush(true);
            }
            // File.Replace needs an existing target, so the first save uses Move; no backup copy
            // is kept.
            if (File.Exists(pfad)) File.Replace(temp, pfad, null, true);
            else                   File.Move(temp, pfad);
        }

        private static void Beiseitelegen(string pfad)
        {
            try
            {
                // The timestamp keeps separate failures apart, and overwrite covers a clash within
                // the same second.
                if (File.Exists(pfad))
                    File.Move(pfad, $"{pfad}.unreadable-{DateTime.Now:yyyyMMdd-HHmmss}", true);
            }
            catch (Exception ex) { Log.Warn($"[SessionStore] '{Path.GetFileName(pfad)}' konnte nicht umbenannt werden", ex); }
        }
    }
}
