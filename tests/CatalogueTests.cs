/*
 * Exercises WESUIniFile and WESUClass on temporary files and on lines held in memory: loading,
 * merging and querying a catalogue, building one from folders of section files and saving it,
 * listing missing fields, and the cache and log paths. Each test makes its own temporary folder,
 * so tests share no files, except that the cache test writes into the ISUT folder that
 * getLocalWESUCachePath reports. The assertions pin down lookup without regard to case, trimming
 * around '=', grouping of sections by ApplicationName, and the numbering sections that the builder
 * adds.
 */
using Evritor.WESU;

namespace Tests;

// Jobs 1, 2, 8 and 9: reading, building and checking catalogues; cache and log files.
public class CatalogueTests
{
    [Fact]
    public void ReadCatalogue_LoadAndMerge_GivesSectionsValuesAndGroups()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string first = Path.Combine(dir, "first.ini"), second = Path.Combine(dir, "second.ini");
        // The first file mixes a leading ';' comment, '\n' endings and spaces around '=' in
        // 'ApplicationName = Tool'; the second file uses '\r\n', so both line-ending styles have
        // to parse.
        File.WriteAllText(first, "; catalogue\n[General]\nNumApplications=2\n[Tool_Std]\nApplicationName=Tool\nVersion=1.2.3\n[Tool_Pro]\nApplicationName = Tool\nVersion=1.3\n");
        File.WriteAllText(second, "[Viewer]\r\nApplicationName=Viewer\r\nVersion=3.1\r\n");
        var ini = new WESUIniFile();

        Assert.True(ini.Load(WESU_Type.WESU_Load_WESUFile, first));
        // Merge keeps the sections of the first file, which is why General and Viewer are both
        // readable afterwards.
        Assert.True(ini.Merge(WESU_Type.WESU_Load_WESUFile, second));

