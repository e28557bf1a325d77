using System;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Net.Http.Json;
using System.Text.Json;
using System.Text.Json.Serialization;
using System.Threading;
using System.Threading.Tasks;

namespace PaceMateApp.Services;

/// <summary>
/// Client of the sign-in server: JSON over HTTPS. The server's address comes from the environment
/// variable <c>PACEMATE_API_URL</c>, otherwise the product's server is used. A 2xx answer carries
/// the session, a 4xx answer <c>{"error": "code"}</c>; no answer, a time-out or a 5xx counts as
/// unreachable.
/// </summary>
public static class PaceMateApi
{
    private const string AdresseVariable = "PACEMATE_API_URL";

    private const string StandardAdresse = "https://api.pacemate.example/";

    /// <summary>Cap on one call; a caller's token may end it sooner.</summary>
    private static readonly TimeSpan Zeitlimit = TimeSpan.FromSeconds(15);

    /// <summary>One client for the process; the connection lifetime lets DNS changes through.</summary>
    private static readonly HttpClient Http = new(new SocketsHttpHandler
    {
        PooledConnectionLifetime = TimeSpan.FromMinutes(2),
        ConnectTimeout = TimeSpan.FromSeconds(10)
    }) { Timeout = Timeout.InfiniteTimeSpan };

    private sealed class Ablehnung
    {
        [JsonPropertyName("error")] public string? Error { get; set; }
    }

    /// <summary>Signs in with e-mail and password; on success the server hands out a new session for this device.</summary>
    public static Task<ApiResult> LoginAsync(string email, string password, CancellationToken token) =>
        SendeAsync("auth/login", new { email, password, deviceId = DeviceId.Current, deviceName = DeviceId.Label }, email, token);

    /// <summary>Trades a stored refresh token for a fresh session (new token, new offline pass).</summary>
    public static Task<ApiResult> RefreshAsync(string refreshToken, string? email, CancellationToken token) =>
        SendeAsync("auth/refresh", new { refreshToken, email, deviceId = DeviceId.Current }, email, token);

    private static async Task<ApiResult> SendeAsync(string pfad, object anfrage, string? email, CancellationToken token)
    {
        var basis = Basis();
        if (basis == null) return new ApiResult { Outcome = ApiOutcome.Unreachable };

        HttpStatusCode status;
        string text;
        try
        {
            using var abbruch = CancellationTokenSource.CreateLinkedTokenSource(token);
            abbruch.CancelAfter(Zeitlimit);
            using var antwort = await Http.PostAsJsonAsync(new Uri(basis, pfad), anfrage, abbruch.Token).ConfigureAwait(false);
            status = antwort.StatusCode;
            text = await antwort.Content.ReadAsStringAsync(abbruch.Token).ConfigureAwait(false);
        }
        catch (Exception ex) when (ex is HttpRequestException or OperationCanceledException or IOException)
        {
            Log.Warn($"[PaceMateApi] {pfad}: Server nicht erreichbar - {ex.Message}");
            return new ApiResult { Outcome = ApiOutcome.Unreachable };
        }

        int code = (int)status;
        if (code >= 200 && code < 300)
        {
            StoredSession? session = Lies<StoredSession>(text);
            // A 2xx without a session is no usable answer (e.g. a proxy page), not a refusal.
            if (string.IsNullOrWhiteSpace(session?.RefreshToken))
            {
                Log.Warn($"[PaceMateApi] {pfad}: Antwort {code} ohne Sitzung.");
                return new ApiResult { Outcome = ApiOutcome.Unreachable };
            }
            session.Email ??= email;
            return new ApiResult { Outcome = ApiOutcome.Ok, Session = session };
        }
        if (code >= 500)
        {
            Log.Warn($"[PaceMateApi] {pfad}: Serverfehler {code}.");
            return new ApiResult { Outcome = ApiOutcome.Unreachable };
        }

        string fehlercode = Lies<Ablehnung>(text)?.Error ?? $"http_{code}";
        Log.Info($"[PaceMateApi] {pfad}: abgelehnt ({code}, {fehlercode}).");
        return new ApiResult { Outcome = ApiOutcome.Rejected, ErrorCode = fehlercode };
    }

    /// <summary>
    /// The server's base address. The password travels in the body, so plain http is accepted only
    /// to this machine (the stand-in server); any other address that is not https is not used.
    /// </summary>
    private static Uri? Basis()
    {
        string? wert = Environment.GetEnvironmentVariable(AdresseVariable);
        if (string.IsNullOrWhiteSpace(wert)) return new Uri(StandardAdresse);
        if (Uri.TryCreate(wert.Trim().TrimEnd('/') + "/", UriKind.Absolute, out var uri) &&
            (uri.Scheme == Uri.UriSchemeHttps || (uri.Scheme == Uri.UriSchemeHttp && uri.IsLoopback)))
            return uri;
        Log.Error($"[PaceMateApi] {AdresseVariable} '{wert}' ist keine HTTPS-Adresse - keine Anmeldung moeglich.");
        return null;
    }

    private static T? Lies<T>(string text) where T : class
    {
        try { return JsonSerializer.Deserialize<T>(text); }
        catch (JsonException) { return null; }
    }
}
