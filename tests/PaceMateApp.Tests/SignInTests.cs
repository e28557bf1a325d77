/*
 * Tests the sign-in client against a one-shot HttpListener on a free loopback port, whose address
 * is set in PACEMATE_API_URL. It then checks offline pass validation and which error codes end a
 * session. GegenServer starts the listener before the call and returns both the client's result
 * and the method, path and body that the server saw. Environment variables are process-wide, so
 * each test sets the URL just before its calls.
 */
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using PaceMateApp.Services;
using Xunit;

namespace PaceMateApp.Tests;

/// <summary>PaceMateApi against a listener of the test on 127.0.0.1, reached through PACEMATE_API_URL.</summary>
public class PaceMateApiTests
{
    private static int FreierPort()
    {
        // Port 0 lets the operating system pick a free port; the listener is stopped again so that
        // HttpListener can bind that port.
        var tcp = new TcpListener(IPAddress.Loopback, 0);
        tcp.Start();
        int port = ((IPEndPoint)tcp.LocalEndpoint).Port;
        tcp.Stop();
        return port;
    }

    /// <summary>Runs <paramref name="aufruf"/> against a server that answers once with status and body; gives the result and the request seen.</summary>
    private static async Task<(ApiResult ergebnis, string anfrage)> GegenServer(int status, string body, Func<Task<ApiResult>> aufruf)
    {
        int port = FreierPort();
        using var server = new HttpListener();
        // HttpListener prefixes must end with a slash.
        server.Prefixes.Add($"http://127.0.0.1:{port}/");
        server.Start();
        Environment.SetEnvironmentVariable("PACEMATE_API_URL", $"http://127.0.0.1:{port}");
        // The single accept runs on its own task, so the client call below can proceed; only one
        // request is served.
        var antworten = Task.Run(async () =>
        {
            var ctx = await server.GetContextAsync();
            // Method, path and body become one string for the StartsWith and Contains checks.
            string anfrage = ctx.Request.HttpMethod + " " + ctx.Request.Url!.AbsolutePath + " " +
                             await new StreamReader(ctx.Request.InputStream).ReadToEndAsync();
            ctx.Response.StatusCode = status;
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await ctx.Response.OutputStream.WriteAsync(bytes);
            ctx.Response.Close();
            return anfrage;
        });
        var ergebnis = await aufruf();
        // Awaited after the call, so a failure in the server task surfaces here.
        return (ergebnis, await antworten);
    }

    [Fact]
    public async Task AnmeldungMitGuterAntwortLiefertDieSitzung()
    {
        var (ergebnis, anfrage) = await GegenServer(200,
            "{\"refreshToken\":\"rt-neu\",\"offlinePass\":\"pass\"}",
            () => PaceMateApi.LoginAsync("fahrer@pacemate.example", "geheim", CancellationToken.None));

        Assert.True(ergebnis.Ok);
        Assert.Equal("rt-neu", ergebnis.Session!.RefreshToken);
        Assert.Equal("pass", ergebnis.Session.OfflinePass);
        Assert.Equal("fahrer@pacemate.example", ergebnis.Session.Email);
        // The request must go to /auth/login, with the password in its JSON body.
        Assert.StartsWith("POST /auth/login ", anfrage);
        Assert.Contains("\"password\":\"geheim\"", anfrage);
    }

    /// <summary>
    /// 401 and 403 are rejections, reporting the body's error code, or http_ plus the status when
    /// the body is not JSON; 503, and a 200 with an HTML body, count as unreachable without a code.
    /// </summary>
    [Theory]
    [InlineData(401, "{\"error\":\"session_revoked\"}", ApiOutcome.Rejected, "session_revoked")]
    [InlineData(403, "<html>nein</html>", ApiOutcome.Rejected, "http_403")]
    [InlineData(503, "{\"error\":\"maintenance\"}", ApiOutcome.Unreachable, null)]
    [InlineData(200, "<html>Hotel-WLAN</html>", ApiOutcome.Unreachable, null)]
    public async Task RefreshLiestAblehnungUndUnbrauchbareAntworten(int status, string body, ApiOutcome erwartet, string? code)
    {
        var (ergebnis, anfrage) = await GegenServer(status, body,
            () => PaceMateApi.RefreshAsync("rt-alt", "fahrer@pacemate.example", CancellationToken.None));

        Assert.Equal(erwartet, ergebnis.Outcome);
        Assert.Equal(code, ergebnis.ErrorCode);
        Assert.Null(ergebnis.Session);
        Assert.StartsWith("POST /auth/refresh ", anfrage);
        Assert.Contains("\"refreshToken\":\"rt-alt\"", anfrage);
    }

