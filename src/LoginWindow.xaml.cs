using System;
using System.ComponentModel;
using System.Threading;
using System.Windows;
using System.Windows.Input;
using PaceMateApp.Services;

namespace PaceMateApp;

/// <summary>
/// Sign-in with e-mail and password. A successful sign-in is kept for the next start and the main
/// window takes this window's place; otherwise the hint line says why not.
/// </summary>
public partial class LoginWindow : Window
{
    /// <summary>Set once the window closes; the sign-in tests it after its await.</summary>
    private bool _geschlossen;

    public LoginWindow()
    {
        InitializeComponent();
        TxtHeadline.Text = T("Txt_LoginHeadline", "SIGN IN");
        LblEmail.Text = T("Txt_LoginEmail", "E-mail address");
        LblPasswort.Text = T("Txt_LoginPassword", "Password");
        BtnAnmelden.Content = T("Txt_LoginBtnSignIn", "SIGN IN");
        BtnClose.Content = T("Txt_UpdBtnClose", "Close");
        TxtEmail.Text = SessionStore.LetzteEmail() ?? "";
        // The cursor starts where typing is still needed.
        Loaded += (_, _) =>
        {
            if (TxtEmail.Text.Length == 0) TxtEmail.Focus();
            else TxtPasswort.Focus();
        };
    }

    /// <summary>Shows <paramref name="hinweis"/> above the fields; empty hides the line.</summary>
    public void ZeigeHinweis(string hinweis)
    {
        TxtHinweis.Text = hinweis;
        TxtHinweis.Visibility = string.IsNullOrEmpty(hinweis) ? Visibility.Collapsed : Visibility.Visible;
    }

    private async void Anmelden_Click(object sender, RoutedEventArgs e)
    {
        string email = TxtEmail.Text.Trim();
        string passwort = TxtPasswort.Password;
        if (email.Length == 0 || passwort.Length == 0)
        {
            ZeigeHinweis(T("Txt_LoginEmpty", "Please enter your e-mail address and password."));
            return;
        }

        BtnAnmelden.IsEnabled = false;
        ZeigeHinweis(T("Txt_LoginBusy", "Signing in..."));
        ApiResult ergebnis;
        try
        {
            ergebnis = await PaceMateApi.LoginAsync(email, passwort, CancellationToken.None);
        }
        catch (Exception ex)
        {
            Log.Error("[LoginWindow] Anmeldung fehlgeschlagen", ex);
            ergebnis = new ApiResult { Outcome = ApiOutcome.Unreachable };
        }
        if (_geschlossen) return;
        Log.Info($"[LoginWindow] Anmeldung: {ergebnis.Outcome} {ergebnis.ErrorCode}");

        if (ergebnis.Ok)
        {
            SessionState.Uebernehmen(ergebnis.Session!, true);
            var hauptfenster = new MainWindow();
            // The main window becomes the app's main window first, so closing this one does not end the app.
            Application.Current.MainWindow = hauptfenster;
            hauptfenster.Show();
            Close();
            return;
        }

        ZeigeHinweis(AuthErrorText.Describe(ergebnis, true));
        BtnAnmelden.IsEnabled = true;
    }

    private void Close_Click(object sender, RoutedEventArgs e) => Close();

    protected override void OnClosing(CancelEventArgs e)
    {
        _geschlossen = true;
        base.OnClosing(e);
    }

    /// <summary>No title bar (WindowStyle None), so dragging anywhere with the left button moves the window.</summary>
    protected override void OnMouseDown(MouseButtonEventArgs e)
    {
        if (e.LeftButton == MouseButtonState.Pressed) DragMove();
    }

    private static string T(string key, string fallback) => AppTexts.Get(key, fallback);
}
