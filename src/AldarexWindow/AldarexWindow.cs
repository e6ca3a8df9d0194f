/*
 * Opens one website in a locked-down WebView2 desktop window and keeps the installed copy of the
 * program up to date. Main reads the /name:, /url:, /id:, /data: and /checkupdate arguments,
 * accepts only an https or loopback address, and works out the data folders. It then either runs a
 * single update check, or opens a MainWindow and runs the message loop until the window count
 * drops to zero. Every MainWindow reuses the environment cached by Env. Foreign http(s) links from
 * any window go to the system browser through Ours and OpenOutside. CheckUpdate downloads a
 * hash-checked installer and publishes its path in readyInstaller; Notify can prompt the user
 * about it, and InstallLater starts the installer after all windows have closed.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Security.Cryptography;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

// 专用窗口：不是浏览器。
// 没有地址栏；开发者工具、状态栏、自动保存/自动填充都关掉；
// 网页和网页产生的新窗口都关在这一个程序里（NavigationStarting/NewWindowRequested 把站外地址交给系统）。
internal static class AldarexWindow
{
    internal static string AppName = "峰信AI";
    /// <summary>
    /// Set once in Main before any window exists; Ours and CheckUpdate both derive the site origin
    /// from it.
    /// </summary>
    internal static Uri Home;
    internal static Icon AppIcon;

    /// <summary>
    /// Always baseDir\webview, passed to Env as the userDataFolder shared by every window.
    /// </summary>
    private static string dataDir;
    private static string fxDir;      // 默认 %LOCALAPPDATA%\AldarexAI
    private static string appId;
    /// <summary>
    /// Example: with /data:C:\pub\app\data, the first parent is C:\pub\app and the second is
    /// C:\pub, so testRoot is C:\pub.
    /// </summary>
    private static string testRoot;   // 自测时从 /data: 推出发布根目录，交给安装包认领
    private static Task<CoreWebView2Environment> env; // 整个程序共用：只建一个 WebView2 环境
    /// <summary>
    /// Changed only from MainWindow constructors and FormClosed handlers, so only on the UI thread.
    /// </summary>
    private static int openWindows;

    // ---- 更新：随后台检查线程/界面线程读写的只有这几个字段 ----
    private static volatile string readyInstaller;       // 下载好、校验过的安装包路径
    private static volatile bool important;              // 清单里的 important=1
    private static volatile bool reopenAfter;            // 用户点了“更新后自动打开”
    private static string notice;                        // 清单里的 message=，没有就是空
    /// <summary>
    /// Kept so Main can wait up to 45 seconds after the loop ends, letting a download in progress
    /// finish before InstallLater runs.
    /// </summary>
    private static Task checkTask;
    internal static Form FirstWindow;                    // 更新提示要挂在这个窗口上

    [DllImport("shell32.dll", CharSet = CharSet.Unicode)]
    private static extern int SetCurrentProcessExplicitAppUserModelID(string id);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDpiAwarenessContext(IntPtr value);
    [DllImport("user32.dll")]
    private static extern bool SetProcessDPIAware();

    [STAThread]
    private static int Main(string[] args)
    {
        try // PerMonitorV2：按屏幕真实像素来，字不再糊
        {
            if (!SetProcessDpiAwarenessContext(new IntPtr(-4))) SetProcessDPIAware();
        }
        catch (EntryPointNotFoundException) { SetProcessDPIAware(); } // 老系统没有这个接口就退回老办法

        string url = null, id = null, dataHint = null;
        bool checkOnly = false;
        // Prefixes match case-insensitively, a repeated option overwrites the earlier one, and
        // unknown arguments are ignored.
        foreach (var a in args)
        {
            if (a.StartsWith("/name:", StringComparison.OrdinalIgnoreCase)) AppName = a.Substring(6);
            else if (a.StartsWith("/url:", StringComparison.OrdinalIgnoreCase)) url = a.Substring(5);
            else if (a.StartsWith("/id:", StringComparison.OrdinalIgnoreCase)) id = a.Substring(4);
            else if (a.StartsWith("/data:", StringComparison.OrdinalIgnoreCase)) dataHint = a.Substring(6);
            else if (a.Equals("/checkupdate", StringComparison.OrdinalIgnoreCase)) checkOnly = true;
        }

        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        Uri u;
        // 只认 https 或本机地址，其余一律不开
        if (url == null || !Uri.TryCreate(url, UriKind.Absolute, out u)
            || (u.Scheme != "https" && !u.IsLoopback))
        {
            MessageBox.Show("请从桌面上的“峰信报价”或“客户往来账”图标打开。", "峰信AI",
                MessageBoxButtons.OK, MessageBoxIcon.Information);
            // Exit code 2 means no usable address, or a check-only run without an /id:.
            return 2;
        }
        Home = u;

        // 任务栏按程序名分组：两个窗口各叫各的，图标和右键跳转才会分开
        if (!string.IsNullOrEmpty(id)) SetCurrentProcessExplicitAppUserModelID("AldarexAI." + id);

        // Without /data:, the default is %LOCALAPPDATA%\AldarexAI, which holds webview, update,
        // and one subfolder per id.
        string baseDir = dataHint ?? Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "AldarexAI");
        dataDir = Path.Combine(baseDir, "webview");
        fxDir = baseDir;
        appId = id;
        if (dataHint != null) // 安装包自测：数据目录的上两级就是发布根目录
        {
            try { testRoot = Directory.GetParent(Directory.GetParent(Path.GetFullPath(baseDir)).FullName).FullName; }
            catch { testRoot = null; }
        }

        // A check-only run shows no window and skips the icon and runtime checks. It returns 0
        // when there is nothing new, and 10 after starting the installer.
        if (checkOnly)
        {
            if (string.IsNullOrEmpty(id)) return 2;
            // Blocking here is fine because CheckUpdate catches all its exceptions, so the task
            // always completes.
            CheckUpdate().Wait();
            if (readyInstaller == null) return 0;
            InstallLater();
            return 10; // 有新版，已交给安装包
        }

        // Depends on AppName, so /name: must already have been parsed; the path is
        // baseDir\id\AppName.ico.
        string iconPath = string.IsNullOrEmpty(id) ? null : Path.Combine(baseDir, id, AppName + ".ico");
        try { AppIcon = (iconPath != null && File.Exists(iconPath)) ? new Icon(iconPath) : null; }
        catch { AppIcon = null; }

        // WebView2 加载器按处理器架构从 runtimes 目录取
        string arch = Environment.Is64BitProcess
            ? (string.Equals(Environment.GetEnvironmentVariable("PROCESSOR_ARCHITECTURE"), "ARM64", StringComparison.OrdinalIgnoreCase) ? "arm64" : "x64")
            : "x86";
        CoreWebView2Environment.SetLoaderDllFolderPath(
            Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "runtimes", "win-" + arch, "native"));

        // Only the missing-runtime exception is handled here; any other exception from this probe
        // propagates out of Main.
        try { CoreWebView2Environment.GetAvailableBrowserVersionString(null); }
        catch (WebView2RuntimeNotFoundException)
        {
            if (MessageBox.Show("这台电脑缺少微软的网页组件（WebView2），峰信窗口要用它。\n\n点“确定”打开微软官网下载，装好后再双击桌面图标。",
                    AppName, MessageBoxButtons.OKCancel, MessageBoxIcon.Information) == DialogResult.OK)
                OpenOutside(new Uri("https://go.microsoft.com/fwlink/p/?LinkId=2124703"));
            return 3;
        }

        // Passing null for pending and deferral makes this the maximized first window, which
        // registers itself as FirstWindow.
        var w = new MainWindow(Home, null, null);
        w.Show();
        // Runs on a pool thread, so Notify has to marshal to the UI thread itself. Only important
        // updates interrupt the user.
        if (!string.IsNullOrEmpty(id)) checkTask = Task.Run(async delegate // 后台查新版，不挡窗口，不出声
        {
            await CheckUpdate();
            if (important && readyInstaller != null) Notify();
        });
        // Runs without a main form; Closed calls ExitThread when the last window closes.
        Application.Run(); // 最后一个窗口一关就退出消息循环
        if (!string.IsNullOrEmpty(id))
        {
            try { if (checkTask != null) checkTask.Wait(TimeSpan.FromSeconds(45)); } catch { }
            // If the background check produced nothing (no update, a failure, or a timeout), tries
            // once more, so shutdown can take up to about 90 seconds.
            if (readyInstaller == null) try { CheckUpdate().Wait(TimeSpan.FromSeconds(45)); } catch { }
            // Runs after every window has closed, so the installer can replace the running
            // program.
            InstallLater(); // 有新版就静默覆盖当前程序；没有就算了
        }
        return 0;
    }

    // 重要更新：在第一个窗口上弹更新提示，点“是”就关掉所有窗口去更新
    private static void Notify()
    {
        // If the first window is already gone, there is nowhere to attach the dialog, so the
        // prompt is silently skipped.
        Form owner = FirstWindow;
        if (owner == null || owner.IsDisposed) return;
        try
        {
            owner.BeginInvoke((Action)delegate
            {
                if (owner.IsDisposed) return;
                using (var r = new UpdateNotice(notice))
                if (r.ShowDialog(owner) == DialogResult.Yes)
                {
                    reopenAfter = true;
                    // Copies the list first because closing forms changes OpenForms. Closing every
                    // window ends the loop, and Main then calls InstallLater with /reopen.
                    foreach (var f in new List<Form>(
                        Application.OpenForms.Cast<Form>())) f.Close();
                }
            });
        }
        catch { }
    }


    // 只读、后台、不出声：拿到清单 → 认得 → 下载 → 核对 sha256
    private static async Task CheckUpdate()
    {
        try
        {
            ServicePointManager.SecurityProtocol |= SecurityProtocolType.Tls12;
            int ver = 0;
            string vFile = Path.Combine(fxDir, appId, "version.txt");
            // A missing or unparsable version.txt leaves ver at 0, so any positive manifest
            // version counts as newer.
            if (File.Exists(vFile)) int.TryParse(File.ReadAllText(vFile).Trim(), out ver);
            Uri site = new Uri(Home.GetLeftPart(UriPartial.Authority) + "/");
            using (var http = new HttpClient { Timeout = TimeSpan.FromSeconds(60) })
            {
                string txt = await http.GetStringAsync(new Uri(site, "client/" + appId + ".txt"));
                var kv = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
                // Trim removes a trailing \r. Lines with no '=' or a leading '=' are skipped,
                // later keys win, and "message=a=b" yields the value "a=b".
                foreach (var line in txt.Split('\n'))
                {
                    int eq = line.IndexOf('='); if (eq <= 0) continue;
                    kv[line.Substring(0, eq).Trim()] = line.Substring(eq + 1).Trim();
                }
                int newVer;
                // Example: local version 11 and manifest version=12 proceeds; version=11 or a
                // non-numeric value stops here.
                if (!kv.TryGetValue("version", out string v) || !int.TryParse(v, out newVer) || newVer <= ver) return;
                if (!kv.TryGetValue("file", out string file) || !kv.TryGetValue("sha256", out string hash)) return;
                // 认不得就当没看见：文件名只许是站点根目录下的 .exe
                if (file.Length == 0 || file.IndexOfAny(new[] { '/', '\\', ':' }) >= 0 || file.Contains("..")
                    || !file.EndsWith(".exe", StringComparison.OrdinalIgnoreCase)) return;
                // These are set before the download. If the download fails, readyInstaller stays
                // null, so Notify never shows them.
                important = kv.TryGetValue("important", out string im) && im == "1";
                notice = kv.TryGetValue("message", out string nt) ? nt : "";

                byte[] data = await http.GetByteArrayAsync(new Uri(site, file));
                string got;
                // Builds lowercase hex without dashes so it can be compared with the lowercased
                // manifest hash.
                using (var sha = SHA256.Create()) got = BitConverter.ToString(sha.ComputeHash(data)).Replace("-", "").ToLowerInvariant();
                if (got != hash.ToLowerInvariant()) return;
                string dir = Path.Combine(fxDir, "update"); Directory.CreateDirectory(dir);
                // Example: appId quote and version 12 give update\quote-12.exe; an existing file
                // with that name is overwritten.
                string dest = Path.Combine(dir, appId + "-" + newVer + ".exe");
                File.WriteAllBytes(dest, data);
                // Published last, so readyInstaller only ever names a file that passed the hash
                // check and was fully written.
                readyInstaller = dest;
            }
        }
        catch { }
    }

    private static void InstallLater()
    {
        // Reads the volatile field once into a local copy.
        string exe = readyInstaller;
        if (exe == null || !File.Exists(exe)) return;
        readyInstaller = null; // 只装一次
        try
        {
            // Example: with reopenAfter set and testRoot C:\pub, the arguments are /quiet /wait
            // /reopen "/root:C:\pub". The installer is started and not waited for.
            string a = "/quiet /wait" + (reopenAfter ? " /reopen" : "")
                     + (testRoot != null ? " \"/root:" + testRoot + "\"" : "");
            Process.Start(new ProcessStartInfo(exe, a) { UseShellExecute = false, CreateNoWindow = true, WorkingDirectory = Path.GetDirectoryName(exe) });
        }
        catch { }
    }

    // 所有窗口共用一个 userDataFolder 和同一组初始化选项，只建一个环境
    internal static Task<CoreWebView2Environment> Env()
    {
        // Called from window Start methods on the UI thread; the first call creates the task and
        // every later window awaits that same task.
        if (env == null)
        {
            var opts = new CoreWebView2EnvironmentOptions { Language = "zh-CN" };
            env = CoreWebView2Environment.CreateAsync(null, dataDir, opts);
        }
        return env;
    }

    internal static void Opened() { openWindows++; }
    /// <summary>
    /// The count is raised in each constructor and lowered on FormClosed, so closing the last
    /// window stops Application.Run.
    /// </summary>
    internal static void Closed() { if (--openWindows <= 0) Application.ExitThread(); }

    // 同源（协议+域名+端口）才留在窗口里，其余一律交给系统
    internal static bool Ours(Uri u)
    {
        return u.Scheme == Home.Scheme && string.Equals(u.Host, Home.Host, StringComparison.OrdinalIgnoreCase)
               && u.Port == Home.Port;
    }

    internal static void OpenOutside(Uri u)
    {
        // Other schemes, such as mailto or file, are dropped without any feedback.
        if (u.Scheme != "http" && u.Scheme != "https") return;
        try { Process.Start(new ProcessStartInfo(u.AbsoluteUri) { UseShellExecute = true }); }
        catch { } // 系统里没有可用的浏览器就装作没点，不弹窗
    }
}

// 一个窗口 = 一个工作台
internal class MainWindow : Form
{
    private readonly WebView2 view = new WebView2();
    private readonly Uri first;
    /// <summary>
    /// Both are null for the first window and non-null for a window opened from a page.
    /// </summary>
    private readonly CoreWebView2NewWindowRequestedEventArgs pending;
    private readonly CoreWebView2Deferral deferral;

    // first: 第一个窗口加载的地址；pending/deferral: 新窗口请求带过来的，
    // 必须把 NewWindow 设好并完成 deferral，WebView2 才会把这个页面交给我们
    public MainWindow(Uri first, CoreWebView2NewWindowRequestedEventArgs pending, CoreWebView2Deferral deferral)
    {
        this.first = first;
        this.pending = pending;
        this.deferral = deferral;

        Text = AldarexWindow.AppName;
        if (AldarexWindow.AppIcon != null) Icon = AldarexWindow.AppIcon;
        BackColor = Color.White;
        StartPosition = FormStartPosition.CenterScreen;
        Size = new Size(1280, 800);
        MinimumSize = new Size(800, 560);
        // Windows opened from a page keep the 1280x800 centered size.
        if (pending == null)
        {
            WindowState = FormWindowState.Maximized; // 第一个窗口铺满屏幕
            if (AldarexWindow.FirstWindow == null) AldarexWindow.FirstWindow = this;
        }

        view.Dock = DockStyle.Fill;
        view.DefaultBackgroundColor = Color.White;
        Controls.Add(view);
        AldarexWindow.Opened();
        FormClosed += (s, e) => AldarexWindow.Closed();
        // Load fires on Show, so WebView2 setup starts only after the form has a handle.
        Load += async delegate { await Start(); };
    }

    private async Task Start()
    {
        try
        {
            await view.EnsureCoreWebView2Async(await AldarexWindow.Env());
        }
        catch (Exception ex)
        {
            if (deferral != null) deferral.Complete(); // 出错也要放行，不能卡住外面那个窗口
            MessageBox.Show("峰信窗口打不开：" + ex.Message + "\n\n请截图发给峰信AI。", AldarexWindow.AppName,
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var c = view.CoreWebView2;
        // 关掉浏览器味道：表单自动保存/自动填充、开发者工具、状态栏
        c.Settings.IsPasswordAutosaveEnabled = false;
        c.Settings.IsGeneralAutofillEnabled = false;
        c.Settings.AreDevToolsEnabled = false;
        c.Settings.IsStatusBarEnabled = false;

        // Each new window attaches the handler to itself, so popups opened from popups are kept in
        // the program as well.
        c.NewWindowRequested += NewWindow;
        // Unparsable and non-http(s) addresses, as well as same-origin ones, are allowed to load
        // in this view.
        c.NavigationStarting += (s, e) =>
        {
            Uri u;
            if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u)
                && (u.Scheme == "http" || u.Scheme == "https") && !AldarexWindow.Ours(u))
            { e.Cancel = true; AldarexWindow.OpenOutside(u); } // 页面跳到别家就交给浏览器
        };
        c.WindowCloseRequested += (s, e) => Close(); // 页面脚本 window.close() 也只关这一个窗口

        if (pending != null) // 这个窗口本身就是一个新窗口
        {
            // NewWindow must be set on the initialized CoreWebView2 before the deferral completes.
            // The page content comes from the request, so no Navigate call is made.
            pending.NewWindow = c;
            deferral.Complete();
        }
        else
        {
            c.Navigate(first.AbsoluteUri);
        }
    }

    /// <summary>
    /// Uses the same filter as NavigationStarting. Anything not sent to the browser becomes a new
    /// MainWindow.
    /// </summary>
    private void NewWindow(object sender, CoreWebView2NewWindowRequestedEventArgs e)
    {
        Uri u;
        if (Uri.TryCreate(e.Uri, UriKind.Absolute, out u)
            && (u.Scheme == "http" || u.Scheme == "https") && !AldarexWindow.Ours(u))
        { e.Handled = true; AldarexWindow.OpenOutside(u); return; } // 指向别家 = 用浏览器
        // The deferral stays open until the new window's Start either assigns NewWindow or fails.
        var d = e.GetDeferral();              // 同源新页面 = 留在窗口里，开成程序内的第二个窗口
        new MainWindow(null, e, d).Show();
    }
}
