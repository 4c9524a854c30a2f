/*
 * Launches a bundled PowerShell script only after checking that the release files match a signed
 * manifest. Main first requires windows/LAUNCH_APP.ps1 beside the executable. CheckPackage then
 * verifies an RSA SHA-256 signature over the manifest payload and compares each listed file's
 * SHA-256 digest with it. Any failure ends with a nonzero exit code, and a single --check-package
 * argument runs only the check, silently returning 2 on failure.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Web.Script.Serialization;
using System.Windows.Forms;

class Launcher {
    [STAThread]
    private static int Main(string[] args) {
        // BaseDirectory is the executable's folder, so paths resolve the same whatever the current
        // directory is.
        string root = AppDomain.CurrentDomain.BaseDirectory;
        string script = Path.Combine(root, "windows", "LAUNCH_APP.ps1");
        if (!File.Exists(script)) {
            MessageBox.Show("ZIP을 모두 압축 해제한 뒤 실행하세요. 내 백업.exe와 windows 폴더가 함께 있어야 합니다.", "내 백업");
            return 1;
        }

        try {
            CheckPackage(root);
        } catch (Exception ex) {
            // In check-only mode a failure returns 2 without a dialog, so a caller can test the
            // package without user interaction.
            if (args.Length == 1 && args[0] == "--check-package") return 2;
            MessageBox.Show("배포 파일을 확인할 수 없습니다. 공식 파일을 다시 압축 해제하세요.\n" + ex.Message, "내 백업");
            return 2;
        }
        if (args.Length == 1 && args[0] == "--check-package") return 0;

        try {
            // A full path under the System folder avoids resolving powershell.exe through PATH.
            string powerShell = Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.System), "WindowsPowerShell", "v1.0", "powershell.exe");
            // The script path is quoted because root may contain spaces.
            ProcessStartInfo info = new ProcessStartInfo(powerShell, "-NoProfile -STA -ExecutionPolicy Bypass -File \"" + script + "\"");
            info.WorkingDirectory = root;
            // UseShellExecute must be false for CreateNoWindow to take effect.
            info.UseShellExecute = false;
            info.CreateNoWindow = true;
            // Main returns 0 once the process starts and never sees the script's exit code.
            Process.Start(info);
            return 0;
        } catch (Exception ex) {
            MessageBox.Show("실행하지 못했습니다: " + ex.Message, "내 백업");
            return 1;
        }
    }

    private static void CheckPackage(string root) {
        JavaScriptSerializer serializer = new JavaScriptSerializer();
        serializer.MaxJsonLength = 4000000;
        Dictionary<string, string> manifest = serializer.Deserialize<Dictionary<string, string>>(File.ReadAllText(Path.Combine(root, "release-manifest.json")));
        // A missing payload or signature key throws KeyNotFoundException, which Main reports as a
        // failed check.
        byte[] payloadBytes = Convert.FromBase64String(manifest["payload"]);
        using (RSACryptoServiceProvider rsa = new RSACryptoServiceProvider()) {
            rsa.ImportParameters(new RSAParameters {
                Modulus = Convert.FromBase64String("stji0vdBxRxV8rKpIUeGNmp1kwi/PXQu5RcMu3Ubur7fSE2WnY93Ks7WgPiZpL5dMTV1u+UF0aQQ5aW/kN35LhTkfXMii7UI1vf4plzXDIz9pq0r9JgCN0I5VQ74rkxl/yWKgq72I6NU8Mh9Ycrvl9/C7WGxRFoh/Aw/YxRA6jAcfbUtm1fv86qdKn0YC5A8T2UhG46Smp8e7H+P5YpVdj7uwQUuSfavHpXYEBLZLdY1GA0GL4ofQsPJWpoKbLF8eYA0ih1Iu5I+j3vaeDyrzXb0Mf+sg1AJsBgu9YhlxGV6p+bhKDrRNExKT1o0wOzKBQ2AtooGO5/qe5nyiZsLOlnBC+8zawKureaSNYgr58uu+V/2S4y7otU9VR+PJfIEI6x/IY6WwX8UZhbUguTjVwUFUc7k+HJeuEKuFTrqg7xNgyFJZDkejsspf9PEzsBPKrgLAmZf4X1se5h+ywW/+mi0dT5PzNNop/EhlYXT+3hX29/h5pWA0aThqyqlJVUX"),
                Exponent = Convert.FromBase64String("AQAB")
            });
            // The signature covers the raw payload bytes, so the file list is parsed only after
            // those exact bytes verify.
            if (!rsa.VerifyData(payloadBytes, CryptoConfig.MapNameToOID("SHA256"), Convert.FromBase64String(manifest["signature"]))) throw new Exception("배포 서명이 일치하지 않습니다.");
        }
        Dictionary<string, string> files = serializer.Deserialize<Dictionary<string, string>>(Encoding.UTF8.GetString(payloadBytes));
        foreach (KeyValuePair<string, string> item in files) {
            // Keys are slash-separated relative paths, and GetFullPath resolves any ".." so the
            // next check sees the final location.
            string path = Path.GetFullPath(Path.Combine(root, item.Key.Replace('/', Path.DirectorySeparatorChar)));
            if (!path.StartsWith(Path.GetFullPath(root), StringComparison.OrdinalIgnoreCase)) throw new Exception("잘못된 배포 경로입니다.");
            using (SHA256 hasher = SHA256.Create())
            using (FileStream stream = File.OpenRead(path)) {
                // For example, a digest "AB-01-..." becomes "ab01...", matching the lowercase hex
                // values by exact comparison.
                string actual = BitConverter.ToString(hasher.ComputeHash(stream)).Replace("-", "").ToLowerInvariant();
                if (actual != item.Value) throw new Exception("파일이 변경되었습니다: " + item.Key);
            }
        }
    }
}
