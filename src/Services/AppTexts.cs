using System;
using System.Globalization;
using System.Windows;

namespace PaceMateApp.Services;

/// <summary>
/// The program's user-facing texts. A text is a string resource with a <c>Txt_*</c> key in the
/// application's resources; where none is defined, the English fallback the caller passes is
/// used.
/// </summary>
public static class AppTexts
{
    private static event Action? _geaendert;

    /// <summary>Current language code, e.g. "de" or "en".</summary>
    private static string _sprache = "en";

    /// <summary>
    /// Sets the language and tells every subscriber, so open views refresh their texts.
    /// </summary>
    public static void Apply(string? language)
    {
        _sprache = string.IsNullOrWhiteSpace(language) ? "en" : language.Trim().ToLowerInvariant();
        Log.Info("[AppTexts] Sprache: " + _sprache);
        _geaendert?.Invoke();
    }

    /// <summary>The text for <paramref name="key"/>, or <paramref name="fallback"/>.</summary>
    public static string Get(string key, string fallback) =>
        Application.Current?.TryFindResource(key) as string ?? fallback;

    /// <summary>The text for <paramref name="key"/> with its {0}... placeholders filled; null arguments count as none.</summary>
    public static string Format(string key, string fallback, params object?[]? args)
    {
        args ??= [];
        string vorlage = Get(key, fallback);
        try
        {
            return string.Format(CultureInfo.CurrentCulture, vorlage, args);
        }
        catch (FormatException)
        {
            // A translation with broken placeholders falls back to the English text.
            return string.Format(CultureInfo.CurrentCulture, fallback, args);
        }
    }

    /// <summary>Calls <paramref name="handler"/> after each language change.</summary>
    public static void Subscribe(Action handler) => _geaendert += handler;

    public static void Unsubscribe(Action handler) => _geaendert -= handler;
}
