using System.Reflection;
using Evritor.WESU;
using Microsoft.Win32;

namespace Tests;

// Jobs 13 to 15: InnoSetupHelper's Main, called as the runtime calls it.
public class InnoSetupHelperTests
{
    /// <summary>
    /// Uninstall entries live under this machine-wide key, and writing there needs administrator
    /// rights.
    /// </summary>
    const string UninstallKey = @"HKEY_LOCAL_MACHINE\SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall\";

    static int Run(params string[] args) => Run(TextWriter.Null, args);

    static int Run(TextWriter error, params string[] args)
    {
        // The entry point's single string[] parameter receives args as one object, and its int
        // result is the exit code.
        MethodInfo entryPoint = typeof(global::InnoSetupHelper.InnoSetupHelper).Assembly.EntryPoint!;
        TextWriter previous = Console.Error;
        // Console.Error is swapped for the given writer and restored in finally, so usage text can
        // be captured while later tests see the real stream again.
        Console.SetError(error);
        try { return (int)entryPoint.Invoke(null, new object[] { args })!; }
        finally { Console.SetError(previous); }
    }

    // A copy of the Inno Setup stand-in that the Wine leg publishes beside the tests.
    static string StandIn(string path)
    {
        Directory.CreateDirectory(Path.GetDirectoryName(path)!);
        // File.Copy throws if the target exists, so each call needs a fresh path.
        File.Copy(Path.Combine(AppContext.BaseDirectory, "InnoSetupStandIn.exe"), path);
        return path;
    }

    static void AddUninstallEntry(string entry, string displayName, string valueName, string path) =>
        Assert.True(new WindowsRegistryAccess().SetRegistryValue(UninstallKey + entry, "DisplayName", displayName)
                    && new WindowsRegistryAccess().SetRegistryValue(UninstallKey + entry, valueName, path));

    static void RemoveUninstallEntries(params string[] entries)
    {
        using RegistryKey key = Registry.LocalMachine.OpenSubKey(@"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall", true)!;
        // With false, DeleteSubKeyTree does not throw for a missing entry, so cleanup works even
        // when setup failed halfway.
        foreach (string entry in entries) key.DeleteSubKeyTree(entry, false);
    }

    [Fact]
    public void Usage_TooFewArgumentsOrAnUnknownVerb_PrintTheUsageOrTheError_AndGive1()
    {
        var error = new StringWriter();

        Assert.Equal(1, Run(error));
        Assert.Equal(1, Run(error, "/INSTALL"));
        Assert.Equal(1, Run(error, "/REPAIR", "setup.exe"));

        // The usage text appears twice, for no arguments and for /INSTALL without a path; the
        // unknown verb prints an error instead.
        Assert.Equal(2, error.ToString().Split("/INSTALL <Full Path To Installer EXE>").Length - 1);
        Assert.Contains("Unknown argument: /REPAIR", error.ToString());
    }

    [Fact]
    public void Install_RunsTheInstallerSilently_AndGivesItsExitCode()
    {
        // The folder name holds a space, so the installer path does too.
        string dir = Directory.CreateDirectory(Path.Combine(Directory.CreateTempSubdirectory().FullName, "my setup")).FullName;
        string installer = Path.Combine(dir, "setup.sh");
        File.WriteAllText(installer, "#!/bin/sh\necho \"$@\" > \"$0.log\"\nexit 7\n");
        File.SetUnixFileMode(installer, UnixFileMode.UserRead | UnixFileMode.UserWrite | UnixFileMode.UserExecute);
        string notRunnable = Path.Combine(dir, "setup.txt");
        File.WriteAllText(notRunnable, "");

        // The path arrives split at its space into two arguments, under a lower-case verb; the run
        // still reaches the script, whose exit code 7 comes straight back.
        Assert.Equal(7, Run("/install", installer.Split(' ')[0], installer.Split(' ')[1]));

        // The installer receives exactly these silent-mode switches.
        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(installer + ".log").Trim());
        // A missing file gives 1, while an existing file that cannot be started gives 3.
        Assert.Equal(1, Run("/INSTALL", Path.Combine(dir, "missing.exe")));
        Assert.Equal(3, Run("/INSTALL", notRunnable));
    }

    [Fact, Trait("Host", "Windows")]
    public void Install_UnderWindows_RunsTheInnoSetupInstallerSilently()
    {
        string installer = StandIn(Path.Combine(Directory.CreateTempSubdirectory().FullName, "setup.exe"));

        Assert.Equal(0, Run("/INSTALL", installer));

        Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(installer + ".log").Trim());
    }

    [Fact, Trait("Host", "Windows")]
    public void Uninstall_RunsTheInnoUninstaller_ElseTheUpdateBundle_ElseGives2()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string uninstaller = StandIn(Path.Combine(dir, "Foo App", "unins000.exe"));
        string bundle = StandIn(Path.Combine(dir, "dordaToIDMUpdate", "bundle.exe"));
        // The uninstall string is wrapped in quotes, and the run below still succeeds with it.
        AddUninstallEntry("EvritorTests_Foo", "Foo App 1.2", "UninstallString", "\"" + uninstaller + "\"");
        AddUninstallEntry("EvritorTests_Bar", "Bar Bundle", "BundleCachePath", bundle);
        try
        {
            // 'Foo App' finds the entry shown as 'Foo App 1.2' and runs its unins000.exe; 'Bar
            // Bundle', passed as two words, finds an entry that has only BundleCachePath; an
            // unknown name gives 2.
            Assert.Equal(0, Run("/UNINSTALL", "Foo App"));
            Assert.Equal(0, Run("/UNINSTALL", "Bar", "Bundle"));
            Assert.Equal(2, Run("/UNINSTALL", "Not Installed Anywhere"));

            Assert.Equal("/VERYSILENT /SUPPRESSMSGBOXES /NORESTART", File.ReadAllText(uninstaller + ".log").Trim());
            // A bundle gets its own switches, different from those of the setup program.
            Assert.Equal("/uninstall /quiet /norestart", File.ReadAllText(bundle + ".log").Trim());
        }
        finally { RemoveUninstallEntries("EvritorTests_Foo", "EvritorTests_Bar"); }
    }

    [Fact, Trait("Host", "Windows")]
    public void Uninstall_dordaToDeployer_RemovesBothBundles_AndGives0()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string update = StandIn(Path.Combine(dir, "dordaToIDMUpdate", "update.exe"));
        string emptyUpdate = StandIn(Path.Combine(dir, "dordaToIDMEmptyUpdate", "update.exe"));
        AddUninstallEntry("EvritorTests_Update", "dordaTo IDM Update", "BundleCachePath", update);
        AddUninstallEntry("EvritorTests_EmptyUpdate", "dordaTo Default IDM Update", "BundleCachePath", emptyUpdate);
        try
        {
            // This single name removes both update bundles, each with the bundle switches, and
            // Main gives 0.
            Assert.Equal(0, Run("/UNINSTALL", "dordaToDeployer"));

            Assert.Equal("/uninstall /quiet /norestart", File.ReadAllText(update + ".log").Trim());
            Assert.Equal("/uninstall /quiet /norestart", File.ReadAllText(emptyUpdate + ".log").Trim());
        }
        finally { RemoveUninstallEntries("EvritorTests_Update", "EvritorTests_EmptyUpdate"); }
    }
}
