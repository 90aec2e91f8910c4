// The core library's example: signs in to the mobile API, reads the account, sends an SMS and
// lists the conversations. Usage: ApiExample <api-base-url> <account> <password> <sms-number>
using Lorbetec.Core;
using Lorbetec.Core.Api;

if (args.Length < 4)
{
    Console.Error.WriteLine("usage: ApiExample <api-base-url> <account> <password> <sms-number>");
    return 2;
}

MemoryTokenStore store = new();
ApiClient client = new(new ApiClientOptions
{
    BaseUrl = args[0],
    TokenStore = store,
    Language = () => "en",
    OnSessionExpired = () => Console.Error.WriteLine("session expired"),
});
LorbetecApi api = new(client);

try
{
    // The client reads its tokens from the store, so the pair that login returns is kept there.
    TokenPair pair = await api.LoginAsync(args[1], args[2], Guid.NewGuid().ToString(), Environment.MachineName);
    await store.SaveAsync(StoredTokens.From(pair, DateTimeOffset.UtcNow.ToUnixTimeMilliseconds()));

    AccountProfile profile = (await api.MeAsync()).ToProfile();
    Console.WriteLine($"account: {profile.Name} ({profile.Extension}), SMS {(profile.SmsEnabled ? profile.SmsDid : "off")}");

    SendSmsResponse sent = await api.SendSmsAsync(args[3], "Hello from " + ProductInfo.DisplayName, null);
    Console.WriteLine($"sent: message {sent.MessageId} to {args[3]}");

    foreach (Conversation conversation in await api.ConversationsAsync())
    {
        Console.WriteLine($"conversation: {conversation.Contact} {conversation.ContactName} \"{conversation.LastMessage}\" unread {conversation.UnreadCount}");
    }
    return 0;
}
catch (ApiError error)
{
    Console.Error.WriteLine($"API error: {error.Kind} {error.Status} {error.Code}");
    return 1;
}

/// The example's own token store; the app keeps its tokens in the Windows credential vault.
internal sealed class MemoryTokenStore : ITokenStore
{
    private StoredTokens? _tokens;

    public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(_tokens);

    public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        _tokens = tokens;
        return Task.CompletedTask;
    }

    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        _tokens = null;
        return Task.CompletedTask;
    }
}
