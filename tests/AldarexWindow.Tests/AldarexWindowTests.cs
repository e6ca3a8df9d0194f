/*
 * Tests the AldarexWindow program end to end against local HTTP sites. Site serves bytes from a
 * path-keyed dictionary on a free loopback port, counts requests, can hold /client/ requests until
 * the test releases them, and builds update manifests around a freshly compiled fake installer
 * that records its arguments. CheckUpdateTests starts the built executable as a separate process
 * with /checkupdate and checks its exit code and update folder. WindowTests calls the entry point
 * inside the test process on one shared STA thread and drives windows by clicking the buttons the
 * WebView2 stub makes from links.
 */
using System;
using System.CodeDom.Compiler;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.CSharp;
using Xunit;

// 测试里的本机站点：按路径回内容，记下收到几次请求
internal class Site : IDisposable
{
    private readonly HttpListener listener = new HttpListener();
    public readonly Dictionary<string, byte[]> Files = new Dictionary<string, byte[]>();
    /// <summary>
    /// Starts set, so /client/ requests pass at once; only after a test calls Reset does a waiting
    /// request block, until Set.
    /// </summary>
    public readonly ManualResetEventSlim ManifestReady = new ManualResetEventSlim(true); // 清单先压着，等测试放行
    public readonly string Url;
    /// <summary>
    /// Raised with Interlocked from the listener loop; a foreign site's count staying 0 proves the
    /// window never fetched it.
    /// </summary>
    public int Requests;

    public Site()
    {
        // Binding port 0 lets the OS pick a free loopback port; its number is reused in the
        // HttpListener prefix, whose trailing slash HttpListener requires.
        var l = new TcpListener(IPAddress.Loopback, 0); l.Start();
        Url = "http://127.0.0.1:" + ((IPEndPoint)l.LocalEndpoint).Port + "/"; l.Stop();
        listener.Prefixes.Add(Url);
        listener.Start();
        Task.Run(async delegate
        {
            while (true)
            {
                var c = await listener.GetContextAsync();
                Interlocked.Increment(ref Requests);
                // Each request is answered on its own task, so a held manifest request does not
                // stop pages or installer downloads.
                var answer = Task.Run(delegate
                {
                    if (c.Request.Url.AbsolutePath.StartsWith("/client/")) ManifestReady.Wait();
                    // An unknown path gets 404 with an empty body.
                    if (Files.TryGetValue(c.Request.Url.AbsolutePath, out byte[] b)) c.Response.OutputStream.Write(b, 0, b.Length);
                    else c.Response.StatusCode = 404;
                    c.Response.Close();
                });
            }
        });
    }

    /// <summary>
    /// Replaces any earlier content at that path.
    /// </summary>
    public void Page(string path, string text) { Files[path] = Encoding.UTF8.GetBytes(text); }

    // 清单：安装包放在 file 指的地方，sha256 是对的
    public void Manifest(int version, string file, string extra = "")
    {
        // Backslashes become slashes, so "a\\q.exe" is served at /a/q.exe, while the manifest
        // keeps the name exactly as given.
        Files["/" + file.Replace('\\', '/')] = Installer.Value;
        using (var sha = SHA256.Create())
            Page("/client/quote.txt", "version=" + version + "\nfile=" + file + "\nsha256="
                + BitConverter.ToString(sha.ComputeHash(Installer.Value)).Replace("-", "") + "\n" + extra);
    }

    // 假安装包：把收到的参数写进所在目录的 args.txt
    public static readonly Lazy<byte[]> Installer = new Lazy<byte[]>(delegate
    {
        // Compiled once per test run; the program writes args.txt into its working directory, and
        // InstallerArgs reads it from data/update, so the tests expect the installer to run there.
        string exe = Path.Combine(Path.GetTempPath(), Guid.NewGuid() + ".exe");
        Assert.False(new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = exe },
            "class P { static void Main(string[] a) { System.IO.File.WriteAllText(\"args.txt\", string.Join(\" \", a)); } }").Errors.HasErrors);
        return File.ReadAllBytes(exe);
    });

    public static string InstallerArgs(string data)
    {
        string args = Path.Combine(data, "update", "args.txt");
        // Waits for non-empty content, since the installer may still be writing after the
        // launching program has returned.
        Until(() => File.Exists(args) && File.ReadAllText(args).Length > 0);
        return File.ReadAllText(args);
    }

    // 数据目录 <tmp>/<随机>/root/data：上两级是发布根目录
    public static string TempDir() { return Directory.CreateDirectory(Path.Combine(Path.GetTempPath(), Guid.NewGuid().ToString("N"), "root", "data")).FullName; }

    public static void Until(Func<bool> ok)
    {
        // Polls at most 300 times, 100 ms apart (about 30 s), then asserts once more so a timeout
        // fails the test.
        for (int i = 0; i < 300 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok());
    }

    public void Dispose() { listener.Close(); }
}

