/*
 * Drives LorbetecApi over an ApiClient whose HTTP handler is the in-process FakeServer, so each
 * test scripts replies and inspects exactly what the client sent. The shared MemoryStore starts
 * with access token "old" and refresh token "r1", expiring one hour after the fixed clock Now.
 * Callbacks count session expiries and collect token-store errors. Tests cover headers and body
 * shape, refresh before a call and after a 401, the end of a session, how failures map to error
 * kinds, and resending multipart bodies.
 */
using System.Net;
using System.Text;
using Lorbetec.Core.Api;

namespace Lorbetec.Core.Tests;

public class ApiClientTests
{
    /// <summary>
    /// One recorded request: the body text is read before the answer is built, and the raw message
    /// is kept for header checks.
    /// </summary>
    private sealed record Sent(string Method, string Url, string? Bearer, string Body, HttpRequestMessage Request);

    /// <summary>
    /// Waits Delay, reads and records the request, then builds the reply with Answer; because the
    /// request is recorded first, an Answer that throws still leaves it in Requests.
    /// </summary>
    private sealed class FakeServer : HttpMessageHandler
    {
        public readonly List<Sent> Requests = new();
        /// <summary>
        /// By default every request gets 200 with an empty JSON object.
        /// </summary>
        public Func<Sent, HttpResponseMessage> Answer = _ => Reply(200, "{}");
        public TimeSpan Delay;

        protected override async Task<HttpResponseMessage> SendAsync(HttpRequestMessage request, CancellationToken cancellationToken)
        {
            // Passing the token lets the client's own timeout cancel this wait, which is what
            // turns a 5 s Delay into a Timeout error when the limit is 50 ms.
            await Task.Delay(Delay, cancellationToken);
            // Reading the content here consumes a multipart file stream, so a retried request only
            // matches the first if the client rebuilds the body from the file's start.
            string body = request.Content is null ? "" : await request.Content.ReadAsStringAsync(cancellationToken);
            Sent sent = new(request.Method.Method, request.RequestUri!.ToString(), request.Headers.Authorization?.Parameter, body, request);
            Requests.Add(sent);
            return Answer(sent);
        }
    }

    private static HttpResponseMessage Reply(int status, string json) =>
        new((HttpStatusCode)status) { Content = new StringContent(json, Encoding.UTF8, "application/json") };

    private const long Now = 1_000_000_000;
    private readonly FakeServer _server = new();
    /// <summary>
    /// The token expires one hour after the fixed clock, far enough ahead that no test refreshes
    /// early unless it moves ExpiresAtMs.
    /// </summary>
    private readonly MemoryStore _store = new() { Tokens = new StoredTokens { AccessToken = "old", RefreshToken = "r1", ExpiresAtMs = Now + 3_600_000 } };
    private int _expired;
    private readonly List<Exception> _storeErrors = new();

    /// <summary>
    /// Each call builds a fresh client but shares the server, store and counters, so a cleared
    /// session or recorded request carries over to the next Api() call in the same test.
    /// </summary>
    private LorbetecApi Api(int timeoutMs = 20_000) => new(new ApiClient(new ApiClientOptions
    {
        BaseUrl = "http://api.test/api/mobile/v1/",
        TokenStore = _store,
        Language = () => "es",
        OnSessionExpired = () => _expired++,
        OnStoreError = _storeErrors.Add,
        Handler = _server,
        NowMs = () => Now,
        TimeoutMs = timeoutMs,
    }));

    [Fact]
    public async Task AuthenticatedCallsCarryBearerQueryAndSnakeCaseBody()
    {
        _server.Answer = sent => Reply(200, sent.Method == "GET" ? "{\"jobs\":[{\"id\":\"9\",\"send_at\":\"x\"}]}" : "{\"job\":{\"id\":\"9\"}}");
        List<SmsScheduledJob> jobs = await Api().ScheduledAsync("pending", null, 10);
        await Api().CreateScheduledAsync("5551234567", "hi", "2026-12-15T10:00:00Z");
        await Api().LoginAsync("acct", "pw", "dev-1", "Desk");

        Assert.Equal("x", jobs[0].SendAt);
        Sent list = _server.Requests[0];
        // The null limit is left out of the query while offset 10 is kept.
        Assert.Equal("http://api.test/api/mobile/v1/sms/scheduled?status=pending&offset=10", list.Url);
        Assert.Equal("old", list.Bearer);
        Assert.Equal("es", list.Request.Headers.AcceptLanguage.Single().Value);
        Assert.Equal("LorbetecVoip/1.0.12 (Windows)", string.Join(" ", list.Request.Headers.UserAgent));
        Assert.Equal("{\"contact\":\"5551234567\",\"message\":\"hi\",\"send_at\":\"2026-12-15T10:00:00Z\"}", _server.Requests[1].Body);
        // Login goes out without a bearer even though tokens are stored.
        Assert.Null(_server.Requests[2].Bearer);
        Assert.Contains("\"device_uuid\":\"dev-1\"", _server.Requests[2].Body);
    }

    [Fact]
    public async Task TokenNearExpiryIsRefreshedFirst()
    {
        // With 30 s left, the client refreshes before the real call, as the request order below
        // asserts.
        _store.Tokens!.ExpiresAtMs = Now + 30_000;
        _server.Answer = sent => Reply(200, sent.Url.EndsWith("/auth/refresh") ? "{\"access_token\":\"new\",\"expires_in\":900}" : "{}");
        await Api().MarkSmsReadAsync("5551234567");

        Assert.Equal(new[] { "POST http://api.test/api/mobile/v1/auth/refresh", "POST http://api.test/api/mobile/v1/sms/read" },
            _server.Requests.Select(r => r.Method + " " + r.Url));
        Assert.Equal("{\"refresh_token\":\"r1\"}", _server.Requests[0].Body);
        Assert.Equal("new", _server.Requests[1].Bearer);
        // expires_in 900 s becomes Now + 900,000 ms; the reply had no refresh_token, so "r1" is
        // kept.
        Assert.Equal(("new", "r1", Now + 900_000), (_store.Tokens!.AccessToken, _store.Tokens.RefreshToken, _store.Tokens.ExpiresAtMs));
    }

