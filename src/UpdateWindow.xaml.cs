/*
 * A modal WPF window that checks for an update, offers it, downloads it, verifies it and launches
 * the setup, or shows a failure instead. The constructor either shows an update that was already
 * checked or starts the check itself once the window has loaded. The single action button runs
 * `PruefeAsync` while `_info` is null and `LadeAsync` once it is set. Each `Zustand*` method
 * rewrites every visible control, so any of them can follow any other. `_laeuft` blocks closing
 * during a download, and `_geschlossen` stops awaited work from updating a window that has already
 * closed.
 */
using System;
using System.ComponentModel;
using System.Globalization;
using System.Threading.Tasks;
using System.Windows;
using System.Windows.Input;
using PaceMateApp.Services;

namespace PaceMateApp;

/// <summary>
/// Begleitfenster fuer ein Update. Zeigt die Pruefung, die Versionszahlen, die Herkunft und den
/// Fortschritt und bietet nur zwei Aktionen an.
/// </summary>
public partial class UpdateWindow : Window
{
    /// <summary>
    /// Geprueftes Update oder null, solange das Pruefergebnis noch aussteht oder gar keines vorliegt.
    /// Wird das Fenster ohne bereits vorliegendes <see cref="UpdateInfo"/> geoeffnet, startet es
    /// selbst die Pruefung, sobald es <see cref="Window.Loaded"/> ist.
    /// </summary>
    private UpdateInfo? _info;

    /// <summary>Download/Pruefung/Start laeuft gerade - Fenster nicht schliessbar.</summary>
    private bool _laeuft;

    /// <summary>
    /// Set once a close actually goes through. The check and download methods test it after their
    /// await and return without touching the controls, so a dismissed window is not repainted.
    /// </summary>
    private bool _geschlossen;

    /// <summary>Fortschritts-Callback fuer Download, Checksumme und Start.</summary>
    private readonly Progress<UpdateProgressInfo> _fortschritt;

    /// <summary>Farben read-only + gefroren.</summary>
    private static readonly System.Windows.Media.Brush FarbeNormal = Gefroren(0xE6, 0x00, 0x00);

    private static readonly System.Windows.Media.Brush FarbeFehler = Gefroren(0xFF, 0x55, 0x55);

    private static readonly System.Windows.Media.Brush FarbeText = Gefroren(0xCC, 0xCC, 0xCC);

    /// <summary>
    /// Freezing makes the brush immutable, so a single static instance can be shared by every
    /// window and used from any thread.
    /// </summary>
    private static System.Windows.Media.Brush Gefroren(byte r, byte g, byte b)
    {
        var pinsel = new System.Windows.Media.SolidColorBrush(
            System.Windows.Media.Color.FromRgb(r, g, b));
        pinsel.Freeze();
        return pinsel;
    }

    /// <summary>Oeffnet das Fenster und startet die Pruefung selbst.</summary>
    public UpdateWindow() : this(bereitsGeprueft: null)
    {
    }

    /// <summary>
    /// Oeffnet das Fenster mit einem bereits vorliegenden, geprüften Update, damit das Fenster
    /// den Manifest-Abruf nicht ein zweites Mal startet.
    /// </summary>
    public UpdateWindow(UpdateInfo? bereitsGeprueft)
    {
        InitializeComponent();

        // Progress<T> captures the current synchronization context when it is built. The
        // constructor runs on the UI thread, so ZeigeFortschritt also runs there and may set
        // controls directly.
        _fortschritt = new Progress<UpdateProgressInfo>(ZeigeFortschritt);

        BtnClose.Content = T("Txt_UpdBtnClose", "Close");

        if (bereitsGeprueft is not null)
        {
            _info = bereitsGeprueft;
            // `_info` is already set, so the action button goes straight to the download and the
            // manifest is not fetched again.
            Loaded += (_, _) => ZustandBereit(bereitsGeprueft);
        }
        else
        {
            // PruefeAsync catches failures from the service itself, so this async handler does not
            // normally throw.
            Loaded += async (_, _) => await PruefeAsync();
        }
    }

