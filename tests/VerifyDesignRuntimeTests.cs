/*
 * Checks the exit codes of the built VerifyDesignRuntime.exe against a temporary install folder.
 * The constructor lays out a design-runtime folder with two files and a manifest of their SHA-256
 * hashes and sizes, and keeps the manifest's own hash as the digest argument. Each check runs the
 * tool as a separate mono process and reads only its exit code.
 */
using System;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using Xunit;

namespace MelnoTia.InstallerStudio.Tests {
    // Runs the built VerifyDesignRuntime.exe as its users do, through mono with MONO_IOMAP=all;
    // the link /? -> / stands in for Windows' \\?\ namespace (see README).
    public sealed class VerifyDesignRuntimeTests : IDisposable {
        readonly string install = Path.Combine(Path.GetTempPath(), "verify-" + Guid.NewGuid().ToString("N"));
        readonly string runtime, digest;

        public VerifyDesignRuntimeTests() {
            runtime = Path.Combine(install, "resources", "bin", "design-runtime");
            Directory.CreateDirectory(Path.Combine(runtime, "sub"));
            File.WriteAllText(Path.Combine(runtime, "app.dll"), "design runtime");
            File.WriteAllText(Path.Combine(runtime, "sub", "data.bin"), "segment data");
            // One hash is written lowercase and one uppercase, so the tool must compare hex
            // without regard to case.
            string manifest = "{\"integrity\":[" +
                "{\"path\":\"app.dll\",\"sha256\":\"" + Sha256("design runtime").ToLowerInvariant() + "\",\"bytes\":14}," +
                "{\"path\":\"sub/data.bin\",\"sha256\":\"" + Sha256("segment data") + "\",\"bytes\":12}]}";
            File.WriteAllText(Path.Combine(runtime, "manifest.json"), manifest);
            digest = Sha256(manifest);
        }

        public void Dispose() { Directory.Delete(install, true); }

        static string Sha256(string text) {
            // Uppercase hex with no separators, the form passed as the digest.
            using (var h = SHA256.Create()) return BitConverter.ToString(h.ComputeHash(Encoding.UTF8.GetBytes(text))).Replace("-", "");
        }

        static int Verify(params string[] args) {
            var info = new ProcessStartInfo("mono", "\"" + Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "VerifyDesignRuntime.exe") + "\" " + string.Join(" ", args)) { UseShellExecute = false, RedirectStandardError = true };
            info.EnvironmentVariables["MONO_IOMAP"] = "all";
            using (var process = Process.Start(info)) {
                // Reading stderr to the end before WaitForExit keeps a full redirected pipe from
                // blocking the child and hanging the test.
                process.StandardError.ReadToEnd();
                process.WaitForExit();
                return process.ExitCode;
            }
        }

        [Fact]
        public void GoodFolderExitsZero() {
            Assert.Equal(0, Verify(install, digest));
        }

        [Fact]
        public void MismatchesExitOneAndLinksExitTwo() {
            // Without a digest, or with a wrong one, the tool exits 1.
            Assert.Equal(1, Verify(install));
            Assert.Equal(1, Verify(install, Sha256("other")));
            string file = Path.Combine(runtime, "sub", "data.bin");
            // Same 12-byte length, so only the hash can catch the change; each fault is undone
            // before the next so every check tests one fault.
            File.WriteAllText(file, "segment dat!");
            Assert.Equal(1, Verify(install, digest));
            File.WriteAllText(file, "segment data");
            string extra = Path.Combine(runtime, "extra.txt");
            File.WriteAllText(extra, "");
            Assert.Equal(1, Verify(install, digest));
            File.Delete(extra);
            // A symbolic link inside the runtime folder gives exit code 2 rather than 1.
            using (var link = Process.Start("ln", "-s app.dll \"" + Path.Combine(runtime, "link.dll") + "\"")) link.WaitForExit();
            Assert.Equal(2, Verify(install, digest));
        }
    }
}
