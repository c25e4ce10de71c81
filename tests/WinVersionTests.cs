/*
 * Checks the reported Windows version name starts with "Windows ".
 */
using Eldelin;
using Xunit;

public class WinVersionTests
{
    [Fact]
    public void OSVersion_names_a_Windows_version_or_unknown()
    {
        Assert.StartsWith("Windows ", WinVersion.OSVersion);
    }
}
