/*
 * Sends JSON or multipart requests to a base URL and returns either the response text or a
 * deserialized value. Each request builds its URL and content once, then loads an access token
 * from the token store, refreshing it first when it is within the skew window of expiry. On a 401
 * it refreshes once and resends the same content. Refreshes are serialized by a one-slot semaphore
 * and reread the store, so callers that waited pick up a token another call already saved.
 * Timeouts, network failures and non-success statuses become ApiError; a refused or impossible
 * refresh clears the store, fires the session-expired callback and throws a 401 ApiError.
 */
using System.Net;
using System.Net.Http.Headers;
using System.Text;
using System.Text.Json;

namespace Lorbetec.Core.Api;

/// <summary>
/// HTTP transport for the mobile API: builds the URL, body and headers, attaches the bearer token,
/// refreshes it, and turns failures into ApiError.
/// </summary>
public sealed class ApiClient
{
    private readonly ApiClientOptions _options;
    private readonly string _baseUrl;
    private readonly HttpClient _http;
    // One refresh at a time, so calls that find the token stale together spend the refresh token once.
    private readonly SemaphoreSlim _refreshLock = new(1, 1);

    public ApiClient(ApiClientOptions options)
    {
        _options = options;
        // Trailing slashes are dropped so that a path starting with '/' joins with a single slash;
        // a base ending in "/v1/" plus "/me" gives "/v1/me".
        _baseUrl = options.BaseUrl.TrimEnd('/');
        // When this timeout fires, HttpClient throws TaskCanceledException, which SendAsync turns
        // into a Timeout error.
        _http = new HttpClient(options.Handler ?? new HttpClientHandler())
        {
            Timeout = TimeSpan.FromMilliseconds(options.TimeoutMs)
        };
    }

    public async Task<T> RequestAsync<T>(
        string method,
        string path,
        object? body,
        bool authenticated,
        IReadOnlyDictionary<string, string?>? query,
        IReadOnlyList<UploadPart>? files,
        CancellationToken cancellationToken = default)
    {
        string raw = await RequestRawAsync(method, path, body, authenticated, query, files, cancellationToken)
            .ConfigureAwait(false);
        // An empty or whitespace body is parsed as "null". For a reference type this ends in the
        // JsonException below, not in a parse error on empty text.
        return JsonSerializer.Deserialize<T>(string.IsNullOrWhiteSpace(raw) ? "null" : raw, Json.Options)
            ?? throw new JsonException(method + " " + path + " returned no document");
    }

    /// <summary>
    /// Discards the response text but still throws ApiError on a failure status.
    /// </summary>
    public async Task RequestAsync(
        string method,
        string path,
        object? body,
        bool authenticated,
        IReadOnlyDictionary<string, string?>? query,
        IReadOnlyList<UploadPart>? files,
        CancellationToken cancellationToken = default) =>
        await RequestRawAsync(method, path, body, authenticated, query, files, cancellationToken).ConfigureAwait(false);

    public async Task<string> RequestRawAsync(
        string method,
        string path,
        object? body,
        bool authenticated,
        IReadOnlyDictionary<string, string?>? query,
        IReadOnlyList<UploadPart>? files,
        CancellationToken cancellationToken = default)
    {
        string url = _baseUrl + path + QueryString(query);
        // The content is built once and sent again on the retry; disposing it closes the upload streams.
        using HttpContent? content = Content(body, files);
        string? token = authenticated ? await AccessTokenAsync(cancellationToken).ConfigureAwait(false) : null;
        HttpResponseMessage response = await SendAsync(method, url, content, token, cancellationToken).ConfigureAwait(false);
        if (authenticated && response.StatusCode == HttpStatusCode.Unauthorized)
        {
            // The server refused the token before its expiry: refresh once and try again.
            response.Dispose();
            // The refused token is passed so RefreshAsync can tell whether another call has
            // already replaced it. If RefreshAsync throws after expiring the session, there is no
            // second send. A second 401 is not refreshed again; ReadAsync throws it as
            // Unauthorized.
            token = await RefreshAsync(token, cancellationToken).ConfigureAwait(false);
            response = await SendAsync(method, url, content, token, cancellationToken).ConfigureAwait(false);
        }

        using (response)
        {
            return await ReadAsync(response, method + " " + path, cancellationToken).ConfigureAwait(false);
        }
    }

