/*
 * Keeps secrets as generic Windows Credential Manager entries for the current user, one per name.
 * Each entry holds a UTF-8 blob under a target built from the product identity and that name. The
 * class implements the token store by serializing session tokens to JSON under the "session"
 * entry, and it also exposes the device id, the SIP password and the Caller ID override. A read
 * returns null when no entry exists, while any other Win32 failure surfaces as a Win32Exception.
 */
using System.ComponentModel;
using System.Runtime.InteropServices;
using System.Text;
using System.Text.Json;
using Lorbetec.Core;
using Lorbetec.Core.Api;

namespace Lorbetec.App.Services;

/// <summary>Current-user Credential Manager for session and SIP secrets.</summary>
internal sealed class SecretStore : ITokenStore
{
    /// <summary>
    /// The sequential Unicode layout mirrors the native CREDENTIALW structure field for field, so
    /// the fields' order and types must not change.
    /// </summary>
    [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
    private struct NativeCredential
    {
        public uint Flags;
        public uint Type;
        public string TargetName;
        public string? Comment;
        /// <summary>
        /// The native FILETIME is read here as one 64-bit value.
        /// </summary>
        public long LastWritten;
        public uint CredentialBlobSize;
        public nint CredentialBlob;
        public uint Persist;
        public uint AttributeCount;
        public nint Attributes;
        public string? TargetAlias;
        public string UserName;
    }

    /// <summary>
    /// These are the Win32 values for CRED_TYPE_GENERIC and CRED_PERSIST_LOCAL_MACHINE.
    /// </summary>
    private const uint Generic = 1, PersistLocal = 2;

    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredWrite(ref NativeCredential credential, uint flags);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredRead(string target, uint type, uint flags, out nint credential);
    [DllImport("advapi32.dll", SetLastError = true, CharSet = CharSet.Unicode)]
    private static extern bool CredDelete(string target, uint type, uint flags);
    [DllImport("advapi32.dll")]
    private static extern void CredFree(nint credential);

    public string DeviceUuid()
    {
        var existing = Read("device");
        // A stored value is reused only if it is non-blank and at least 8 characters long.
        // Otherwise a new 36-character hyphenated GUID is stored and returned.
        if (!string.IsNullOrWhiteSpace(existing) && existing.Length >= 8) return existing;
        var fresh = Guid.NewGuid().ToString("D");
        Write("device", fresh);
        return fresh;
    }

    /// <summary>
    /// Assigning null or an empty string deletes the entry instead of storing a blank value.
    /// </summary>
    public string? SipPassword { get => Read("sip"); set => Assign("sip", value); }
    /// <summary>Manual Caller ID override, stored locally.</summary>
    public string? CallerIdOverride { get => Read("caller-id"); set => Assign("caller-id", value); }

    /// <summary>
    /// Leaves the "device" entry in place, so the device id survives this call.
    /// </summary>
    public void ClearSession()
    {
        Delete("session");
        Delete("sip");
        Delete("caller-id");
    }
    /// <summary>
    /// Runs synchronously. A blank or unparsable session yields null, but a Credential Manager
    /// failure other than not-found is thrown from Read, outside the try, before any task is
    /// returned.
    /// </summary>
    public Task<StoredTokens?> LoadAsync(CancellationToken cancellationToken = default)
    {
        var raw = Read("session");
        if (string.IsNullOrWhiteSpace(raw)) return Task.FromResult<StoredTokens?>(null);
        try
        {
            return Task.FromResult(JsonSerializer.Deserialize<StoredTokens>(raw, Json.Options));
        }
        catch { return Task.FromResult<StoredTokens?>(null); }
    }
    public Task SaveAsync(StoredTokens tokens, CancellationToken cancellationToken = default)
    {
        Write("session", JsonSerializer.Serialize(tokens, Json.Options));
        return Task.CompletedTask;
    }
    public Task ClearAsync(CancellationToken cancellationToken = default)
    {
        Delete("session");
        return Task.CompletedTask;
    }

    private static void Assign(string name, string? value)
    {
        if (string.IsNullOrEmpty(value)) { Delete(name); return; }
        Write(name, value);
    }

    private static void Write(string name, string secret)
    {
        var bytes = Encoding.UTF8.GetBytes(secret);
        // Native buffer passed to CredWrite. The finally block frees it whether the write succeeds
        // or throws.
        var blob = Marshal.AllocHGlobal(bytes.Length);
        try
        {
            Marshal.Copy(bytes, 0, blob, bytes.Length);
            var credential = new NativeCredential
            {
                Type = Generic,
                TargetName = Target(name),
                CredentialBlobSize = (uint)bytes.Length,
                CredentialBlob = blob,
                Persist = PersistLocal,
                UserName = "BrameNex"
            };
            // The exception carries the Win32 error code captured right after the call.
            if (!CredWrite(ref credential, 0)) throw new Win32Exception(Marshal.GetLastWin32Error());
        }
        finally { Marshal.FreeHGlobal(blob); }
    }

    private static string? Read(string name)
    {
        if (!CredRead(Target(name), Generic, 0, out var credential))
        {
            var code = Marshal.GetLastWin32Error();
            // 1168 is ERROR_NOT_FOUND, so a missing entry reads as null.
            if (code == 1168) return null;
            throw new Win32Exception(code);
        }
        try
        {
            var native = Marshal.PtrToStructure<NativeCredential>(credential);
            // An entry with an empty blob reads as an empty string, not null.
            if (native.CredentialBlobSize == 0 || native.CredentialBlob == nint.Zero) return "";
            var bytes = new byte[native.CredentialBlobSize];
            Marshal.Copy(native.CredentialBlob, bytes, 0, bytes.Length);
            return Encoding.UTF8.GetString(bytes);
        }
        finally { CredFree(credential); }
    }

    /// <summary>
    /// The result is ignored, so deleting a missing entry does nothing.
    /// </summary>
    private static void Delete(string name) => CredDelete(Target(name), Generic, 0);
    /// <summary>
    /// For example, the name "sip" becomes the identity followed by "/sip".
    /// </summary>
    private static string Target(string name) => ProductInfo.Identity + "/" + name;
}
