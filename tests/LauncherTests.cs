using System.Diagnostics;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using Xunit;

// Runs the built launcher under mono as a user would, from a package folder that each test makes.
public class LauncherTests {
    static readonly string Exe = Path.GetFullPath(Path.Combine(AppContext.BaseDirectory, "../../../../src/bin/Debug/net48/내 백업.exe"));

    // A package with windows/LAUNCH_APP.ps1 and a second file, whose manifest lists both with their
    // true digests but is signed by a key made here, not the publisher's.
    static string MakePackage(bool script = true, bool manifest = true) {
        string root = Directory.CreateTempSubdirectory("launcher").FullName;
        File.Copy(Exe, Path.Combine(root, Path.GetFileName(Exe)));
        if (!script) return root;
        Directory.CreateDirectory(Path.Combine(root, "windows"));
        File.WriteAllText(Path.Combine(root, "windows", "LAUNCH_APP.ps1"), "Write-Host start\n");
        File.WriteAllText(Path.Combine(root, "app.txt"), "app\n");
        if (!manifest) return root;
        var files = new Dictionary<string, string>();
        foreach (string name in new[] { "windows/LAUNCH_APP.ps1", "app.txt" })
            files[name] = Convert.ToHexStringLower(SHA256.HashData(File.ReadAllBytes(Path.Combine(root, name))));
        byte[] payload = Encoding.UTF8.GetBytes(JsonSerializer.Serialize(files));
        using RSA key = RSA.Create(3072);
        byte[] signature = key.SignData(payload, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
        File.WriteAllText(Path.Combine(root, "release-manifest.json"), JsonSerializer.Serialize(new Dictionary<string, string> {
            ["payload"] = Convert.ToBase64String(payload), ["signature"] = Convert.ToBase64String(signature) }));
        return root;
    }

    // Starts the launcher; where a dialog is expected, waits for its OK button and clicks it.
    static int Run(string root, bool dialog, params string[] args) {
        var info = new ProcessStartInfo("mono") { WorkingDirectory = root };
        info.ArgumentList.Add(Path.Combine(root, Path.GetFileName(Exe)));
        foreach (string arg in args) info.ArgumentList.Add(arg);
        using Process launcher = Process.Start(info)!;
        try {
            if (dialog) {
                using Process click = Process.Start("xdotool", "search --sync --name ^OK$ mousemove --window %1 10 10 click 1");
                Assert.True(click.WaitForExit(60000), "no dialog showed");
                Assert.Equal(0, click.ExitCode);
            }
            Assert.True(launcher.WaitForExit(60000), "the launcher did not exit");
            return launcher.ExitCode;
        } finally {
            if (!launcher.HasExited) { launcher.Kill(true); launcher.WaitForExit(); }
            Directory.Delete(root, true);
        }
    }

    [Fact]
    public void MissingScriptShowsTheUnzipDialog() {
        Assert.Equal(1, Run(MakePackage(script: false), true));
    }

    [Fact]
    public void CheckPackageRefusesByExitCodeAlone() {
        Assert.Equal(2, Run(MakePackage(), false, "--check-package"));
        Assert.Equal(2, Run(MakePackage(manifest: false), false, "--check-package"));
    }

    [Fact]
    public void PlainStartOfAnUnsignedPackageShowsTheCheckDialog() {
        Assert.Equal(2, Run(MakePackage(), true));
    }
}