public class CheckUpdateTests
{
    // 像用户那样启动编好的程序：非 Windows 上用 mono
    private static int Run(Site site, string data, string id = "/id:quote")
    {
        string exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "AldarexWindow.exe");
        // The data path is quoted because temp paths may contain spaces; under mono the exe path
        // is prepended as the first argument.
        string a = "/url:" + site.Url + " " + id + " \"/data:" + data + "\" /checkupdate";
        bool win = Environment.OSVersion.Platform == PlatformID.Win32NT;
        using (var p = Process.Start(new ProcessStartInfo(win ? exe : "mono", win ? a : "\"" + exe + "\" " + a) { UseShellExecute = false }))
        {
            Assert.True(p.WaitForExit(120000));
            return p.ExitCode;
        }
    }

    [Fact]
    public void NewerVersionIsSavedCheckedAndInstalled()
    {
        using (var site = new Site())
        {
            site.Manifest(7, "q.exe");
            string data = Site.TempDir();
            // Exit code 10 is what a saved and launched newer version must give.
            Assert.Equal(10, Run(site, data));
            // The saved name combines the id and manifest version: quote and 7 give quote-7.exe.
            Assert.Equal(Site.Installer.Value, File.ReadAllBytes(Path.Combine(data, "update", "quote-7.exe")));
            // The root passed is two levels above data, e.g. <tmp>/<guid>/root.
            Assert.Equal("/quiet /wait /root:" + Path.GetFullPath(Path.Combine(data, "..", "..")), Site.InstallerArgs(data));
        }
    }

    [Fact]
    public void RefusedUpdatesSaveNothing()
    {
        // Each case must be refused: a hash of 64 zeros, a file name holding a slash, backslash,
        // drive prefix or leading dots, a non-.exe name, and a version.txt already at 7.
        var cases = new List<Action<Site, string>>
        {
            (s, d) => { s.Manifest(7, "q.exe"); s.Page("/client/quote.txt", "version=7\nfile=q.exe\nsha256=" + new string('0', 64)); },
            (s, d) => s.Manifest(7, "a/q.exe"),
            (s, d) => s.Manifest(7, "a\\q.exe"),
            (s, d) => s.Manifest(7, "c:q.exe"),
            (s, d) => s.Manifest(7, "..q.exe"),
            (s, d) => s.Manifest(7, "q.txt"),
            (s, d) => { s.Manifest(7, "q.exe"); File.WriteAllText(Directory.CreateDirectory(Path.Combine(d, "quote")).FullName + "/version.txt", "7\n"); },
        };
        foreach (var setUp in cases)
            using (var site = new Site())
            {
                string data = Site.TempDir();
                setUp(site, data);
                Assert.Equal(0, Run(site, data));
                // A refusal must leave no update folder at all, not even an empty one.
                Assert.False(Directory.Exists(Path.Combine(data, "update")));
            }
        using (var site = new Site())
        {
            site.Manifest(7, "q.exe");
            // With no /id argument the program must exit with 2.
            Assert.Equal(2, Run(site, Site.TempDir(), ""));
        }
    }
}

/// <summary>
/// Windows tests must not run in parallel with other collections: they share Application.OpenForms
/// and the static FirstWindow.
/// </summary>
[CollectionDefinition("WinForms", DisableParallelization = true)]
public class WinFormsCollection { }

// 窗口：在测试进程里跑 Main，像用户那样点替身页面上的链接按钮
[Collection("WinForms")]
public class WindowTests : IDisposable
{
    // Mono 的 WinForms 只认一个界面线程：每次 Main 都在同一个线程上跑
    private static readonly System.Collections.Concurrent.BlockingCollection<Action> ui = new System.Collections.Concurrent.BlockingCollection<Action>();

    static WindowTests()
    {
        var t = new Thread(delegate () { foreach (var a in ui.GetConsumingEnumerable()) a(); }) { IsBackground = true };
        t.SetApartmentState(ApartmentState.STA);
        t.Start();
    }

    /// <summary>
    /// other only stands for a foreign host; its pages are never set, so any request it got would
    /// be a 404.
    /// </summary>
    private readonly Site site = new Site(), other = new Site();
    private Task<int> main;

    public WindowTests()
    {
        // The home page gives five buttons: same-site, other site, each again with target _blank,
        // and close.
        site.Page("/", string.Format("<title>首页</title><a href=\"/p\">同站</a><a href=\"{0}\">别家</a><a href=\"/p\" target=\"_blank\">同站新窗口</a>"
            + "<a href=\"{0}\" target=\"_blank\">别家新窗口</a><a href=\"javascript:window.close()\">关闭</a>", other.Url));
        site.Page("/p", "<title>第二页</title><a href=\"javascript:window.close()\">关闭</a>");
    }

