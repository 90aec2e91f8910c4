/*
 * Runs each API method against a StubServer that each test starts in process on loopback, with
 * command-line options and a client clock that can be supplied per server. Every client shares one
 * MemoryStore and one expiry counter. DisposeAsync stops each server a test started. Most tests
 * first call SignInAsync, which logs in with the seeded credentials and saves the tokens stamped
 * with the real current time. File URLs that come back are fetched with a plain HttpClient that
 * carries no token.
 */
using Lorbetec.Core.Api;
using Lorbetec.Stubs.ApiServer;
using Microsoft.AspNetCore.Builder;

namespace Lorbetec.Core.Tests;

/// Each API job through LorbetecApi and ApiClient, against the stand-in server started on
/// 127.0.0.1 with a free port and fresh seed state for every test.
public class ApiJobTests : IAsyncLifetime
{
    /// <summary>
    /// Holds every server started, including extra ones a test starts itself, so DisposeAsync can
    /// stop them all.
    /// </summary>
    private readonly List<WebApplication> _servers = new();
    private readonly MemoryStore _store = new();
    /// <summary>
    /// Fetches returned media and attachment URLs directly, with no bearer.
    /// </summary>
    private readonly HttpClient _files = new();
    private int _expired;
    /// <summary>
    /// Set in InitializeAsync before each test runs.
    /// </summary>
    private LorbetecApi _api = null!;

    public async Task InitializeAsync() => _api = await StartAsync();

    public async Task DisposeAsync()
    {
        foreach (WebApplication server in _servers) await server.DisposeAsync();
    }

    private async Task<LorbetecApi> StartAsync(Func<long>? nowMs = null, params string[] args)
    {
        // Port 0 lets the OS pick a free port; extra args such as "--TokenSeconds=1" follow the
        // URL options.
        WebApplication server = StubServer.Create(["--urls", "http://127.0.0.1:0", .. args]);
        _servers.Add(server);
        await server.StartAsync();
        return new LorbetecApi(new ApiClient(new ApiClientOptions
        {
            BaseUrl = server.Urls.Single() + StubServer.BasePath,
            TokenStore = _store,
            Language = () => "fr",
            OnSessionExpired = () => _expired++,
            // No early refresh, so only the server's own expiry check sends the client to refresh.
            RefreshSkewMs = 0,
            NowMs = nowMs,
        }));
    }