        Assert.Equal("2", ini.GetValue(WESUIniFile._GeneralSection, WESUIniFile._KeyNumberOfApplication));
        Assert.Equal("3.1", ini.GetValue("Viewer", "Version"));
        // No section is named 'tool', yet GetApplication finds Tool_Std, the first section whose
        // ApplicationName is Tool; 'TOOL_PRO' then matches a section name whatever its case.
        Assert.Equal("1.2.3", ini.GetApplication("tool")["Version"]);
        Assert.Equal("1.3", ini.GetApplication("TOOL_PRO")["Version"]);
        // GetApplicationByName, by contrast, matches section names only: no section is called
        // Tool, so the result is empty, while 'viewer' finds [Viewer].
        Assert.Empty(ini.GetApplicationByName("Tool"));
        Assert.Equal("3.1", ini.GetApplicationByName("viewer")["Version"]);
        // The group keyed by ApplicationName keeps file order, Tool_Std before Tool_Pro; Tool_Pro
        // belongs to it only because the spaces around '=' are trimmed.
        Assert.Equal(new[] { "Tool_Std", "Tool_Pro" }, ini.GetApplicationGroup("Tool").Keys);
        ini.SetValue("New", "Key", "Value");
        Assert.Equal("Value", ini.GetValue("New", "Key"));
        // A missing file makes Load return false rather than throw.
        Assert.False(ini.Load(WESU_Type.WESU_Load_WESUFile, Path.Combine(dir, "missing.ini")));
    }

    [Fact]
    public void LoadStrings_SkipsCommentsAndLinesWithoutKey_AndReplacesUnlessAppending()
    {
        var ini = new WESUIniFile();
        // Each entry probes one parsing rule: a pair before any section, a ';' comment, an empty
        // key, a line with no '=', and a pair whose key and value are trimmed, trailing '\r'
        // included, while the second '=' stays in the value.
        ini.LoadWESUStrings(new[] { "Stray=before any section", "[A]", "; Comment=no", "=novalue", "nokey", " Key = Value = x \r" });

        // Assert.Single shows that only the last line produced a pair in section A.
        Assert.Equal("Value = x", Assert.Single(ini.GetApplicationByName("A")).Value);

        // With true the lines are appended, so A keeps its value; the call without the flag
        // replaces everything, clearing both A and B.
        ini.LoadWESUStrings(new[] { "[B]", "K=1" }, true);
        Assert.Equal("Value = x", ini.GetValue("A", "Key"));
        ini.LoadWESUStrings(new[] { "[C]", "K=2" });
        // An absent section or key reads as an empty string, not null.
        Assert.Equal("", ini.GetValue("A", "Key"));
        Assert.Equal("", ini.GetValue("B", "K"));
        Assert.Equal("2", ini.GetValue("C", "K"));
    }

    [Fact]
    public void BuildCatalogue_FromFolders_NumbersApplicationsAndDevices_AndSaves()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string apps = Directory.CreateDirectory(Path.Combine(dir, "apps")).FullName;
        string devices = Directory.CreateDirectory(Path.Combine(dir, "devices")).FullName;
        File.WriteAllText(Path.Combine(apps, "Tool.ini"), "[Tool 1.2]\nVersion=1.2\n[Tool Pro 1.3]\nVersion=1.3\n");
        File.WriteAllText(Path.Combine(apps, "Viewer.ini"), "[Viewer 3.1]\nApplicationName=Viewer Preview\nVersion=3.1\n");
        File.WriteAllText(Path.Combine(devices, "FWLoader.ini"), "[Firmware_FWLoader_1.7]\nVersion=1.7\n[Firmware_FWLoader_1.8]\nVersion=1.8\n");
        // notes.txt does not match '*.ini', so its [Ignored] section must stay out of the
        // catalogue, as checked below.
        File.WriteAllText(Path.Combine(devices, "notes.txt"), "[Ignored]\nVersion=0\n");
        string saved = Path.Combine(dir, "isut.txt");
        var builder = new WESUIniFile();

        Assert.True(builder.LoadAllFromFolder(WESU_Type.WESU_Generating_SoftwareApplicationTypeSection, apps, "*.ini"));
        // MergeAllFromFolder adds the device sections while keeping the application sections from
        // the first folder.
        Assert.True(builder.MergeAllFromFolder(WESU_Type.WESU_Generating_InstrumentFirmwareUpgradeSection, devices, "*.ini"));
        // The update calls write the counts in [General] and the ApplicationNameN and DeviceN
        // sections from whatever is loaded, so they come after both folder reads.
        builder.UpdateApplicationSection();
        builder.UpdateDevicesSection();
        builder.SetBuildTimeStamp();
        builder.SaveToFile(saved);

        // The saved file opens with [General], so that section is written first.
        Assert.StartsWith("[General]", File.ReadAllText(saved));
        var ini = new WESUIniFile();
        Assert.True(ini.Load(WESU_Type.WESU_Load_WESUFile, saved));
        // Tool.ini has no ApplicationName lines, yet 'Tool Pro 1.3' gets the name Tool and keeps
        // its section name as Description; Viewer.ini's explicit 'Viewer Preview' is kept as
        // written.
        Assert.Equal("Tool", ini.GetValue("Tool Pro 1.3", "ApplicationName"));
        Assert.Equal("Tool Pro 1.3", ini.GetValue("Tool Pro 1.3", "Description"));
        Assert.Equal("Viewer Preview", ini.GetValue("Viewer 3.1", "ApplicationName"));
        // NumApplications counts distinct names, Tool and Viewer Preview, giving 2, not the three
        // sections.
        Assert.Equal("2", ini.GetValue("General", "NumApplications"));
        // ApplicationName1 groups both Tool sections: the name, a count of 2 and the member
        // sections in file order.
        Assert.Equal(new[] { "Tool", "2", "Tool 1.2", "Tool Pro 1.3" },
            new[] { "Application", "NumApplications", "Application1", "Application2" }.Select(k => ini.GetValue("ApplicationName1", k)));
        Assert.Equal("Viewer Preview", ini.GetValue("ApplicationName2", "Application"));
        // Both firmware sections fall under one device of Type FWLoader, so NumDevices is 1.
        Assert.Equal("1", ini.GetValue("General", "NumDevices"));
        Assert.Equal(new[] { "FWLoader", "2", "Firmware_FWLoader_1.7", "Firmware_FWLoader_1.8" },
            new[] { "Type", "NumFirmwares", "Firmware1", "Firmware2" }.Select(k => ini.GetValue("Device1", k)));
        Assert.Equal("", ini.GetValue("Ignored", "Version"));
        Assert.Matches(@"^\d{4}-\d\d-\d\d \d\d:\d\d:\d\d$", ini.GetValue("General", "BuildTimeStamp"));
        // A folder that does not exist makes the load return false.
        Assert.False(builder.LoadAllFromFolder(WESU_Type.WESU_Load_WESUFile, Path.Combine(dir, "missing"), "*.ini"));
    }

    [Fact]
    public void CheckAllInformation_ListsMissingFields_InSectionOrder()
    {
        var wesu = new WESUClass();
        wesu.LoadWESUStrings(new[]
        {
            "[b app]", "ApplicationName=B", "DownloadURL=u", "InfoURL=i", "Version=1", "RegistryKeyName=k", "RegistryValueName=v",
            "[A App]", "ApplicationName=A", "DependencyApplicationName=b app",
            "[Dev]", "DeviceType=X", "Version=1",
            "[Complete Dev]", "DeviceType=X", "Name=n", "Date=d", "DownloadURL=u", "InfoURL=i", "Version=1",
        });

        // A App's findings come before b app's although b app is listed first; within a section
        // the fields are reported in a fixed order, with the dependency check last, and b app
        // lacks only Date.
        Assert.Equal(new[]
        {
            "Application A App missing \"Date\" field",
            "Application A App missing \"DownloadURL\" field",
            "Application A App missing \"InfoURL\" field",
            "Application A App missing \"Version\" field",
            "Application A App missing \"RegistryKeyName\" field",
            "Application A App missing \"RegistryValueName\" field",
            "Application A App has DependencyApplicationName but missing \"DependencyApplicationVersion\" field",
            "Application b app missing \"Date\" field",
        }, wesu.CheckAllApplicationInformation());
        // Only [Dev] is reported, and only for the device fields; [Complete Dev] has all of them,
        // and no device section appears in the application list above.
        Assert.Equal(new[]
        {
            "Device Dev missing \"Name\" field",
            "Device Dev missing \"Date\" field",
            "Device Dev missing \"DownloadURL\" field",
            "Device Dev missing \"InfoURL\" field",
        }, wesu.CheckAllDeviceInformation());
    }

    [Fact]
    public void CacheAndLogFiles_LieInTheISUTFolder_AndTheCacheIsOverwritten()
    {
        var wesu = new WESUClass();
        string folder = wesu.getLocalWESUCachePath();
        string file = Path.Combine(Directory.CreateTempSubdirectory().FullName, "cache.ini");
        File.WriteAllText(file, "an older and longer cache");

        // The paths are joined with backslashes, so the expected strings use them too.
        Assert.EndsWith("\\Evritor\\ISUT", folder);
        Assert.True(Directory.Exists(folder));
        // The cache and log files sit directly in that folder; a name passed to the log path is
        // added after 'ISUTlog_'.
        Assert.Equal(folder + "\\ISUTcache.ini", wesu.getLocalWESUCacheFilenamePath());
        Assert.Equal(folder + "\\ISUTlog.txt", wesu.getLocalWESULogFilenamePath());
        Assert.Equal(folder + "\\ISUTlog_Tool.txt", wesu.getLocalWESULogFilenamePath("Tool"));
        // The older, longer content is replaced completely, with no tail left behind.
        Assert.True(wesu.SaveToLocalCache(file, "new"));
        Assert.Equal("new", File.ReadAllText(file));
        // Missing folders are not created: the write fails and the method returns false.
        Assert.False(wesu.SaveToLocalCache(Path.Combine(folder, "missing", "cache.ini"), "new"));
    }

    [Fact]
    public void Log_WritesEveryLineInOrder_WithTimeStamp_AndLineFeedsRemoved()
    {
        string log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.txt");
        var wesu = new WESUClass();
        wesu.SetLogfile(log);

        // Each Log call adds one line that starts with a date and time; the '\n' inside the second
        // message is dropped, joining 'two' and 'lines', so the file has exactly three lines.
        wesu.Log("one");
        wesu.Log("two\nlines");
        wesu.Log("three");

        string[] lines = File.ReadAllLines(log);
        Assert.Equal(3, lines.Length);
        Assert.Matches(@"^\d{4}.\d\d.\d\d \d\d:\d\d:\d\d one$", lines[0]);
        Assert.EndsWith(" twolines", lines[1]);
        Assert.EndsWith(" three", lines[2]);
    }
}
