using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

/// Where the session's tokens live between runs; the host supplies it.
public interface ITokenStore
{
    Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default);
    Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default);
    Task ClearAsync(CancellationToken cancellationToken = default);
}

/// What /auth/login, /auth/pair and /auth/refresh return.
public sealed class TokenPair
{
    [JsonPropertyName("access_token")] public string AccessToken { get; set; } = "";
    [JsonPropertyName("refresh_token")] public string? RefreshToken { get; set; }
    /// Lifetime of the access token in seconds.
    [JsonPropertyName("expires_in")] public long ExpiresIn { get; set; }
}

/// The session as the token store keeps it.
public sealed class StoredTokens
{
    public string AccessToken { get; set; } = "";
    public string RefreshToken { get; set; } = "";
    /// When the access token expires, in Unix milliseconds.
    public long ExpiresAtMs { get; set; }

    /// The expiry is made absolute at the moment the pair arrives. A refresh that returns no new
    /// refresh token keeps the previous one.
    public static StoredTokens From(TokenPair pair, long nowMs, string? previousRefreshToken = null)
        => new StoredTokens
        {
            AccessToken = pair.AccessToken,
            RefreshToken = string.IsNullOrEmpty(pair.RefreshToken) ? previousRefreshToken ?? "" : pair.RefreshToken,
            ExpiresAtMs = nowMs + pair.ExpiresIn * 1000,
        };
}
