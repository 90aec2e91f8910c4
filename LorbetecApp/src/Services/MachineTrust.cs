/*
 * Builds an HTTP handler whose TLS check trusts only the local machine's Root certificate store,
 * and can also export that store as a PEM file. The handler copies the roots once, when it is
 * created, so it does not see certificates added to the store afterwards.
 */
using System.IO;
using System.Net.Http;
using System.Net.Security;
using System.Security.Cryptography.X509Certificates;
using System.Text;

namespace Lorbetec.App.Services;

/// <summary>
/// Validates server certificates against the machine's Root store while still
/// requiring a matching host name.
/// </summary>
internal static class MachineTrust
{
    /// <summary>A handler trusting the machine's Root store.</summary>
    public static HttpMessageHandler CreateHandler()
    {
        X509Certificate2Collection roots;
        using (var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine))
        {
            store.Open(OpenFlags.ReadOnly);
            roots = new X509Certificate2Collection();
            // Each certificate is re-created from its exported DER bytes so the copy outlives the
            // closed store.
            foreach (var c in store.Certificates) roots.Add(new X509Certificate2(c.Export(X509ContentType.Cert)));
        }
        return new SocketsHttpHandler
        {
            SslOptions = new SslClientAuthenticationOptions
            {
                RemoteCertificateValidationCallback = (_, certificate, _, errors) =>
                {
                    if (certificate is not X509Certificate2 leaf) return false;
                    // A host-name mismatch or a missing certificate always fails. Other policy
                    // errors are ignored here because the chain is rebuilt below against the
                    // copied roots.
                    if ((errors & (SslPolicyErrors.RemoteCertificateNameMismatch | SslPolicyErrors.RemoteCertificateNotAvailable)) != 0) return false;
                    using var chain = new X509Chain();
                    // With CustomRootTrust, the chain is valid only if it ends at one of the
                    // copied roots, not at the system's default trust list.
                    chain.ChainPolicy.TrustMode = X509ChainTrustMode.CustomRootTrust;
                    chain.ChainPolicy.CustomTrustStore.AddRange(roots);
                    // No revocation lookup is made while the chain is built.
                    chain.ChainPolicy.RevocationMode = X509RevocationMode.NoCheck;
                    return chain.Build(leaf);
                }
            }
        };
    }

    /// <summary>Writes the machine's Root store as a PEM bundle and returns its path.</summary>
    public static string WritePem()
    {
        Directory.CreateDirectory(AppPaths.Root);
        var path = Path.Combine(AppPaths.Root, "machine-roots.pem");
        using var store = new X509Store(StoreName.Root, StoreLocation.LocalMachine);
        store.Open(OpenFlags.ReadOnly);
        var sb = new StringBuilder();
        foreach (var c in store.Certificates)
        {
            sb.AppendLine("-----BEGIN CERTIFICATE-----");
            // InsertLineBreaks wraps the Base64 body at 76 characters per line.
            sb.AppendLine(Convert.ToBase64String(c.Export(X509ContentType.Cert), Base64FormattingOptions.InsertLineBreaks));
            sb.AppendLine("-----END CERTIFICATE-----");
        }
        // Overwrites the file on each call, and the returned path is always the same file under
        // the app root.
        File.WriteAllText(path, sb.ToString());
        return path;
    }
}
