// Release, Connection, Desk's origin rule and the installer's --test and --update runs, through the built programs.
using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Reflection;
using System.Text;
using System.Threading.Tasks;
using Xunit;

public class PartsTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;

    [Fact]
    public void ReleaseRefusesABadSignatureBeforeParsingAndHashesInHex()
    {
        var e = Assert.Throws<InvalidDataException>(() => Release.Validate(Encoding.UTF8.GetBytes("not json {"), new byte[384]));
        Assert.Equal("版本签名错误，已停止更新。", e.Message);
        string file = Path.GetTempFileName();
        File.WriteAllText(file, "abc");
        Assert.Equal("ba7816bf8f01cfea414140de5dae2223b00361a396177a9cb410ff61f20015ad", Release.Hash(file));
    }

    [Theory]
    [InlineData("https://erp.tradedesk.example/", true)]
    [InlineData("https://erp.tradedesk.example:443/orders?id=1#top", true)]
    [InlineData("http://erp.tradedesk.example/", false)]
    [InlineData("https://erp.tradedesk.example:8443/", false)]
    [InlineData("https://erp.tradedesk.example.attacker.example/", false)]
    [InlineData("orders/1", false)]
    public void TrustedAcceptsOnlyTheOrigin(string url, bool trusted)
    {
        Assert.Equal(trusted, (bool)Type.GetType("Desk, Lorlavan").GetMethod("Trusted", Any).Invoke(null, new object[] { url }));
    }

    [Fact]
    public void ConnectionDoesNotFollowRedirects()
    {
        var port = new TcpListener(IPAddress.Loopback, 0);
        port.Start();
        string prefix = "http://127.0.0.1:" + ((IPEndPoint)port.LocalEndpoint).Port + "/";
        port.Stop();
        int followed = 0;
        using (var server = new HttpListener())
        {
            server.Prefixes.Add(prefix);
            server.Start();
            Task.Run(() =>
            {
                while (server.IsListening)
                {
                    var context = server.GetContext();
                    if (context.Request.Url.AbsolutePath == "/other") followed++;
                    else { context.Response.StatusCode = 302; context.Response.RedirectLocation = prefix + "other"; }
                    context.Response.Close(Encoding.UTF8.GetBytes(context.Request.Url.AbsolutePath), false);
                }
            });
            using (var connection = (WebClient)Activator.CreateInstance(Type.GetType("Connection, Lorlavan"), true))
            {
                Assert.Equal("/start", connection.DownloadString(prefix + "start"));
                var request = (HttpWebRequest)connection.GetType().GetMethod("GetWebRequest", Any).Invoke(connection, new object[] { new Uri(prefix) });
                Assert.Equal(900000, request.Timeout);
                Assert.Equal(900000, request.ReadWriteTimeout);
            }
        }
        Assert.Equal(0, followed);
    }

    static readonly bool Mono = Type.GetType("Mono.Runtime") != null;

    // Runs the built installer as a user would, in the folder given, which also stands for the user's data folder.
    static int Setup(string folder, string flag)
    {
        string setup = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "LorlavanSetup.exe");
        var start = new ProcessStartInfo(Mono ? "mono" : setup, (Mono ? "\"" + setup + "\" " : "") + flag) { WorkingDirectory = folder, UseShellExecute = false };
        start.EnvironmentVariables["XDG_DATA_HOME"] = folder;
        using (var p = Process.Start(start))
        {
            Assert.True(p.WaitForExit(60000));
            return p.ExitCode;
        }
    }

    static string NewFolder() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"))).FullName; }

    [Fact]
    public void SetupTestInstallsANewFolderEachRun()
    {
        string folder = NewFolder();
        for (int run = 1; run <= 2; run++)
        {
            Assert.Equal(0, Setup(folder, "--test"));
            var versions = Directory.GetDirectories(Path.Combine(folder, "setup-test"));
            Assert.Equal(run, versions.Length);
            foreach (var version in versions)
            {
                Assert.Matches("^2\\.0\\.0-[0-9a-f]{8}$", Path.GetFileName(version));
                Assert.True(File.Exists(Path.Combine(version, "WebView2Loader.dll")));
                Assert.Equal("Lorlavan", AssemblyName.GetAssemblyName(Path.Combine(version, "Lorlavan.exe")).Name);
            }
        }
    }

    [Fact]
    public void SetupUpdateInstallsForTheUserWithoutABox()
    {
        string folder = NewFolder();
        // Mono cannot activate WScript.Shell for the desktop shortcut, the step after the files are in place.
        Assert.Equal(Mono ? 1 : 0, Setup(folder, "--update"));
        var version = Assert.Single(Directory.GetDirectories(Path.Combine(folder, "LorlavanERP", "versions")));
        Assert.True(File.Exists(Path.Combine(version, "Lorlavan.exe")));
    }
}
