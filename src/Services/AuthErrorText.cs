using System;

namespace PaceMateApp.Services;

/// <summary>
/// User-facing texts for a failed sign-in, by outcome and server error code, and which codes end
/// the stored session.
/// </summary>
public static class AuthErrorText
{
    /// <summary>Codes after which the stored refresh token can never work again.</summary>
    private static readonly string[] ToteSitzung = { "session_expired", "session_revoked", "invalid_token" };

    /// <summary>
    /// The text for <paramref name="ergebnis"/>; <paramref name="ausDemLogin"/> is true for a
    /// sign-in with password, false for the refresh at start.
    /// </summary>
    public static string Describe(ApiResult ergebnis, bool ausDemLogin)
    {
        if (ergebnis.Ok) return "";
        if (ergebnis.Unreachable)
            return ausDemLogin
                ? AppTexts.Get("Txt_AuthUnreachable", "The sign-in server could not be reached. Please check your internet connection and try again.")
                : AppTexts.Get("Txt_AuthUnreachableNoPass", "The sign-in server could not be reached and there is no valid offline pass on this PC. Please sign in once you are online.");
        return ergebnis.ErrorCode switch
        {
            "invalid_credentials" => AppTexts.Get("Txt_AuthInvalidCredentials", "E-mail address or password is wrong."),
            "session_expired"     => AppTexts.Get("Txt_AuthSessionExpired", "Your sign-in has expired. Please sign in again."),
            "session_revoked"     => AppTexts.Get("Txt_AuthSessionRevoked", "You were signed out on this PC (for example from your account page). Please sign in again."),
            "invalid_token"       => AppTexts.Get("Txt_AuthInvalidToken", "The stored sign-in is no longer valid. Please sign in again."),
            "device_limit"        => AppTexts.Get("Txt_AuthDeviceLimit", "Your account is already in use on the maximum number of PCs. Sign out on another PC first."),
            "no_subscription"     => AppTexts.Get("Txt_AuthNoSubscription", "There is no active PaceMate subscription for this account."),
            "account_disabled"    => AppTexts.Get("Txt_AuthAccountDisabled", "This account is disabled. Please contact support."),
            "rate_limited"        => AppTexts.Get("Txt_AuthRateLimited", "Too many attempts. Please wait a few minutes and try again."),
            "access_denied"       => AppTexts.Get("Txt_AuthAccessDenied", "The sign-in server refused access."),
            _ => AppTexts.Format("Txt_AuthRejected", "The sign-in was refused ({0}).", ergebnis.ErrorCode ?? "?")
        };
    }

    /// <summary>True when the server declared the stored session dead, so it is discarded.</summary>
    public static bool SitzungIstHinueber(ApiResult ergebnis) =>
        ergebnis.Outcome == ApiOutcome.Rejected && Array.IndexOf(ToteSitzung, ergebnis.ErrorCode) >= 0;
}
