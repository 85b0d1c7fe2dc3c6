// Desk as Main builds it, shown under a display and driven through the WebView2 stand-in on a UI thread of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Xunit;

public class DeskTests
{
    const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance | BindingFlags.Static;
    static readonly string Home = Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"));
    static Form host;

    static DeskTests()
    {
        // Mono takes LocalApplicationData from XDG_DATA_HOME.
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", Home);
        // The UI thread touches no static field of this class, which stays locked until this constructor returns.
        var ready = new ManualResetEventSlim();
        Form form = null;
        var thread = new Thread(() => { form = new Form(); form.Handle.ToString(); ready.Set(); Application.Run(); }) { IsBackground = true };
        thread.SetApartmentState(ApartmentState.STA);
        thread.Start();
        ready.Wait();
        host = form;
    }

    static T Ui<T>(Func<T> f) { return (T)host.Invoke(f); }
    static void Ui(Action a) { host.Invoke(a); }
    static T Get<T>(object o, string name) { return (T)o.GetType().GetField(name, Any).GetValue(o); }
    static void Call(object o, string name, params object[] args) { o.GetType().GetMethod(name, Any).Invoke(o, args); }

    static void Until(Func<bool> done)
    {
        for (int i = 0; i < 300 && !Ui(done); i++) Thread.Sleep(100);
        Assert.True(Ui(done));
    }

    // Shows a new Desk, records its status line and waits until the first navigation and the launch update check are over.
    static Form Start(List<string> statuses)
    {
        var desk = Ui(() =>
        {
            var form = (Form)Activator.CreateInstance(Type.GetType("Desk, Lorlavan"), true);
            Get<Label>(form, "status").TextChanged += (s, e) => statuses.Add(((Label)s).Text);
            form.Show();
            return form;
        });
        Until(() => Core(desk) != null && Core(desk).Source != "about:blank" && !Get<bool>(desk, "updating"));
        return desk;
    }

    static CoreWebView2 Core(Form desk) { return Get<WebView2>(desk, "web").CoreWebView2; }

    [Fact]
    public void StartKeepsOneDeviceIdInTheUserAgent()
    {
        var ids = new List<string>();
        for (int run = 0; run < 2; run++)
        {
            var statuses = new List<string>();
            var desk = Start(statuses);
            string root = Path.Combine(Home, "LorlavanERP");
            Assert.True(Directory.Exists(Path.Combine(root, "WebProfile")));
            ids.Add(File.ReadAllText(Path.Combine(root, "device.txt")));
            Assert.Matches("^[0-9a-f]{32}$", ids[run]);
            Assert.EndsWith(" LorlavanDesktop/2.0.0/" + ids[run], Ui(() => Core(desk).Settings.UserAgent));
            Assert.Contains("ERP 2.0.0  ·  业务数据与网页同步", statuses);
            Ui(desk.Close);
        }
        Assert.Equal(ids[0], ids[1]);
    }

    [Fact]
    public void NavigationOutsideTheOriginIsCancelled()
    {
        var desk = Start(new List<string>());
        var cancelled = new List<bool>();
        Ui(() =>
        {
            Core(desk).NavigationStarting += (s, e) => cancelled.Add(e.Cancel);
            Core(desk).Navigate("https://attacker.example/");
        });
        Until(() => cancelled.Count == 1);
        Assert.True(cancelled[0]);
        Ui(desk.Close);
    }

    [Fact]
    public void PageMessagesNeedTheOriginAndARole()
    {
        var desk = Start(new List<string>());
        Func<string, string, string> post = (source, message) => Ui(() =>
        {
            typeof(CoreWebView2).GetProperty("Source").SetValue(Core(desk), source);
            Call(Core(desk), "PostWebMessage", message);
            return Get<Label>(desk, "status").Text;
        });
        string before = post("https://erp.tradedesk.example/", "tool:monitor");
        Assert.Equal(before, post("https://attacker.example/", "user:admin"));
        Assert.Equal(before, post("https://erp.tradedesk.example/", "tool:monitor"));
        post("https://erp.tradedesk.example/", "user:admin");
        post("https://erp.tradedesk.example/", "tool:monitor");
        Until(() => Get<Label>(desk, "status").Text == "煤炉监控加载失败。 请重新登录");
        Ui(desk.Close);
    }
}
