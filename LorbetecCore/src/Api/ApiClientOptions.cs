using System.Net.Http.Json;
using System.Text.Json;
using Lorbetec.Core.Logging;
namespace Lorbetec.Core.Api;

public sealed class ApiClientOptions
{
    public required string BaseUrl { get; init; }
    public required ITokenStore TokenStore { get; init; }
    public required Func<string> Language { get; init; }
    public required Action OnSessionExpired { get; init; }
    // Optional: observes a token store that fails to write.
    public Action<Exception>? OnStoreError { get; init; }
    public int TimeoutMs { get; init; } = ProductInfo.RequestTimeoutMs;
    // Refresh when the access token is this close to expiry.
    public int RefreshSkewMs { get; init; } = ProductInfo.TokenRefreshSkewMs;
    public HttpMessageHandler? Handler { get; init; }
    public string UserAgent { get; init; } = ProductInfo.UserAgent;
    // Injectable so tests run on a fake clock.
    public Func<long>? NowMs { get; init; }
}
