using System.Text.Json.Serialization;

namespace Lorbetec.Core.Api;

public enum ApiErrorKind
{
    /// <summary>
    /// Kinds of API failure a caller can branch on.
    /// </summary>
    Http,
    Network,
    Timeout,
    Unauthorized,
    RateLimited,
}
