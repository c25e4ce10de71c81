using Eldelin;
using Xunit;

public class BaseUtilsTests
{
    [Fact]
    public void NasUtils_plain_linux_is_no_nas()
    {
        Assert.False(NasUtils.IsNas);
        Assert.Null(NasUtils.Model);
    }

    [Fact]
    public void UnicodeSubstringHelper_ignores_accents_and_ligatures()
    {
        Assert.True(UnicodeSubstringHelper.Contains("Beyoncé Knowles", "beyonce"));
        Assert.True(UnicodeSubstringHelper.Contains("Straße", "strasse"));
        Assert.True(UnicodeSubstringHelper.Contains("Cæsar Œuvre", "caesar oeuvre"));
        Assert.True(UnicodeSubstringHelper.Contains("Жук", "жук"));
        Assert.True(UnicodeSubstringHelper.Contains("Σωκράτης", "σωκ"));
        Assert.True(UnicodeSubstringHelper.Contains("Cafe\u0301 Tacuba", "cafe tacuba"));
    }

    [Fact]
    public void UnicodeSubstringHelper_rejects_unrelated_characters()
    {
        Assert.False(UnicodeSubstringHelper.Contains("ü", "1"));
        Assert.False(UnicodeSubstringHelper.Contains("Ж", "a"));
        Assert.False(UnicodeSubstringHelper.Contains("é", "m"));
        Assert.False(UnicodeSubstringHelper.Contains("Ǿ", "a"));
        Assert.False(UnicodeSubstringHelper.Contains("Straße", "strassen"));
    }
}
