/*
 * Runs a single-instance desktop window that hosts a web app inside an embedded WebView2 browser.
 * Main claims a named mutex; if another instance already holds it, Main restores and focuses the
 * first "DalvoNix" process that has a main window, then exits. HostForm's Load handler creates the
 * browser environment, retrying across several user-data folders. GoToAppAsync then probes the
 * cloud address every round and the local address from the second round, and navigates to
 * whichever answers first. If navigation to the chosen address fails, NavigationCompleted uses
 * _pendingUrl to start the probe again.
 */
using System;
using System.IO;
using System.Management;
using System.Net.Http;
using System.Runtime.InteropServices;
using System.Diagnostics;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;

static class Program
{
    [DllImport("user32.dll")]
    static extern bool SetForegroundWindow(IntPtr hWnd);

    [DllImport("user32.dll")]
    static extern bool ShowWindow(IntPtr hWnd, int nCmdShow);

    [STAThread]
    static void Main()
    {
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);

        bool createdNew;
        // The using declaration holds the mutex until Main returns; createdNew is false when
        // another process already owns the name.
        using var mutex = new Mutex(true, "JalneTra.HostWindow", out createdNew);
        if (!createdNew)
        {
            foreach (var p in Process.GetProcessesByName("DalvoNix"))
            {
                if (p.MainWindowHandle != IntPtr.Zero)
                {
                    ShowWindow(p.MainWindowHandle, 9); // SW_RESTORE
                    SetForegroundWindow(p.MainWindowHandle);
                    break;
                }
            }
            return;
        }
        Application.Run(new HostForm());
    }
}

sealed class HostForm : Form
{
    const string CloudUrl = "https://jalnetra.com";
    const string LocalUrl = "http://127.0.0.1:3100";

    string _appUrl = CloudUrl;
    readonly WebView2 _web;
    readonly HttpClient _http;
    string? _pendingUrl;
    string? _splashHtml;

