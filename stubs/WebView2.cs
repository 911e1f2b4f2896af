// A stand-in for the Microsoft Edge WebView2 control, which needs Windows and the Edge runtime.
// It has no renderer: it takes the page's requests on http://127.0.0.1:PORT/ (PORT from
// WEBVIEW2_STANDIN_PORT, a free port when unset), hands each one to WebResourceRequested on the
// control's UI thread as a request on the filter's origin, and writes back the response. The
// control shows the loopback address of the page, so a browser there sees what the window would.
using System;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text.RegularExpressions;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

namespace Microsoft.Web.WebView2.Core {

public enum CoreWebView2WebResourceContext { All }

public class WebView2RuntimeNotFoundException : Exception { }

public class CoreWebView2Settings {
    public bool AreDevToolsEnabled { get; set; }
    public bool IsStatusBarEnabled { get; set; }
    public bool AreDefaultContextMenusEnabled { get; set; }
}

public class CoreWebView2Environment {
    /// <summary>
    /// Both folders are ignored and the task is already complete, so this stub never throws
    /// WebView2RuntimeNotFoundException, unlike the real CreateAsync, which looks for the Edge
    /// runtime and fails without it.
    /// </summary>
    public static Task<CoreWebView2Environment> CreateAsync(string browserExecutableFolder, string userDataFolder) {
        return Task.FromResult(new CoreWebView2Environment());
    }

    public CoreWebView2WebResourceResponse CreateWebResourceResponse(Stream content, int statusCode, string reasonPhrase, string headers) {
        return new CoreWebView2WebResourceResponse { Content = content, StatusCode = statusCode, ReasonPhrase = reasonPhrase, Headers = headers };
    }
}

public class CoreWebView2WebResourceRequest {
    public string Uri { get; internal set; }
    public string Method { get; internal set; }
    public Stream Content { get; internal set; }
}

public class CoreWebView2WebResourceResponse {
    internal Stream Content;
    internal int StatusCode;
    internal string ReasonPhrase, Headers;
}

public class CoreWebView2Deferral {
    internal readonly ManualResetEvent Done = new ManualResetEvent(false);
    public void Complete() { Done.Set(); }
}

public class CoreWebView2WebResourceRequestedEventArgs : EventArgs {
    internal CoreWebView2Deferral Deferral;
    public CoreWebView2WebResourceRequest Request { get; internal set; }
    public CoreWebView2WebResourceResponse Response { get; set; }
    public CoreWebView2Deferral GetDeferral() { return Deferral = new CoreWebView2Deferral(); }
}

public class CoreWebView2NewWindowRequestedEventArgs : EventArgs {
    public bool Handled { get; set; }
    public string Uri { get; internal set; }
}

public class CoreWebView2 {
    readonly Control control;
    readonly HttpListener listener = new HttpListener();
    readonly string local;
    string origin;

    internal CoreWebView2(Control control, CoreWebView2Environment environment) {
        this.control = control;
        Environment = environment;
        string port = System.Environment.GetEnvironmentVariable("WEBVIEW2_STANDIN_PORT");
        if (string.IsNullOrEmpty(port)) {
            var free = new TcpListener(IPAddress.Loopback, 0);
            free.Start();
            port = ((IPEndPoint)free.LocalEndpoint).Port.ToString();
            free.Stop();
        }
        local = "http://127.0.0.1:" + port + "/";
        listener.Prefixes.Add(local);
        listener.Start();
        new Thread(() => {
            try { while (true) { HttpListenerContext c = listener.GetContext(); ThreadPool.QueueUserWorkItem(_ => Answer(c)); } }
            catch (Exception) { }
        }) { IsBackground = true }.Start();
    }

