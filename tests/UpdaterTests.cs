using System.Diagnostics;
using System.Net;
using Xunit;

public class UpdaterTests : IDisposable
{
    static readonly DateTime Served = new(2030, 1, 2, 3, 4, 5, DateTimeKind.Utc);
    /// <summary>
    /// The stamp uses local time. With Served at 03:04:05 UTC on a UTC+7 machine, it is
    /// "2030_01_02_10_04_05".
    /// </summary>
    static readonly string Stamp = Served.ToLocalTime().ToString("yyyy_MM_dd_HH_mm_ss");
    const string Switches = "/VERYSILENT /SP- /NORESTART /SUPPRESSMSGBOXES /NOCANCEL /FORCECLOSEAPPLICATIONS /NOICONS /DIR=";
    /// <summary>
    /// Runs once for the class, so all tests share one server.
    /// </summary>
    static readonly string Url = Serve();

    readonly string updater = Directory.CreateTempSubdirectory().FullName;
    readonly string temp;

    public UpdaterTests()
    {
        temp = Directory.CreateDirectory(Path.Combine(updater, "temp")).FullName;
        File.Copy(Path.Combine(AppContext.BaseDirectory, "AutoUpdater.exe"), Path.Combine(updater, "AutoUpdater.exe"));
    }

    // The update server on 127.0.0.1: a fixed Last-Modified date and the stand-in installer.
    static string Serve()
    {
        // The port is random in 20000–59999. If it is already taken, Start throws.
        var url = "http://127.0.0.1:" + Random.Shared.Next(20000, 60000);
        var server = new HttpListener();
        server.Prefixes.Add(url + "/agiroffice/IXRAVIA_OFFICE_UPDATE.exe/");
        server.Start();
        var installer = File.ReadAllBytes(Path.Combine(AppContext.BaseDirectory, "Installer.exe"));
        Task.Run(() =>
        {
            while (true)
            {
                var context = server.GetContext();
                context.Response.Headers["Last-Modified"] = Served.ToString("R");
                // HEAD requests get the same header with an empty body, so the date can be read
                // without a download.
                context.Response.Close(context.Request.HttpMethod == "GET" ? installer : [], false);
            }
        });
        return url;
    }

    void Run(params string[] args)
    {
        var start = new ProcessStartInfo("mono", [Path.Combine(updater, "AutoUpdater.exe"), .. args]);
        start.Environment["MONO_IOMAP"] = "all";
        start.Environment["TMPDIR"] = temp;
        start.Environment["LANG"] = "th_TH.UTF-8";
        using var process = Process.Start(start);
        Assert.True(process.WaitForExit(60000));
    }

    // The installer starts after the updater exits: wait for the switches it writes.
    static string InstallerArgs(string folder)
    {
        var file = Path.Combine(folder, "installer-args.txt");
        // Polls for up to about 10 seconds. The extra 200 ms lets the write finish; if the file
        // never appears, ReadAllLines throws.
        for (var i = 0; i < 100 && !File.Exists(file); i++) Thread.Sleep(100);
        Thread.Sleep(200);
        return string.Join(" ", File.ReadAllLines(file));
    }

    [Fact]
    public void UpdatesProgramFolderOnlyWhenServerFileIsNewer()
    {
        var app = Directory.CreateDirectory(Path.Combine(updater, "app")).FullName;
        var program = Path.Combine(app, "Program.exe");
        File.WriteAllText(program, "");
        // A file only 2 minutes older than the server date must not trigger an update, but 4
        // minutes older must.
        File.SetLastWriteTimeUtc(program, Served.AddMinutes(-2));
        Run(program, Url);
        Assert.Empty(Directory.GetFiles(temp));
        Assert.False(File.Exists(Path.Combine(app, "version.txt")));

        File.SetLastWriteTimeUtc(program, Served.AddMinutes(-4));
        Run(program, Url);
        Assert.Equal(Switches + app, InstallerArgs(app));
        Assert.Equal(Stamp, File.ReadAllText(Path.Combine(app, "version.txt")));
        // Exactly one download is expected. Deleting it lets the third run prove nothing new
        // arrives.
        File.Delete(Assert.Single(Directory.GetFiles(temp)));

        Run(program, Url);
        Assert.Empty(Directory.GetFiles(temp));
    }

    [Fact]
    public void ServerUrlAloneUpdatesUpdatersOwnFolder()
    {
        Run(Url);
        Assert.Equal(Switches + updater, InstallerArgs(updater));
        Assert.Equal(Stamp, File.ReadAllText(Path.Combine(updater, "version.txt")));
    }

    [Fact]
    public void NoArgumentLogsErrorBesideUpdater()
    {
        Run();
        Assert.Equal("Index was outside the bounds of the array.", File.ReadAllText(Path.Combine(updater, "BraleRexLog.txt")));
    }

    public void Dispose() => Directory.Delete(updater, true);
}
