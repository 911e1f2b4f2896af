using System;
using System.IO;
using System.Threading;
using System.Windows.Forms;

namespace SokanDashboard {

// What Application.Run runs: it owns the window, which it opens when asked, and the named events
// that Main and Stop signal.
public class Resident : ApplicationContext {
    readonly string data;
    readonly string web;
    readonly bool hand;
    // Created on the UI thread, so the events, which fire on the thread pool, act on that thread.
    readonly Control ui = new Control();
    Host host;

    public Resident(string data, string web, bool hand, string instance) {
        this.data = data;
        this.web = web;
        this.hand = hand;
        ui.CreateControl();
        On(instance + "-open", () => Show(null));
        On(instance + "-quit", ExitThread);
        On(instance + "-forget", () => {
            HandFiles.Remove(Path.Combine(data, "dashboard.txt"));
            HandFiles.Remove(WhereFile(instance));
            ExitThread();
        });
        if (hand) {
            // The terminal starts or reopens the dashboard from dashboard.txt; --uninstall finds
            // the data folder again from the where file.
            HandFiles.Write(Path.Combine(data, "dashboard.txt"), Application.ExecutablePath);
            HandFiles.Write(WhereFile(instance), data);
        }
    }

    void On(string name, Action act) {
        var signal = new EventWaitHandle(false, EventResetMode.AutoReset, @"Local\" + name);
        ThreadPool.RegisterWaitForSingleObject(signal, (s, timedOut) => ui.BeginInvoke(act), null, -1, false);
    }

    public void Show(string route) {
        if (host == null) {
            host = new Host(data, web, route);
            // A copy that hands nothing to the terminal has no reason to stay without its window.
            host.FormClosed += (s, e) => { host = null; if (!hand) ExitThread(); };
            host.Show();
            return;
        }
        host.Go(route);
        if (host.WindowState == FormWindowState.Minimized) host.WindowState = FormWindowState.Normal;
        host.Activate();
    }

    public static string WhereFile(string instance) {
        return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "SokanDashboard", instance + ".where");
    }
}

}
