using System.Text.Json;

namespace Lorbetec.Core.Api;

/// The one set of serializer options for the API, the app's cache and its secret store.
public static class Json
{
    /// Request bodies go out in the API's snake_case; booleans are read leniently, since the API
    /// sends them as numbers or strings too.
    public static JsonSerializerOptions Options { get; } = new JsonSerializerOptions
    {
        PropertyNamingPolicy = JsonNamingPolicy.SnakeCaseLower,
        Converters = { new FlexibleBoolConverter() },
    };
}