    /// <summary>
    /// Zeigt das Update-Fenster als modalen Dialog. Waehrenddessen wird kurzzeitig
    /// <c>ShutdownMode=OnExplicitShutdown</c> gesetzt, damit das Schliessen anderer Fenster das
    /// Programm nicht mitnimmt; danach wird der alte ShutdownMode wiederhergestellt.
    /// </summary>
    /// <param name="bereitsGeprueft">
    /// Ergebnis einer bereits abgeschlossenen Prüfung - dann startet das Fenster nicht nochmal
    /// selbst <see cref="PruefeAsync"/>, sondern bietet den Download direkt an.
    /// </param>
    internal static void ZeigeModal(UpdateInfo? bereitsGeprueft = null)
    {
        var app = Application.Current;
        if (app is null) return;
        // The caller's shutdown mode is saved here and restored in the finally block, even if
        // showing the dialog throws.
        var shutdownMode = app.ShutdownMode;
        app.ShutdownMode = ShutdownMode.OnExplicitShutdown;
        try
        {
            // ShowDialog blocks until the window closes, so the shutdown mode stays at
            // OnExplicitShutdown for the dialog's whole lifetime.
            new UpdateWindow(bereitsGeprueft).ShowDialog();
        }
        catch (Exception e)
        {
            // Failures while building or showing the window are only logged, so the caller carries
            // on as if the dialog had been closed.
            Log.Error("[UpdateWindow] Update-Fenster fehlgeschlagen", e);
        }
        finally
        {
            app.ShutdownMode = shutdownMode;
        }
    }

    // --- Ablauf -------------------------------------------------------------

    /// <summary>Prueft das Manifest und zeigt das Ergebnis.</summary>
    private async Task PruefeAsync()
    {
        // The checking state leaves `_laeuft` false, so the user may close the window during the
        // check, and the `_geschlossen` test below then drops the result.
        ZustandPruefen();

        (UpdateInfo? info, UpdateFailure? fehler) ergebnis;
        try
        {
            ergebnis = await UpdateService.PruefeAufUpdateAsync();
        }
        catch (Exception e)
        {
            Log.Error("[UpdateWindow] Pruefung fehlgeschlagen", e);
            ZustandFehler(new UpdateFailure
            {
                TextKey = "Txt_UpdErrUnexpected",
                Fallback = "The update could not be checked.",
                Detail = e.Message,
                CanRetry = true
            });
            return;
        }

        if (_geschlossen) return;

        if (ergebnis.fehler is not null)
        {
            ZustandFehler(ergebnis.fehler);
            return;
        }

        // Neither a failure nor an update means there is no newer version. Retry is not offered,
        // so only the close button remains.
        if (ergebnis.info is null)
        {
            ZustandFehler(new UpdateFailure
            {
                TextKey = "Txt_UpdErrNothingNow",
                Fallback = "There is no newer version available at the moment.",
                CanRetry = false
            });
            return;
        }

        // Storing the result switches the action button from checking again to downloading.
        _info = ergebnis.info;
        ZustandBereit(ergebnis.info);
    }

    /// <summary>Laedt das Update herunter und startet danach den Setup-Assistenten.</summary>
    private async Task LadeAsync()
    {
        if (_info is null) return;

        ZustandLaden();

        UpdateFailure? fehler;
        try
        {
            // The service reports its steps through `_fortschritt` and returns either a failure or
            // null.
            fehler = await UpdateService.LadeUndStarteAsync(_info, _fortschritt);
        }
        catch (Exception e)
        {
            Log.Error("[UpdateWindow] Download fehlgeschlagen", e);
            fehler = new UpdateFailure
            {
                TextKey = "Txt_UpdErrDownload",
                Fallback = "The update could not be downloaded.",
                Detail = e.Message,
                CanRetry = true
            };
        }

        if (_geschlossen) return;
        // Whenever the service returns, the window ends in the error state. A null result is shown
        // as the generic retryable failure.
        ZustandFehler(fehler ?? new UpdateFailure
        {
            TextKey = "Txt_UpdErrUnexpected",
            Fallback = "The update could not be checked.",
            CanRetry = true
        });
    }

    // --- Darstellung --------------------------------------------------------

