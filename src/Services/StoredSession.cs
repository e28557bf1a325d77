using System.Text.Json.Serialization;

namespace PaceMateApp.Services;

/// <summary>
/// A sign-in session as the server hands it out and <see cref="SessionStore"/> keeps it: the
/// refresh token for the next start, the account's e-mail and the signed offline pass.
/// </summary>
public sealed class StoredSession
{
    [JsonPropertyName("refreshToken")] public string? RefreshToken { get; set; }
    [JsonPropertyName("email")]        public string? Email        { get; set; }
    /// <summary>Signed pass that carries a start without the server; see <see cref="OfflinePass"/>.</summary>
    [JsonPropertyName("offlinePass")]  public string? OfflinePass  { get; set; }
}
