/*
 * Keeps the tokens in a public field so that tests can seed or read them directly. Setting
 * FailSave makes SaveAsync throw an IOException before Tokens changes, while ClearAsync always
 * sets it back to null.
 */
using Lorbetec.Core.Api;

namespace Lorbetec.Core.Tests;

/// The tests' token store, standing where the app has the Windows credential vault.
internal sealed class MemoryStore : ITokenStore
{
    public StoredTokens? Tokens;
    public bool FailSave;
    public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default) => Task.FromResult(Tokens);
    public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        if (FailSave) throw new IOException("vault locked");
        Tokens = tokens;
        return Task.CompletedTask;
    }
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Tokens = null;
        return Task.CompletedTask;
    }
}