    /// <summary>
    /// The NowMs hook lets a caller supply the clock; otherwise the current UTC time in Unix
    /// milliseconds is used.
    /// </summary>
    private long Now() => _options.NowMs?.Invoke() ?? DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();

    /// <summary>
    /// With expiry 1,060,000, now 1,000,000 and skew 60,000, the gap of 60,000 counts as near
    /// expiry. An already expired token gives a negative gap and is also refreshed.
    /// </summary>
    private bool NearExpiry(StoredTokens tokens) => tokens.ExpiresAtMs - Now() <= _options.RefreshSkewMs;

    private async Task<string?> AccessTokenAsync(CancellationToken cancellationToken)
    {
        StoredTokens? tokens = await _options.TokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
        // Without a session the call goes out bare; its 401 then ends in the expired-session path.
        if (tokens is null) return null;
        if (!NearExpiry(tokens)) return tokens.AccessToken;
        return await RefreshAsync(tokens.AccessToken, cancellationToken).ConfigureAwait(false);
    }

    private async Task<string> RefreshAsync(string? staleToken, CancellationToken cancellationToken)
    {
        // Waiting sits before the try, so a cancelled wait never calls Release on a slot it did
        // not take.
        await _refreshLock.WaitAsync(cancellationToken).ConfigureAwait(false);
        try
        {
            StoredTokens? tokens = await _options.TokenStore.LoadAsync(cancellationToken).ConfigureAwait(false);
            // Another call refreshed while this one waited: its token is used as it is.
            if (tokens is not null && tokens.AccessToken != staleToken && !NearExpiry(tokens))
            {
                return tokens.AccessToken;
            }
            if (tokens is null || string.IsNullOrEmpty(tokens.RefreshToken))
            {
                throw await ExpireAsync(null).ConfigureAwait(false);
            }

            using HttpContent content = Content(new { refresh_token = tokens.RefreshToken }, null)!;
            using HttpResponseMessage response = await SendAsync(
                "POST", _baseUrl + "/auth/refresh", content, null, cancellationToken).ConfigureAwait(false);
            string raw;
            try
            {
                raw = await ReadAsync(response, "POST /auth/refresh", cancellationToken).ConfigureAwait(false);
            }
            catch (ApiError error)
            {
                // The server turned the refresh token down: the session is over.
                throw await ExpireAsync(error).ConfigureAwait(false);
            }

            // A body of JSON null yields a default TokenPair. A malformed body throws
            // JsonException out of this method, and the finally block still releases the lock.
            TokenPair pair = JsonSerializer.Deserialize<TokenPair>(raw, Json.Options) ?? new TokenPair();
            StoredTokens fresh = StoredTokens.From(pair, Now(), tokens.RefreshToken);
            try
            {
                // Cancellation during the save still propagates, because the filter below excludes
                // it.
                await _options.TokenStore.SaveAsync(fresh, cancellationToken).ConfigureAwait(false);
            }
            catch (Exception exception) when (exception is not OperationCanceledException)
            {
                // The call goes on with the new token even if the store could not keep it.
                _options.OnStoreError?.Invoke(exception);
            }
            return fresh.AccessToken;
        }
        finally
        {
            _refreshLock.Release();
        }
    }

    private async Task<ApiError> ExpireAsync(ApiError? cause)
    {
        try
        {
            // No cancellation token is passed, so clearing runs to the end. Any failure, including
            // cancellation, only goes to OnStoreError.
            await _options.TokenStore.ClearAsync().ConfigureAwait(false);
        }
        catch (Exception exception)
        {
            _options.OnStoreError?.Invoke(exception);
        }
        _options.OnSessionExpired();
        // Code holds the server's error code from a refused refresh. It is null when there was no
        // refresh token to try.
        return new ApiError(401, cause?.Code, ApiErrorKind.Unauthorized, "The session has expired.", cause);
    }