    /// <summary>
    /// The tokens are stamped with real time, so their expiry is counted from the moment of
    /// sign-in.
    /// </summary>
    private async Task SignInAsync(LorbetecApi api) =>
        await _store.SaveAsync(StoredTokens.From(await api.LoginAsync("julie", "demo-pass", "dev-1", "Desk"), DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

    /// <summary>
    /// Wraps UTF-8 text in a MemoryStream so the server can echo the bytes back through a file URL.
    /// </summary>
    private static UploadPart File(string name, string type, string text) =>
        new() { Content = new MemoryStream(System.Text.Encoding.UTF8.GetBytes(text)), FileName = name, ContentType = type };

    [Fact]
    public async Task SignInByPasswordOrByAPairingCodeUsedOnce()
    {
        ApiError wrong = await Assert.ThrowsAsync<ApiError>(() => _api.LoginAsync("julie", "nope", "dev-1", "Desk"));
        Assert.Equal((401, "invalid_credentials", ApiErrorKind.Unauthorized), (wrong.Status, wrong.Code, wrong.Kind));

        TokenPair paired = await _api.PairAsync("K7Q2M-9XW4T", "dev-2", "Desk");
        // The same pairing code is refused once it has been used, even from another device.
        ApiError again = await Assert.ThrowsAsync<ApiError>(() => _api.PairAsync("K7Q2M-9XW4T", "dev-3", "Desk"));
        Assert.Equal("invalid_code", again.Code);

        // Pairing returns tokens without storing them, so the test saves them itself.
        await _store.SaveAsync(StoredTokens.From(paired, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));
        Assert.Equal("Julie Tremblay", (await _api.MeAsync()).ToProfile().Name);
    }

    [Fact]
    public async Task AnExpiredTokenIsRefreshedAndLogoutEndsTheSession()
    {
        // The client's clock stays at sign-in, so it keeps sending the token the server has let expire.
        long signedIn = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds();
        // Tokens last one second on the server while the client clock is frozen; after the 1.2 s
        // wait, only the server's 401 can set off the refresh.
        LorbetecApi api = await StartAsync(() => signedIn, "--TokenSeconds=1");
        await SignInAsync(api);
        string first = _store.Tokens!.AccessToken;
        await Task.Delay(1_200);

        await api.MeAsync();
        // The refresh replaced the stored access token.
        Assert.NotEqual(first, _store.Tokens!.AccessToken);

        await api.LogoutAsync();
        ApiError ended = await Assert.ThrowsAsync<ApiError>(() => api.MeAsync());
        // After logout, the next call counts one session expiry and the store is cleared.
        Assert.Equal((ApiErrorKind.Unauthorized, 1), (ended.Kind, _expired));
        Assert.Null(_store.Tokens);
    }

    [Fact]
    public async Task AccountProfileAndDeviceRegistration()
    {
        await SignInAsync(_api);
        MeDocument me = await _api.MeAsync();
        AccountProfile profile = me.ToProfile();
        Assert.Equal(("201", "Clinique Tremblay", "127.0.0.1", 5061, "5145550100", true), (profile.Extension, profile.TenantName, profile.SipServer, profile.SipPort, profile.SmsDid, profile.ChatEnabled));
        Assert.Equal("sip-pass-201", me.SipPassword);

        await _api.RegisterDeviceAsync("Desk");
        await _api.UnregisterDeviceAsync();
        // A second unregister finds no device and returns 404.
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiError>(() => _api.UnregisterDeviceAsync())).Status);
    }

    [Fact]
    public async Task SmsSendsTextAndMediaPagesAndMarksRead()
    {
        await SignInAsync(_api);
        Assert.True((await _api.SmsStatusAsync()).Enabled);
        // The seed holds one conversation with an unread message.
        Assert.Equal(1, (await _api.ConversationsAsync()).Single().UnreadCount);

        await _api.MarkSmsReadAsync("4385550177");
        SendSmsResponse text = await _api.SendSmsAsync("4385550177", "A demain", null);
        // Media can go with empty text.
        SendSmsResponse media = await _api.SendSmsAsync("5145550142", "", File("scan.png", "image/png", "png-bytes"));

        Conversation annie = (await _api.ConversationsAsync()).Single(c => c.Contact == "4385550177");
        Assert.Equal(("A demain", 2, 0), (annie.LastMessage, annie.LastMessageType, annie.UnreadCount));
        // Limit 2 at offset 1 skips the newest message, the text just sent, and returns 42 then
        // 41.
        SmsMessagesPage page = await _api.SmsMessagesAsync("4385550177", 2, 1);
        Assert.Equal(["42", "41"], page.Messages.Select(m => m.Id));
        // Limit 1 with no offset returns only the newest message, the one just sent.
        Assert.Equal(text.MessageId, (await _api.SmsMessagesAsync("4385550177", 1, null)).Messages.Single().Id);
        SmsMessage sent = (await _api.SmsMessagesAsync("5145550142", 5, 0)).Messages.Single();
        Assert.Equal(media.MessageId, sent.Id);
        // The media URL serves back the uploaded bytes.
        Assert.Equal("png-bytes", await _files.GetStringAsync(sent.MediaUrl));

        // Empty text with no file is refused with the code "empty_message".
        Assert.Equal("empty_message", (await Assert.ThrowsAsync<ApiError>(() => _api.SendSmsAsync("4385550177", "", null))).Code);
    }