    // 启动 Main，等第一个窗口显示首页
    private MainWindow Start(params string[] args)
    {
        // Clears the static left by an earlier run of Main in this process.
        AldarexWindow.FirstWindow = null;
        var done = new TaskCompletionSource<int>();
        ui.Add(delegate
        {
            // Main runs synchronously on the UI thread until its message loop ends; its int result
            // or exception completes the task that Ended waits on.
            try { done.SetResult((int)typeof(MainWindow).Assembly.EntryPoint.Invoke(null, new object[] { args.Concat(new[] { "/url:" + site.Url }).ToArray() })); }
            catch (Exception ex) { done.SetException(ex); }
        });
        main = done.Task;
        // Exactly one visible MainWindow showing the home title means the first page has loaded.
        Site.Until(() => Open<MainWindow>().Count == 1 && Page(Open<MainWindow>()[0]) == "首页");
        return (MainWindow)Open<MainWindow>()[0];
    }

    public void Dispose() { site.Dispose(); other.Dispose(); }

    /// <summary>
    /// Main must return 0 within 60 s and leave no visible MainWindow.
    /// </summary>
    private void Ended()
    {
        Assert.True(main.Wait(60000));
        Assert.Equal(0, main.Result);
        Assert.Empty(Open<MainWindow>());
    }

    /// <summary>
    /// Hidden forms are left out, so closed or not yet shown windows do not count.
    /// </summary>
    private static List<Form> Open<T>() { return Application.OpenForms.Cast<Form>().Where(f => f is T && f.Visible).ToList(); }

    /// <summary>
    /// Depth-first, each control before its children, so the title Label comes first.
    /// </summary>
    private static IEnumerable<Control> All(Control c) { return c.Controls.Cast<Control>().SelectMany(x => new[] { x }.Concat(All(x))); }

    // 窗口里第一个 Label 的字：替身把页面的 <title> 放在这里
    private static string Page(Form f) { return (string)f.Invoke((Func<string>)(() => All(f).OfType<Label>().Select(l => l.Text).FirstOrDefault())); }

    /// <summary>
    /// First throws when no button has that text, failing the test.
    /// </summary>
    private static void Click(Form f, string text) { f.Invoke((Action)(() => All(f).OfType<Button>().First(b => b.Text == text).PerformClick())); }

    [Fact]
    public void SameSiteLinksStayInTheWindowOtherSitesDoNot()
    {
        var w = Start("/name:测试窗口", "/data:" + Site.TempDir());
        Assert.Equal("测试窗口", w.Text);
        // Clicking the foreign link must change nothing; the next click proves the window still
        // works.
        Click(w, "别家");
        Click(w, "同站");
        Site.Until(() => Page(w) == "第二页");
        // Zero requests means the foreign link was stopped before any fetch.
        Assert.Equal(0, other.Requests);
        Click(w, "关闭");
        Ended();
    }

    [Fact]
    public void NewWindowsOpenForTheSameSiteAndCloseOneByOne()
    {
        var first = Start("/data:" + Site.TempDir());
        Click(first, "同站新窗口");
        Site.Until(() => Open<MainWindow>().Count == 2);
        var second = Open<MainWindow>().Single(f => f != first);
        Site.Until(() => Page(second) == "第二页");
        // A _blank link to a foreign site must open no second-site window; the count check below
        // confirms it.
        Click(first, "别家新窗口");
        Click(first, "同站");
        Site.Until(() => Page(first) == "第二页");
        Assert.Equal(2, Open<MainWindow>().Count);
        Assert.Equal(0, other.Requests);
        Click(second, "关闭");
        Site.Until(() => Open<MainWindow>().Count == 1);
        Assert.Same(first, Open<MainWindow>()[0]);
        // Main keeps running while any window remains open.
        Assert.False(main.IsCompleted);
        Click(first, "关闭");
        Ended();
    }

    [Fact]
    public void ImportantUpdateNoticeReopensEveryWindow()
    {
        site.Manifest(3, "q.exe", "important=1\nmessage=报价单改版\n");
        // Holds the manifest so the second window exists before the notice appears.
        site.ManifestReady.Reset();
        string data = Site.TempDir();
        Click(Start("/id:quote", "/data:" + data), "同站新窗口");
        Site.Until(() => Open<MainWindow>().Count == 2);
        site.ManifestReady.Set();
        Site.Until(() => Open<UpdateNotice>().Count == 1);
        var notice = Open<UpdateNotice>()[0];
        // The notice's only Label must carry the manifest's message text.
        Assert.Contains("报价单改版", (string)notice.Invoke((Func<string>)(() => All(notice).OfType<Label>().Single().Text)));
        Click(notice, "现在重开");
        Ended();
        // Reopening passes /reopen after the quiet install flags.
        Assert.StartsWith("/quiet /wait /reopen", Site.InstallerArgs(data));
    }
}
