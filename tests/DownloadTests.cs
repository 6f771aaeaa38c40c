/*
 * Drives WESUClass.Download against a one-shot HttpListener on a free loopback port, against a URL
 * nobody listens on, and against a plain file path. The catalogue is signed with the tests' own
 * keys, which the library's built-in keys reject, so each download returns false; the tests then
 * check what is kept, cleared and logged in each case.
 */
using System.Net;
using System.Net.Sockets;
using System.Text;
using Evritor.WESU;

namespace Tests;

// Job 5: downloading a catalogue over http from 127.0.0.1 or from a local path.
public class DownloadTests
{
    static int FreePort()
    {
        // Port 0 lets the system choose a free port; it is read back and released, then used for
        // the listener or, with nothing listening, as an unreachable address.
        var probe = new TcpListener(IPAddress.Loopback, 0);
        probe.Start();
        int port = ((IPEndPoint)probe.LocalEndpoint).Port;
        probe.Stop();
        return port;
    }

    static string SignedCatalogueText()
    {
        string path = Path.GetTempFileName();
        TestKeys.SignedCatalogue().SaveToFile(path);
        // The saved text gets '\r\n' line endings before it is served or written.
        return File.ReadAllText(path).Replace("\n", "\r\n");
    }

    [Fact]
    public async Task Download_OverHttp_ParsesIt_AndTheBuiltInKeysRejectIt_KeepingTheCachedCopy()
    {
        string body = SignedCatalogueText();
        string prefix = $"http://127.0.0.1:{FreePort()}/";
        string url = prefix + "isut.txt";
        using var listener = new HttpListener();
        listener.Prefixes.Add(prefix);
        listener.Start();
        // Serves exactly one request and closes; awaiting it after the download shows that the
        // request arrived.
        Task serve = Task.Run(async () =>
        {
            HttpListenerContext context = await listener.GetContextAsync();
            byte[] bytes = Encoding.UTF8.GetBytes(body);
            await context.Response.OutputStream.WriteAsync(bytes);
            context.Response.Close();
        });
        string log = Path.Combine(Directory.CreateTempSubdirectory().FullName, "log.txt");
        var wesu = new WESUClass();
        string cache = wesu.getLocalWESUCacheFilenamePath();
        // A cached copy is planted first, so the test can show that a rejected download leaves it
        // untouched.
        File.WriteAllText(cache, "[General]\r\nkept");
        wesu.SetLogfile(log);

        // The download itself succeeds and is logged so, but validation then fails; the catalogue
        // in memory is cleared, and a new WESUClass, reading the kept cache, has no Tool either.
        Assert.False(await wesu.Download(url, cache));
        await serve;

        Assert.Equal("[General]\r\nkept", File.ReadAllText(cache));
        // After a failed download the source still reads as the progress text.
        Assert.Equal("Downloading...", wesu.GetWESUSource());
        Assert.Contains("ISUT download from " + url + " successful", File.ReadAllText(log));
        Assert.Equal("", wesu.GetValue("Tool", "Version"));
        Assert.Equal("", new WESUClass().GetValue("Tool", "Version"));
    }

    [Fact]
    public async Task Download_FromAnUnreachableUrl_EndsFalse_AndIsLogged()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string url = $"http://127.0.0.1:{FreePort()}/isut.txt";
        var wesu = new WESUClass();
        wesu.SetLogfile(Path.Combine(dir, "log.txt"));

        Assert.False(await wesu.Download(url, Path.Combine(dir, "cache.ini")));

        Assert.Contains("ISUT download from " + url + " unsuccessful - error", File.ReadAllText(Path.Combine(dir, "log.txt")));
        // No cache file is created when nothing was fetched.
        Assert.False(File.Exists(Path.Combine(dir, "cache.ini")));
        Assert.Equal("Downloading...", wesu.GetWESUSource());
    }

    [Fact]
    public async Task Download_FromAnAbsolutePath_LoadsItLocally_AndTheBuiltInKeysRejectIt()
    {
        string dir = Directory.CreateTempSubdirectory().FullName;
        string path = Path.Combine(dir, "isut.txt");
        File.WriteAllText(path, SignedCatalogueText());
        var wesu = new WESUClass();
        wesu.SetLogfile(Path.Combine(dir, "log.txt"));
        // This value is gone afterwards, which shows that the failed validation clears the
        // catalogue.
        wesu.SetValue("Tool", "Version", "0.1");

        Assert.False(await wesu.Download(path, Path.Combine(dir, "cache.ini")));

        Assert.Equal("", wesu.GetValue("Tool", "Version"));
        Assert.Equal("Downloading...", wesu.GetWESUSource());
        // Loading from a local path writes no log line.
        Assert.False(File.Exists(Path.Combine(dir, "log.txt")));
        Assert.False(File.Exists(Path.Combine(dir, "cache.ini")));
    }
}