    [Fact]
    public async Task RefusedTokenIsRefreshedOnceAndTheCallRetried()
    {
        // A failing save is reported through OnStoreError as an IOException, yet the call still
        // completes with the new token.
        _store.FailSave = true;
        _server.Answer = sent => sent.Url.EndsWith("/auth/refresh")
            ? Reply(200, "{\"access_token\":\"new\",\"refresh_token\":\"r2\",\"expires_in\":900}")
            : Reply(sent.Bearer == "old" ? 401 : 200, "{\"message\":{\"id\":\"m1\"}}");
        ChatMessage message = await Api().SendChatAsync("t1", "hello", null);

        Assert.Equal("m1", message.Id);
        // Three requests: the 401 with "old", the refresh, and the retry with "new".
        Assert.Equal(3, _server.Requests.Count);
        Assert.Equal(_server.Requests[0].Body, _server.Requests[2].Body);
        Assert.Equal("new", _server.Requests[2].Bearer);
        Assert.IsType<IOException>(Assert.Single(_storeErrors));
        Assert.Equal(0, _expired);
    }

    [Fact]
    public async Task RejectedRefreshEndsTheSession()
    {
        // Every request, the refresh included, is refused with 401.
        _server.Answer = sent => Reply(401, "{\"error\":\"" + (sent.Url.EndsWith("/auth/refresh") ? "refresh_revoked" : "token_revoked") + "\"}");
        ApiError error = await Assert.ThrowsAsync<ApiError>(() => Api().MeAsync());

        // The error thrown is the refresh's, not the first call's.
        Assert.Equal((401, "refresh_revoked", ApiErrorKind.Unauthorized), (error.Status, error.Code, error.Kind));
        Assert.Null(_store.Tokens);
        Assert.Equal(1, _expired);

        // With no session left, the next call expires again without asking the server to refresh.
        await Assert.ThrowsAsync<ApiError>(() => Api().ContactsAsync());
        Assert.Equal(2, _expired);
        // Three requests in all: the profile call, its refresh, and the contacts call, which makes
        // no refresh of its own.
        Assert.Equal(3, _server.Requests.Count);
    }

    [Fact]
    public async Task FailuresMapToErrorKinds()
    {
        _server.Answer = _ => Reply(429, "{\"error\":\"slow_down\"}");
        ApiError limited = await Assert.ThrowsAsync<ApiError>(() => Api().ContactsAsync());
        Assert.Equal((429, "slow_down", ApiErrorKind.RateLimited), (limited.Status, limited.Code, limited.Kind));

        _server.Answer = _ => Reply(500, "<html>");
        ApiError http = await Assert.ThrowsAsync<ApiError>(() => Api().LoginAsync("a", "b", "c", "d"));
        // A body that is not JSON leaves Code null, and a 5xx maps to Http.
        Assert.Equal((500, null, ApiErrorKind.Http), (http.Status, http.Code, http.Kind));

        _server.Answer = _ => throw new HttpRequestException("refused");
        // A handler exception before any response maps to Network.
        Assert.Equal(ApiErrorKind.Network, (await Assert.ThrowsAsync<ApiError>(() => Api().MeAsync())).Kind);

        _server.Answer = _ => Reply(200, "{}");
        _server.Delay = TimeSpan.FromSeconds(5);
        Assert.Equal(ApiErrorKind.Timeout, (await Assert.ThrowsAsync<ApiError>(() => Api(timeoutMs: 50).MeAsync())).Kind);
    }

    [Fact]
    public async Task FilesGoAsMultipartWithTheBodyAsFieldsAndSurviveTheRetry()
    {
        string? contentType = null;
        _server.Answer = sent =>
        {
            if (sent.Url.EndsWith("/auth/refresh")) return Reply(200, "{\"access_token\":\"new\",\"expires_in\":900}");
            // Records the content type of the non-refresh request; the last value kept is the
            // retry's.
            contentType = sent.Request.Content!.Headers.ContentType!.MediaType;
            return Reply(sent.Bearer == "old" ? 401 : 200, "{\"message_id\":\"s1\"}");
        };
        MemoryStream photo = new(Encoding.UTF8.GetBytes("JPEGDATA"));
        SendSmsResponse sent = await Api().SendSmsAsync("5551234567", "", new UploadPart { Content = photo, FileName = "a.jpg", ContentType = "image/jpeg" });

        Assert.Equal("s1", sent.MessageId);
        Assert.Equal("multipart/form-data", contentType);
        // The retry after the 401 sends the same parts again, the file read from its start.
        string body = _server.Requests[2].Body;
        Assert.Equal(_server.Requests[0].Body, body);
        Assert.Contains("name=contact\r\n\r\n5551234567\r\n", body);
        // The empty message text is left out of the form entirely.
        Assert.DoesNotContain("name=message", body);
        Assert.Contains("Content-Type: image/jpeg\r\nContent-Disposition: form-data; name=files; filename=a.jpg", body);
        Assert.Contains("\r\n\r\nJPEGDATA\r\n", body);
        // The client disposes the uploaded stream once the call is done.
        Assert.False(photo.CanRead);
    }
}
