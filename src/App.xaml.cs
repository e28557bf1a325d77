/*
 * Starts the application and decides which window opens first, and logs errors on the UI thread,
 * on background threads and in tasks. At startup it picks the render mode and language, clears
 * stale session data and loads the stored session. With no stored session it shows login.
 * Otherwise it refreshes the session under a four-second limit. Success opens the main window. An
 * unreachable server falls back to a device-bound offline pass. Any other result shows login with
 * an error text. On exit, settings, the tray icon and the log are closed in that order.
 */
using System;
using System.Threading;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Interop;
using System.Windows.Media;
using PaceMateApp.Services;

namespace PaceMateApp;

public partial class App : Application
{
    /// <summary>
    /// The startup refresh is cancelled after this long.
    /// </summary>
    private static readonly TimeSpan StartZeitlimit = TimeSpan.FromSeconds(4);
    /// <summary>
    /// Process-wide flag, so only the first UI-thread error in a session gets a dialog; later ones
    /// are only logged.
    /// </summary>
    private static bool _crashDialogGezeigt;

    public App()
    {
        // Marking the exception handled keeps the app running after a UI-thread error instead of
        // ending the process.
        DispatcherUnhandledException += (sender, args) =>
        {
            Log.Error("Unbehandelte Ausnahme auf dem UI-Thread", args.Exception);
            ZeigeAbsturzmeldungEinmalig(args.Exception);
            args.Handled = true;
        };
        // This cannot be handled, because the runtime ends the process after this event, so the
        // log is shut down here while that is still possible.
        AppDomain.CurrentDomain.UnhandledException += (sender, args) =>
        {
            Log.Error("Unbehandelte Ausnahme auf einem Hintergrund-Thread (Prozess wird beendet)", args.ExceptionObject as Exception);
            Log.Shutdown();
        };
        // SetObserved marks the task exception as observed, so it is only logged and not
        // escalated.
        TaskScheduler.UnobservedTaskException += (sender, args) =>
        {
            Log.Error("Nicht abgeholte Ausnahme aus einem Task", args.Exception);
            args.SetObserved();
        };
    }

    private static void ZeigeAbsturzmeldungEinmalig(Exception ex)
    {
        // The flag is set before the dialog opens, so an error raised while the dialog is showing
        // does not open a second one.
        if (_crashDialogGezeigt) return;
        _crashDialogGezeigt = true;
        try
        {
            // A missing inner exception fills slot {1} with an empty string.
            MessageBox.Show(
                AppTexts.Format("Txt_DlgCrash",
                    "An unexpected error occurred. PaceMate keeps running, but individual displays may show wrong values.\n\n{0}\n\n{1}\n\nFurther errors in this session will only be logged:\n{2}",
                    new object[] { ex.Message, ex.InnerException?.Message ?? "", Log.Folder }),
                "PaceMate", MessageBoxButton.OK, MessageBoxImage.Warning);
        }
        catch (Exception fehler)
        {
            Log.Error("Absturzmeldung konnte nicht angezeigt werden", fehler);
        }
    }

