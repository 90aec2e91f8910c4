namespace Lorbetec.Core;

/// <summary>
/// Centralized product identity.
/// </summary>
public static class ProductInfo
{
    public const string DisplayName = "Lorbetec Softphone";
    public const string Version = "1.0.12";
    public const string BuildNumber = "1";
    public const string VersionLabel = Version + " (" + BuildNumber + ")";
    public const string UserAgent = "LorbetecVoip/" + Version + " (Windows)";
    /// <summary>Multi-tenant identity sent as &amp;mcx_tenancy=.</summary>
    public const string Identity = "ca.lorbetecvoip.windows";
    /// <summary>The shared API is iOS-oriented; the Windows app keeps a Windows-labeled UA.</summary>
    public const string Platform = "ios";

    public const string ApiBaseUrl = "https://service.example/api/mobile/v1";
    public const int RequestTimeoutMs = 20_000;
    public const int TokenRefreshSkewMs = 60_000;
    /// <summary>Proactively refresh when the cached access token is at or below its
    /// lifetime.</summary>
    public const int TokenProactiveRefreshMs = 300_000;
    public const int SessionCheckSeconds = 60;

    public const int PageSize = 50;
    public const int RegisterExpiresSeconds = 3600;
    public const int RegisterExpiresMin = 60;
    public const int RegisterExpiresMax = 3600;

    /// <summary>Pairing payload scheme the desktop parses.</summary>
    public const string PairingPrefix = "lorbetecvoip://pair";

    public static string PrivacyUrl(string language) =>
        language is "en" or "es"
            ? "https://service.example/en/privacy"
            : "https://service.example/privacy";

    public static int ClampRegisterExpires(int? supplied)
    {
        var s = supplied is > 0 ? supplied.Value : RegisterExpiresSeconds;
        if (s < RegisterExpiresMin) return RegisterExpiresMin;
        return s > RegisterExpiresMax ? RegisterExpiresMax : s;
    }
}
