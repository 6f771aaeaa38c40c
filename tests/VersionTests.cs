/*
 * Checks the version arithmetic of WESUClass without touching the registry.
 * ExtractBaseVersionNumber packs up to three numeric parts into one long, six decimal digits per
 * part, and the newer-than and restriction checks are expected to follow that packed number, so a
 * fourth part never changes a result.
 */
using Evritor.WESU;

namespace Tests;

// Job 6, the rules that run without a registry: version numbers, restrictions and dependencies.
public class VersionTests
{
    [Fact]
    public void ExtractBaseVersionNumber_PadsThreePartsToSixDigits_AndFailsOnNonDigits()
    {
        var wesu = new WESUClass();
        long iVersion;

        // '1.2.3' becomes 1×10^12 + 2×10^6 + 3 = 1000002000003; ',' and ':' split parts like '.',
        // and a fourth part such as 99 is dropped.
        Assert.True(wesu.ExtractBaseVersionNumber("1.2.3", out iVersion));
        Assert.Equal(1000002000003, iVersion);
        Assert.True(wesu.ExtractBaseVersionNumber("1,12:3.99", out iVersion));
        Assert.Equal(1000012000003, iVersion);
        // Missing parts count as 0, so '2' gives 2000000000000.
        Assert.True(wesu.ExtractBaseVersionNumber("2", out iVersion));
        Assert.Equal(2000000000000, iVersion);
        // A letter in any part fails, and the out value is then 0.
        Assert.False(wesu.ExtractBaseVersionNumber("1.2b", out iVersion));
        Assert.Equal(0, iVersion);
    }

    [Fact]
    public void IsUpgradeVersionNewer_OnlyWhenStrictlyGreater_AndBothParse()
    {
        var wesu = new WESUClass();

        // Parts compare as numbers, not text: 1.10 (1000010000000) is newer than 1.9.9
        // (1000009000009).
        Assert.True(wesu.IsUpgradeVersionNewerThanInstalledVersion("1.10", "1.9.9"));
        Assert.True(wesu.IsUpgradeVersionNewerThanInstalledVersion("2.0.0", "1.100.0"));
        Assert.False(wesu.IsUpgradeVersionNewerThanInstalledVersion("1.100.0", "2.0.0"));
        Assert.False(wesu.IsUpgradeVersionNewerThanInstalledVersion("1.2", "1.2.0.7"));
        Assert.False(wesu.IsUpgradeVersionNewerThanInstalledVersion("1.2", "1.3"));
        // If either version fails to parse, the answer is false.
        Assert.False(wesu.IsUpgradeVersionNewerThanInstalledVersion("1.3", "1.2b"));
        Assert.False(wesu.IsUpgradeVersionNewerThanInstalledVersion("x", "1.2"));
    }

    [Fact]
    public void VersionRestrictions_AndDependencies_ComeFromTheApplicationsSection()
    {
        var wesu = new WESUClass();
        wesu.LoadWESUStrings(new[]
        {
            "[Tool]", "ApplicationName=Tool", "OriginalVersionMin=2.0", "OriginalVersionMax=3.5",
            "[Plugin]", "ApplicationName=Plugin", "OriginalVersionMax=not a version", "DependencyApplicationName=Tool", "DependencyApplicationVersion=3",
        });

        Assert.False(wesu.DoesApplicationHaveVersionRestrictions("Tool", "2.0"));
        Assert.False(wesu.DoesApplicationHaveVersionRestrictions("Tool", "3.5.0.9"));
        Assert.True(wesu.DoesApplicationHaveVersionRestrictions("Tool", "1.9.9"));
        Assert.True(wesu.DoesApplicationHaveVersionRestrictions("Tool", "3.5.1"));
        // An installed version that cannot be parsed, or a bound that cannot be parsed as in
        // Plugin, gives no restriction.
        Assert.False(wesu.DoesApplicationHaveVersionRestrictions("Tool", "1.x"));
        Assert.False(wesu.DoesApplicationHaveVersionRestrictions("Plugin", "99"));

        // The dependency name and version come straight from the section; without them the out
        // values are empty strings.
        Assert.True(wesu.DoesApplicationHaveADependencyApplication("Plugin", out string sName, out string sVersion));
        Assert.Equal(("Tool", "3"), (sName, sVersion));
        Assert.False(wesu.DoesApplicationHaveADependencyApplication("Tool", out sName, out sVersion));
        Assert.Equal(("", ""), (sName, sVersion));
    }
}
