/*
 * Runs against the real registry and kernel32 on a Windows host, under a test subtree of
 * HKEY_CURRENT_USER that each registry test deletes in finally. It covers the typed reads and
 * deletes of the registry helpers, the system metrics and the lifecycle of the stored GUID,
 * upgrade decisions from versions kept in the registry, the installed-applications report and its
 * JSON file, and RSA signing with a private key read from the registry.
 */
using Evritor.WESU;
using Microsoft.Win32;
using Newtonsoft.Json;

namespace Tests;

// Jobs 3, 6, 7, 10 and 11: the library's registry and kernel32 work, run under the Windows host.
[Trait("Host", "Windows")]
public class WindowsTests
{
    /// <summary>
    /// The delete helpers take the path without its hive, while the get and set helpers take the
    /// full path that begins with the hive.
    /// </summary>
    const string TestRoot = @"SOFTWARE\Talvevan\Tests";
    const string TestKey = @"HKEY_CURRENT_USER\" + TestRoot;

    /// <summary>
    /// With false, an already deleted subtree raises no exception.
    /// </summary>
    static void RemoveTestKeys() => Registry.CurrentUser.DeleteSubKeyTree(TestRoot, false);

    [Fact]
    public void RegistryHelpers_SetGetAndDelete_StringAndDWordValues()
    {
        var registry = new WindowsRegistryAccess();
        try
        {
            Assert.True(registry.SetRegistryValue(TestKey + @"\Values", "Text", "value"));
            Assert.True(registry.SetRegistryValue(TestKey + @"\Values", "Number", 42));

            Assert.Equal("value", registry.GetRegistryValueString(TestKey + @"\Values", "Text"));
            Assert.Equal(42, registry.GetRegistryValueInteger(TestKey + @"\Values", "Number"));
            Assert.True(registry.GetRegistryValueExists(TestKey + @"\Values", "Number"));
            // Reads are typed: a DWORD read as a string gives an empty string, and a string read
            // as an integer gives 0.
            Assert.Equal("", registry.GetRegistryValueString(TestKey + @"\Values", "Number"));
            Assert.Equal(0, registry.GetRegistryValueInteger(TestKey + @"\Values", "Text"));
            Assert.Equal("", registry.GetRegistryValueString(TestKey + @"\Values", "Missing"));

            // Deleting a value reports whether it was there: true the first time, false once it is
            // gone.
            Assert.True(registry.DeleteRegistryKeyValue(TestRoot + @"\Values", "Text"));
            Assert.False(registry.DeleteRegistryKeyValue(TestRoot + @"\Values", "Text"));
            Assert.False(registry.GetRegistryValueExists(TestKey + @"\Values", "Text"));
            Assert.True(registry.GetRegistryValueExists(TestKey + @"\Values", "Number"));
            // Deleting the key takes its remaining values with it, and a second delete returns
            // false.
            Assert.True(registry.DeleteRegistryKeyRoot(TestRoot + @"\Values"));
            Assert.False(registry.GetRegistryValueExists(TestKey + @"\Values", "Number"));
            Assert.False(registry.DeleteRegistryKeyRoot(TestRoot + @"\Values"));
        }
        finally { RemoveTestKeys(); }
    }

    [Fact]
    public void SystemMetrics_GiveTheMemorySize_AndTheGUIDThatIsCreatedOnce()
    {
        var metrics = new WESUSystemMetrics();
        const string guidKey = @"HKEY_CURRENT_USER\SOFTWARE\Talvevan\ISUT";
        // Removes any GUID left by earlier runs, so the next getWESUGUID creates one.
        metrics.UninstallWESUGUID();

        string guid = metrics.getWESUGUID();
        Dictionary<string, string> system = metrics.GetSystemMetrics();

        Assert.True(Guid.TryParse(guid, out _));
        // Metric values carry a two-character prefix, 'S:' for the GUID, so SystemMemory is parsed
        // from its third character on.
        Assert.Equal("S:" + guid, system["ISUTGUID"]);
        Assert.True(ulong.Parse(system["SystemMemory"].Substring(2)) > 0);
        // After uninstalling, the stored value is gone and the next call creates a different GUID;
        // the last call clears it again.
        metrics.UninstallWESUGUID();
        Assert.False(metrics.GetRegistryValueExists(guidKey, "ISUTGUID"));
        Assert.NotEqual(guid, metrics.getWESUGUID());
        metrics.UninstallWESUGUID();
    }