    private void ZustandPruefen()
    {
        _laeuft = false;
        TxtHeadline.Text = T("Txt_UpdHeadline", "UPDATE");
        TxtHeadline.Foreground = FarbeNormal;
        TxtStatus.Text = T("Txt_UpdChecking", "Looking for updates...");
        TxtStatus.Foreground = System.Windows.Media.Brushes.White;
        TxtVersions.Visibility = Visibility.Collapsed;
        TxtBody.Visibility = Visibility.Collapsed;
        Balken.Visibility = Visibility.Visible;
        Balken.IsIndeterminate = true;
        TxtDetail.Text = T("Txt_UpdCheckingDetail", "Loading the manifest and verifying its signature.");
        BtnAction.Visibility = Visibility.Collapsed;
        BtnClose.IsEnabled = true;
    }

    /// <summary>
    /// Enables both buttons and clears `_laeuft`, so the window can be closed while an update is
    /// being offered.
    /// </summary>
    private void ZustandBereit(UpdateInfo info)
    {
        _laeuft = false;
        TxtHeadline.Text = T("Txt_UpdHeadline", "UPDATE");
        TxtHeadline.Foreground = FarbeNormal;
        TxtStatus.Text = T("Txt_UpdReady", "Version {0} is ready to install.", info.Version);
        TxtStatus.Foreground = System.Windows.Media.Brushes.White;
        TxtVersions.Text =
            T("Txt_UpdVersions", "Installed: {0}     New: {1}", UpdateService.CurrentVersion, info.Version);
        TxtVersions.Visibility = Visibility.Visible;

        // Blank or whitespace-only notes are replaced with a localized hint, so the body is never
        // empty.
        TxtBody.Text = string.IsNullOrWhiteSpace(info.Notes)
            ? T("Txt_UpdNoNotes", "No release notes were supplied for this version.")
            : info.Notes;
        TxtBody.Foreground = FarbeText;
        TxtBody.Visibility = Visibility.Visible;

        Balken.Visibility = Visibility.Collapsed;
        TxtDetail.Text = T("Txt_UpdReadyDetail", "PaceMate closes itself while the setup runs.");

        BtnAction.Content = T("Txt_UpdBtnUpdate", "UPDATE NOW");
        BtnAction.Visibility = Visibility.Visible;
        BtnAction.IsEnabled = true;
        BtnClose.IsEnabled = true;
    }

    private void ZustandLaden()
    {
        // From here on OnClosing cancels every close, and both buttons are disabled. Only
        // ZustandPruefen, ZustandBereit or ZustandFehler clear the flag again.
        _laeuft = true;
        TxtHeadline.Text = T("Txt_UpdHeadline", "UPDATE");
        TxtHeadline.Foreground = FarbeNormal;
        TxtStatus.Text = T("Txt_UpdDownloading", "Downloading update...");
        TxtStatus.Foreground = System.Windows.Media.Brushes.White;
        TxtVersions.Visibility = Visibility.Visible;
        TxtBody.Visibility = Visibility.Collapsed;
        Balken.Visibility = Visibility.Visible;
        Balken.IsIndeterminate = true;
        // Resets the bar for a new attempt. It stays indeterminate until the first download report
        // with a known total.
        Balken.Value = 0;
        TxtDetail.Text = "";
        BtnAction.IsEnabled = false;
        BtnClose.IsEnabled = false;
    }

    private void ZustandFehler(UpdateFailure fehler)
    {
        _laeuft = false;
        // Security failures get their own headline; every other failure keeps the normal one, and
        // both are drawn in the error colour.
        TxtHeadline.Text = fehler.IsSecurity
            ? T("Txt_UpdSecurity", "SECURITY WARNING")
            : T("Txt_UpdHeadline", "UPDATE");
        TxtHeadline.Foreground = FarbeFehler;
        TxtStatus.Text = T("Txt_UpdFailed", "The update could not be completed.");
        TxtStatus.Foreground = FarbeFehler;
        TxtVersions.Visibility = Visibility.Collapsed;

        // The failure text is built from its own key, fallback and arguments. The optional detail
        // and the log folder are each appended after a blank line.
        var text = AppTexts.Format(fehler.TextKey, fehler.Fallback, fehler.Args);
        if (!string.IsNullOrWhiteSpace(fehler.Detail))
        {
            text += "\n\n" + fehler.Detail;
        }

        text += "\n\n" + T("Txt_UpdLogHint", "Log: {0}", Log.Folder);
        TxtBody.Text = text;
        TxtBody.Foreground = FarbeText;
        TxtBody.Visibility = Visibility.Visible;

        Balken.Visibility = Visibility.Collapsed;
        TxtDetail.Text = "";

        // If the download failed, `_info` is still set and retry downloads again. If the check
        // failed on a freshly opened window, `_info` is null and retry checks again.
        if (fehler.CanRetry)
        {
            BtnAction.Content = T("Txt_UpdBtnRetry", "TRY AGAIN");
            BtnAction.Visibility = Visibility.Visible;
            BtnAction.IsEnabled = true;
        }
        else
        {
            BtnAction.Visibility = Visibility.Collapsed;
        }

        BtnClose.IsEnabled = true;
    }

