/*
 * Hosts a local web dashboard in a WinForms window through WebView2, serving every request under
 * one virtual https origin from local code instead of the network. Main reads command-line options
 * and either signals an already running copy to stop or open, or takes a per-instance named mutex
 * and runs a Resident form. Host is the window itself: OnLoad sets up WebView2, and then OnRequest
 * answers each request. Paths under /api/ return JSON from update helpers, a data-folder listing,
 * a hashed machine id or a stored rules file, and any other path maps to a static file under the
 * web folder through SafeJoin.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.Web.WebView2.Core;
using Microsoft.Web.WebView2.WinForms;
using Microsoft.Win32;

namespace SokanDashboard {

public class Host : Form {
    /// <summary>
    /// Requests to this host never leave the process: the filter in OnLoad matches Origin plus a
    /// wildcard and sends each one to OnRequest.
    /// </summary>
    const string Origin = "https://sokan.dashboard/";
    readonly string dataDir;
    readonly string webDir;
    readonly WebView2 view = new WebView2();
    /// <summary>
    /// The page to show, relative to Origin, and whether the WebView2 core is ready; Go only stores
    /// the route until ready is set, and OnLoad then navigates to whatever was stored.
    /// </summary>
    string route;
    bool ready;

    public Host(string dataDir, string webDir, string route) {
        this.dataDir = dataDir;
        this.webDir = webDir;
        // A null route falls back to index.html, the same default Go uses.
        this.route = route ?? "index.html";
        Text = "Fanoos";
        Width = 1440;
        Height = 900;
        StartPosition = FormStartPosition.CenterScreen;
        BackColor = System.Drawing.ColorTranslator.FromHtml("#121025");
        // A missing or unreadable icon file is ignored and the form keeps its default icon.
        try {
            string ico = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "app.ico");
            if (File.Exists(ico)) Icon = new System.Drawing.Icon(ico);
        } catch (Exception) { }
        view.Dock = DockStyle.Fill;
        // Same color as the form's BackColor, so the area looks the same before the first page
        // renders.
        view.DefaultBackgroundColor = System.Drawing.ColorTranslator.FromHtml("#121025");
        Controls.Add(view);
        Load += OnLoad;
    }

    /// <summary>
    /// async void because it is an event handler, so every failure during setup is caught here. The
    /// user data folder under local app data keeps the browser profile between runs.
    /// </summary>
    async void OnLoad(object sender, EventArgs e) {
        try {
            string udf = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SokanDashboard", "WebView2");
            CoreWebView2Environment env = await CoreWebView2Environment.CreateAsync(null, udf);
            await view.EnsureCoreWebView2Async(env);
        } catch (WebView2RuntimeNotFoundException) {
            AskForEngine();
            Close();
            return;
        } catch (Exception ex) {
            MessageBox.Show(this, "Fanoos could not start: " + ex.Message, "Fanoos",
                MessageBoxButtons.OK, MessageBoxIcon.Error);
            Close();
            return;
        }
        var core = view.CoreWebView2;
        core.Settings.AreDevToolsEnabled = true;
        core.Settings.IsStatusBarEnabled = false;
        core.Settings.AreDefaultContextMenusEnabled = true;
        core.AddWebResourceRequestedFilter(Origin + "*", CoreWebView2WebResourceContext.All);
        core.WebResourceRequested += OnRequest;
        core.DocumentTitleChanged += (s, a) => Text = core.DocumentTitle;
        // Handled is set first, so no popup ever opens inside the app; the address goes to the
        // shell's default handler, and a failed start is ignored.
        core.NewWindowRequested += (s, a) => {
            a.Handled = true;
            try { Process.Start(new ProcessStartInfo(a.Uri) { UseShellExecute = true }); }
            catch (Exception) { }
        };
        // Set before the first Navigate, so from here on Go navigates directly.
        ready = true;
        core.Navigate(Origin + Net(route));
    }

    void AskForEngine() {
        string note =
            "فانوس به موتور مرورگر اج نیاز داره که روی این ویندوز نصب نیست.\u200F\n" +
            "صفحه‌ی دانلودش الان باز بشه؟\u200F\n\n" +
            "Fanoos needs the Microsoft Edge WebView2 Runtime, which is not installed on this Windows. " +
            "Open its download page now?";
        if (MessageBox.Show(this, note, "Fanoos", MessageBoxButtons.YesNo, MessageBoxIcon.Warning) != DialogResult.Yes) return;
        try {
            Process.Start(new ProcessStartInfo("https://developer.microsoft.com/microsoft-edge/webview2/")
                { UseShellExecute = true });
        } catch (Exception) { }
    }

    /// <summary>
    /// Returns page unchanged unless SOKANDASH_NET is exactly "0" (an unset variable is null and
    /// passes through). Otherwise net=0 is added to the query, ahead of any fragment:
    /// "index.html#x" becomes "index.html?net=0#x" and "a.html?t=1" becomes "a.html?t=1&amp;net=0".
    /// </summary>
    static string Net(string page) {
        if (Environment.GetEnvironmentVariable("SOKANDASH_NET") != "0") return page;
        int at = page.IndexOf('#');
        string head = at < 0 ? page : page.Substring(0, at);
        string anchor = at < 0 ? "" : page.Substring(at);
        return head + (head.Contains("?") ? "&" : "?") + "net=0" + anchor;
    }

    public void Go(string page) { route = page ?? "index.html"; if (ready && view.CoreWebView2 != null) view.CoreWebView2.Navigate(Origin + Net(route)); }

    /// <summary>
    /// Each branch sets body, type and statusCode (200 unless changed), and one response with
    /// Cache-Control: no-store is built at the end. The path is unescaped before it is compared.
    /// </summary>
    void OnRequest(object sender, CoreWebView2WebResourceRequestedEventArgs e) {
        var uri = new Uri(e.Request.Uri);
        string path = Uri.UnescapeDataString(uri.AbsolutePath);
        byte[] body;
        string type;
        int statusCode = 200;
        if (path == "/api/update/manifest") {
            // The deferral keeps the request open while Updater.Manifest runs on the thread pool,
            // off the UI thread. The response is built back on the UI thread through BeginInvoke,
            // as CoreWebView2 objects require. A null result becomes 502 with body "unreachable".
            // Complete runs even if building the response throws, so the request cannot hang. The
            // early return skips the shared response at the end.
            var deferral = e.GetDeferral();
            ThreadPool.QueueUserWorkItem(_ => {
                byte[] got = Updater.Manifest();
                BeginInvoke((MethodInvoker)(() => {
                    try {
                        e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(
                            new MemoryStream(got ?? Encoding.UTF8.GetBytes("unreachable")), got == null ? 502 : 200,
                            got == null ? "Bad Gateway" : "OK", "Content-Type: application/json; charset=utf-8\r\nCache-Control: no-store");
                    } catch (Exception) { }
                    deferral.Complete();
                }));
            });
            return;
        }
        if (path == "/api/update/fetch" || path == "/api/update/state" || path == "/api/update/run") {
            // A POST to fetch passes the request body text to Updater.Fetch, and a POST to run
            // calls Updater.Run. Any other method, and the state path, get Updater.State. Each
            // string is returned as JSON.
            string state = path == "/api/update/fetch" && e.Request.Method == "POST" ? Updater.Fetch(ReadAll(e.Request.Content))
                : path == "/api/update/run" && e.Request.Method == "POST" ? Updater.Run()
                : Updater.State();
            body = Encoding.UTF8.GetBytes(state);
            type = "application/json; charset=utf-8";
        } else if (path == "/api/list") {
            body = Encoding.UTF8.GetBytes(ListJson());
            type = "application/json; charset=utf-8";
        } else if (path == "/api/machine") {
            string id = MachineId();
            // MachineId returns null when the registry value is absent or unreadable, and that
            // becomes a 404.
            if (id == null) { body = Encoding.UTF8.GetBytes("not found"); type = "text/plain"; statusCode = 404; }
            else {
                body = Encoding.UTF8.GetBytes("{\"machine\":\"" + id + "\"}");
                type = "application/json; charset=utf-8";
            }
        } else if (path == "/api/own") {
            string r = Own(e.Request.Method, e.Request.Content);
            // Own returns null only when a PUT failed, so that case gets 500 and {"ok":false}.
            if (r == null) { r = "{\"ok\":false}"; statusCode = 500; }
            body = Encoding.UTF8.GetBytes(r);
            type = "application/json; charset=utf-8";
        } else if (path == "/api/file") {
            // The name comes from ?name= in the query. A name SafeJoin rejects, a missing file and
            // a read that throws all end as the same 404.
            string name = QueryValue(uri.Query, "name");
            string full = SafeJoin(dataDir, name);
            byte[] file = null;
            if (full != null && File.Exists(full)) {
                try { file = ReadShared(full); }
                catch (Exception) { }
            }
            if (file != null) { body = file; type = "application/octet-stream"; }
            else { body = Encoding.UTF8.GetBytes("not found"); type = "text/plain"; statusCode = 404; }
        } else {
            // An empty path, the bare origin, maps to index.html. Static files are read with
            // File.ReadAllBytes, not the shared read used for data files.
            string rel = path.TrimStart('/');
            if (rel.Length == 0) rel = "index.html";
            string full = SafeJoin(webDir, rel);
            if (full != null && File.Exists(full)) {
                body = File.ReadAllBytes(full);
                type = TypeOf(full);
            } else { body = Encoding.UTF8.GetBytes("not found"); type = "text/plain"; statusCode = 404; }
        }
        // Only 200, 404 and 500 can reach this point, so these three reason phrases cover every
        // case.
        string reason = statusCode == 200 ? "OK" : statusCode == 500 ? "Internal Server Error" : "Not Found";
        e.Response = view.CoreWebView2.Environment.CreateWebResourceResponse(new MemoryStream(body),
            statusCode, reason, "Content-Type: " + type + "\r\nCache-Control: no-store");
    }

    /// <summary>
    /// A PUT stores the request body as the rules file, and any other method reads it back. A body
    /// over 1048576 bytes (1 MiB) is refused with null. A read returns the text "null" when the
    /// file is missing or on any error, which the page can still parse as JSON.
    /// </summary>
    static string Own(string method, Stream content) {
        string dir = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SokanDashboard", "own");
        string file = Path.Combine(dir, "prop-rules.json");
        try {
            if (method == "PUT" && content != null) {
                using (var buf = new MemoryStream()) {
                    content.CopyTo(buf);
                    if (buf.Length > 1048576) return null;
                    Directory.CreateDirectory(dir);
                    string tmp = file + ".tmp";
                    // Written to a .tmp file and then swapped in, so the rules file is replaced
                    // whole rather than left half written; File.Replace needs an existing
                    // destination, hence Move on the first save.
                    File.WriteAllBytes(tmp, buf.ToArray());
                    if (File.Exists(file)) File.Replace(tmp, file, null); else File.Move(tmp, file);
                }
                return "{\"ok\":true}";
            }
            return File.Exists(file) ? File.ReadAllText(file, Encoding.UTF8) : "null";
        } catch (Exception) { return method == "PUT" ? null : "null"; }
    }

    // HKLM\SOFTWARE\Microsoft\Cryptography\MachineGuid, hashed before it leaves this process.
    static string MachineId() {
        try {
            // The 64-bit registry view makes a 32-bit process read the same key as a 64-bit one.
            using (var lm = RegistryKey.OpenBaseKey(RegistryHive.LocalMachine, RegistryView.Registry64))
            using (var key = lm.OpenSubKey(@"SOFTWARE\Microsoft\Cryptography")) {
                string guid = key == null ? null : key.GetValue("MachineGuid") as string;
                if (string.IsNullOrEmpty(guid)) return null;
                using (SHA256 sha = SHA256.Create()) {
                    // Trimming and lowercasing make case or whitespace differences in the GUID
                    // give the same id, and the prefix makes the hash specific to this use.
                    // SHA-256 gives 32 bytes, so 64 hex characters.
                    byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes("sokan-dashboard|" + guid.Trim().ToLowerInvariant()));
                    var sb = new StringBuilder(64);
                    foreach (byte b in hash) sb.Append(b.ToString("x2"));
                    return sb.ToString();
                }
            }
        } catch (Exception) { return null; }
    }

    static string ReadAll(Stream content) {
        // A null stream reads as an empty string; the reader disposes the stream once it is read.
        if (content == null) return "";
        using (var reader = new StreamReader(content, Encoding.UTF8)) return reader.ReadToEnd();
    }

    // The terminal itself rewrites these two files, from MQL, while the window is up, and
    // File.ReadAllBytes refuses a file someone else has open: the one failure a reader has to expect
    static byte[] ReadShared(string full) {
        // Sharing ReadWrite and Delete lets the open succeed while another process holds the file
        // for writing or deletes it.
        using (var fs = new FileStream(full, FileMode.Open, FileAccess.Read, FileShare.ReadWrite | FileShare.Delete))
        using (var buf = new MemoryStream()) { fs.CopyTo(buf); return buf.ToArray(); }
    }

    /// <summary>
    /// The first pair whose raw key matches wins, and pairs with no '=' or an empty key are
    /// skipped. '+' becomes a space before unescaping, as in form encoding: "?name=a+b%2Fc" gives
    /// "a b/c".
    /// </summary>
    static string QueryValue(string query, string key) {
        if (string.IsNullOrEmpty(query)) return null;
        string q = query.TrimStart('?');
        foreach (string pair in q.Split('&')) {
            int eq = pair.IndexOf('=');
            if (eq > 0 && pair.Substring(0, eq) == key) return Uri.UnescapeDataString(pair.Substring(eq + 1).Replace('+', ' '));
        }
        return null;
    }

    // A join that refuses to leave its root: the name comes from the URL, so it is not to be trusted.
    static string SafeJoin(string root, string name) {
        // Rejects names over 400 characters, leading slashes, any colon (drive letters, streams),
        // NUL, and segments that are empty, "." or "..". For example "logs/x.csv" resolves to
        // root\logs\x.csv, while "a//b" and "../x" give null.
        if (string.IsNullOrEmpty(name) || name.Length > 400) return null;
        if (name.StartsWith("/") || name.StartsWith("\\") || name.Contains(":") || name.Contains("\0")) return null;
        string[] parts = name.Split(new[] { '/', '\\' });
        foreach (string p in parts) if (p.Length == 0 || p == "." || p == "..") return null;
        string abs = Path.GetFullPath(root).TrimEnd(Path.DirectorySeparatorChar);
        string full = Path.GetFullPath(Path.Combine(abs, string.Join(Path.DirectorySeparatorChar.ToString(), parts)));
        // Compared with a trailing separator, so a sibling folder such as "web2" cannot pass as
        // being inside "web".
        return full.StartsWith(abs + Path.DirectorySeparatorChar, StringComparison.OrdinalIgnoreCase) ? full : null;
    }

    // Up to three levels deep. A folder that does not exist is the same "no data" as an empty one,
    // instead of an error the page then has to translate again.
    string ListJson() {
        // Produces {"files":[{"name":"sub/f.csv","size":12,"mtime":1700000000000},...]}. first is
        // shared by ref through the recursion, so commas fall only between entries.
        var sb = new StringBuilder("{\"files\":[");
        bool first = true;
        if (Directory.Exists(dataDir)) Walk(dataDir, "", 1, sb, ref first);
        sb.Append("]}");
        return sb.ToString();
    }

    /// <summary>
    /// level 1 is the data folder itself. Files are listed at levels 1 to 3, and folders inside a
    /// level-3 folder are not entered. Both lists are sorted ordinally, so the output order is
    /// stable. A folder that cannot be listed, or a file whose details fail, is skipped silently.
    /// Names use '/' whatever the OS separator, and mtime is milliseconds since the Unix epoch in
    /// UTC.
    /// </summary>
    static void Walk(string dir, string rel, int level, StringBuilder sb, ref bool first) {
        string[] files, dirs;
        try { files = Directory.GetFiles(dir); dirs = Directory.GetDirectories(dir); }
        catch (Exception) { return; }
        Array.Sort(files, StringComparer.Ordinal);
        Array.Sort(dirs, StringComparer.Ordinal);
        foreach (string f in files) {
            string name, entry;
            long size, mtime;
            try {
                var fi = new FileInfo(f);
                name = fi.Name;
                entry = rel.Length > 0 ? rel + "/" + name : name;
                size = fi.Length;
                mtime = (long)(fi.LastWriteTimeUtc - new DateTime(1970, 1, 1, 0, 0, 0, DateTimeKind.Utc)).TotalMilliseconds;
            } catch (Exception) { continue; }
            if (!first) sb.Append(',');
            first = false;
            sb.Append("{\"name\":\"").Append(Escape(entry)).Append("\",\"size\":").Append(size).Append(",\"mtime\":").Append(mtime).Append('}');
        }
        if (level >= 3) return;
        foreach (string d in dirs) {
            string name = Path.GetFileName(d);
            Walk(d, rel.Length > 0 ? rel + "/" + name : name, level + 1, sb, ref first);
        }
    }

    static string Escape(string s) {
        var sb = new StringBuilder();
        foreach (char c in s) {
            if (c == '"' || c == '\\') sb.Append('\\').Append(c);
            else if (c < 0x20) sb.Append("\\u").Append(((int)c).ToString("x4"));
            else sb.Append(c);
        }
        return sb.ToString();
    }

    static string TypeOf(string full) {
        // Matched on the lowercased extension, so ".HTML" works too; anything not listed is served
        // as application/octet-stream.
        switch (Path.GetExtension(full).ToLowerInvariant()) {
            case ".html": return "text/html; charset=utf-8";
            case ".mjs": case ".js": return "text/javascript; charset=utf-8";
            case ".css": return "text/css; charset=utf-8";
            case ".json": return "application/json; charset=utf-8";
            case ".svg": return "image/svg+xml";
            case ".png": return "image/png";
            case ".woff2": return "font/woff2";
            case ".ico": return "image/x-icon";
            default: return "application/octet-stream";
        }
    }

    static string Arg(string[] args, string name) {
        // Returns the value after the first occurrence of name; a name given as the last argument
        // has no value and yields null.
        for (int i = 0; i + 1 < args.Length; i++) if (args[i] == name) return args[i + 1];
        return null;
    }

    static bool Flag(string[] args, string name) => Array.IndexOf(args, name) >= 0;

    /// <summary>
    /// Signals the running copy's "-quit" or "-forget" event, then waits up to 15 seconds for its
    /// "-run" mutex, which it holds until exit, and releases the mutex at once. With no event there
    /// is no running copy, so there is no wait. With forget, the dashboard.txt files named here and
    /// the file from Resident.WhereFile are passed to HandFiles.Remove. It always returns 0.
    /// </summary>
    static int Stop(string instance, bool forget, string data) {
        if (EventWaitHandle.TryOpenExisting(@"Local\" + instance + (forget ? "-forget" : "-quit"), out EventWaitHandle stop)) {
            stop.Set();
            if (Mutex.TryOpenExisting(@"Local\" + instance + "-run", out Mutex run)) {
                // An abandoned mutex means the owner exited without releasing it, which counts as
                // stopped.
                try { if (run.WaitOne(15000)) run.ReleaseMutex(); }
                catch (AbandonedMutexException) { }
            }
        }
        if (forget) {
            string file = Resident.WhereFile(instance);
            try {
                if (File.Exists(file))
                    HandFiles.Remove(Path.Combine(File.ReadAllText(file).Trim(), "dashboard.txt"));
            } catch (Exception) { }
            HandFiles.Remove(file);
            HandFiles.Remove(Path.Combine(data, "dashboard.txt"));
        }
        return 0;
    }

    [STAThread]
    static int Main(string[] args) {
        string exeDir = AppDomain.CurrentDomain.BaseDirectory;
        string defData = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.ApplicationData),
            "MetaQuotes", "Terminal", "Common", "Files", "Sokan");
        string explicitData = Arg(args, "--data");
        // Whether --data was given is kept apart from the resolved path, because Resident gets
        // true when --data is absent or --watch is set.
        string data = Path.GetFullPath(explicitData ?? defData);
        string web = Path.GetFullPath(Arg(args, "--web") ?? Path.Combine(exeDir, "web"));
        // Every named object (-run, -open, -quit, -forget) is built from this one name, so copies
        // started from the same executable path find each other.
        string instance = Handshake.InstanceName(Application.ExecutablePath);
        if (Flag(args, "--quit") || Flag(args, "--uninstall")) {
            return Stop(instance, Flag(args, "--uninstall"), data);
        }
        bool watch = Flag(args, "--watch");
        Application.EnableVisualStyles();
        Application.SetCompatibleTextRenderingDefault(false);
        bool first;
        // WaitOne(0) tests without blocking. An abandoned mutex is acquired anyway, so a crashed
        // earlier copy does not block a new start. The mutex is held until Application.Run
        // returns.
        var run = new Mutex(false, @"Local\" + instance + "-run");
        try { first = run.WaitOne(0); }
        catch (AbandonedMutexException) { first = true; }
        if (!first) {
            // Told about, not silently dropped: a user who clicks twice and sees nothing concludes
            // the program is broken. But not to a --watch copy: that one opens nothing.
            if (!watch) {
                // Tries for about 3 seconds (30 × 100 ms) to find the running copy's "-open"
                // event, since it may still be starting up, and sets it once found.
                for (int i = 0; i < 30; i++) {
                    if (EventWaitHandle.TryOpenExisting(@"Local\" + instance + "-open", out EventWaitHandle open)) { open.Set(); break; }
                    Thread.Sleep(100);
                }
            }
            return 0;
        }
        var resident = new Resident(data, web, watch || explicitData == null, instance);
        // A --watch copy starts without showing a window.
        if (!watch) resident.Show(null);
        Application.Run(resident);
        try { run.ReleaseMutex(); } catch (Exception) { }
        return 0;
    }
}

}
