/*
 * Exercises the installer's option handling, registry lookups, destination and worker-argument
 * checks, install confirmation, progress parsing and embedded images, without opening its window.
 * Each test gets its own random registry key name and temporary folder, holding an empty
 * setup.exe, through the constructor. Dispose removes them afterwards. Registry state is built up
 * step by step inside a test, so the order of Register calls and assertions matters.
 */
using System;
using System.IO;
using Microsoft.Win32;
using Xunit;

namespace MelnoTia.InstallerStudio.Tests {
    // WPF does not run under Mono, so the window is not opened here; Mono's own registry, kept in
    // files, stands in for Windows' registry, and each test removes the keys it makes.
    public sealed class InstallerStudioTests : IDisposable {
        /// <summary>
        /// A fresh GUID per test instance keeps tests from seeing each other's registrations; the
        /// key sits under Software, which Parse accepts.
        /// </summary>
        readonly string key = @"Software\MelnoTiaTest-" + Guid.NewGuid().ToString("N");
        readonly string folder = Path.Combine(Path.GetTempPath(), "studio-" + Guid.NewGuid().ToString("N"));
        readonly string setup;

        public InstallerStudioTests() {
            Directory.CreateDirectory(folder);
            setup = Path.Combine(folder, "setup.exe");
            // Parse only sees the installer path exist here; its contents are never read by these
            // tests.
            File.WriteAllText(setup, "");
        }

        public void Dispose() {
            // Passing false lets cleanup succeed when a test never registered in that hive.
            Registry.CurrentUser.DeleteSubKeyTree(key, false);
            Registry.LocalMachine.DeleteSubKeyTree(key, false);
            Directory.Delete(folder, true);
        }

        /// <summary>
        /// Writes InstallLocation under the test key, which is what Parse and VerifyInstalled read
        /// back as the registered folder.
        /// </summary>
        void Register(RegistryKey hive, string location) {
            using (var entry = hive.CreateSubKey(key)) entry.SetValue("InstallLocation", location);
        }

        [Fact]
        public void AssemblyHoldsTheWindowImages() {
            foreach (var name in new[] { "create.png", "explore.png", "collaborate.png", "knowledge.png", "robot.png" })
                using (var stream = typeof(InstallerOptions).Assembly.GetManifestResourceStream(name)) {
                    Assert.NotNull(stream);
                    var signature = new byte[8];
                    stream.Read(signature, 0, 8);
                    // These eight bytes are the standard PNG file signature, so each resource must
                    // be present and start like a PNG.
                    Assert.Equal(new byte[] { 0x89, 0x50, 0x4E, 0x47, 0x0D, 0x0A, 0x1A, 0x0A }, signature);
                }
        }

        [Fact]
        public void ParseRejectsMalformedArguments() {
            // Rejected in order: only three arguments, a missing installer, a key outside
            // Software, a size of zero, and a size not written as plain digits.
            foreach (var args in new[] {
                new[] { setup, key, "1.0" },
                new[] { Path.Combine(folder, "missing.exe"), key, "1.0", "100" },
                new[] { setup, @"System\MelnoTia", "1.0", "100" },
                new[] { setup, key, "1.0", "0" },
                new[] { setup, key, "1.0", "1e5" } })
                Assert.Throws<ArgumentException>(() => InstallerOptions.Parse(args));
        }

