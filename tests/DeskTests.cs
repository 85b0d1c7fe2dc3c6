// Desk as Main builds it, shown under a display and driven through the WebView2 stand-in on a UI thread of its own.
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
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
    public void NavigationsAndPopupsStayOnTheOrigin()
    {
        var desk = Start(new List<string>());
        var cancelled = new List<bool>();
        var handled = new List<bool>();
        Ui(() =>
        {
            Core(desk).NavigationStarting += (s, e) => cancelled.Add(e.Cancel);
            Core(desk).NewWindowRequested += (s, e) => handled.Add(e.Handled);
            Core(desk).Navigate("https://attacker.example/");
            Call(Core(desk), "RequestNewWindow", "http://erp.tradedesk.example/orders");
        });
        Until(() => cancelled.Count == 1);
        Assert.Equal(new[] { true }, cancelled);
        Assert.Equal(new[] { true }, handled);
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
        Dock(desk);
        post("https://erp.tradedesk.example/", "user:guest");
        Assert.Equal(1, released);
        Ui(desk.Close);
    }

    // A docked tool as Attach leaves it: a tab whose Tag counts a release and removes the tab.
    static int released;
    static void Dock(Form desk)
    {
        released = 0;
        Ui(() =>
        {
            var tabs = Get<TabControl>(desk, "tabs");
            var tab = new TabPage("tool");
            tab.Tag = (Action)(() => { released++; tabs.TabPages.Remove(tab); });
            tabs.TabPages.Add(tab);
            tabs.SelectedTab = tab;
        });
    }

    [Fact]
    public void CloseReleasesEveryToolAndTheTrayIcon()
    {
        var desk = Start(new List<string>());
        Dock(desk);
        Ui(desk.Close);
        Assert.Equal(1, released);
        Assert.False(Get<NotifyIcon>(desk, "tray").Visible);
    }

    // Needs the ERP stand-in (stubs/erp-up.sh): no key signs its manifest, so both end at the signature check.
    [Fact]
    public void ToolbarUpdateCheckAndToolLoadReachTheManifest()
    {
        var desk = Start(new List<string>());
        var status = Get<Label>(desk, "status");
        var starts = new List<string>();
        Dock(desk);
        Ui(() =>
        {
            Core(desk).NavigationStarting += (s, e) => starts.Add(e.Uri);
            var bar = desk.Controls.OfType<ToolStrip>().Single();
            bar.Items[0].PerformClick();
            Assert.Equal(0, Get<TabControl>(desk, "tabs").SelectedIndex);
            bar.Items[1].PerformClick();
            status.Text = "";
            bar.Items[2].PerformClick();
        });
        Assert.Equal(new[] { "https://erp.tradedesk.example/" }, starts);
        Until(() => status.Text == "更新检查未完成，保留当前版本。 版本签名错误，已停止更新。");
        Ui(() => Core(desk).Navigate("https://erp.tradedesk.example/?uid=alice"));
        Until(() => Core(desk).Source.EndsWith("alice"));
        Ui(() => { Call(Core(desk), "PostWebMessage", "user:admin"); Call(Core(desk), "PostWebMessage", "tool:monitor"); });
        Until(() => status.Text == "煤炉监控加载失败。 版本签名错误，已停止更新。");
        Ui(desk.Close);
    }
}
