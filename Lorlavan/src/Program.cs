/*
 * Hosts a web workspace in WebView2 on the first tab, keeps it on one https origin, and reacts to
 * string messages the page posts: the user's role, tray notices and requests for one of two tools.
 * Start builds the browser profile under a per-user folder, then UpdateClient checks for updates
 * at launch and every 30 minutes. Tool downloads and hash-checks a tool archive once per account
 * and hash, and Attach moves the tool's main window into a new tab. The flags working, updating
 * and updated stop downloads, updates and tool loads from overlapping.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Runtime.InteropServices;
using System.Threading.Tasks;
using System.Web.Script.Serialization;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

internal class Desk : Form {
 /// <summary>
 /// Compared with GetLeftPart(UriPartial.Authority), which has no trailing slash, so this constant
 /// must not end in one.
 /// </summary>
 const string Origin = "https://erp.tradedesk.example";
 const string Feed = Origin + "/desktop/";
 const string VersionName = "2.0.0";
 [DllImport("user32.dll", SetLastError = true)] static extern IntPtr SetParent(IntPtr child, IntPtr parent);
 [DllImport("user32.dll")] static extern bool MoveWindow(IntPtr w, int x, int y, int width, int height, bool paint);
 [DllImport("user32.dll")] static extern int GetWindowLong(IntPtr w, int index);
 [DllImport("user32.dll")] static extern int SetWindowLong(IntPtr w, int index, int style);
 [DllImport("user32.dll")] static extern bool IsWindow(IntPtr w);
 string root;
 TabControl tabs;
 WebView2 web;
 Label status;
 NotifyIcon tray;
 Timer timer;
 /// <summary>
 /// working is set while Tool runs and updating while UpdateClient runs. updated stays true after
 /// an install. authorized follows the last "user:" message.
 /// </summary>
 bool working, updating, updated, authorized;

 [STAThread]
 public static void Main() {
  // Sets TLS 1.2 for ServicePointManager connections, because .NET Framework 4.5 does not enable
  // it by default.
  ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
  Application.EnableVisualStyles();
  Application.SetCompatibleTextRenderingDefault(false);
  Application.Run(new Desk());
 }

 Desk() {
  Text = "远帆跨境 ERP  ·  " + VersionName; Font = new Font("Microsoft YaHei UI", 10);
  Width = 1420; Height = 920; WindowState = FormWindowState.Maximized;
  // Per-user folder that holds the browser profile, the device id, the downloaded installers and
  // the extracted tools.
  root = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlavanERP");
  tabs = new TabControl { Dock = DockStyle.Fill };
  var home = new TabPage("  业务工作台  ");
  web = new WebView2 { Dock = DockStyle.Fill };
  home.Controls.Add(web); tabs.TabPages.Add(home);
  status = new Label { Dock = DockStyle.Bottom, Height = 26, Padding = new Padding(12, 4, 0, 0), Text = "正在启动远帆跨境 ERP ..." };
  var bar = new ToolStrip { GripStyle = ToolStripGripStyle.Hidden };
  bar.Items.Add("工作台", null, (o, e) => tabs.SelectedIndex = 0);
  bar.Items.Add("刷新网页", null, (o, e) => { tabs.SelectedIndex = 0; web.Reload(); });
  bar.Items.Add("检查更新", null, async (o, e) => await UpdateClient(true));
  Controls.Add(tabs); Controls.Add(status); Controls.Add(bar);
  tray = new NotifyIcon { Icon = SystemIcons.Information, Text = "远帆跨境 ERP", Visible = true };
  timer = new Timer { Interval = 30 * 60 * 1000 };
  Shown += Start;
  // While a tool is loading, closing needs confirmation. Otherwise every docked tool is released
  // to the desktop and keeps running there.
  FormClosing += (s, e) => { if (working && MessageBox.Show("工具加载中，确认退出？", "远帆", MessageBoxButtons.OKCancel) != DialogResult.OK) e.Cancel = true; else DetachAll(); };
  FormClosed += (s, e) => { tray.Visible = false; tray.Dispose(); };
  // UpdateClient returns at once when busy, so a tick during a download does nothing.
  timer.Tick += async (s, e) => await UpdateClient(false);
 }

 /// <summary>
 /// A URL passes when its scheme, host and port equal Origin, whatever its path. An http URL,
 /// another port, or a relative or unparsable string fails.
 /// </summary>
 static bool Trusted(string url) {
  Uri u;
  return Uri.TryCreate(url, UriKind.Absolute, out u) && u.GetLeftPart(UriPartial.Authority) == Origin;
 }

 async void Start(object sender, EventArgs ev) {
  try {
   Directory.CreateDirectory(root);
   var env = await CoreWebView2Environment.CreateAsync(null, Path.Combine(root, "WebProfile"));
   await web.EnsureCoreWebView2Async(env);
   var core = web.CoreWebView2;
   var device = Path.Combine(root, "device.txt");
   // A random 32-hex-digit id is written once and reused. It is appended to the user agent, so
   // every request carries it.
   if (!File.Exists(device)) File.WriteAllText(device, Guid.NewGuid().ToString("N"));
   core.Settings.UserAgent += " LorlavanDesktop/" + VersionName + "/" + File.ReadAllText(device).Trim();
   core.Settings.IsPasswordAutosaveEnabled = false;
   // Every navigation outside the origin is cancelled, including redirects.
   core.NavigationStarting += (o, e) => { if (!Trusted(e.Uri)) e.Cancel = true; };
   // Popups never open inside the app. User-initiated https links go to the default browser, and
   // all others are dropped.
   core.NewWindowRequested += (o, e) => {
    e.Handled = true; Uri u;
    if (e.IsUserInitiated && Uri.TryCreate(e.Uri, UriKind.Absolute, out u) && u.Scheme == "https") Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true });
   };
   core.WebMessageReceived += async (o, e) => {
    // Messages from other origins are ignored. A message that is not a string throws in
    // TryGetWebMessageAsString and is dropped.
    if (!Trusted(e.Source)) return;
    string msg;
    try { msg = e.TryGetWebMessageAsString(); } catch { return; }
    // Any "user:" message resets authorized. Only the two listed roles set it, and any other role
    // undocks all tools.
    if (msg.StartsWith("user:")) { authorized = msg == "user:admin" || msg == "user:rep"; if (!authorized) DetachAll(); }
    if (msg.StartsWith("notice:")) { tray.ShowBalloonTip(5500, "远帆跨境 ERP", msg.Substring(7), ToolTipIcon.Info); System.Media.SystemSounds.Exclamation.Play(); }
    // The id after "tool:" is "monitor" or "operator".
    if (authorized && (msg == "tool:monitor" || msg == "tool:operator")) await Tool(msg.Substring(5));
   };
   core.NavigationCompleted += (o, e) => { if (!e.IsSuccess) status.Text = "工作台未连接，请检查网络，稍后点击刷新网页"; };
   core.Navigate(Origin + "/"); status.Text = "ERP " + VersionName + "  ·  业务数据与网页同步"; timer.Start();
   await UpdateClient(false);
  } catch (Exception e) { MessageBox.Show("请检查 WebView2 运行环境和用户目录权限。\n" + e.Message, "客户端启动失败"); Close(); }
 }

 /// <summary>
 /// Both downloads must succeed before Release.Validate sees the manifest and its signature. Any
 /// failure reaches the caller's catch.
 /// </summary>
 async Task<Release> Manifest() {
  using (var c = new Connection()) {
   var j = await c.DownloadDataTaskAsync(Feed + "release.json");
   var s = await c.DownloadDataTaskAsync(Feed + "release.sig");
   return Release.Validate(j, s);
  }
 }

 async Task UpdateClient(bool manual) {
  // Does nothing while a tool loads, while another check runs, or once an update has been
  // installed this session.
  if (working || updating || updated) return;
  updating = true;
  try {
   var m = await Manifest();
   // Version compares parts as numbers, so "2.0.10" is newer than "2.0.9". Only a manual check
   // reports being up to date.
   if (new Version(m.version) <= new Version(VersionName)) { if (manual) status.Text = "已是最新版本 " + VersionName; return; }
   // A random name gives each download its own path. The finally below deletes the file whether
   // the install works or fails.
   string path = Path.Combine(root, Guid.NewGuid().ToString("N") + ".exe");
   status.Text = "正在下载新版本 " + m.version;
   try {
    using (var c = new Connection()) await c.DownloadFileTaskAsync(Feed + "LorlavanSetup.exe", path);
    if (Release.Hash(path) != m.sha256) throw new Exception("更新文件校验失败");
    // The installer runs with --update, and the wait happens off the UI thread. A nonzero exit
    // code counts as failure.
    using (var p = Process.Start(new ProcessStartInfo(path, "--update") { UseShellExecute = false })) {
     await Task.Run(() => p.WaitForExit());
     if (p.ExitCode != 0) throw new Exception("无法安装更新");
    }
    updated = true; status.Text = "已更新至 " + m.version + "，保存工作后从桌面快捷方式重新打开即可。";
    tray.ShowBalloonTip(6000, Text, status.Text, ToolTipIcon.Info);
   } finally { if (File.Exists(path)) File.Delete(path); }
  } catch (Exception e) { status.Text = "更新检查未完成，保留当前版本。 " + e.Message; } finally { updating = false; }
 }

 async Task Tool(string id) {
  // Only one download runs at a time. A second request only shows a message.
  if (working || updating) { status.Text = "正在处理其他下载，请稍后再试。"; return; }
  bool monitor = id == "monitor";
  string label = monitor ? "煤炉监控" : "煤炉运营";
  working = true;
  try {
   var cookies = await web.CoreWebView2.CookieManager.GetCookiesAsync(Origin + "/");
   // The session cookie counts only if it is HttpOnly and Secure. Without it the user must log in
   // again.
   var auth = cookies.FirstOrDefault(x => x.Name == "__Host-erp" && x.IsHttpOnly && x.IsSecure);
   if (auth == null) throw new Exception("请重新登录");
   var manifest = await Manifest();
   string hash = monitor ? manifest.monitorHash : manifest.operatorHash, path = monitor ? manifest.monitorPath : manifest.operatorPath, exeHash = monitor ? manifest.monitorExe : manifest.operatorExe;
   using (var c = new Connection()) {
    // Forwarding the session cookie makes the version endpoint return the uid of the logged-in
    // account.
    c.Headers[HttpRequestHeader.Cookie] = "__Host-erp=" + auth.Value;
    var json = new JavaScriptSerializer().Deserialize<Dictionary<string, object>>(await c.DownloadStringTaskAsync(Origin + "/api/version"));
    string uid = json["uid"].ToString();
    // uid becomes a folder name, so only ASCII letters and digits are accepted.
    if (!System.Text.RegularExpressions.Regex.IsMatch(uid, "^[a-zA-Z0-9]+$")) throw new Exception("账号无效");
    // The folder is keyed by account, tool id and the first 8 hash characters, for example
    // tools/<uid>/monitor-1a2b3c4d. A new archive hash means a new folder and a fresh download.
    string dir = Path.Combine(root, "tools", uid, id + "-" + hash.Substring(0, 8)), file = Path.Combine(dir, path);
    if (!File.Exists(file)) {
     Directory.CreateDirectory(Path.GetDirectoryName(dir));
     // The archive is extracted into a sibling temp folder and then moved, so dir only ever
     // appears complete.
     string tmp = dir + "-" + Guid.NewGuid().ToString("N").Substring(0, 6);
     c.DownloadProgressChanged += (o, e) => status.Text = label + "  ·  首次下载 " + e.ProgressPercentage + "%";
     try {
      await c.DownloadFileTaskAsync(Feed + id + ".zip", tmp + ".zip");
      status.Text = label + "  ·  校验并解压中…";
      await Task.Run(() => {
       if (Release.Hash(tmp + ".zip") != hash) throw new InvalidDataException("压缩包校验失败");
       ZipFile.ExtractToDirectory(tmp + ".zip", tmp);
       Directory.Move(tmp, dir);
      });
     } finally { if (File.Exists(tmp + ".zip")) File.Delete(tmp + ".zip"); }
    }
    // The executable's hash is checked on every open, not only after a download.
    string sha = await Task.Run(() => Release.Hash(file));
    if (sha != exeHash) throw new Exception("本地程序校验失败，请联系管理员");
    var fresh = await web.CoreWebView2.CookieManager.GetCookiesAsync(Origin + "/");
    // The cookie and the role are checked again after the slow steps. A changed session aborts
    // before launch.
    if (!fresh.Any(x => x.Name == "__Host-erp" && x.Value == auth.Value) || !authorized) throw new Exception("登录已变更，请重新打开工具");
    // A tab's Name holds the executable path, so a tool that is already docked is selected instead
    // of started again.
    foreach (TabPage p in tabs.TabPages) if (p.Name == file) { tabs.SelectedTab = p; return; }
    await Attach(file, label);
   }
  } catch (Exception e) { status.Text = label + "加载失败。 " + e.Message; } finally { working = false; }
 }

 /// <summary>
 /// Skips the home tab. Each tab's leave action removes that tab, so the list is copied first.
 /// </summary>
 void DetachAll() { foreach (TabPage p in tabs.TabPages.Cast<TabPage>().Skip(1).ToArray()) ((Action)p.Tag)(); }

 async Task Attach(string exe, string label) {
  var proc = Process.Start(new ProcessStartInfo(exe) { WorkingDirectory = Path.GetDirectoryName(exe), UseShellExecute = false });
  status.Text = "正在打开" + label;
  IntPtr w = IntPtr.Zero;
  // Polls up to 80 times at 250 ms, about 20 seconds, for a main window, and stops early if the
  // process exits.
  for (int i = 0; i < 80 && !proc.HasExited; i++) { await Task.Delay(250); proc.Refresh(); w = proc.MainWindowHandle; if (w != IntPtr.Zero) break; }
  // Without a window, a role or the form, the tool keeps running as its own window.
  if (w == IntPtr.Zero || !authorized || IsDisposed) { proc.Dispose(); status.Text = label + "已请求独立启动，请查看任务栏。"; return; }
  var tab = new TabPage(label) { Name = exe };
  var panel = new Panel { Dock = DockStyle.Fill };
  var exit = new Button { Text = "转为独立窗口", Dock = DockStyle.Top, Height = 32 };
  tab.Controls.Add(panel); tab.Controls.Add(exit);
  // Index -16 is the window style. It is saved so leave can restore it.
  int flags = GetWindowLong(w, -16);
  var watch = new Timer { Interval = 1400 };
  // Stops watching and, if the window still exists, returns it to the desktop with its old style
  // at a fixed size. Then it removes the tab and disposes the process handle without ending the
  // process.
  Action leave = () => { watch.Stop(); watch.Dispose(); if (IsWindow(w)) { SetParent(w, IntPtr.Zero); SetWindowLong(w, -16, flags); MoveWindow(w, 60, 60, 1200, 800, true); } tabs.TabPages.Remove(tab); tab.Dispose(); proc.Dispose(); };
  tab.Tag = leave;
  tabs.TabPages.Add(tab); tabs.SelectedTab = tab;
  // Removes the caption and sizing frame, clears the top (popup) bit and sets the child bit so the
  // window can sit inside the panel.
  SetWindowLong(w, -16, (flags & ~0x00C00000 & ~0x00040000 & 0x7FFFFFFF) | 0x40000000);
  // SetParent can return zero for a window with no previous parent, so only zero together with an
  // error code counts as failure.
  if (SetParent(w, panel.Handle) == IntPtr.Zero && Marshal.GetLastWin32Error() != 0) { leave(); status.Text = "此工具使用独立窗口"; return; }
  panel.Resize += (s, e) => MoveWindow(w, 0, 0, panel.Width, panel.Height, true); MoveWindow(w, 0, 0, panel.Width, panel.Height, true);
  exit.Click += (s, e) => leave();
  // Every 1.4 seconds the tab is removed if the tool's process has exited or its window is gone.
  watch.Tick += (s, e) => { if (proc.HasExited || !IsWindow(w)) leave(); }; watch.Start();
  status.Text = label + "  ·  工具独立保存数据，退出 ERP 时请另行关闭工具。";
 }
}
