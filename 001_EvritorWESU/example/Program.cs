// A caller of Evritor.WESU: fetches the catalogue, checks its entries and reports the installed
// applications as JSON.
using Evritor.WESU;

if (args.Length < 2)
{
    Console.Error.WriteLine("Use: <catalogue URL or absolute path> <JSON file name>");
    return 1;
}

// The constructor loads the cached catalogue, if there is one.
WESUClass wesu = new WESUClass();
bool bDownloaded = await wesu.Download(args[0], wesu.getLocalWESUCacheFilenamePath());
Console.WriteLine("Download: " + bDownloaded);
if (!bDownloaded)
{
    Console.WriteLine("The catalogue could not be read or is not signed with the publisher's keys, so it was cleared.");
}
Console.WriteLine("Source: " + wesu.GetWESUSource());

foreach (string sLine in wesu.CheckAllApplicationInformation().Concat(wesu.CheckAllDeviceInformation()))
{
    Console.WriteLine(sLine);
}

wesu.SaveInstalledApplicationsAsJSONToWESUApplicationDataFolder(wesu.GetInfoOnAllInstalledApplications(), args[1]);
Console.WriteLine("Installed applications written to " + args[1]);
return 0;