    protected override async void OnStartup(StartupEventArgs e)
    {
        Log.Startup();
        // If no settings are loaded, software rendering is the default. It is set before any
        // window is created here.
        bool softwareRendering = SettingsManager.Instance.Current?.SoftwareRendering ?? true;
        if (softwareRendering)
            RenderOptions.ProcessRenderMode = RenderMode.SoftwareOnly;
        Log.Info("[App] Rendering: " + (softwareRendering ? "SoftwareOnly (CPU)" : "Standard (GPU)"));
        // The language is applied before the first window, so that window already shows translated
        // texts.
        AppTexts.Apply(SettingsManager.Instance.Current?.Language);
        base.OnStartup(e);

        try
        {
            // Stale data is cleared before Load so it cannot be picked up as the current session.
            SessionStore.RaeumeAltbestaendeAuf();
            StoredSession stand = SessionStore.Load();
            if (stand == null)
            {
                ZeigeLogin(null);
                StarteUpdatePruefung();
                // Returning here skips the update check at the end, which is why it is started
                // just above.
                return;
            }

            ApiResult ergebnis;
            // The using block disposes the token source once the refresh has finished or been
            // cancelled.
            using (var startAbbruch = new CancellationTokenSource(StartZeitlimit))
            {
                ergebnis = await PaceMateApi.RefreshAsync(stand.RefreshToken, stand.Email, startAbbruch.Token);
            }
            Log.Info($"[App] Anmeldung beim Start: {ergebnis.Outcome} {ergebnis.ErrorCode}");

            if (ergebnis.Ok)
            {
                SessionState.Uebernehmen(ergebnis.Session, true);
                ZeigeHauptfenster();
            }
            else if (ergebnis.Unreachable)
            {
                // The offline pass is checked against this device's id; a null grant means there
                // is no usable pass.
                OfflineGrant grant = OfflinePass.Validate(stand.OfflinePass, DeviceId.Current);
                if (grant != null)
                {
                    SessionState.OfflineUebernehmen(grant, stand);
                    Log.Info($"[App] Start im Offline-Modus, noch {grant.RemainingDays} Tag(e).");
                    WeiseAufKulanzHin(grant.RemainingDays);
                    ZeigeHauptfenster();
                }
                else
                {
                    Log.Warn("[App] Server nicht erreichbar und kein gueltiger Offline-Pass.");
                    ZeigeLogin(AuthErrorText.Describe(ergebnis, false));
                }
            }
            else
            {
                // The stored session is discarded only when the error marks it as dead; other
                // failures keep it for the next start.
                if (AuthErrorText.SitzungIstHinueber(ergebnis))
                    SessionState.Verwerfen();
                ZeigeLogin(AuthErrorText.Describe(ergebnis, false));
            }
            StarteUpdatePruefung();
        }
        catch (Exception ex)
        {
            Log.Error("[App] Start fehlgeschlagen", ex);
            MessageBox.Show(
                AppTexts.Format("Txt_DlgStartFailed",
                    "PaceMate could not be started.\n\n{0}\n\nDetails are in the log:\n{1}",
                    new object[] { ex.Message, Log.Folder }),
                "PaceMate", MessageBoxButton.OK, MessageBoxImage.Error);
            Shutdown(1);
        }
    }

    private void ZeigeHauptfenster()
    {
        Log.Info("[App] Angemeldet, Hauptfenster wird geoeffnet.");
        var hauptfenster = new MainWindow();
        // Setting this as MainWindow with OnMainWindowClose makes closing it end the application.
        Current.MainWindow = hauptfenster;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        hauptfenster.Show();
    }

    private void ZeigeLogin(string? hinweis)
    {
        Log.Info("[App] Anmeldefenster wird gezeigt" + (string.IsNullOrEmpty(hinweis) ? "" : ": " + hinweis));
        var login = new LoginWindow();
        Current.MainWindow = login;
        ShutdownMode = ShutdownMode.OnMainWindowClose;
        if (!string.IsNullOrEmpty(hinweis))
            login.ZeigeHinweis(hinweis);
        login.Show();
    }

    private static void StarteUpdatePruefung()
    {
        // Runs on the thread pool and is not awaited; a failure is only logged as a warning.
        Task.Run(async () =>
        {
            try
            {
                await UpdateService.PruefeUndBieteAnAsync();
            }
            catch (Exception ex)
            {
                Log.Warn("[App] Update-Suche fehlgeschlagen", ex);
            }
        });
    }

    private static void WeiseAufKulanzHin(int verbleibendeTage)
    {
        // Only shown when three days or fewer remain, e.g. 3 shows the dialog and 4 does not.
        if (verbleibendeTage > 3) return;
        try
        {
            MessageBox.Show(
                AppTexts.Format("Txt_DlgOfflineMode",
                    "PaceMate could not reach the server and is running in offline mode.\n\nThis works for another {0} day(s). After that an internet connection is needed once to sign in again.\n\nYour access is not affected — only the connection is missing.",
                    new object[] { verbleibendeTage }),
                "PaceMate", MessageBoxButton.OK, MessageBoxImage.Information);
        }
        catch (Exception ex)
        {
            Log.Warn("[App] Kulanzhinweis konnte nicht angezeigt werden", ex);
        }
    }

    protected override void OnExit(ExitEventArgs e)
    {
        // The log is shut down last, so the earlier cleanup steps can still write to it.
        SettingsManager.Instance.Flush();
        TrayIconService.Instance.Dispose();
        Log.Info($"[App] Beendet (Code {e.ApplicationExitCode}).");
        Log.Shutdown();
        base.OnExit(e);
    }
}
