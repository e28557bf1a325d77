/*
 * Keeps one lazily created notification-area icon whose menu and double-click bring a WPF window
 * back, and whose exit item shuts the app down. Attach must run first: it stores the target window
 * and builds the icon and menu once, and if that throws it logs and disposes, leaving IsAvailable
 * false. RefreshTexts fills the labels from WPF resources with English fallbacks, and HideToTray
 * hides the window and shows a balloon hint only on the first hide of the process. Menu and icon
 * events arrive from WinForms, so the window work is queued onto the WPF dispatcher. Dispose
 * clears the icon fields, after which RefreshTexts and the hint do nothing.
 */
using System;
using System.Drawing;
using System.Windows;
using System.Windows.Forms;
using Application = System.Windows.Application;

namespace PaceMateApp.Services
{
    /// <summary>
    /// Systemtray-Symbol mit Kontextmenue.
    ///
    /// Das Symbol haelt die App auch dann erreichbar, wenn alle Fenster ausgeblendet sind.
    ///
    /// Der Hinweis erscheint genau einmal pro Sitzung.
    /// </summary>
    public sealed class TrayIconService : IDisposable
    {
        /// <summary>
        /// Lazy's default thread-safe mode builds exactly one instance, on the first read of
        /// Instance.
        /// </summary>
        private static readonly Lazy<TrayIconService> _lazy = new(() => new TrayIconService());
        public static TrayIconService Instance => _lazy.Value;

        private NotifyIcon?           _icon;
        private ToolStripMenuItem?    _openItem;
        private ToolStripMenuItem?    _exitItem;
        private Window?               _target;
        private bool                  _hintShown;

        public bool IsAvailable => _icon != null;

        private TrayIconService() { }

        /// <summary>Verknuepft das Symbol mit dem Fenster, das angezeigt und aktiviert werden soll.</summary>
        public void Attach(Window target)
        {
            // The target is stored even when the icon already exists, so a later Attach points
            // restore and hide at the new window without rebuilding the menu.
            _target = target ?? throw new ArgumentNullException(nameof(target));
            if (_icon != null) return;

            try
            {
                _openItem = new ToolStripMenuItem();
                _openItem.Click += (_, _) => RestoreWindow();

                _exitItem = new ToolStripMenuItem();
                _exitItem.Click += (_, _) => ExitApplication();

                var menu = new ContextMenuStrip();
                menu.Items.Add(_openItem);
                menu.Items.Add(new ToolStripSeparator());
                menu.Items.Add(_exitItem);

                _icon = new NotifyIcon
                {
                    Icon             = LoadIcon(),
                    ContextMenuStrip = menu,
                    Visible          = true
                };
                _icon.DoubleClick += (_, _) => RestoreWindow();

                // Runs after _icon is assigned because RefreshTexts returns early while _icon is
                // null.
                RefreshTexts();
            }
            catch (Exception ex)
            {
                Log.Warn("[TrayIconService] Symbol konnte nicht angelegt werden: " + ex.Message);
                // If the icon was already created, this hides and releases it and nulls the
                // fields; either way IsAvailable then reports false.
                Dispose();
            }
        }

        /// <summary>Nach einem Sprachwechsel neu aufrufen.</summary>
        public void RefreshTexts()
        {
            if (_icon == null) return;
            _icon.Text          = "PaceMate";
            // The null-forgiving operators hold because both items are created before _icon in
            // Attach and cleared together with it in Dispose.
            _openItem!.Text     = Res("Txt_TrayOpen", "Open settings");
            _exitItem!.Text     = Res("Txt_TrayExit", "Exit PaceMate");
        }

        /// <summary>
        /// Versteckt das Einstellungsfenster, ohne die App zu beenden. Die Overlays bleiben sichtbar, die Einstellungen
        /// lassen sich ueber das Symbol wieder oeffnen.
        /// </summary>
        public void HideToTray()
        {
            if (_target == null) return;
            _target.Hide();

            // The flag is set before the try, so a balloon that fails is not attempted again on
            // later hides.
            if (_hintShown || _icon == null) return;
            _hintShown = true;
            try
            {
                _icon.BalloonTipTitle = "PaceMate";
                _icon.BalloonTipText  = Res("Txt_TrayHint",
                    "PaceMate keeps running. The overlays stay on screen - click this icon to bring the settings back.");
                // The balloon timeout is 4000 ms.
                _icon.ShowBalloonTip(4000);
            }
            catch (Exception ex) { Log.Debug("[TrayIconService] Hinweis fehlgeschlagen: " + ex.Message); }
        }

        private void RestoreWindow()
        {
            if (_target == null) return;
            // BeginInvoke queues the window calls onto the WPF UI thread without blocking the
            // WinForms event; with no current Application nothing happens.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                _target.Show();
                // Show alone leaves a minimized window minimized, so the state is reset before
                // activating.
                if (_target.WindowState == WindowState.Minimized)
                    _target.WindowState = WindowState.Normal;
                _target.Activate();
            }));
        }

        /// <summary>
        /// Beendet PaceMate vollstaendig: Einstellungen sichern, Telemetrie stoppen, alle Fenster schliessen,
        /// das Symbol freigeben und die Anwendung herunterfahren.
        /// </summary>
        private void ExitApplication()
        {
            // Settings are flushed and telemetry stopped before windows close, and the icon is
            // hidden and released before Shutdown.
            Application.Current?.Dispatcher?.BeginInvoke(new Action(() =>
            {
                SettingsManager.Instance.Flush();
                TelemetryLoader.Instance.Stop();
                WindowManager.Instance.CloseAll();
                Dispose();
                Application.Current.Shutdown();
            }));
        }

        /// <summary>
        /// Falls back when the key is missing or the resource is not a string.
        /// </summary>
        private static string Res(string key, string fallback) =>
            Application.Current?.TryFindResource(key) as string ?? fallback;

        /// <summary>
        /// Holt das Symbol der Anwendung: zuerst aus den WPF-Ressourcen, dann aus der Programmdatei, sonst das
        /// Standardsymbol.
        /// </summary>
        private static Icon LoadIcon()
        {
            try
            {
                var info = Application.GetResourceStream(new Uri("pack://application:,,,/PACEMATE.ico"));
                if (info?.Stream != null)
                    using (var stream = info.Stream) return new Icon(stream);
            }
            catch (Exception ex) { Log.Debug("[TrayIconService] Symbol aus Ressourcen fehlgeschlagen: " + ex.Message); }

            try
            {
                var exe = Environment.ProcessPath;
                if (!string.IsNullOrEmpty(exe))
                {
                    var fromFile = Icon.ExtractAssociatedIcon(exe);
                    if (fromFile != null) return fromFile;
                }
            }
            catch (Exception ex) { Log.Debug("[TrayIconService] Symbol aus Programmdatei fehlgeschlagen: " + ex.Message); }

            // Last resort, so LoadIcon never returns null.
            return SystemIcons.Application;
        }

        public void Dispose()
        {
            if (_icon == null) return;
            try
            {
                // Hiding before Dispose removes the icon from the notification area.
                _icon.Visible = false;
                _icon.ContextMenuStrip?.Dispose();
                _icon.Dispose();
            }
            catch (Exception ex) { Log.Debug("[TrayIconService] Freigeben fehlgeschlagen: " + ex.Message); }
            finally
            {
                // Clearing in finally makes repeated Dispose calls no-ops even when disposing
                // threw.
                _icon     = null;
                _openItem = _exitItem = null;
            }
        }
    }
}