    [Fact]
    public void Upgrade_IsOfferedForAnOlderInstall_WithinItsRestrictions()
    {
        var wesu = new WESUClass();
        wesu.LoadWESUStrings(new[]
        {
            "[Tool]", "ApplicationName=Tool", "Version=2.1", "OriginalVersionMin=1.5",
            "RegistryKeyName=" + TestKey + @"\Tool", "RegistryValueName=Version",
            "RegistryKeyName2=" + TestKey + @"\Tool2", "RegistryValueName2=Version",
        });
        try
        {
            string installed, upgrade;
            Assert.True(wesu.SetRegistryValue(TestKey + @"\Tool2", "Version", "1.9"));
            // Only the second location holds a version: 1.9 is older than 2.1 and above the
            // minimum of 1.5, so an upgrade is offered.
            Assert.True(wesu.DoesApplicationRequireUpgrade("Tool", out installed, out upgrade));
            Assert.Equal(("1.9", "2.1"), (installed, upgrade));

            Assert.True(wesu.SetRegistryValue(TestKey + @"\Tool", "Version", "2.1.0.5"));
            Assert.Equal("2.1.0.5", wesu.GetInstalledVersionForApplication("Tool"));
            Assert.False(wesu.DoesApplicationRequireUpgrade("Tool", out installed, out _));
            Assert.Equal("2.1.0.5", installed);

            // 1.4 is older than 2.1 but below OriginalVersionMin, so no upgrade is offered.
            Assert.True(wesu.SetRegistryValue(TestKey + @"\Tool", "Version", "1.4"));
            Assert.False(wesu.DoesApplicationRequireUpgrade("Tool", out installed, out _));
            Assert.Equal("1.4", installed);

            // 2.0 lies within the restriction and is older than 2.1, so an upgrade is offered.
            Assert.True(wesu.SetRegistryValue(TestKey + @"\Tool", "Version", "2.0"));
            Assert.True(wesu.DoesApplicationRequireUpgrade("Tool", out installed, out _));
            Assert.Equal("2.0", installed);
        }
        finally { RemoveTestKeys(); }
    }

