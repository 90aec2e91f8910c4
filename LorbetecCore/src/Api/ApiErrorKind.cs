using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

/// <summary>
/// Kinds of API failure a caller can branch on.
/// </summary>
public enum ApiErrorKind
{
    Http,
    Network,
    Timeout,
    Unauthorized,
    RateLimited,
}
