using System.Security.Cryptography;
using System.Text;

namespace SokanDashboard {

public static class Handshake {
    // The name of this install's named events and files: one install, one resident, whatever the
    // case its path is written in.
    public static string InstanceName(string exePath) {
        using (SHA256 sha = SHA256.Create()) {
            byte[] hash = sha.ComputeHash(Encoding.UTF8.GetBytes(exePath.ToLowerInvariant()));
            var sb = new StringBuilder("SokanDashboard-");
            for (int i = 0; i < 8; i++) sb.Append(hash[i].ToString("x2"));
            return sb.ToString();
        }
    }
}

}
