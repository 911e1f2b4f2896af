using System;
using System.IO;

namespace SokanDashboard {

// The files the terminal and a later --uninstall find the resident by. Neither call throws: a
// handshake that can't be written or removed must not stop the window or the uninstall.
public static class HandFiles {
    public static void Write(string path, string text) {
        try {
            Directory.CreateDirectory(Path.GetDirectoryName(path));
            File.WriteAllText(path, text);
        } catch (Exception) { }
    }

    public static void Remove(string path) {
        try { if (File.Exists(path)) File.Delete(path); } catch (Exception) { }
    }
}

}
