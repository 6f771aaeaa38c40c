/*
 * Command-line helper that either runs an installer silently or finds an installed application's
 * uninstaller in the machine-wide Uninstall registry keys and runs it silently, returning an exit
 * code. Main reads the mode and target name, then calls the two registry search methods and
 * RunProcess. If no uninstaller with the expected ending is found, the search falls back to a
 * second lookup. Exit codes are 1 for bad input, 2 for no uninstaller found and 3 for a process
 * that failed to start; otherwise the child process's own exit code is returned.
 */
using System;
using System.Diagnostics;
using System.IO;
using Microsoft.Win32;

namespace InnoSetupHelper
{
    class InnoSetupHelper
    {
        static int Main(string[] args)
        {
            if (args.Length < 2)
            {
                Console.Error.WriteLine("No arguments specified. Use:");
                Console.Error.WriteLine("/INSTALL <Full Path To Installer EXE>");
                Console.Error.WriteLine("/UNINSTALL <Name of already installed application>");
                return 1;
            }

            // With exactly two arguments the target is used as given; quotes are only trimmed in
            // the joined case below.
            string fileNameOrAppName = args[1];

            // Rejoins an unquoted path or name that the shell split on spaces, e.g. ["/INSTALL",
            // "C:\My", "Setup.exe"] becomes "C:\My Setup.exe".
            if (args.Length >= 3)
                fileNameOrAppName = string.Join(" ", args, 1, args.Length - 1).Trim('\"');

            // Catches an empty second argument such as "" before either mode uses it.
            if (string.IsNullOrEmpty(fileNameOrAppName))
            {
                Console.Error.WriteLine("Provided InnoSetup installer not found: " + fileNameOrAppName);
                return 1;
            }

            if (args[0].Equals("/INSTALL", StringComparison.OrdinalIgnoreCase))
            {
                if (!File.Exists(fileNameOrAppName))
                {
                    Console.Error.WriteLine("Provided InnoSetup installer not found: " + fileNameOrAppName);
                    return 1;
                }

                return RunProcess(fileNameOrAppName, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
            }

            if (args[0].Equals("/UNINSTALL", StringComparison.OrdinalIgnoreCase))
            {
                 // This fixed name runs both bundle uninstalls and returns 0 whatever exit codes
                 // they produce.
                 if (fileNameOrAppName == "dordaToDeployer")
                 {
                    FindAndUninstallIDMUpdate("dordaTo IDM Update", "/uninstall /quiet /norestart");
                    FindAndUninstallIDMUpdate("dordaTo Default IDM Update", "/uninstall /quiet /norestart");
                    return 0;
                 }
                
                string uninstallerPath = FindInnoUninstallerPath(fileNameOrAppName);

                // Falls back to the bundle-cache lookup, so a name with no matching Inno
                // uninstaller can still exit with 2 if that lookup also finds nothing.
                if (string.IsNullOrEmpty(uninstallerPath) || !File.Exists(uninstallerPath))
                    return FindAndUninstallIDMUpdate(fileNameOrAppName, "/uninstall /quiet /norestart");

                return RunProcess(uninstallerPath, "/VERYSILENT /SUPPRESSMSGBOXES /NORESTART");
            }

            Console.Error.WriteLine("Unknown argument: " + args[0]);
            return 1;
        }

        /// <summary>
        /// Blocks until the child exits and passes its exit code through; any start failure is
        /// turned into 3 so the caller can tell it apart from 1 and 2.
        /// </summary>
        static int RunProcess(string exePath, string arguments)
        {
            try
            {
                // UseShellExecute is false, so exePath must name an executable directly, and the
                // child shares this process's console without opening a window.
                var psi = new ProcessStartInfo
                {
                    FileName = exePath,
                    Arguments = arguments,
                    UseShellExecute = false,
                    CreateNoWindow = true
                };
                using var proc = System.Diagnostics.Process.Start(psi);
                if (proc != null)
                {
                    proc.WaitForExit();
                    return proc.ExitCode;
                }
                return 3; // Start Failed
            }
            catch (Exception ex)
            {
                Console.Error.WriteLine("Failed to run process: " + ex.Message);
                return 3;
            }
        }

        /// <summary>
        /// Returns 2 when no matching bundle executable exists on disk, otherwise the uninstaller's
        /// exit code.
        /// </summary>
        static int FindAndUninstallIDMUpdate(string displayName, string uninstallcommands = "/uninstall /quiet /norestart")
        {   
            string uninstallerPath = FindIDMUpdateUninstallerPath(displayName);

            if (string.IsNullOrEmpty(uninstallerPath) || !File.Exists(uninstallerPath))
            {
                Console.Error.WriteLine("IDM Update Uninstaller not found.");
                return 2; // Uninstaller not found
            }
            
            return RunProcess(uninstallerPath, uninstallcommands);
        }


        /// <summary>
        /// Scans both Uninstall key views under HKLM and returns the first entry whose DisplayName
        /// contains displayName (case-sensitive substring) and whose UninstallString ends in
        /// unins000.exe, otherwise null.
        /// </summary>
        static string FindInnoUninstallerPath(string displayName)
        {
            string[] regPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (var regPath in regPaths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath);
                // A missing key, such as the WOW6432Node key on a 32-bit system, is skipped
                // instead of failing the search.
                if (key == null) continue;
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey == null) continue;
                    var name = subKey.GetValue("DisplayName") as string;
                    if (!string.IsNullOrEmpty(name) && name.Contains(displayName))
                    {
                        var uninstallerPath = subKey.GetValue("UninstallString") as string;
                        if (!string.IsNullOrEmpty(uninstallerPath))
                        {
                            var cleanedPath = uninstallerPath.Trim().Trim('"');
                            // Only return if this is a real Inno Setup uninstaller
                            if (cleanedPath.EndsWith("unins000.exe", StringComparison.OrdinalIgnoreCase))
                                return cleanedPath;
                        }
                    }
                }
            }
            return null;
        }

        /// <summary>
        /// Same scan as FindInnoUninstallerPath, but it reads BundleCachePath instead of
        /// UninstallString.
        /// </summary>
        static string FindIDMUpdateUninstallerPath(string displayName)
        {
            string[] regPaths = new[]
            {
                @"SOFTWARE\Microsoft\Windows\CurrentVersion\Uninstall",
                @"SOFTWARE\WOW6432Node\Microsoft\Windows\CurrentVersion\Uninstall"
            };
            foreach (var regPath in regPaths)
            {
                using var key = Registry.LocalMachine.OpenSubKey(regPath);
                if (key == null) continue;
                foreach (var subKeyName in key.GetSubKeyNames())
                {
                    using var subKey = key.OpenSubKey(subKeyName);
                    if (subKey == null) continue;
                    var name = subKey.GetValue("DisplayName") as string;
                    if (!string.IsNullOrEmpty(name) && name.Contains(displayName))
                    {
                        var uninstallerPath = subKey.GetValue("BundleCachePath") as string;
                        if (!string.IsNullOrEmpty(uninstallerPath))
                        {
                            var cleanedPath = uninstallerPath.Trim().Trim('"');
                            // Accepts only an .exe path containing one of the two fixed folder
                            // fragments, compared case-insensitively; other matching entries are
                            // passed over.
                            if (cleanedPath.EndsWith(".exe", StringComparison.OrdinalIgnoreCase) &&
                                (cleanedPath.Contains("\\dordaToIDMUpdate", StringComparison.OrdinalIgnoreCase) ||
                                 cleanedPath.Contains("\\dordaToIDMEmptyUpdate", StringComparison.OrdinalIgnoreCase)))
                                return cleanedPath;
                        }
                    }
                }
            }
            return null;
        }
    }
}