    [Fact]
    public async Task TemplatesAreCreatedEditedReorderedAndDeleted()
    {
        await SignInAsync(_api);
        SmsTemplate created = await _api.CreateTemplateAsync("Retard", "Nous avons du retard.");
        await _api.UpdateTemplateAsync(created.Id, "Retard", "Dix minutes de retard.");
        // Reordering puts the new template ahead of the seeded "50".
        await _api.ReorderTemplatesAsync([created.Id, "50"]);
        Assert.Equal([(created.Id, "Dix minutes de retard."), ("50", "Rappel: votre rendez-vous est demain.")],
            (await _api.TemplatesAsync()).Select(t => (t.Id, t.Body)));

        await _api.DeleteTemplateAsync("50");
        Assert.Equal(created.Id, (await _api.TemplatesAsync()).Single().Id);
    }

    [Fact]
    public async Task AutoRepliesKeepTheirMatchModeAndRules()
    {
        await SignInAsync(_api);
        Assert.Equal("first_word", await _api.SetAutoReplyMatchAsync("first_word"));
        // An unknown match mode is refused with 400 and leaves "first_word" in place.
        Assert.Equal(400, (await Assert.ThrowsAsync<ApiError>(() => _api.SetAutoReplyMatchAsync("fuzzy"))).Status);

        SmsAutoReply created = await _api.CreateAutoReplyAsync("ADRESSE", "12 rue Principale", true);
        await _api.UpdateAutoReplyAsync(created.Id, "ADRESSE", "12 rue Principale", false);
        await _api.ReorderAutoRepliesAsync([created.Id, "60"]);
        // After the seeded rule "60" is deleted, only the new rule remains, now disabled.
        await _api.DeleteAutoReplyAsync("60");

        SmsAutoReplies rules = await _api.AutoRepliesAsync();
        Assert.Equal("first_word", rules.Match);
        Assert.Equal((created.Id, false), (rules.Replies.Single().Id, rules.Replies.Single().Enabled));
    }

    [Fact]
    public async Task ScheduledSmsIsListedByStatusAndCancelledOnce()
    {
        await SignInAsync(_api);
        SmsScheduledJob job = await _api.CreateScheduledAsync("4385550177", "Rappel", "2026-12-20T14:00:00Z");
        Assert.Equal(job.Id, (await _api.ScheduledAsync("pending", null, null)).Single().Id);

        Assert.Equal("cancelled", (await _api.CancelScheduledAsync(job.Id)).Status);
        Assert.Empty(await _api.ScheduledAsync("pending", 10, 0));
        // A job that is already cancelled cannot be cancelled again; the server answers 409.
        Assert.Equal(409, (await Assert.ThrowsAsync<ApiError>(() => _api.CancelScheduledAsync(job.Id))).Status);
    }

    [Fact]
    public async Task ChatThreadsGroupsMembersMessagesAndPeers()
    {
        await SignInAsync(_api);
        ChatThreadsPage page = await _api.ThreadsAsync();
        // The seed holds thread "70" with one unread message and a files retention of 30 days.
        Assert.Equal(("70", 1, 30), (page.Threads.Single().Id, page.Threads[0].UnreadCount, page.Retention.FilesDays));
        Assert.True((await _api.ChatMessagesAsync("70", 10, null)).Messages.First().Attachments.Single().Expired);
        // Opening a direct chat with user "2" returns the existing thread rather than a new one.
        Assert.Equal("70", (await _api.OpenDirectAsync("2")).Id);
        Assert.Equal("Sofia Reyes", (await _api.PeersAsync("so", 20, 0)).Peers.Single().Name);

        ChatThread group = await _api.CreateGroupAsync("Soins", ["3", "4"]);
        await _api.RenameThreadAsync(group.Id, "Equipe soins");
        await _api.AddMemberAsync(group.Id, "2");
        await _api.RemoveMemberAsync(group.Id, "3");
        ChatThread read = await _api.ThreadAsync(group.Id);
        Assert.Equal(("Equipe soins", true, 3), (read.Title, read.IsGroup, read.MemberCount));
        // Member "3" is gone; "4" stays ahead of "2", which was added later.
        Assert.Equal(["4", "2"], read.Members.Select(m => m.Id));

        // Empty text with one attachment; the returned URL serves its bytes.
        ChatMessage sent = await _api.SendChatAsync(group.Id, "", [File("notes.txt", "text/plain", "notes")]);
        Assert.Equal("notes", await _files.GetStringAsync(sent.Attachments.Single().Url));
        Assert.True((await _api.ChatMessagesAsync(group.Id, 10, 0)).Messages.Single().Mine);

        await _api.MarkChatReadAsync("70");
        Assert.All((await _api.ThreadsAsync()).Threads, t => Assert.Equal(0, t.UnreadCount));
        // The group moves to the top of the list once it has the latest message.
        Assert.Equal(group.Id, (await _api.ThreadsAsync()).Threads[0].Id);
    }

