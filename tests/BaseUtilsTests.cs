/*
 * Unit tests for small Eldelin utilities: guid encodings, Unix time, path joining, timing reports,
 * NAS detection and accent-insensitive substring search. Each test is independent and needs no
 * setup.
 */
using System;
using System.IO;
using System.Threading;
using Eldelin;
using Xunit;

public class BaseUtilsTests
{
    [Fact]
    public void UID_round_trips_a_guid_in_every_accepted_form()
    {
        var g = Guid.NewGuid();
        string id = UID.EncodeGUID(g);
        // The short form is expected to be 22 characters. The long form and the standard guid text
        // must decode to the same guid.
        Assert.Equal(22, id.Length);
        Assert.Equal(g, UID.DecodeGUID(id));
        Assert.Equal(g, UID.DecodeGUID(UID.EncodeGUIDLong(g)));
        Assert.Equal(g, UID.DecodeGUID(g.ToString()));
        Guid bad;
        Assert.False(UID.TryDecodeGUID("not-a-uid", out bad));
        // Assert.Throws needs the exact type, so DecodeGUID must throw Exception itself, not a
        // subclass.
        Assert.Throws<Exception>(() => UID.DecodeGUID("!!!!!!!!!!!!!!!!!!!!!!"));
    }

    [Fact]
    public void DateTimeUtils_gives_unix_time()
    {
        // 18262 days × 86400 s gives 1577836800 seconds since the Unix epoch.
        Assert.Equal(1577836800L, new DateTime(2020, 1, 1, 0, 0, 0, DateTimeKind.Utc).UtcToTimeT());
    }

    [Fact]
    public void PathUtils_combines_all_parts()
    {
        Assert.Equal(Path.Combine(Path.Combine("a", "b"), "c.txt"), PathUtils.Combine("a", "b", "c.txt"));
    }

    [Fact]
    public void ProfileTimer_reports_segments_and_threshold()
    {
        var t = new ProfileTimer("load");
        t.TimeSegment("parse");
        Thread.Sleep(30);
        string message;
        // At least 30 ms pass after the segment starts, well over the threshold of 10. A timer
        // stopped at once stays under 60000.
        Assert.True(t.StopAndShouldPrint(10, out message));
        Assert.StartsWith("load ProfileTimer result: parse ms: ", message);
        Assert.Contains("Overall ms: ", message);
        Assert.False(new ProfileTimer("quick").StopAndShouldPrint(60000, out message));
    }

    [Fact]
    public void NasUtils_plain_linux_is_no_nas()
    {
        // Expects the tests to run on a host that is not a NAS.
        Assert.False(NasUtils.IsNas);
        Assert.Null(NasUtils.Model);
    }

    [Fact]
    public void UnicodeSubstringHelper_ignores_accents_and_ligatures()
    {
        Assert.True(UnicodeSubstringHelper.Contains("Beyoncé Knowles", "beyonce"));
        Assert.True(UnicodeSubstringHelper.Contains("Straße", "strasse"));
        // The ligatures æ and œ must match the pairs "ae" and "oe", and ß must match "ss".
        Assert.True(UnicodeSubstringHelper.Contains("Cæsar Œuvre", "caesar oeuvre"));
        Assert.True(UnicodeSubstringHelper.Contains("Жук", "жук"));
        Assert.True(UnicodeSubstringHelper.Contains("Σωκράτης", "σωκ"));
        // The accent here is a separate combining character (U+0301), which must be ignored just
        // as é is.
        Assert.True(UnicodeSubstringHelper.Contains("Cafe\u0301 Tacuba", "cafe tacuba"));
    }

    [Fact]
    public void UnicodeSubstringHelper_rejects_unrelated_characters()
    {
        Assert.False(UnicodeSubstringHelper.Contains("ü", "1"));
        Assert.False(UnicodeSubstringHelper.Contains("Ж", "a"));
        Assert.False(UnicodeSubstringHelper.Contains("é", "m"));
        Assert.False(UnicodeSubstringHelper.Contains("Ǿ", "a"));
        // Folding ß to "ss" gives "strasse", which is one letter short of "strassen".
        Assert.False(UnicodeSubstringHelper.Contains("Straße", "strassen"));
    }
}