    [Fact]
    public async Task OhneServerOderBeiZeitablaufIstDerServerUnerreichbar()
    {
        // A free port with nothing listening refuses the connection.
        Environment.SetEnvironmentVariable("PACEMATE_API_URL", $"http://127.0.0.1:{FreierPort()}/");
        var ergebnis = await PaceMateApi.RefreshAsync("rt", "a@b.example", CancellationToken.None);
        Assert.True(ergebnis.Unreachable);

        // A listener that accepts but never answers: the caller's time limit ends the call.
        var still = new TcpListener(IPAddress.Loopback, 0);
        still.Start();
        try
        {
            Environment.SetEnvironmentVariable("PACEMATE_API_URL", $"http://127.0.0.1:{((IPEndPoint)still.LocalEndpoint).Port}/");
            // The call ends when this 300 ms token is cancelled, and it must still come back as
            // unreachable rather than throw.
            using var limit = new CancellationTokenSource(TimeSpan.FromMilliseconds(300));
            ergebnis = await PaceMateApi.RefreshAsync("rt", "a@b.example", limit.Token);
            Assert.True(ergebnis.Unreachable);
        }
        finally { still.Stop(); }

        // Plain http to another host would carry the password in clear text: not used at all.
        Environment.SetEnvironmentVariable("PACEMATE_API_URL", "http://signin.pacemate.example/");
        Assert.True((await PaceMateApi.LoginAsync("a@b.example", "pw", CancellationToken.None)).Unreachable);
    }
}

/// <summary>
/// Every pass in Paesse must fail validation for the current device.
/// </summary>
public class OfflinePassTests
{
    private static string B64(string text) => Convert.ToBase64String(Encoding.UTF8.GetBytes(text));

    /// <summary>
    /// Null, empty, malformed, one with a fixed 64-byte signature and one signed by a fresh P-256
    /// key; the payload names this device and expires in five days, so it is the signature that has
    /// to fail.
    /// </summary>
    public static TheoryData<string?> Paesse()
    {
        string deviceId = DeviceId.Current;
        string payload = $"{{\"deviceId\":\"{deviceId}\",\"expires\":{DateTimeOffset.UtcNow.AddDays(5).ToUnixTimeSeconds()}}}";
        // Signed, but by a key of the test: this repository holds no key of the sign-in server.
        using var fremd = ECDsa.Create(ECCurve.NamedCurves.nistP256);
        // Base64 of the payload, a dot, then base64 of an ECDSA SHA-256 signature over the
        // payload's UTF-8 bytes.
        string fremdSigniert = B64(payload) + "." + Convert.ToBase64String(fremd.SignData(Encoding.UTF8.GetBytes(payload), HashAlgorithmName.SHA256));
        return new TheoryData<string?>
        {
            null, "", "kein pass", "a.b.c", "%%%.###",
            B64(payload) + "." + Convert.ToBase64String(new byte[64]),
            fremdSigniert
        };
    }

    [Theory]
    [MemberData(nameof(Paesse))]
    public void KeinPassWirdAngenommen(string? pass) =>
        Assert.Null(OfflinePass.Validate(pass, DeviceId.Current));
}

/// <summary>
/// Only the expired, revoked and invalid token codes make SitzungIstHinueber true; bad credentials,
/// the device limit, another HTTP status and an unreachable server keep the session.
/// </summary>
public class AuthErrorTextTests
{
    [Theory]
    [InlineData(ApiOutcome.Rejected, "session_expired", true)]
    [InlineData(ApiOutcome.Rejected, "session_revoked", true)]
    [InlineData(ApiOutcome.Rejected, "invalid_token", true)]
    [InlineData(ApiOutcome.Rejected, "invalid_credentials", false)]
    [InlineData(ApiOutcome.Rejected, "device_limit", false)]
    [InlineData(ApiOutcome.Rejected, "http_403", false)]
    [InlineData(ApiOutcome.Unreachable, null, false)]
    public void NurEndgueltigeCodesVerwerfenDieSitzung(ApiOutcome outcome, string? code, bool hinueber) =>
        Assert.Equal(hinueber, AuthErrorText.SitzungIstHinueber(new ApiResult { Outcome = outcome, ErrorCode = code }));
}
