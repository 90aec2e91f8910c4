/*
 * Pins the phone rules by giving concrete inputs and asserting exact outputs. It covers dial
 * cleanup and rewriting, tel and pairing links, caller ID names, number hiding, display formats,
 * Toronto time, registration and dialog states, scheduled recipient matching, initials and chat
 * media limits. Each test calls static helpers directly, so these cases record the edge behavior a
 * change must keep.
 */
using System.Globalization;
using Lorbetec.Core.Phone;

namespace Lorbetec.Core.Tests;

public class PhoneRulesTests
{
    [Fact]
    public void DialRulesCleanAndRewriteNumbers()
    {
        // 63 digits plus "23" comes out at 64 characters, so appended input is capped at that
        // length.
        Assert.Equal(64, DialRules.Append(new string('1', 63), "23").Length);
        // The tel: scheme, the ;ext= part, spaces and punctuation are dropped and the leading plus
        // is kept. Text without a number gives null.
        Assert.Equal("+15551234567", DialRules.FromClipboard("tel:+1 (555) 123-4567;ext=2"));
        Assert.Null(DialRules.FromClipboard("call me"));
        // A +1 number loses its plus. Other country numbers get 011 in front, with or without the
        // plus. Star codes pass through unchanged, and pure punctuation gives an empty string.
        Assert.Equal("15551234567", DialRules.Rewrite("+1 555 123 4567"));
        Assert.Equal("011442071234567", DialRules.Rewrite("+44 20 7123 4567"));
        Assert.Equal("011442071234567", DialRules.Rewrite("442071234567"));
        Assert.Equal("*97", DialRules.Rewrite("*97"));
        Assert.Equal("", DialRules.Rewrite("--"));
    }

    [Fact]
    public void TelLinksKeepOnlyTheNumber()
    {
        // Surrounding quotes, the query after ? and the hyphens are removed. In the next case a
        // percent-encoded semicolon is decoded and ends the number.
        Assert.Equal("+15551234567", TelLink.Number("\"tel:+1-555-123-4567?body=x\""));
        Assert.Equal("555", TelLink.Number("tel:555%3B1234"));
        // A lone plus, or any scheme other than tel, yields null.
        Assert.Null(TelLink.Number("tel:+"));
        Assert.Null(TelLink.Number("sip:100@pbx"));
    }

    [Fact]
    public void PairingCodesNormalizeFromTextAndLinks()
    {
        // Lowercase input with a space comes out uppercase as two five-character groups joined by
        // a hyphen. A missing character or a non-ASCII letter gives null.
        Assert.Equal("AB12C-3DE45", PairingCode.Normalize("ab12c 3de45"));
        Assert.Null(PairingCode.Normalize("AB12C-3DE4"));
        Assert.Null(PairingCode.Normalize("ÀB12C-3DE45"));
        // The first code parameter is used and percent-decoded; the later code=zz is ignored. The
        // link with a leading space and the link without a code both give null.
        Assert.Equal("AB12C-3DE45", PairingCode.FromPairingUri("lorbetecvoip://pair?x=1&code=ab12c%2D3de45&code=zz"));
        Assert.Null(PairingCode.FromPairingUri(" lorbetecvoip://pair?code=AB12C3DE45"));
        Assert.Null(PairingCode.FromPairingUri("lorbetecvoip://pair?other=1"));
    }

    [Fact]
    public void CallerIdNamesAreSafeAndFallBack()
    {
        // Accents become plain letters, and the text is uppercased. Quotes and line breaks are
        // removed, runs of spaces collapse and the ends are trimmed. The next case shows the name
        // cut at 15 characters, and "anonymous" is rejected.
        Assert.Equal("CAFE DU COIN", CallerIdName.Sanitize("  Café   du \"coin\"\r\n"));
        Assert.Equal("ABCDEFGHIJKLMNO", CallerIdName.Sanitize("abcdefghijklmnop"));
        Assert.Null(CallerIdName.Sanitize("anonymous"));
        // "???" leaves nothing usable, so the tenant name is used instead. A usable own name wins
        // over the tenant name. A non-Latin tenant name is kept as it is, though trimmed and
        // stripped of quotes and line breaks.
        Assert.Equal("ACME", CallerIdName.FieldValue("???", "Acme", "Jean"));
        Assert.Equal("MY NAME", CallerIdName.FieldValue("my name", "Acme", "Jean"));
        Assert.Equal("日本語", CallerIdName.FieldValue(null, " 日本語 ", "Jean"));
        Assert.Equal("日本語", CallerIdName.FieldValue(null, "日本\"語\r\n", "Jean"));
    }

    [Fact]
    public void HideMyNumberAppliesToFullNumbersOnly()
    {
        // Hiding applies only when it is on and the number is a full one. A three-digit service
        // number or a star code is left alone.
        Assert.True(HideMyNumber.Applies(true, "555-1234"));
        Assert.False(HideMyNumber.Applies(true, "411"));
        Assert.False(HideMyNumber.Applies(true, "*675551234"));
        Assert.False(HideMyNumber.Applies(false, "5551234567"));
    }

    [Fact]
    public void NumbersAndDurationsDisplay()
    {
        // Ten digits get area-code formatting, and eleven digits starting with 1 get a "1 "
        // prefix. A plus number, or eleven digits not starting with 1, stay as given.
        Assert.Equal("(555) 123-4567", PhoneFormat.Display("5551234567"));
        Assert.Equal("1 (555) 123-4567", PhoneFormat.Display("15551234567"));
        Assert.Equal("+15551234567", PhoneFormat.Display("+15551234567"));
        Assert.Equal("25551234567", PhoneFormat.Display("25551234567"));
        // 3725 s is 1 h, 2 min and 5 s, giving 1:02:05. A negative duration shows as 0:00.
        Assert.Equal("1:02:05", PhoneFormat.Duration(3725));
        Assert.Equal("0:00", PhoneFormat.Duration(-4));
    }

