using System;
using System.CodeDom.Compiler;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Microsoft.CSharp;
using SokanDashboard;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

// Each test starts the built program as the README does and makes the page's calls over HTTP;
// the resident's named events are per process under Mono, so those are set in this process.
public class DashboardTests {
    /// <summary>
    /// The build must put the program, and the web folder that the page test reads, next to the
    /// test assembly. The watch test hashes this same path to find the child's where file.
    /// </summary>
    static readonly string Exe = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "SokanDashboard.exe");

    static string Temp() {
        string dir = Path.Combine(Path.GetTempPath(), "sokan-test-" + Guid.NewGuid().ToString("n"));
        Directory.CreateDirectory(dir);
        return dir;
    }

    /// <summary>
    /// The operating system picks a port for port 0, and it is released at once. The number is only
    /// known to be free at the moment it is read.
    /// </summary>
    static string FreePort() {
        var l = new TcpListener(IPAddress.Loopback, 0);
        l.Start();
        string port = ((IPEndPoint)l.LocalEndpoint).Port.ToString();
        l.Stop();
        return port;
    }

    /// <summary>
    /// Checks up to 150 times at 100 ms intervals, about 15 s, then asserts one last check, so a
    /// condition that turns true late still passes. The condition may run 151 times.
    /// </summary>
    static void Until(Func<bool> ok) {
        for (int i = 0; i < 150 && !ok(); i++) Thread.Sleep(100);
        Assert.True(ok());
    }

    sealed class Started : IDisposable {
        /// <summary>
        /// Every instance gets its own port and folders. Xdg serves as the child's data, config and
        /// temp home alike.
        /// </summary>
        public readonly string Port = FreePort(), Data = Temp(), Xdg = Temp(), Registry = Temp();
        readonly Process process;

        /// <summary>
        /// Pass window false for a run that opens no window, such as --watch, where nothing will
        /// answer on the port.
        /// </summary>
        public Started(string args, string manifest = null, bool window = true) {
            process = Launch(args, manifest);
            // A refused connection arrives here as a WebException with no response. Any HTTP
            // answer, even an error status, ends the wait because Call returns it.
            if (window) Until(() => { try { Call("/api/update/state"); return true; } catch (WebException) { return false; } });
        }

        public Process Launch(string args, string manifest = null) {
            // DATA in the arguments becomes the Data folder, so "--data DATA/files" names a files
            // folder inside it.
            var psi = new ProcessStartInfo("mono", "\"" + Exe + "\" " + args.Replace("DATA", Data)) { UseShellExecute = false };
            psi.EnvironmentVariables["WEBVIEW2_STANDIN_PORT"] = Port;
            // Under Mono these decide where local app data, app data and Path.GetTempPath point,
            // so the where file, the saved rules and update downloads all land under Xdg.
            psi.EnvironmentVariables["XDG_DATA_HOME"] = Xdg;
            psi.EnvironmentVariables["XDG_CONFIG_HOME"] = Xdg;
            psi.EnvironmentVariables["TMPDIR"] = Xdg;
            // Points Mono's file-based registry at Registry, where the machine test writes its
            // key.
            psi.EnvironmentVariables["MONO_REGISTRY_PATH"] = Registry;
            // An empty value counts as unset for Updater.Manifest, which checks IsNullOrEmpty.
            psi.EnvironmentVariables["SOKANDASH_MANIFEST"] = manifest ?? "";
            return Process.Start(psi);
        }

        /// <summary>
        /// Returns the status and body. An error status such as 404, 500 or 502 is unwrapped from
        /// its WebException, while a failure with no response is rethrown.
        /// </summary>
        public (int status, string body) Call(string path, string method = "GET", string body = null) {
            var req = (HttpWebRequest)WebRequest.Create("http://127.0.0.1:" + Port + path);
            req.Method = method;
            req.Proxy = null;
            // A null body sends nothing, but "" still opens the stream and sends zero bytes, as
            // the update POSTs do.
            if (body != null) using (var s = req.GetRequestStream()) { byte[] b = Encoding.UTF8.GetBytes(body); s.Write(b, 0, b.Length); }
            HttpWebResponse res;
            try { res = (HttpWebResponse)req.GetResponse(); }
            catch (WebException e) when (e.Response != null) { res = (HttpWebResponse)e.Response; }
            using (res) using (var r = new StreamReader(res.GetResponseStream())) return ((int)res.StatusCode, r.ReadToEnd());
        }

        /// <summary>
        /// The watch test calls this itself and the using block calls it again; the check leaves an
        /// exited process alone.
        /// </summary>
        public void Dispose() { if (!process.HasExited) process.Kill(); }
    }

    [Fact]
    public void StartServesThePageAndNothingElse() {
        using (var p = new Started("--data DATA")) {
            Assert.Equal((200, File.ReadAllText(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "web", "index.html"))), p.Call("/"));
            Assert.Equal(404, p.Call("/missing.html").status);
        }
    }

    [Fact]
    public void ListAndFileReachThreeLevelsAndStayInTheDataFolder() {
        // The listing reaches three levels: top.txt and a/b/deep.txt are listed, but
        // a/b/c/below.txt, one level deeper, is not. Names are relative and use forward slashes.
        using (var p = new Started("--data DATA/files")) {
            Assert.Equal((200, "{\"files\":[]}"), p.Call("/api/list"));
            Directory.CreateDirectory(Path.Combine(p.Data, "files/a/b/c"));
            File.WriteAllText(Path.Combine(p.Data, "files/top.txt"), "top");
            File.WriteAllText(Path.Combine(p.Data, "files/a/b/c/below.txt"), "below");
            string list = p.Call("/api/list").body;
            Assert.Contains("{\"name\":\"top.txt\",\"size\":3,", list);
            Assert.DoesNotContain("below", list);
            // The terminal holds the file open for writing while the page reads it.
            using (var held = new FileStream(Path.Combine(p.Data, "files/a/b/deep.txt"), FileMode.Create, FileAccess.Write, FileShare.ReadWrite)) {
                held.Write(new byte[] { 0x34, 0x32 }, 0, 2);
                // Without the flush the bytes might not be in the file when the listing reads its
                // size of 2.
                held.Flush();
                Assert.Contains("\"name\":\"a/b/deep.txt\",\"size\":2,", p.Call("/api/list").body);
                Assert.Equal((200, "42"), p.Call("/api/file?name=a%2Fb%2Fdeep.txt"));
            }
            File.WriteAllText(Path.Combine(p.Data, "secret.txt"), "no");
            // Each name either leaves the data folder, is absolute, has an empty segment, or does
            // not exist, and each must give 404 rather than content or an error.
            foreach (string name in new[] { "../secret.txt", "a/../../secret.txt", p.Data + "/secret.txt", "a//b/deep.txt", "missing.txt" })
                Assert.Equal(404, p.Call("/api/file?name=" + Uri.EscapeDataString(name)).status);
        }
    }

    [Fact]
    public void MachineIsTheHashedGuidOrNotFound() {
        // With no MachineGuid the answer is 404. The value written is trimmed and lowercased to
        // "abc-def", prefixed with "sokan-dashboard|", hashed with SHA-256 and returned as hex.
        using (var p = new Started("--data DATA")) {
            Assert.Equal(404, p.Call("/api/machine").status);
            // The folder the child's Mono registry reads for HKLM\SOFTWARE\Microsoft\Cryptography,
            // given MONO_REGISTRY_PATH.
            string dir = Path.Combine(p.Registry, "LocalMachine/software/microsoft/cryptography");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, "values.xml"), "<values><value name=\"MachineGuid\" type=\"string\"> ABC-def </value></values>");
            byte[] hash = SHA256.Create().ComputeHash(Encoding.UTF8.GetBytes("sokan-dashboard|abc-def"));
            Assert.Equal((200, "{\"machine\":\"" + string.Concat(hash.Select(b => b.ToString("x2"))) + "\"}"), p.Call("/api/machine"));
        }
    }

    [Fact]
    public void OwnRulesAreSavedReplacedAndKeptFromAnOversizedBody() {
        // The first read gives the text null and each PUT replaces the saved rules. A body of
        // 1048577 bytes, one byte over 1 MiB, gets 500 and leaves [2] in place, both in memory and
        // in the file.
        using (var p = new Started("--data DATA")) {
            Assert.Equal((200, "null"), p.Call("/api/own"));
            Assert.Equal((200, "{\"ok\":true}"), p.Call("/api/own", "PUT", "[1]"));
            Assert.Equal((200, "{\"ok\":true}"), p.Call("/api/own", "PUT", "[2]"));
            Assert.Equal(500, p.Call("/api/own", "PUT", new string('x', 1048577)).status);
            Assert.Equal((200, "[2]"), p.Call("/api/own"));
            Assert.Equal("[2]", File.ReadAllText(Path.Combine(p.Xdg, "SokanDashboard/own/prop-rules.json")));
        }
    }

    [Fact]
    public void UpdateFetchesOnceAtATimeAndRunsTheDownload() {
        string marker = Path.Combine(Temp(), "ran");
        string setup = Path.Combine(Temp(), "setup.exe");
        var built = new CSharpCodeProvider().CompileAssemblyFromSource(new CompilerParameters { GenerateExecutable = true, OutputAssembly = setup },
            "class Setup { static void Main() { System.IO.File.WriteAllText(@\"" + marker + "\", \"ran\"); } }");
        Assert.Empty(built.Errors);
        var server = new HttpListener();
        string at = "http://127.0.0.1:" + FreePort() + "/";
        server.Prefixes.Add(at);
        server.Start();
        var release = new ManualResetEvent(false);
        new Thread(() => {
            try {
                while (true) {
                    HttpListenerContext c = server.GetContext();
                    ThreadPool.QueueUserWorkItem(_ => {
                        // Requests for /setup.exe wait until release is set, which holds the
                        // update in fetching. Every other path gets a manifest that names
                        // setup.exe.
                        byte[] body = c.Request.Url.AbsolutePath == "/setup.exe" && release.WaitOne() ? File.ReadAllBytes(setup)
                            : Encoding.UTF8.GetBytes("{\"version\":\"2.0\",\"url\":\"" + at + "setup.exe\"}");
                        c.Response.OutputStream.Write(body, 0, body.Length);
                        c.Response.Close();
                    });
                }
            } catch (Exception) { }
        }) { IsBackground = true }.Start();
        using (var p = new Started("--data DATA", at + "manifest.json")) {
            Assert.Contains("\"version\":\"2.0\"", p.Call("/api/update/manifest").body);
            // Run before anything is ready changes nothing and reports idle.
            Assert.Equal("{\"state\":\"idle\"}", p.Call("/api/update/run", "POST", "").body);
            Assert.Equal("{\"state\":\"fetching\"}", p.Call("/api/update/fetch", "POST", at + "setup.exe").body);
            // A bad address while a download is under way starts nothing, so it can't end in failed.
            Assert.Equal("{\"state\":\"fetching\"}", p.Call("/api/update/fetch", "POST", "").body);
            release.Set();
            Until(() => p.Call("/api/update/state").body == "{\"state\":\"ready\"}");
            // Once the download is ready, Run starts it and reports running.
            Assert.Equal("{\"state\":\"running\"}", p.Call("/api/update/run", "POST", "").body);
            Until(() => File.Exists(marker));
            // The state is no longer fetching, so this fetch starts. Its Uri fails to parse, which
            // ends it in failed; the immediate reply is ignored because it reads fetching.
            p.Call("/api/update/fetch", "POST", "not an address");
            Until(() => p.Call("/api/update/state").body == "{\"state\":\"failed\"}");
            Assert.Equal("{\"state\":\"failed\"}", p.Call("/api/update/run", "POST", "").body);
            server.Close();
            // With the server closed, Manifest returns null, and the endpoint maps that to 502
            // "unreachable".
            Assert.Equal((502, "unreachable"), p.Call("/api/update/manifest"));
        }
    }

    [Fact]
    public void WatchHandsOverItsFilesAndUninstallRemovesThemAfterACrash() {
        // --watch opens no window, so the listener stays down, as the WebException on / confirms.
        using (var p = new Started("--watch --data DATA", window: false)) {
            // The child's local app data follows XDG_DATA_HOME, so its where file lies under Xdg
            // and is named from the same executable path.
            string where = Path.Combine(p.Xdg, "SokanDashboard", Handshake.InstanceName(Exe) + ".where");
            Until(() => File.Exists(where));
            Assert.Equal(p.Data, File.ReadAllText(where));
            Assert.Equal(Exe, File.ReadAllText(Path.Combine(p.Data, "dashboard.txt")));
            Assert.Throws<WebException>(() => p.Call("/"));
            // Killing the child leaves both files behind, standing in for a crash.
            p.Dispose();
            // With no --data, the data folder's handshake is found through the where file.
            Process uninstall = p.Launch("--uninstall");
            Assert.True(uninstall.WaitForExit(30000));
            Assert.Equal(0, uninstall.ExitCode);
            Assert.False(File.Exists(where) || File.Exists(Path.Combine(p.Data, "dashboard.txt")));
        }
    }

    // A resident run on its own UI thread, as Main runs it; its events are then set from here.
    // Mono ends only the first such loop of a process, so the end is seen as its ThreadExit.
    static ManualResetEvent RunResident(string data, string web, bool hand, string instance) {
        var started = new ManualResetEvent(false);
        var ended = new ManualResetEvent(false);
        var ui = new Thread(() => {
            // The constructor creates the named events, so they exist once started is set and the
            // caller can signal them right away.
            var resident = new Resident(data, web, hand, instance);
            resident.ThreadExit += (s, e) => ended.Set();
            started.Set();
            Application.Run(resident);
        }) { IsBackground = true };
        // A WinForms message loop and its controls need a single-threaded apartment.
        ui.SetApartmentState(ApartmentState.STA);
        ui.Start();
        started.WaitOne();
        return ended;
    }

    /// <summary>
    /// The name carries the same Local\ prefix as Resident.On.
    /// </summary>
    static void Set(string name) { EventWaitHandle.OpenExisting(@"Local\" + name).Set(); }

    /// <summary>
    /// SingleOrDefault throws if two Host windows are open, so each step closes or ends its window
    /// before the next one opens.
    /// </summary>
    static Host Window() { return Application.OpenForms.OfType<Host>().SingleOrDefault(); }

    [Fact]
    public void ResidentOpensQuitsAndForgets() {
        string xdg = Temp(), data = Temp(), web = Temp();
        Environment.SetEnvironmentVariable("XDG_DATA_HOME", xdg);
        File.WriteAllText(Path.Combine(web, "index.html"), "<title>From the page</title>");
        string own = "test-" + Guid.NewGuid().ToString("n");
        ManualResetEvent ended = RunResident(data, web, false, own);
        // A resident that hands nothing over writes no dashboard.txt.
        Assert.False(File.Exists(Path.Combine(data, "dashboard.txt")));
        // Set only while the window opens, because the window's address ends in ?net=0 as the
        // assertion below shows; it is cleared right after.
        Environment.SetEnvironmentVariable("SOKANDASH_NET", "0");
        Set(own + "-open");
        Until(() => Window() != null && (string)Window().Invoke((Func<string>)(() => Window().Text)) == "From the page");
        Environment.SetEnvironmentVariable("SOKANDASH_NET", null);
        // The stand-in shows the address the window went to.
        Assert.EndsWith("/index.html?net=0", (string)Window().Invoke((Func<string>)(() => Window().Controls[0].Text)));
        // Closing the window of a resident that hands nothing over ends its loop.
        Window().Invoke((Action)(() => Window().Close()));
        Assert.True(ended.WaitOne(10000));

        // A new instance name gives this resident events of its own, and setting quit ends it
        // without a window.
        ended = RunResident(data, web, false, own + "-2");
        Set(own + "-2-quit");
        Assert.True(ended.WaitOne(10000));

        // A copy that hands its files over stays when its window closes, and opens it again.
        string kept = "test-" + Guid.NewGuid().ToString("n");
        ended = RunResident(data, web, true, kept);
        Assert.Equal(data, File.ReadAllText(Resident.WhereFile(kept)));
        Set(kept + "-open");
        Until(() => Window() != null);
        Window().Invoke((Action)(() => Window().Close()));
        // A resident that hands files over keeps running for the full second after its window
        // closes.
        Assert.False(ended.WaitOne(1000));
        Set(kept + "-open");
        Until(() => Window() != null);
        // Forget removes both handshake files and then ends the loop, which the last two checks
        // confirm.
        Set(kept + "-forget");
        Assert.True(ended.WaitOne(10000));
        Assert.False(File.Exists(Resident.WhereFile(kept)) || File.Exists(Path.Combine(data, "dashboard.txt")));
    }
}
