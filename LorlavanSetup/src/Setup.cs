/*
 * Installs the client from a ZIP resource named "bundle" into a fresh version folder, checks the
 * two required files, points a desktop shortcut at the new executable and starts it. Main returns
 * 0 on success or cancel and 1 on any exception. "--update" skips the prompt, the launch and error
 * boxes, while "--test" installs under the current directory and stops after the file check.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.IO.Compression;
using System.Reflection;
using System.Windows.Forms;

// 三笠跨境 ERP 安装器。
// 真正的应用在内嵌的 ZIP 里；安装器只解压、建快捷方式、启动。
// 再次安装只追加版本目录，不覆盖当前版本。
class Setup
{
    [STAThread]
    public static int Main(string[] args)
    {
        // A flag counts only when it is the sole argument, so any other arguments give a normal
        // interactive install.
        bool test = args.Length == 1 && args[0] == "--test";
        bool updating = args.Length == 1 && args[0] == "--update";
        try
        {
            if (!test && !updating && MessageBox.Show(
                "安装三笠跨境 ERP 2.0.0 到当前用户目录，创建桌面快捷方式？\n需要 Windows 10/11 x64 和 Microsoft Edge WebView2。",
                "三笠跨境 ERP", MessageBoxButtons.OKCancel) != DialogResult.OK)
                return 0;

            string root = test
                ? Path.Combine(Directory.GetCurrentDirectory(), "setup-test")
                : Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "LorlavanERP", "versions");
            Directory.CreateDirectory(root);
            // Each run makes a new folder such as 2.0.0-3f9a1c2e from the first 8 hex digits of a
            // new GUID, so older versions stay in place.
            string target = Path.Combine(root, "2.0.0-" + Guid.NewGuid().ToString("N").Substring(0, 8));
            Directory.CreateDirectory(target);

            using (var bundle = new ZipArchive(Assembly.GetExecutingAssembly().GetManifestResourceStream("bundle"), ZipArchiveMode.Read))
                foreach (var entry in bundle.Entries)
                {
                    // Any entry with a folder part, directory entries included, fails this check,
                    // so the bundle must be flat.
                    if (entry.Name != entry.FullName) throw new Exception("安装包不完整");
                    entry.ExtractToFile(Path.Combine(target, entry.Name)); // 条目名已校验，无路径穿越
                }

            string exe = Path.Combine(target, "Lorlavan.exe");
            if (!File.Exists(exe) || !File.Exists(Path.Combine(target, "WebView2Loader.dll")))
                throw new Exception("客户端缺少运行文件");
            if (test) return 0;

            dynamic shell = Activator.CreateInstance(Type.GetTypeFromProgID("WScript.Shell"));
            dynamic shortcut = shell.CreateShortcut(Path.Combine(
                Environment.GetFolderPath(Environment.SpecialFolder.DesktopDirectory), "三笠跨境ERP.lnk"));
            shortcut.TargetPath = exe;
            shortcut.WorkingDirectory = target;
            shortcut.IconLocation = exe + ",0";
            shortcut.Save();
            if (!updating) Process.Start(exe);
            return 0;
        }
        catch (Exception exception)
        {
            // In update and test modes a failure is reported only through exit code 1.
            if (!updating && !test)
                MessageBox.Show(exception.Message, "安装未完成");
            return 1;
        }
    }
}