    [Fact]
    public void InstalledApplications_PickTheRightVariant_AndAreSavedAsJSON()
    {
        var wesu = new WESUClass();
        // Builds a RegistryKeyName line that points at a test key of its own for each application.
        string RegistryKeyOf(string name) => "RegistryKeyName=" + TestKey + @"\Report\" + name;
        wesu.LoadWESUStrings(new[]
        {
            "[Tool_Std]", "ApplicationName=Tool", "Version=1.5", RegistryKeyOf("Std"), "RegistryValueName=Version",
            "[Tool_Pro]", "ApplicationName=Tool", "Version=1.6", RegistryKeyOf("Pro"), "RegistryValueName=Version",
            "[Viewer]", "ApplicationName=Viewer", "Version=3.1", RegistryKeyOf("Viewer"), "RegistryValueName=Version",
            "[Plugin_2]", "ApplicationName=Plugin", "Version=2.9", RegistryKeyOf("Plugin"), "RegistryValueName=Version",
            "DependencyApplicationName=Viewer", "DependencyApplicationVersion=2",
            "[Plugin_3]", "ApplicationName=Plugin", "Version=2.5", RegistryKeyOf("Plugin"), "RegistryValueName=Version",
            "DependencyApplicationName=Viewer", "DependencyApplicationVersion=3",
            "[Plugin_4]", "ApplicationName=Plugin", "Version=2.1", RegistryKeyOf("Plugin"), "RegistryValueName=Version",
            "DependencyApplicationName=Viewer", "DependencyApplicationVersion=3",
        });
        // Called before the report, so the catalogue has its ApplicationName groups for the
        // sections loaded above.
        wesu.UpdateApplicationSection();
        string json = Path.Combine(Directory.CreateTempSubdirectory().FullName, "installed.json");
        try
        {
            // Only Tool_Std and Viewer get installed versions; Tool_Pro and the Plugin variants
            // have none.
            Assert.True(wesu.SetRegistryValue(TestKey + @"\Report\Std", "Version", "1.2"));
            Assert.True(wesu.SetRegistryValue(TestKey + @"\Report\Viewer", "Version", "3.0"));

            Dictionary<string, Dictionary<string, string>> report = wesu.GetInfoOnAllInstalledApplications();

            // The report has one entry for each ApplicationName, not for each section.
            Assert.Equal(new[] { "Plugin", "Tool", "Viewer" }, report.Keys.Order());
            // Assert.Same shows the entry is the catalogue's own Tool_Std dictionary, with
            // InstalledVersion and RequiresUpgrade added to it, so changes to the report show in
            // the catalogue.
            Assert.Same(wesu.GetApplicationByName("Tool_Std"), report["Tool"]);
            Assert.Equal(("1.2", "True"), (report["Tool"]["InstalledVersion"], report["Tool"]["RequiresUpgrade"]));
            Assert.Equal(("3.0", "True"), (report["Viewer"]["InstalledVersion"], report["Viewer"]["RequiresUpgrade"]));
            // With nothing installed, Plugin_3 is expected rather than Plugin_2, whose
            // DependencyApplicationVersion is 2, or Plugin_4, and it gets no InstalledVersion.
            Assert.Same(wesu.GetApplicationByName("Plugin_3"), report["Plugin"]);
            Assert.False(report["Plugin"].ContainsKey("InstalledVersion"));

            // The JSON reads back as a dictionary of string dictionaries, and an empty file name
            // makes the save return false.
            Assert.True(wesu.SaveInstalledApplicationsAsJSONToWESUApplicationDataFolder(report, json));
            var saved = JsonConvert.DeserializeObject<Dictionary<string, Dictionary<string, string>>>(File.ReadAllText(json))!;
            Assert.Equal("1.2", saved["Tool"]["InstalledVersion"]);
            Assert.False(wesu.SaveInstalledApplicationsAsJSONToWESUApplicationDataFolder(report, ""));
        }
        finally { RemoveTestKeys(); }
    }

    [Fact]
    public void Builder_SignsWithTheRSAPrivateKeyFromTheRegistry()
    {
        var ini = new WESUIniFile();
        ini.LoadWESUStrings(TestKeys.Catalogue);
        // The key is stored where the builder reads it, at getPrivateKeyRegistryPath under the
        // value name that getRSAPrivateKeyRegistryValue(false) gives.
        string keyPath = ini.getPrivateKeyRegistryPath();
        string valueName = ini.getRSAPrivateKeyRegistryValue(false);
        Assert.True(ini.SetRegistryValue(keyPath, valueName, TestKeys.Rsa.Private));
        try
        {
            Assert.True(ini.GenerateSignatureUsingRCSPrivateKey());
            // The signature is checked with the matching public key over the same hash.
            Assert.True(new WESUKeyGeneratorRSA().VerifyWithPublicOrPrivateKey(ini.ComputeHash(TestKeys.HashKey), ini.GetSignature2(), TestKeys.Rsa.Public));

            // An empty stored key makes signing fail and leaves the cleared signature empty.
            ini.SetRegistryValue(keyPath, valueName, "");
            ini.SetSignatureRSA("");
            Assert.False(ini.GenerateSignatureUsingRCSPrivateKey());
            Assert.Equal("", ini.GetSignature2());
        }
        finally { Registry.LocalMachine.OpenSubKey(@"SOFTWARE\WOW6432Node\Evritor\ISUT", true)?.DeleteValue(valueName, false); }
    }
}