    [Fact]
    public void TorontoTimeReadsBareTimesInTorontoAndSpellsOutDays()
    {
        // A time without an offset is read as Toronto time, so January gives −5 and July gives −4.
        // An explicit Z or offset is kept whether the separator is T or a space.
        Assert.Equal(TimeSpan.FromHours(-5), TorontoTime.Parse("2026-01-15 09:30:00").Offset);
        Assert.Equal(TimeSpan.FromHours(-4), TorontoTime.Parse("2026-07-15T09:30:00").Offset);
        Assert.Equal(TimeSpan.Zero, TorontoTime.Parse("2026-07-15T09:30:00Z").Offset);
        Assert.Equal(TimeSpan.FromHours(2), TorontoTime.Parse("2026-07-15T09:30:00+02:00").Offset);
        Assert.Equal(TimeSpan.FromHours(2), TorontoTime.Parse("2026-07-15 09:30:00+02:00").Offset);

        // Built with the machine's own offset for that date, so the comparison with ToLocalTime
        // holds in any time zone.
        var now = new DateTimeOffset(2026, 7, 15, 12, 0, 0, TimeZoneInfo.Local.GetUtcOffset(new DateTime(2026, 7, 15, 12, 0, 0)));
        // The previous day shows a "Yesterday" prefix. An unsupported "de" falls back to French
        // "hier", the same day shows only the fr-CA short time, and nine days back includes the
        // year.
        Assert.StartsWith("Yesterday ", TorontoTime.Display(now.AddDays(-1), "en", now));
        Assert.StartsWith("hier ", TorontoTime.Display(now.AddDays(-1), "de", now));
        Assert.Equal(now.ToLocalTime().ToString("t", CultureInfo.GetCultureInfo("fr-CA")), TorontoTime.Display(now, "fr", now));
        Assert.Contains("2026", TorontoTime.Display(now.AddDays(-9), "es", now));
    }

    [Fact]
    public void RegistrationAndDialogStatesMap()
    {
        // When not registered, the result is Offline whatever the status. Status 403 gives Failed,
        // and 200 gives Online only when the third argument is null; a missing status gives
        // Connecting.
        Assert.Equal(RegistrationKind.Offline, Registration.Map(false, 200, 0));
        Assert.Equal(RegistrationKind.Failed, Registration.Map(true, 403, 171));
        Assert.Equal(RegistrationKind.Connecting, Registration.Map(true, 200, 171));
        Assert.Equal(RegistrationKind.Online, Registration.Map(true, 200, null));
        Assert.Equal(RegistrationKind.Connecting, Registration.Map(true, null, null));
        Assert.Equal("registration.failed", Registration.StringKey(RegistrationKind.Failed));
        // Connecting maps to the "registering" key, not to a key named after the kind.
        Assert.Equal("registration.registering", Registration.StringKey(RegistrationKind.Connecting));

        // A false second argument gives "unknown" whatever the state. A null state is idle, and
        // "Early" matches in any case; unlisted states give "unknown".
        Assert.Equal("unknown", SipDialog.Map("confirmed", false));
        Assert.Equal("idle", SipDialog.Map(null, true));
        Assert.Equal("ringing", SipDialog.Map("Early", true));
        Assert.Equal("busy", SipDialog.Map("confirmed", true));
        Assert.Equal("unknown", SipDialog.Map("parked", true));
    }

    [Fact]
    public void ScheduledJobsMatchTheirThreadByDigits()
    {
        // Only the digits are compared, so punctuation and the leading country 1 don't matter.
        // Sharing the last seven digits is not enough, and two empty strings don't match.
        Assert.True(ScheduledMatch.SameRecipient("+1 (555) 123-4567", "5551234567"));
        Assert.False(ScheduledMatch.SameRecipient("1234567", "91234567"));
        Assert.False(ScheduledMatch.SameRecipient("", ""));
    }

    [Fact]
    public void InitialsTakeTwoWordsOrThePlaceholder()
    {
        // The initials are the first letters of the first two words. Non-letter characters before
        // a word's first letter are skipped, and a name with no letters gives the placeholder.
        Assert.Equal("JP", Initials.FromName("jean paul roy", "#"));
        Assert.Equal("MD", Initials.FromName("(Marie) 2Dupont", "#"));
        Assert.Equal("#", Initials.FromName("5551234", "#"));
    }

    [Fact]
    public void MediaRulesFilterChatFilesAndPeerQueries()
    {
        // Extensions match in any case. "pdf." has no allowed extension after the dot, and a size
        // of exactly ChatFileBytes already counts as too large.
        Assert.True(MediaRules.IsChatImage("photo.HEIC"));
        Assert.True(MediaRules.IsAllowedChatFile("report.pdf"));
        Assert.False(MediaRules.IsAllowedChatFile("setup.exe"));
        Assert.False(MediaRules.IsAllowedChatFile("pdf."));
        Assert.True(MediaRules.ChatFileTooLarge(MediaRules.ChatFileBytes));
        // Control characters are removed and the ends trimmed, and long queries are cut to 64
        // characters.
        Assert.Equal("ab c", MediaRules.NormalizePeerQuery("  a\u0007b c  "));
        Assert.Equal(64, MediaRules.NormalizePeerQuery(new string('x', 100)).Length);
    }
}