    private void ZeigeFortschritt(UpdateProgressInfo p)
    {
        switch (p.Step)
        {
            case UpdateStep.Download:
                // With a known total the bar shows a percentage. For example, 31,457,280 of
                // 125,829,120 bytes gives 25 and "30.0 of 120.0 MB".
                if (p.BytesTotal > 0)
                {
                    Balken.IsIndeterminate = false;
                    Balken.Value = p.BytesLoaded * 100.0 / p.BytesTotal;
                    TxtDetail.Text = T("Txt_UpdBytes", "{0} of {1} MB",
                        Mb(p.BytesLoaded), Mb(p.BytesTotal));
                }
                else
                {
                    // Without a total only the loaded amount is shown, and the bar goes back to
                    // indeterminate.
                    Balken.IsIndeterminate = true;
                    TxtDetail.Text = T("Txt_UpdBytesUnknown", "{0} MB downloaded", Mb(p.BytesLoaded));
                }

                break;
            case UpdateStep.Checksum:
                // The checksum and launch steps replace the status line too; the download step
                // changes only the bar and the detail line.
                TxtStatus.Text = T("Txt_UpdChecksum", "Verifying checksum...");
                Balken.IsIndeterminate = true;
                TxtDetail.Text = T("Txt_UpdChecksumDetail", "The downloaded file is compared against the signed checksum.");
                break;
            case UpdateStep.Launch:
                TxtStatus.Text = T("Txt_UpdLaunch", "Starting the setup...");
                Balken.IsIndeterminate = true;
                TxtDetail.Text = T("Txt_UpdLaunchDetail", "PaceMate closes now.");
                break;
        }
    }

    // --- Bedienung ----------------------------------------------------------

    private async void Action_Click(object sender, RoutedEventArgs e)
    {
        // `_info` decides the button's meaning: no update yet means check, a known update means
        // download.
        if (_info is null)
        {
            await PruefeAsync();
        }
        else
        {
            await LadeAsync();
        }
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        Close();
    }

    // --- Helfer -------------------------------------------------------------

    protected override void OnClosing(CancelEventArgs e)
    {
        // The cancel leaves `_geschlossen` unset, so the running download still updates the window
        // when it finishes.
        if (_laeuft)
        {
            // Waehrend des Downloads bleibt das Fenster offen - der Nutzer soll nicht mitten im
            // Datei-Wechsel wegklicken koennen.
            e.Cancel = true;
            return;
        }

        // Set before the base call, so awaited work that resumes later sees the window as closed.
        _geschlossen = true;
        base.OnClosing(e);
    }

    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        // DragMove is called only with the left button held, because WPF rejects it otherwise;
        // this lets the user drag the window by its body.
        if (e.LeftButton == MouseButtonState.Pressed)
        {
            DragMove();
        }
    }

    /// <summary>
    /// Every text goes through AppTexts with an English fallback; the args fill the {0} and {1}
    /// placeholders.
    /// </summary>
    private static string T(string key, string fallback, params object?[] args) =>
        AppTexts.Format(key, fallback, args);

    /// <summary>
    /// Converts bytes to binary megabytes with one decimal in the current culture. For example,
    /// 5,242,880 bytes gives "5.0", or "5,0" under a German culture.
    /// </summary>
    private static string Mb(long bytes) =>
        (bytes / (1024.0 * 1024)).ToString("0.0", CultureInfo.CurrentCulture);
}