    public HostForm()
    {
        Text = "JalneTra";
        var wa = Screen.PrimaryScreen.WorkingArea;
        // Clamped to the working area less 60 pixels: a 1920-wide area gives min(1440, max(1024,
        // 1860)) = 1440, and a 1000-wide area gives 1024.
        Width = Math.Min(1440, Math.Max(1024, wa.Width - 60));
        Height = Math.Min(900, Math.Max(640, wa.Height - 60));
        MinimumSize = new System.Drawing.Size(640, 500);
        StartPosition = FormStartPosition.CenterScreen;
        // A missing or unreadable icon file is ignored, and the default icon stays.
        try { Icon = new System.Drawing.Icon(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico")); } catch { }

        _web = new WebView2 { Dock = DockStyle.Fill };
        _http = new HttpClient { Timeout = TimeSpan.FromSeconds(4) };
        Controls.Add(_web);

        Load += async (s, e) => await StartAsync();
        // Closing the form ends the application's message loop.
        FormClosed += (s, e) => Application.Exit();
    }

    async Task StartAsync()
    {
        var appData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "JalneTra");
        // Folders are tried in order; the last one carries a tick-count suffix, so it is a fresh
        // path on most runs.
        var folders = new[]
        {
            Path.Combine(appData, "webview"),
            Path.Combine(appData, "webview-alt"),
            Path.Combine(appData, "webview-" + Environment.TickCount.ToString("x")),
        };
        Exception? lastError = null;
        bool ok = false;
        foreach (var userData in folders)
        {
            // Each folder gets up to three attempts, 1.2 seconds apart. After each failure,
            // matching WebView2 processes are killed before the retry.
            for (int attempt = 0; attempt < 3 && !ok; attempt++)
            {
                try
                {
                    var env = await CoreWebView2Environment.CreateAsync(null, userData);
                    await _web.EnsureCoreWebView2Async(env);
                    ok = true;
                }
                catch (Exception ex)
                {
                    lastError = ex;
                    KillStaleWebViews(appData);
                }
                if (!ok) await Task.Delay(1200);
            }
            if (ok) break;
        }
        // Reached only after all nine attempts have failed.
        if (!ok)
        {
            MessageBox.Show("JalneTra could not open its window.\n\n" + (lastError?.Message ?? "Unknown error"),
                "JalneTra", MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }

        _web.CoreWebView2.NewWindowRequested += (s, e) =>
        {
            // Marking the request handled stops a new window from opening. Same-origin app URLs
            // load in this view, other http or https links open through the shell, and other
            // schemes are dropped.
            e.Handled = true;
            var u = e.Uri;
            if (!Uri.TryCreate(u, UriKind.Absolute, out var target)) return;
            if (IsAppUri(target, CloudUrl) || IsAppUri(target, LocalUrl))
                _web.CoreWebView2.Navigate(u);
            else if (target.Scheme == Uri.UriSchemeHttp || target.Scheme == Uri.UriSchemeHttps)
                try { Process.Start(new ProcessStartInfo(target.AbsoluteUri) { UseShellExecute = true }); } catch { }
        };

        _web.CoreWebView2.NavigationCompleted += async (s, e) =>
        {
            // Only a failed navigation to the chosen app URL triggers a retry, so failures of the
            // splash page or of in-app links are ignored. Clearing _pendingUrl before the delay
            // means a second failure event cannot start a parallel retry.
            if (e.IsSuccess) { _pendingUrl = null; return; }
            if (_pendingUrl != _appUrl) return;
            _pendingUrl = null;
            await Task.Delay(750);
            await GoToAppAsync();
        };

        var loading = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "loading.html");
        if (File.Exists(loading)) _splashHtml = File.ReadAllText(loading);

        await GoToAppAsync();
    }

    /// <summary>
    /// Compares only scheme, host and port, ignoring case, so any path on that origin matches.
    /// </summary>
    static bool IsAppUri(Uri target, string baseUrl) =>
        Uri.Compare(target, new Uri(baseUrl), UriComponents.SchemeAndServer,
            UriFormat.Unescaped, StringComparison.OrdinalIgnoreCase) == 0;

    static void KillStaleWebViews(string appData)
    {
        try
        {
            using var s = new ManagementObjectSearcher(
                "SELECT ProcessId, CommandLine FROM Win32_Process WHERE Name = 'msedgewebview2.exe'");
            foreach (ManagementBaseObject o in s.Get())
            {
                var cl = o["CommandLine"] as string;
                if (cl == null) continue;
                // A process is killed if its command line contains the app-data path, the app
                // name, or the third marker.
                if (cl.IndexOf(appData, StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cl.IndexOf("JalneTra", StringComparison.OrdinalIgnoreCase) >= 0 ||
                    cl.IndexOf("LAWNSE~", StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    try { Process.GetProcessById(Convert.ToInt32(o["ProcessId"])).Kill(); } catch { }
                }
            }
        }
        catch { }
    }

    async Task GoToAppAsync()
    {
        // Keep the local spinner visible while we decide.
        if (_splashHtml != null)
            _web.CoreWebView2.NavigateToString(_splashHtml);

        // Round 1 probes only the cloud. From round 2 the local probe also runs, but the cloud is
        // still checked first and wins when both answer.
        int i = 0;
        while (true)
        {
            var cloud = AnswersAsync(CloudUrl);
            var local = i > 0 ? AnswersAsync(LocalUrl) : Task.FromResult(false);
            if (await cloud) { _appUrl = CloudUrl; break; }
            i++;
            if (i >= 2 && await local) { _appUrl = LocalUrl; break; }
            await Task.Delay(300);
        }
        // Set before Navigate so that NavigationCompleted can recognise a failure of this
        // navigation.
        _pendingUrl = _appUrl;
        _web.CoreWebView2.Navigate(_appUrl);
    }

    async Task<bool> AnswersAsync(string baseUrl)
    {
        try
        {
            // Any status below 500 counts as answering, 404 included. Timeouts (the client allows
            // 4 seconds) and connection errors count as not answering.
            var r = await _http.GetAsync(baseUrl + "/");
            return (int)r.StatusCode < 500;
        }
        catch { return false; }
    }
}
