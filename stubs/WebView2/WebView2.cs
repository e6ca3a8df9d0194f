// WebView2 和 Edge WebView2 运行时的替身：非 Windows 上没有这个运行时。
// 只有 AldarexWindow.cs 用到的类型和成员；网页用 HTTP 取来，只显示 <title> 和每个 <a href> 链接（一个按钮）。
using System;
using System.Drawing;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;

namespace Microsoft.Web.WebView2.Core
{
    public class WebView2RuntimeNotFoundException : Exception { }

    public class CoreWebView2EnvironmentOptions
    {
        public string Language { get; set; }
    }

    public class CoreWebView2Environment
    {
        /// <summary>
        /// Empty here; the real method sets the folder from which WebView2Loader.dll is loaded.
        /// </summary>
        public static void SetLoaderDllFolderPath(string folderPath) { }
        /// <summary>
        /// Always gives this fixed string; the real method reports the installed runtime's version.
        /// </summary>
        public static string GetAvailableBrowserVersionString(string browserExecutableFolder) { return "0.0.0.0-stub"; }

        public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder, CoreWebView2EnvironmentOptions options)
        {
            // Only creates the user data folder; the browser folder and the options, Language
            // included, are ignored.
            Directory.CreateDirectory(userDataFolder);
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public class CoreWebView2Settings
    {
        public bool IsPasswordAutosaveEnabled { get; set; } = true;
        public bool IsGeneralAutofillEnabled { get; set; } = true;
        public bool AreDevToolsEnabled { get; set; } = true;
        public bool IsStatusBarEnabled { get; set; } = true;
    }

    public class CoreWebView2NavigationStartingEventArgs : EventArgs
    {
        public string Uri { get; internal set; }
        public bool Cancel { get; set; }
    }

    public class CoreWebView2Deferral
    {
        internal Action Done;
        public void Complete() { Done(); }
    }

    public class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal Action Done;
        internal CoreWebView2Deferral Deferral;
        public string Uri { get; internal set; }
        public bool Handled { get; set; }
        public CoreWebView2 NewWindow { get; set; }
        public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral { Done = Done }; }
    }

    public class CoreWebView2
    {
        private static readonly HttpClient http = new HttpClient();
        private readonly Control view;

        internal CoreWebView2(Control view) { this.view = view; }

        public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
        public event EventHandler<CoreWebView2NavigationStartingEventArgs> NavigationStarting;
        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;
        public event EventHandler<object> WindowCloseRequested;

        public void Navigate(string uri)
        {
            var e = new CoreWebView2NavigationStartingEventArgs { Uri = uri };
            NavigationStarting?.Invoke(this, e);
            if (e.Cancel) return;
            var page = new Uri(uri);
            http.GetStringAsync(page).ContinueWith(t => view.BeginInvoke((Action)delegate
            {
                Show(page, t.IsFaulted ? "<title>" + t.Exception.GetBaseException().Message + "</title>" : t.Result);
            }));
        }

        // 页面 = 标题 + 每个链接一个按钮
        private void Show(Uri page, string html)
        {
            var p = new FlowLayoutPanel { Dock = DockStyle.Fill, FlowDirection = FlowDirection.TopDown, Padding = new Padding(24) };
            var title = Regex.Match(html, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            p.Controls.Add(new Label { Text = title.Groups[1].Value.Trim(), AutoSize = true, Font = new Font(view.Font.FontFamily, 16F) });
            foreach (Match a in Regex.Matches(html, "<a\\s([^>]*)>(.*?)</a>", RegexOptions.Singleline | RegexOptions.IgnoreCase))
            {
                string href = Attr(a.Groups[1].Value, "href"), target = Attr(a.Groups[1].Value, "target");
                var b = new Button { Text = a.Groups[2].Value.Trim(), AutoSize = true };
                b.Click += delegate { Click(page, href, target); };
                p.Controls.Add(b);
            }
            while (view.Controls.Count > 0) view.Controls[0].Dispose(); // 换页：旧页面整个丢掉
            view.Controls.Add(p);
        }

        private static string Attr(string attrs, string name)
        {
            return Regex.Match(attrs, name + "\\s*=\\s*\"([^\"]*)\"", RegexOptions.IgnoreCase).Groups[1].Value;
        }

        private void Click(Uri page, string href, string target)
        {
            if (href == "javascript:window.close()") { WindowCloseRequested?.Invoke(this, null); return; }
            string to = new Uri(page, href).AbsoluteUri;
            if (target != "_blank") { Navigate(to); return; }
            var e = new CoreWebView2NewWindowRequestedEventArgs { Uri = to };
            e.Done = delegate { if (!e.Handled && e.NewWindow != null) e.NewWindow.Navigate(to); };
            NewWindowRequested?.Invoke(this, e);
            if (e.Deferral == null) e.Done(); // 没有要 deferral 就当场放行
        }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    public class WebView2 : Control
    {
        public CoreWebView2 CoreWebView2 { get; private set; }
        public Color DefaultBackgroundColor { get { return BackColor; } set { BackColor = value; } }

        public Task EnsureCoreWebView2Async(CoreWebView2Environment environment)
        {
            // The environment is ignored and a completed task is returned at once, unlike the real
            // method, which creates the browser process from that environment.
            if (CoreWebView2 == null) CoreWebView2 = new CoreWebView2(this);
            return Task.FromResult(0);
        }
    }
}
