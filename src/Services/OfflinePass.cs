using System;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace PaceMateApp.Services;

/// <summary>
/// Checks the offline pass the sign-in server hands out with each session. A pass is
/// <c>base64(payload) "." base64(signature)</c>: the payload is JSON with the device id and the
/// expiry, the signature is the server's ECDSA P-256/SHA-256 signature (r||s) over the payload bytes.
/// </summary>
public static class OfflinePass
{
    /// <summary>
    /// Public ECDSA key of the sign-in server (base64 SubjectPublicKeyInfo) that signs the passes.
    /// </summary>
    private const string PublicKeyBase64 = "PASTE_SIGNIN_PUBLIC_KEY_BASE64";

    private sealed class Inhalt
    {
        [JsonPropertyName("deviceId")] public string? DeviceId { get; set; }
        /// <summary>Unix time in seconds.</summary>
        [JsonPropertyName("expires")]  public long    Expires  { get; set; }
    }

    /// <summary>
    /// The grant of a valid pass, or null: no pass, bad form or signature, another device, expired.
    /// </summary>
    public static OfflineGrant? Validate(string? pass, string deviceId)
    {
        if (string.IsNullOrWhiteSpace(pass)) return null;

        if (PublicKeyBase64.StartsWith("PASTE_", StringComparison.Ordinal))
        {
            Log.Error("[OfflinePass] ABBRUCH: Kein Public Key einkompiliert.");
            return null;
        }

        string[] teile = pass.Split('.');
        byte[] payload, signatur;
        try
        {
            if (teile.Length != 2) throw new FormatException("Pass hat nicht zwei Teile.");
            payload = Convert.FromBase64String(teile[0]);
            signatur = Convert.FromBase64String(teile[1]);
        }
        catch (FormatException ex)
        {
            Log.Warn("[OfflinePass] Pass unlesbar: " + ex.Message);
            return null;
        }

        bool verified;
        try
        {
            using var ecdsa = ECDsa.Create();
            ecdsa.ImportSubjectPublicKeyInfo(Convert.FromBase64String(PublicKeyBase64), out _);
            verified = ecdsa.VerifyData(payload, signatur, HashAlgorithmName.SHA256);
        }
        catch (Exception ex)
        {
            Log.Warn("[OfflinePass] Signaturpruefung fehlgeschlagen: " + ex.Message);
            verified = false;
        }
        if (!verified)
        {
            Log.Error("[OfflinePass] SIGNATUR UNGUELTIG - Pass verworfen.");
            return null;
        }

        Inhalt? inhalt;
        try { inhalt = JsonSerializer.Deserialize<Inhalt>(Encoding.UTF8.GetString(payload)); }
        catch (JsonException) { inhalt = null; }
        if (inhalt == null || !string.Equals(inhalt.DeviceId, deviceId, StringComparison.Ordinal))
        {
            Log.Warn(inhalt == null ? "[OfflinePass] Inhalt unlesbar." : "[OfflinePass] Pass gehoert zu einem anderen Geraet.");
            return null;
        }

        // Past or unrepresentable expiries end the grace period; a part day counts as a full one.
        TimeSpan rest;
        try { rest = DateTimeOffset.FromUnixTimeSeconds(inhalt.Expires) - DateTimeOffset.UtcNow; }
        catch (ArgumentOutOfRangeException) { rest = TimeSpan.Zero; }
        if (rest <= TimeSpan.Zero)
        {
            Log.Info("[OfflinePass] Pass abgelaufen.");
            return null;
        }
        return new OfflineGrant { RemainingDays = (int)Math.Ceiling(rest.TotalDays) };
    }
}
