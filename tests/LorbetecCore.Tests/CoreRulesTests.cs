/*
 * Pins the core's helper rules by giving fixed inputs and asserting exact outputs. It covers log
 * masking, the string catalog's language fallback, unwrapping list payloads and reading loose
 * booleans. It also covers typing order ids, turning the me document into a profile and clamping
 * the register expiry. The deserializing tests go through the shared Json.Options, so a change to
 * those options shows up in these assertions.
 */
using System.Text.Json;
using Lorbetec.Core.Api;
using Lorbetec.Core.Logging;
using Lorbetec.Core.Text;

namespace Lorbetec.Core.Tests;

public class CoreRulesTests
{
    [Fact]
    public void LogRedactorMasksSecrets()
    {
        // One line holds every masked form at once: a bearer token, quoted and bare password
        // values (the space inside the quotes included), a key:value up to the semicolon, the part
        // after mva_, and the pairing code in a query. The untouched &x=1 shows that masking stops
        // at that parameter.
        string line = LogRedactor.Redact(
            "Authorization: Bearer abc.def {\"password\": \"p w\", \"sip_password\":x1} inline:KEY;rest mva_1-2 /pair?code=AB12C&x=1");
        Assert.Equal(
            "Authorization: Bearer [redacted] {\"password\": [redacted], \"sip_password\":[redacted] inline:[redacted];rest mva_[redacted] /pair?code=[redacted]&x=1",
            line);
        // Null input comes back as an empty string, not null.
        Assert.Equal("", LogRedactor.Redact(null));
    }

    [Fact]
    public void StringCatalogFallsBackToFrenchThenTheKey()
    {
        string path = Path.GetTempFileName();
        File.WriteAllText(path, "{\"fr\":{\"a\":\"Bonjour {{name}}\",\"b\":\"fr-b\"},\"en\":{\"a\":\"Hello {{name}}\"}}");
        StringCatalog catalog = StringCatalog.Load(path);
        // The file is deleted before any Format call, so the catalog must already hold the strings
        // in memory.
        File.Delete(path);

        Assert.Equal("Hello Ann", catalog.Format("en", "a", new Dictionary<string, string> { ["name"] = "Ann" }));
        // English lacks "b", so the French value is used; at the next line neither Spanish nor
        // French has the key, so the key itself is returned.
        Assert.Equal("fr-b", catalog.Format("en", "b"));
        Assert.Equal("missing", catalog.Format("es", "missing"));
        // With the Device choice, the device list is walked in order: the empty entry is skipped
        // and es_MX yields "es" before en-US is reached. An unsupported de-DE falls back to "fr",
        // and an explicit choice ignores the device list.
        Assert.Equal("es", StringCatalog.ToLanguageCode(LanguageChoice.Device, new[] { "", "es_MX", "en-US" }));
        Assert.Equal("fr", StringCatalog.ToLanguageCode(LanguageChoice.Device, new[] { "de-DE" }));
        Assert.Equal("en", StringCatalog.ToLanguageCode(LanguageChoice.English, new[] { "fr-CA" }));
    }

    [Fact]
    public void ListPayloadUnwrapsArraysAndEnvelopes()
    {
        Assert.Single(ListPayload.AsList<Contact>("[{\"id\":\"1\"}]", "contacts"));
        // When both "items" and the named key hold arrays, the named key wins. When the named key
        // is not an array, "data" is used instead.
        Assert.Equal("2", ListPayload.AsList<Contact>("{\"items\":[{\"id\":\"1\"}],\"contacts\":[{\"id\":\"2\"}]}", "contacts")[0].Id);
        Assert.Equal("3", ListPayload.AsList<Contact>("{\"contacts\":5,\"data\":[{\"id\":\"3\"}]}", "contacts")[0].Id);
        // A JSON null and whitespace both give an empty list, while malformed JSON throws.
        Assert.Empty(ListPayload.AsList<Contact>("null", "contacts"));
        Assert.Empty(ListPayload.AsList<Contact>(" ", "contacts"));
        Assert.ThrowsAny<JsonException>(() => ListPayload.AsList<Contact>("{", "contacts"));
    }

    [Fact]
    public void FlexibleBoolsReadLooseValues()
    {
        // Wraps the raw value as the "enabled" field so that each assertion tests only the
        // flexible bool reading. Any nonzero number is true, the string "true" matches in any
        // case, other strings and null are false, and an array throws.
        bool Read(string value) => JsonSerializer.Deserialize<MeFlag>("{\"enabled\":" + value + "}", Json.Options)!.Enabled;
        Assert.True(Read("true"));
        Assert.True(Read("1"));
        Assert.True(Read("0.5"));
        Assert.False(Read("0"));
        Assert.True(Read("\"TRUE\""));
        Assert.False(Read("\"yes\""));
        Assert.False(Read("null"));
        Assert.Throws<JsonException>(() => Read("[]"));
    }

    [Fact]
    public void OrderIdsAreNumbersOnlyWhenPlainDigits()
    {
        // Only plain digit strings that fit a long become long. "-1" keeps its sign and stays a
        // string, and the 20-digit value exceeds long's range, so it stays a string too.
        List<object> ids = OrderIds.NumbersWhenNumeric(new[] { "42", "-1", "u7", "99999999999999999999" });
        Assert.Equal(new object[] { 42L, "-1", "u7", "99999999999999999999" }, ids);
    }

    [Fact]
    public void MeDocumentBecomesTheProfile()
    {
        // Both the string "1" and the number 1 count as enabled.
        MeDocument document = JsonSerializer.Deserialize<MeDocument>(
            "{\"account\":{\"id\":\"7\",\"name\":\"Ann\",\"tenant_name\":\"Acme\"}," +
            "\"sip\":{\"server\":\"pbx.test\",\"port\":0,\"username\":\"1001\",\"password\":\"\"}," +
            "\"sms\":{\"enabled\":\"1\",\"did\":\"5551234567\"},\"chat\":{\"enabled\":1}}",
            Json.Options)!;
        AccountProfile profile = document.ToProfile();

        // A port of 0 in the document comes out as 5061 in the profile.
        Assert.Equal(("7", "Ann", "Acme", "pbx.test", 5061, "1001"),
            (profile.Id, profile.Name, profile.TenantName, profile.SipServer, profile.SipPort, profile.SipUsername));
        Assert.True(profile.SmsEnabled && profile.ChatEnabled);
        Assert.False(profile.VoicemailPresent || profile.VoicemailEnabled);
        // With no username in the account, Username is empty; the empty SIP password becomes null
        // rather than "".
        Assert.Equal("", profile.Username);
        Assert.Null(document.SipPassword);
    }

    [Fact]
    public void RegisterExpiryIsClamped()
    {
        // Null and negative values get the default, 10 is raised to 60, 600 passes through
        // unchanged, and 90_000 is capped at 3600.
        Assert.Equal(ProductInfo.RegisterExpiresSeconds, ProductInfo.ClampRegisterExpires(null));
        Assert.Equal(ProductInfo.RegisterExpiresSeconds, ProductInfo.ClampRegisterExpires(-5));
        Assert.Equal(60, ProductInfo.ClampRegisterExpires(10));
        Assert.Equal(600, ProductInfo.ClampRegisterExpires(600));
        Assert.Equal(3600, ProductInfo.ClampRegisterExpires(90_000));
    }
}
