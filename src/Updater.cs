using System;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Threading;

namespace SokanDashboard {

// The update manifest is JSON {"version":"…","url":"…"}; the page reads it, fetches the url it
// names, and runs the download, an installer that stops this copy with --quit.
public static class Updater {
    static readonly object gate = new object();
    static string state = "idle";
    static string file;

    // The manifest's bytes, or null when SOKANDASH_MANIFEST is unset or the address can't be had.
    public static byte[] Manifest() {
        string address = Environment.GetEnvironmentVariable("SOKANDASH_MANIFEST");
        if (string.IsNullOrEmpty(address)) return null;
        try { using (var web = new WebClient()) return web.DownloadData(address); }
        catch (Exception) { return null; }
    }

    // Downloads the address in the body into TEMP/SokanDashboard/ on the thread pool, unless a
    // download is already under way.
    public static string Fetch(string body) {
        lock (gate) {
            if (state == "fetching") return State();
            state = "fetching";
        }
        ThreadPool.QueueUserWorkItem(_ => {
            string got;
            try {
                var address = new Uri(body.Trim());
                string dir = Path.Combine(Path.GetTempPath(), "SokanDashboard");
                Directory.CreateDirectory(dir);
                got = Path.Combine(dir, Path.GetFileName(address.LocalPath));
                using (var web = new WebClient()) web.DownloadFile(address, got);
            } catch (Exception) { got = null; }
            lock (gate) { file = got; state = got == null ? "failed" : "ready"; }
        });
        return State();
    }

    public static string State() {
        lock (gate) return "{\"state\":\"" + state + "\"}";
    }

    // Starts the download once it is ready; in any other state nothing changes.
    public static string Run() {
        lock (gate) {
            if (state == "ready") {
                try {
                    Process.Start(new ProcessStartInfo(file) { UseShellExecute = true });
                    state = "running";
                } catch (Exception) { }
            }
        }
        return State();
    }
}

}
