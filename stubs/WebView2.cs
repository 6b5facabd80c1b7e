// A plain stand-in for Edge WebView2, a renderer this machine lacks, with only the members that
// HostForm calls. A page shows as its HTML text, with its target="_blank" links beneath it.
using System;
using System.IO;
using System.Net.Http;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core
{
    public sealed class CoreWebView2Environment
    {
        // Edge fails to start when it cannot create the user data folder, and so does this.
        public static Task<CoreWebView2Environment> CreateAsync(string? browserExecutableFolder, string? userDataFolder)
        {
            if (userDataFolder != null) Directory.CreateDirectory(userDataFolder);
            // browserExecutableFolder is ignored here, while the real CreateAsync looks for the
            // WebView2 runtime in that folder when one is given.
            return Task.FromResult(new CoreWebView2Environment());
        }
    }

    public sealed class CoreWebView2
    {
        static readonly HttpClient Http = new HttpClient();
        readonly WinForms.WebView2 _view;

        internal CoreWebView2(WinForms.WebView2 view) => _view = view;

        public event EventHandler<CoreWebView2NewWindowRequestedEventArgs>? NewWindowRequested;
        public event EventHandler<CoreWebView2NavigationCompletedEventArgs>? NavigationCompleted;

        public async void Navigate(string uri)
        {
            bool ok;
            try
            {
                using var r = await Http.GetAsync(uri);
                _view.Show(await r.Content.ReadAsStringAsync(), new Uri(uri));
                ok = r.IsSuccessStatusCode;
            }
            catch (Exception ex)
            {
                _view.Show(ex.Message, new Uri("about:blank"));
                ok = false;
            }
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(ok));
        }

        public void NavigateToString(string html)
        {
            _view.Show(html, new Uri("about:blank"));
            NavigationCompleted?.Invoke(this, new CoreWebView2NavigationCompletedEventArgs(true));
        }

        internal void RequestNewWindow(string uri) =>
            NewWindowRequested?.Invoke(this, new CoreWebView2NewWindowRequestedEventArgs(uri));
    }

    public sealed class CoreWebView2NavigationCompletedEventArgs : EventArgs
    {
        internal CoreWebView2NavigationCompletedEventArgs(bool isSuccess) => IsSuccess = isSuccess;

        public bool IsSuccess { get; }
    }

    public sealed class CoreWebView2NewWindowRequestedEventArgs : EventArgs
    {
        internal CoreWebView2NewWindowRequestedEventArgs(string uri) => Uri = uri;

        public string Uri { get; }
        public bool Handled { get; set; }
    }
}

namespace Microsoft.Web.WebView2.WinForms
{
    using Microsoft.Web.WebView2.Core;

    public class WebView2 : Control
    {
        readonly TextBox _text = new TextBox { Multiline = true, ReadOnly = true, ScrollBars = ScrollBars.Vertical, Dock = DockStyle.Fill };

        public WebView2() => Controls.Add(_text);

        public CoreWebView2 CoreWebView2 { get; private set; } = null!;

        public Task EnsureCoreWebView2Async(CoreWebView2Environment? environment)
        {
            // The environment argument is ignored and the call completes at once, unlike the real
            // control, which starts its browser process asynchronously with that environment's
            // settings.
            CoreWebView2 ??= new CoreWebView2(this);
            return Task.CompletedTask;
        }

        internal void Show(string html, Uri source)
        {
            while (Controls.Count > 1) Controls[1].Dispose();
            _text.Text = html;
            foreach (Match a in Regex.Matches(html, "<a\\b[^>]*>", RegexOptions.IgnoreCase))
            {
                var href = Regex.Match(a.Value, "href=\"([^\"]*)\"", RegexOptions.IgnoreCase);
                if (!href.Success || a.Value.IndexOf("target=\"_blank\"", StringComparison.OrdinalIgnoreCase) < 0) continue;
                var uri = new Uri(source, href.Groups[1].Value).AbsoluteUri;
                var link = new LinkLabel { Text = uri, Dock = DockStyle.Bottom };
                link.LinkClicked += (s, e) => CoreWebView2.RequestNewWindow(uri);
                Controls.Add(link);
            }
            PerformLayout();
        }
    }
}