    private async Task<HttpResponseMessage> SendAsync(
        string method, string url, HttpContent? content, string? token, CancellationToken cancellationToken)
    {
        // Not disposed: that would dispose the content, which a retry sends again.
        HttpRequestMessage request = new(new HttpMethod(method), url) { Content = content };
        // TryAddWithoutValidation accepts header values that strict header parsing would reject.
        // Language() is called on every send, so a change of language applies to the next request.
        request.Headers.TryAddWithoutValidation("User-Agent", _options.UserAgent);
        request.Headers.TryAddWithoutValidation("Accept-Language", _options.Language());
        request.Headers.Accept.Add(new MediaTypeWithQualityHeaderValue("application/json"));
        if (token is not null)
        {
            request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", token);
        }

        try
        {
            return await _http.SendAsync(request, cancellationToken).ConfigureAwait(false);
        }
        catch (TaskCanceledException exception) when (!cancellationToken.IsCancellationRequested)
        {
            throw new ApiError(0, null, ApiErrorKind.Timeout, method + " timed out", exception);
        }
        catch (HttpRequestException exception)
        {
            throw new ApiError(0, null, ApiErrorKind.Network, method + " got no answer", exception);
        }
    }

    private static async Task<string> ReadAsync(HttpResponseMessage response, string what, CancellationToken cancellationToken)
    {
        // The body is read before the status is checked so that a failure body can supply the
        // error code.
        string raw = await response.Content.ReadAsStringAsync(cancellationToken).ConfigureAwait(false);
        if (response.IsSuccessStatusCode) return raw;

        int status = (int)response.StatusCode;
        // For example, 503 becomes Http and 429 becomes RateLimited.
        ApiErrorKind kind = status switch
        {
            401 => ApiErrorKind.Unauthorized,
            429 => ApiErrorKind.RateLimited,
            _ => ApiErrorKind.Http,
        };
        throw new ApiError(status, ErrorCode(raw), kind, what + " failed with " + status);
    }

    /// The "error" string of a JSON error body; null for any other body.
    private static string? ErrorCode(string raw)
    {
        try
        {
            using JsonDocument document = JsonDocument.Parse(raw);
            // {"error":"invalid_grant"} gives "invalid_grant"; {"error":5} or an array gives null.
            // Empty text fails to parse and also gives null.
            return document.RootElement.ValueKind == JsonValueKind.Object
                && document.RootElement.TryGetProperty("error", out JsonElement error)
                && error.ValueKind == JsonValueKind.String
                ? error.GetString()
                : null;
        }
        catch (JsonException)
        {
            return null;
        }
    }

    private static string QueryString(IReadOnlyDictionary<string, string?>? query)
    {
        // Pairs with a null value are skipped, and keys and values are percent-encoded. {"q":"a
        // b","page":null} gives "?q=a%20b".
        if (query is null) return "";
        StringBuilder builder = new();
        foreach (KeyValuePair<string, string?> pair in query)
        {
            if (pair.Value is null) continue;
            builder.Append(builder.Length == 0 ? '?' : '&')
                .Append(Uri.EscapeDataString(pair.Key)).Append('=').Append(Uri.EscapeDataString(pair.Value));
        }
        return builder.ToString();
    }

    private static HttpContent? Content(object? body, IReadOnlyList<UploadPart>? files)
    {
        // With no files, a null body means the request has no content at all.
        if (files is null || files.Count == 0)
        {
            return body is null
                ? null
                : new StringContent(JsonSerializer.Serialize(body, body.GetType(), Json.Options), Encoding.UTF8, "application/json");
        }

        // With files the body object's properties travel as form fields beside the file parts.
        MultipartFormDataContent form = new();
        if (body is not null)
        {
            // The body must serialize to a JSON object, or EnumerateObject throws. Strings are
            // sent unquoted, while numbers, booleans and nested objects are sent as raw JSON text;
            // {"n":3,"tags":["a"]} sends "3" and ["a"].
            JsonElement fields = JsonSerializer.SerializeToElement(body, body.GetType(), Json.Options);
            foreach (JsonProperty field in fields.EnumerateObject())
            {
                if (field.Value.ValueKind == JsonValueKind.Null) continue;
                string value = field.Value.ValueKind == JsonValueKind.String ? field.Value.GetString()! : field.Value.GetRawText();
                form.Add(new StringContent(value), field.Name);
            }
        }
        foreach (UploadPart part in files)
        {
            // The caller's stream is wrapped, not copied, and is disposed together with the form.
            StreamContent file = new(part.Content);
            // A content type that does not parse throws FormatException before anything is sent.
            file.Headers.ContentType = MediaTypeHeaderValue.Parse(part.ContentType);
            // Every file goes under the same field name "files".
            form.Add(file, "files", part.FileName);
        }
        return form;
    }
}