    [Fact]
    public async Task ChatThreadsArePagedPastTheFirstTwoHundred()
    {
        await SignInAsync(_api);
        // 200 new groups plus the seeded thread make 201, so ThreadsAsync must fetch past the
        // first page of 200.
        for (int i = 0; i < 200; i++) await _api.CreateGroupAsync("Groupe " + i, ["2"]);

        ChatThreadsPage page = await _api.ThreadsAsync();
        Assert.Equal(201, page.Threads.Select(t => t.Id).Distinct().Count());
        // The seeded thread has the oldest activity, so it comes last.
        Assert.Equal("70", page.Threads[^1].Id);
        Assert.Equal(365, page.Retention.MessagesDays);
    }

    [Fact]
    public async Task ContactsAreCreatedEditedAndDeleted()
    {
        await SignInAsync(_api);
        Contact created = await _api.CreateContactAsync(new ContactInput { Name = "Dr Ouellet", Number = "5145550111" });
        Contact edited = await _api.UpdateContactAsync(created.Id, new ContactInput { Name = "Dre Ouellet", Number = "5145550111" });
        // Deletes the seeded contact "10".
        await _api.DeleteContactAsync("10");

        Assert.Equal("Dre Ouellet", edited.Name);
        // The seeded contacts that remain keep their order, and the new one follows them.
        Assert.Equal(["11", "12", created.Id], (await _api.ContactsAsync()).Select(c => c.Id));
        Assert.Equal(404, (await Assert.ThrowsAsync<ApiError>(() => _api.DeleteContactAsync("10"))).Status);
    }

    [Fact]
    public async Task ExtensionsAndTheirStates()
    {
        await SignInAsync(_api);
        List<ExtensionRow> rows = await _api.ExtensionsAsync();
        Dictionary<string, string> states = await _api.ExtensionStatusAsync();

        Assert.Equal(["extension", "park", "forwarding"], rows.Select(r => r.Type).Distinct());
        Assert.Equal("5145550199", rows.Single(r => r.Type == "forwarding").Line);
        // States are keyed by extension number, with one entry for each row listed.
        Assert.Equal(("busy", "idle"), (states["701"], states["702"]));
        Assert.Equal(rows.Count, states.Count);
    }

    [Fact]
    public async Task CallsAndVoicemailsArePagedNewestFirst()
    {
        await SignInAsync(_api);
        Assert.Equal(["21", "20"], (await _api.CallsAsync(2, 0)).Select(c => c.Id));
        // With limit 2, the first page is 21 and 20, and the page at offset 2 holds only 22.
        Assert.Equal("22", (await _api.CallsAsync(2, 2)).Single().Id);

        Voicemail voicemail = (await _api.VoicemailsAsync(ProductInfo.PageSize, 0)).Single();
        // The audio URL serves a file that starts with a RIFF header.
        Assert.Equal("RIFF", (await _files.GetStringAsync(voicemail.AudioUrl))[..4]);
        await _api.MarkVoicemailReadAsync(voicemail.Id);
        Assert.True((await _api.VoicemailsAsync(ProductInfo.PageSize, 0)).Single().Read);

        await _api.DeleteVoicemailAsync(voicemail.Id);
        // Once deleted, the voicemail no longer appears in the list.
        Assert.Empty(await _api.VoicemailsAsync(ProductInfo.PageSize, 0));
    }
}
