using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Reflection;
using System.Text;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;
using Xunit;

// Each test starts a real HostForm with Application.Run, with the local server on 127.0.0.1:3100
// served here. The cloud does not answer on this machine.
public sealed class HostFormTests : IDisposable
{
    const string Links = "<a href=\"/next\" target=\"_blank\"></a><a href=\"/missing\" target=\"_blank\"></a>" +
        "<a href=\"https://example.com/\" target=\"_blank\"></a><a href=\"mailto:a@example.com\" target=\"_blank\"></a>";

    static readonly HttpListener Server = new HttpListener();
    static readonly BlockingCollection<HostFormTests> Starts = new BlockingCollection<HostFormTests>();
    static HostFormTests? _current;
    readonly List<string> _requests = new List<string>();
    readonly ManualResetEventSlim _ended = new ManualResetEventSlim();
    readonly string _data = Path.Combine(Path.GetTempPath(), "jalnetra-" + Guid.NewGuid().ToString("N"));
    Func<int, string, int> _status = (n, path) => 200;
    HostForm? _form;

    // Under Mono, LocalApplicationData is $XDG_DATA_HOME, so each test gets fresh profile folders.
    public HostFormTests() => Environment.SetEnvironmentVariable("XDG_DATA_HOME", _data);

    public void Dispose()
    {
        _form?.Invoke(new Action(_form.Close));
        _ended.Wait();
        if (Directory.Exists(_data)) Directory.Delete(_data, true);
    }

    // One server serves all the tests, each page naming its path and status. The current test chooses
    // the status from the request's number, counting from 1, and its path.
    static HostFormTests()
    {
        Server.Prefixes.Add("http://127.0.0.1:3100/");
        Server.Start();
        Task.Run(() =>
        {
            while (true)
            {
                var c = Server.GetContext();
                var t = _current!;
                var path = c.Request.Url.AbsolutePath;
                int n;
                lock (t._requests) { t._requests.Add(path); n = t._requests.Count; }
                c.Response.StatusCode = t._status(n, path);
                var body = Encoding.UTF8.GetBytes($"<h1>{path} {c.Response.StatusCode}</h1>{Links}");
                c.Response.OutputStream.Write(body, 0, body.Length);
                c.Response.Close();
            }
        });
        // Mono's WinForms posts every await's continuation to the first thread that used it, so all
        // the windows run, one after another, on one STA thread. DoEvents takes the quit message that
        // the last window's Application.Exit left behind.
        var ui = new Thread(() =>
        {
            foreach (var t in Starts.GetConsumingEnumerable())
            {
                Application.DoEvents();
                Application.Run(t._form = new HostForm());
                t._ended.Set();
            }
        });
        ui.SetApartmentState(ApartmentState.STA);
        ui.IsBackground = true;
        ui.Start();
    }

    void Start(Func<int, string, int>? status = null)
    {
        _status = status ?? _status;
        _current = this;
        Starts.Add(this);
    }

    string Shown() => _form is { IsHandleCreated: true } f
        ? (string)f.Invoke(new Func<string>(() => f.Controls[0].Controls[0].Text)) : "";

    int Requests(string path)
    {
        lock (_requests) return _requests.Count(p => p == path);
    }

    void WaitFor(string text)
    {
        for (int i = 0; i < 300 && !Shown().Contains(text); i++) Thread.Sleep(50);
        Assert.Contains(text, Shown());
    }

    void Click(string uri) => _form!.Invoke(new Action(() =>
    {
        var link = _form.Controls[0].Controls.OfType<LinkLabel>().Single(l => l.Text == uri);
        typeof(LinkLabel).GetMethod("OnLinkClicked", BindingFlags.NonPublic | BindingFlags.Instance)!
            .Invoke(link, new object[] { new LinkLabelLinkClickedEventArgs(link.Links[0]) });
    }));

    [Fact]
    public void StartShowsTheSplashThenTheLocalServer()
    {
        Start();
        WaitFor("Loading");
        WaitFor("<h1>/ 200</h1>");
    }

    [Fact]
    public void AppLinksOpenInTheViewAndOtherLinksLeaveIt()
    {
        Start();
        WaitFor("<h1>/ 200</h1>");
        Click("https://example.com/");
        Click("mailto:a@example.com");
        Thread.Sleep(500);
        Assert.Contains("<h1>/ 200</h1>", Shown());
        Click("http://127.0.0.1:3100/next");
        WaitFor("<h1>/next 200</h1>");
    }

    [Fact]
    public void AProfileFolderThatCannotBeMadeIsPassedOver()
    {
        var appData = Path.Combine(_data, "JalneTra");
        Directory.CreateDirectory(appData);
        File.WriteAllText(Path.Combine(appData, "webview"), "");
        Start();
        WaitFor("<h1>/ 200</h1>");
        Assert.Equal(new[] { "webview", "webview-alt" },
            Directory.GetFileSystemEntries(appData).Select(Path.GetFileName).OrderBy(p => p));
    }

    [Fact]
    public void AFailedLoadOfTheAppDecidesAgain()
    {
        // The first request is the reachability check, the second the navigation to the app.
        Start((n, path) => n == 2 ? 404 : 200);
        WaitFor("<h1>/ 200</h1>");
        Assert.Equal(4, Requests("/"));
    }

    [Fact]
    public void AFailedLaterPageStartsNoNewDecision()
    {
        Start((n, path) => path == "/missing" ? 404 : 200);
        WaitFor("<h1>/ 200</h1>");
        Click("http://127.0.0.1:3100/missing");
        WaitFor("<h1>/missing 404</h1>");
        Thread.Sleep(1500);
        Assert.Contains("<h1>/missing 404</h1>", Shown());
        Assert.Equal(2, Requests("/"));
    }
}