    public CoreWebView2Environment Environment { get; }
    public CoreWebView2Settings Settings { get; } = new CoreWebView2Settings();
    public string DocumentTitle { get; private set; }
    public event EventHandler<CoreWebView2WebResourceRequestedEventArgs> WebResourceRequested;
    public event EventHandler<object> DocumentTitleChanged;
    /// <summary>
    /// This stub never raises this event, unlike the real control, which raises it when the page
    /// asks to open a new window.
    /// </summary>
    public event EventHandler<CoreWebView2NewWindowRequestedEventArgs> NewWindowRequested;

    /// <summary>
    /// The context is ignored and each call replaces the single origin kept, whereas the real
    /// control keeps every filter added.
    /// </summary>
    public void AddWebResourceRequestedFilter(string uri, CoreWebView2WebResourceContext context) {
        origin = uri.Substring(0, uri.IndexOf('*'));
    }

    // Shows the page's loopback address, then requests the page as a browser would and takes its
    // <title>.
    public void Navigate(string uri) {
        string address = local + uri.Substring(origin.Length);
        control.Text = address;
        ThreadPool.QueueUserWorkItem(_ => {
            string page;
            try { using (var web = new WebClient { Proxy = null }) page = web.DownloadString(address); }
            catch (Exception) { return; }
            Match title = Regex.Match(page, "<title>(.*?)</title>", RegexOptions.Singleline | RegexOptions.IgnoreCase);
            if (!title.Success) return;
            control.BeginInvoke((MethodInvoker)(() => {
                DocumentTitle = WebUtility.HtmlDecode(title.Groups[1].Value.Trim());
                DocumentTitleChanged?.Invoke(this, null);
            }));
        });
    }

    internal void Stop() { listener.Close(); }

    void Answer(HttpListenerContext c) {
        try {
            var body = new MemoryStream();
            c.Request.InputStream.CopyTo(body);
            body.Position = 0;
            var e = new CoreWebView2WebResourceRequestedEventArgs {
                Request = new CoreWebView2WebResourceRequest {
                    Uri = origin + c.Request.RawUrl.Substring(1), Method = c.Request.HttpMethod, Content = body.Length > 0 ? body : null
                }
            };
            control.Invoke((MethodInvoker)(() => WebResourceRequested?.Invoke(this, e)));
            e.Deferral?.Done.WaitOne();
            CoreWebView2WebResourceResponse r = e.Response;
            // A request that no handler answered gets 404 here, whereas the real control would
            // load it from the network as usual.
            if (r == null) { c.Response.StatusCode = 404; return; }
            c.Response.StatusCode = r.StatusCode;
            c.Response.StatusDescription = r.ReasonPhrase;
            foreach (string line in r.Headers.Split(new[] { "\r\n" }, StringSplitOptions.RemoveEmptyEntries)) {
                int at = line.IndexOf(':');
                c.Response.AddHeader(line.Substring(0, at).Trim(), line.Substring(at + 1).Trim());
            }
            r.Content.CopyTo(c.Response.OutputStream);
        } catch (Exception) {
            c.Response.StatusCode = 500;
        } finally {
            c.Response.Close();
        }
    }
}

}

namespace Microsoft.Web.WebView2.WinForms {

using Microsoft.Web.WebView2.Core;

public class WebView2 : Control {
    public System.Drawing.Color DefaultBackgroundColor { get => BackColor; set => BackColor = value; }
    public CoreWebView2 CoreWebView2 { get; private set; }

    public Task EnsureCoreWebView2Async(CoreWebView2Environment environment) {
        CoreWebView2 = CoreWebView2 ?? new CoreWebView2(this, environment);
        return Task.CompletedTask;
    }

    // The address is drawn in place of the page.
    protected override void OnTextChanged(EventArgs e) { base.OnTextChanged(e); Invalidate(); }

    protected override void OnPaint(PaintEventArgs e) {
        TextRenderer.DrawText(e.Graphics, Text, Font, ClientRectangle, System.Drawing.Color.White);
    }

    protected override void Dispose(bool disposing) {
        if (disposing) CoreWebView2?.Stop();
        base.Dispose(disposing);
    }
}

}