        [Fact]
        public void ParseChoosesFreshOrUpgradeFromRegistration() {
            var fresh = InstallerOptions.Parse(new[] { setup, key, "2.1", "300" });
            Assert.False(fresh.Existing || fresh.AllUsers);
            // With nothing registered the install is per user, into LocalApplicationData\Programs,
            // and the fourth argument counts KiB (300 gives 307200 bytes).
            Assert.Equal(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelnoTia"), fresh.Destination);
            Assert.Equal(300 * 1024L, fresh.RequiredBytes);
            Register(Registry.LocalMachine, @"D:\Machine\MelnoTia");
            var machine = InstallerOptions.Parse(new[] { setup, key, "2.1", "300" });
            Assert.True(machine.Existing && machine.AllUsers);
            Assert.Equal(@"D:\Machine\MelnoTia", machine.Destination);
            // Once both hives hold a registration, the per-user one wins.
            Register(Registry.CurrentUser, @"D:\User\MelnoTia");
            var user = InstallerOptions.Parse(new[] { setup, key, "2.1", "300" });
            Assert.True(user.Existing && !user.AllUsers);
            Assert.Equal(@"D:\User\MelnoTia", user.Destination);
        }

        [Fact]
        public void DestinationAndWorkerArgumentsAreValidated() {
            // Rejected: blank, a quote, a percent sign, a forward slash, a UNC path, no drive
            // colon, a bare drive root, an empty segment, and segments ending in a dot or a space.
            foreach (var destination in new[] { "", "   ", "C:\\Apps\\\"MelnoTia", @"C:\%APPDATA%\MelnoTia", @"C:\Apps/MelnoTia",
                @"\\server\share\MelnoTia", @"CD\Apps\MelnoTia", @"C:\", @"C:\Apps\\MelnoTia", @"C:\Apps.\MelnoTia", @"C:\Apps \MelnoTia" })
                Assert.Throws<ArgumentException>(() => InstallerOptions.ValidateDestination(destination));
            string channel = Guid.NewGuid().ToString("N");
            // The channel must be the exact 32 lowercase hex characters: uppercase, 31 characters
            // or trailing text all fail.
            foreach (var wrong in new[] { channel.ToUpperInvariant(), channel.Substring(1), channel.Substring(2) + " /" })
                Assert.Throws<ArgumentException>(() => InstallerOptions.WorkerArguments(@"C:\Apps\MelnoTia", false, wrong));
            Assert.Equal("/S /allusers --studio-channel=" + channel + " /D=" + InstallerOptions.ValidateDestination(@"C:\Apps\MelnoTia", true),
                InstallerOptions.WorkerArguments(@"C:\Apps\MelnoTia", true, channel));
        }

        [Fact]
        public void InstallIsConfirmedOnlyInTheRegisteredFolderWithBothExecutables() {
            var options = new InstallerOptions { RegistryKey = key, Destination = folder };
            // Fails before any registration exists.
            Assert.False(options.VerifyInstalled());
            Register(Registry.CurrentUser, folder);
            File.WriteAllText(Path.Combine(folder, "MelnoTia.exe"), "");
            // The registered folder with only the main executable is still not enough.
            Assert.False(options.VerifyInstalled());
            File.WriteAllText(Path.Combine(folder, "Uninstall MelnoTia.exe"), "");
            Assert.True(options.VerifyInstalled());
            options.AllUsers = true;
            // The registration is in CurrentUser, so asking about an all-users install looks in
            // the other hive and fails.
            Assert.False(options.VerifyInstalled());
        }

        [Fact]
        public void ProgressFollowsPipeCountersForLargeInstalls() {
            // As InstallSession.Listen uses it after "extracting": 5 GiB expected, the total's low
            // 32 bits reported.
            long expected = 5L << 30;
            var progress = new InstallProgress(expected);
            double fraction;
            Assert.True(progress.TryRead("progress:1073741824:1073741824", out fraction));
            Assert.Equal(0.2, fraction, 6);
            // The first counter is a 32-bit value that wraps: after 4294967000 comes 100, read as
            // 4294967296 + 100 = 4294967396 bytes.
            Assert.True(progress.TryRead("progress:4294967000:1073741824", out fraction));
            Assert.True(progress.TryRead("progress:100:1073741824", out fraction));
            Assert.Equal(4294967396 / (double)expected, fraction, 9);
            // Refused: 50 would mean going backwards, a first counter above the second, a second
            // field of 1077936129, a negative or space-padded number, a missing field and a
            // non-progress line.
            foreach (var refused in new[] { "progress:50:1073741824", "progress:1073741825:1073741824", "progress:1073741824:1077936129",
                "progress:-1:1073741824", "progress: 200:1073741824", "progress:200", "copying" })
                Assert.False(progress.TryRead(refused, out fraction));
            // After 100 this reaches 4294967296 + 1073741824 = 5 GiB, the whole expectation, yet
            // the fraction is held at 0.99.
            Assert.True(progress.TryRead("progress:1073741824:1073741824", out fraction));
            Assert.Equal(0.99, fraction);
        }

        [Fact]
        public void SegmentPlacesProgressInsideItsTotal() {
            double fraction;
            // The segment covers 100 of 1000 starting at 50, so halfway through it is (50 + 50) /
            // 1000 = 0.1.
            Assert.True(InstallProgress.Segment("segment:100:50:1000").TryRead("progress:50:100", out fraction));
            Assert.Equal(0.1, fraction, 9);
            // Null for a zero size, a negative start, 901 + 100 past the total, a size over the
            // total, a missing field or the wrong tag.
            foreach (var refused in new[] { "segment:0:0:1000", "segment:100:-1:1000", "segment:100:901:1000", "segment:1001:0:1000", "segment:100:50", "segments:100:50:1000" })
                Assert.Null(InstallProgress.Segment(refused));
        }
    }
}
