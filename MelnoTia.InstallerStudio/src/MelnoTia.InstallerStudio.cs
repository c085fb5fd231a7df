/*
 * Runs a packaged installer as a silent worker process and reports its progress, or renders
 * preview images of its window. Program builds InstallerOptions from the command line or from
 * fixed preview values, and InstallerOptions finds the install folder from existing registry
 * entries and validates any chosen folder. InstallSession then checks the folder and free space
 * again, opens a named pipe whose name uses a random channel id, starts the worker with that id,
 * and accepts status messages only from the worker's own process id. InstallProgress turns
 * "progress:low:high" messages into a fraction. An install counts as complete only with exit code
 * 0, a pipe receipt and the expected files at the registered location.
 */
using System;
using System.Text;
using System.IO;
using System.IO.Pipes;
using System.Text.RegularExpressions;
using System.Threading.Tasks;
using System.Runtime.ExceptionServices;
using System.Runtime.InteropServices;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Diagnostics;
using System.Globalization;
using System.Windows;
using System.Windows.Media;
using System.Windows.Media.Imaging;
using Microsoft.Win32;

namespace MelnoTia.InstallerStudio {
    internal static class Program {
        [STAThread]
        static int Main(string[] args) {
            bool preview = args.Length == 0 || args[0] == "--preview";
            InstallerWindow window;
            try {
                InstallerOptions options = preview ? new InstallerOptions {
                    Version = "设计预览",
                    Destination = @"D:\Apps\MelnoTia"
                } : InstallerOptions.Parse(args);
                window = new InstallerWindow(options, preview);
            } catch { return 64; }
            if (preview && args.Length == 2) {
                Directory.CreateDirectory(args[1]);
                // Each state is laid out at a fixed 1536×1024 size, rendered at 96 DPI and saved
                // as one PNG named after the state, such as "ready.png", replacing any earlier
                // file.
                foreach (var state in new[] { "ready", "running", "complete", "error" }) {
                    window.CaptureState(state, 13);
                    window.Stage.Measure(new Size(1536, 1024));
                    window.Stage.Arrange(new Rect(0, 0, 1536, 1024));
                    window.Stage.UpdateLayout();
                    var bmp = new RenderTargetBitmap(1536, 1024, 96, 96, PixelFormats.Pbgra32);
                    bmp.Render(window.Stage);
                    var encoder = new PngBitmapEncoder();
                    encoder.Frames.Add(BitmapFrame.Create(bmp));
                    using (var output = File.Create(Path.Combine(args[1], state + ".png"))) encoder.Save(output);
                }
                return 0;
            }
            var app = new Application();
            app.Run(window);
            return window.Result;
        }
    }

    internal sealed class InstallerOptions {
        public string Installer, RegistryKey, Version, Destination;
        public bool AllUsers, Existing;
        public long RequiredBytes;
        internal string RecoveryDestination;

        /// <summary>
        /// Expects exactly four arguments: an existing installer file, a registry key path under
        /// "Software\", a version label and the required size in kilobytes.
        /// </summary>
        public static InstallerOptions Parse(string[] args) {
            if (args.Length != 4 || !File.Exists(args[0]) ||
                !args[1].StartsWith(@"Software\", StringComparison.OrdinalIgnoreCase)) {
                throw new ArgumentException("安装参数不完整，请重新打开安装包。");
            }
            long requiredKilobytes;
            if (!long.TryParse(args[3], out requiredKilobytes) || requiredKilobytes <= 0) {
                throw new ArgumentException("无法确认安装所需空间。");
            }
            var value = new InstallerOptions {
                Installer = Path.GetFullPath(args[0]),
                RegistryKey = args[1],
                Version = args[2],
                RequiredBytes = checked(requiredKilobytes * 1024)
            };
            string currentUser = value.ReadInstallLocation(false);
            string allUsers = value.ReadInstallLocation(true);
            // A per-user registration wins. AllUsers is set only when the current-user hive has no
            // InstallLocation but the machine hive does. With neither, the default is
            // %LocalAppData%\Programs\MelnoTia.
            value.AllUsers = currentUser == null && allUsers != null;
            value.Existing = currentUser != null || allUsers != null;
            value.Destination = currentUser ?? allUsers ??
                Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Programs", "MelnoTia");
            return value;
        }

        public string ReadInstallLocation(bool allUsers) {
            using (RegistryKey hive = OpenHive(allUsers))
            using (RegistryKey key = hive.OpenSubKey(RegistryKey)) {
                // A missing key, a non-string value and a blank string all come back as null.
                string location = key == null ? null : key.GetValue("InstallLocation") as string;
                return string.IsNullOrWhiteSpace(location) ? null : location;
            }
        }

        static RegistryKey OpenHive(bool allUsers) {
            RegistryHive hive = allUsers ? RegistryHive.LocalMachine : RegistryHive.CurrentUser;
            // The 64-bit view on a 64-bit OS lets a 32-bit process read the same keys as a 64-bit
            // one, not the redirected branch.
            RegistryView view = Environment.Is64BitOperatingSystem ? RegistryView.Registry64 : RegistryView.Registry32;
            return Microsoft.Win32.RegistryKey.OpenBaseKey(hive, view);
        }

        public static string ValidateDestination(string value, bool trustedRecovery = false) {
            // Only absolute drive-letter paths such as "D:\Apps" pass. UNC paths, relative paths
            // and text containing quotes, line breaks, NUL, '/' or '%' are rejected before
            // normalizing.
            if (string.IsNullOrWhiteSpace(value) || value.IndexOfAny(new[] { '"', '\r', '\n', '\0', '/', '%' }) >= 0 ||
                value.Length < 4 || !char.IsLetter(value[0]) || value[1] != ':' || value[2] != '\\') {
                throw new ArgumentException("请选择本地磁盘中的完整安装目录。");
            }
            // Trimming makes a drive root "D:\" into "D:" (length 2), which the length check
            // refuses.
            string path = Path.GetFullPath(value).TrimEnd('\\');
            if (path.Length > 180 || path.Length <= 3 || path.EndsWith(".") || path.EndsWith(" ")) {
                throw new ArgumentException("请选择较短的专用目录，不要直接安装到磁盘根目录。");
            }
            // Names come from the raw input, not the normalized path. So "D:\Apps\..\X" fails on
            // "..", and a doubled backslash fails on its empty part, even though GetFullPath would
            // collapse both.
            string[] components = value.Substring(3).TrimEnd('\\').Split('\\');
            foreach (var component in components)
                if (component.Length == 0 || component.EndsWith(".") || component.EndsWith(" ") || component.Contains(":"))
                    throw new ArgumentException("安装目录包含不支持的名称。");
            string windows = Environment.GetFolderPath(Environment.SpecialFolder.Windows).TrimEnd('\\');
            if (path.Equals(windows, StringComparison.OrdinalIgnoreCase) || path.StartsWith(windows + "\\", StringComparison.OrdinalIgnoreCase))
                throw new ArgumentException("不能安装到 Windows 系统目录。");
            // These folders are refused only as exact matches, so a subfolder such as
            // %ProgramFiles%\MelnoTia passes.
            foreach (var protectedRoot in new[] { Environment.SpecialFolder.ProgramFiles, Environment.SpecialFolder.ProgramFilesX86, Environment.SpecialFolder.UserProfile, Environment.SpecialFolder.DesktopDirectory, Environment.SpecialFolder.LocalApplicationData }) {
                if (path.Equals(Environment.GetFolderPath(protectedRoot).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase))
                    throw new ArgumentException("请在此位置下选择 MelnoTia 专用目录。");
            }
            // Walks up to the drive root and checks each ancestor that exists, so a folder still
            // to be created under a junction is refused.
            for (DirectoryInfo directory = new DirectoryInfo(path); directory != null; directory = directory.Parent)
                if (directory.Exists && (directory.Attributes & FileAttributes.ReparsePoint) != 0)
                    throw new ArgumentException("安装目录不能位于目录链接中，请选择真实目录。");
            if (File.Exists(path)) throw new ArgumentException("此路径已被文件占用。");
            // A non-empty folder is accepted only if it already holds both MelnoTia executables.
            if (!trustedRecovery && Directory.Exists(path) && Directory.GetFileSystemEntries(path).Length > 0 &&
                (!File.Exists(Path.Combine(path, "MelnoTia.exe")) || !File.Exists(Path.Combine(path, "Uninstall MelnoTia.exe"))))
                throw new ArgumentException("此目录已有其他文件，请选择空目录或现有 MelnoTia 目录。");
            // The result has no trailing backslash, so "D:\Apps\MelnoTia\" gives
            // "D:\Apps\MelnoTia".
            return path;
        }

        /// <summary>
        /// The first pass normalizes the path and skips the non-empty check. The folder is trusted
        /// if it equals the destination of a worker this process already started, or the location
        /// registered for the chosen scope. The second pass applies the non-empty check only to
        /// untrusted folders, so a reinstall or retry can reuse a folder that holds files.
        /// </summary>
        public string ValidateForInstall() {
            string normalized = ValidateDestination(Destination, true);
            string registered = ReadInstallLocation(AllUsers);
            bool trusted = string.Equals(normalized, RecoveryDestination, StringComparison.OrdinalIgnoreCase) ||
                (registered != null && string.Equals(normalized, Path.GetFullPath(registered).TrimEnd('\\'), StringComparison.OrdinalIgnoreCase));
            return ValidateDestination(normalized, trusted);
        }

        public static string WorkerArguments(string destination, bool allUsers, string channel) {
            // Exactly 32 lowercase hex digits, the form Guid.ToString("N") produces.
            if (channel.Length != 32 || !Regex.IsMatch(channel, "\\A[0-9a-f]{32}\\z")) throw new ArgumentException("Invalid installer channel");
            // The destination goes last and unquoted after "/D="; ValidateDestination has already
            // excluded quotes, line breaks and NUL.
            return "/S /" + (allUsers ? "allusers" : "currentuser") + " --studio-channel=" + channel + " /D=" + ValidateDestination(destination, true);
        }

        public bool VerifyInstalled() { return InstalledDiagnostic() == "OK"; }
        /// <summary>
        /// Returns "OK" or the first failed check. Destination must already be normalized, since it
        /// is compared directly with the normalized registered path.
        /// </summary>
        public string InstalledDiagnostic() {
            string registered = ReadInstallLocation(AllUsers);
            if (registered == null || !string.Equals(Path.GetFullPath(registered).TrimEnd('\\'), Destination, StringComparison.OrdinalIgnoreCase)) return "安装登记目录不匹配";
            if (!File.Exists(Path.Combine(Destination, "MelnoTia.exe"))) return "MelnoTia 主程序文件缺失";
            if (!File.Exists(Path.Combine(Destination, "Uninstall MelnoTia.exe"))) return "卸载程序文件缺失";
            return "OK";
        }
    }

    internal sealed class InstallProgress {
        const long Word = 4294967296;
        readonly long expected;
        long offset, overall, completed;

        public InstallProgress(long expectedBytes) { expected = expectedBytes; overall = expectedBytes; }

        /// <summary>
        /// Parses "segment:length:offset:total". Input that is malformed or does not fit gives
        /// null; the fit test uses offset &gt; total − length, so no addition can overflow.
        /// </summary>
        public static InstallProgress Segment(string message) {
            string[] parts = message.Split(':');
            long length, localOffset, total;
            if (parts.Length != 4 || parts[0] != "segment" ||
                !long.TryParse(parts[1], out length) || !long.TryParse(parts[2], out localOffset) ||
                !long.TryParse(parts[3], out total) || length <= 0 || localOffset < 0 ||
                total < length || localOffset > total - length) {
                return null;
            }
            return new InstallProgress(length) { offset = localOffset, overall = total };
        }

        public bool TryRead(string message, out double fraction) {
            fraction = 0;
            string[] parts = message.Split(':');
            uint low, reportedHigh;
            // NumberStyles.None admits only plain digits, so signs, spaces and values above
            // uint.MaxValue fail.
            if (parts.Length != 3 || parts[0] != "progress" ||
                !uint.TryParse(parts[1], NumberStyles.None, CultureInfo.InvariantCulture, out low) ||
                !uint.TryParse(parts[2], NumberStyles.None, CultureInfo.InvariantCulture, out reportedHigh)) {
                return false;
            }
            // reportedHigh is treated as the total modulo 2^32, and the non-negative multiple of
            // 2^32 that brings it nearest expected is added. For expected 5,000,000,000 and
            // reportedHigh 705,032,704, (5,000,000,000 − 705,032,704) / 2^32 = 1, giving
            // 5,000,000,000.
            long observedHigh = reportedHigh + Math.Max(0, (long)Math.Round((expected - (double)reportedHigh) / Word)) * Word;
            if (observedHigh <= 0 || Math.Abs(observedHigh - expected) > 1048576L) return false;
            // low is placed in the same 2^32 block as the last accepted count, and in the next
            // block if it fell back by more than 2^31. For completed 4,294,000,000 and low
            // 100,000, the drop 4,293,900,000 exceeds 2^31, so next becomes 4,295,067,296.
            long next = (completed / Word) * Word + low;
            if (next < completed && completed - next > Word / 2) next += Word;
            // Dropping backward or over-total counts keeps the accepted count growing.
            if (next < completed || next > observedHigh) return false;
            completed = next;
            // The 0.99 cap means byte progress alone never reports the install as finished.
            fraction = Math.Min(0.99, (offset + completed) / (double)overall);
            return true;
        }
    }

    internal sealed class InstallSession : IDisposable {
        readonly InstallerOptions options;
        readonly string channel = Guid.NewGuid().ToString("N");
        NamedPipeServerStream pipe;
        bool disposed;
        uint receiptPid;
        readonly object gate = new object();
        /// <summary>
        /// Set once to the worker's process id, or to 0 when no worker started. The listener waits
        /// on it before judging any message.
        /// </summary>
        readonly TaskCompletionSource<uint> workerIdentity = new TaskCompletionSource<uint>();
        string pipeError;
        InstallProgress progress;
        public event Action<string> Phase;
        public event Action<double> Progress;

        public InstallSession(InstallerOptions options) { this.options = options; }

        NamedPipeServerStream NewPipe() {
            var security = new PipeSecurity();
            // Inherited rules are discarded, so only the current user, SYSTEM and Administrators
            // can open the pipe.
            security.SetAccessRuleProtection(true, false);
            security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.LocalSystemSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(WellKnownSidType.BuiltinAdministratorsSid, null), PipeAccessRights.ReadWrite, AccessControlType.Allow));
            return new NamedPipeServerStream("MelnoTiaInstaller-" + channel, PipeDirection.In, 1,
                PipeTransmissionMode.Byte, PipeOptions.Asynchronous, 256, 256, security);
        }

        /// <summary>
        /// Serves one client per connection on the single instance: it reads until the client
        /// closes or 64 bytes arrive, acts on the message, then disconnects. Disposal ends the
        /// loop, and an IOException is kept only if it happened before disposal.
        /// </summary>
        async Task Listen() {
            try {
                while (!disposed) {
                    var accepted = pipe;
                    await Task.Factory.FromAsync(accepted.BeginWaitForConnection, accepted.EndWaitForConnection, null);
                    uint clientPid;
                    // An unreadable client id stays 0, which never matches below, so that message
                    // is dropped.
                    if (!GetNamedPipeClientProcessId(accepted.SafePipeHandle, out clientPid)) clientPid = 0;
                    byte[] buffer = new byte[64];
                    int length = 0, read;
                    while (length < buffer.Length && (read = await accepted.ReadAsync(buffer, length, buffer.Length - length)) > 0) length += read;
                    string message = Encoding.ASCII.GetString(buffer, 0, length);
                    uint trustedPid = await workerIdentity.Task;
                    if (clientPid != 0 && clientPid == trustedPid) {
                        if (message == "installed") lock (gate) receiptPid = clientPid;
                        // "extracting" starts a whole-install tracker, and "segment:..." replaces
                        // it with a partial one. A malformed segment sets null, and updates stop
                        // until the next valid start.
                        if (message == "extracting") progress = new InstallProgress(options.RequiredBytes);
                        if (message.StartsWith("segment:", StringComparison.Ordinal)) progress = InstallProgress.Segment(message);
                        double fraction;
                        if (progress != null && progress.TryRead(message, out fraction) && Progress != null) Progress(fraction);
                        if (message == "preparing" || message == "extracting" || message == "copying" || message == "installed")
                            if (Phase != null) Phase(message);
                    }
                    accepted.Disconnect();
                }
            } catch (ObjectDisposedException) { }
            catch (IOException ex) { if (!disposed) pipeError = ex.Message; }
        }

        /// <summary>
        /// The order matters. The folder is stored normalized, and the pipe and listener exist
        /// before the worker starts. The finally block releases the listener before it is awaited.
        /// </summary>
        public async Task Run() {
            options.Destination = options.ValidateForInstall();
            var drive = new DriveInfo(Path.GetPathRoot(options.Destination));
            // Free space must cover the required bytes plus a 256 MiB (268,435,456-byte) margin.
            if (!drive.IsReady || drive.AvailableFreeSpace < options.RequiredBytes + 268435456L)
                throw new IOException("安装磁盘空间不足，请释放空间或选择其他目录。");
            pipe = NewPipe();
            var listener = Listen();
            Exception failure = null;
            try {
                var info = new ProcessStartInfo(options.Installer, InstallerOptions.WorkerArguments(options.Destination, options.AllUsers, channel));
                info.UseShellExecute = true;
                if (options.AllUsers) info.Verb = "runas";
                using (Process worker = Process.Start(info)) {
                    if (worker == null) throw new IOException("无法启动安装程序。");
                    workerIdentity.TrySetResult((uint)worker.Id);
                    // From here on, a retry to this folder is trusted, since a failed run may have
                    // left files there.
                    options.RecoveryDestination = options.Destination;
                    await Task.Run(() => worker.WaitForExit());
                    // The receipt may be handled after the exit is seen, so this polls 20 times at
                    // 100 ms, about two seconds.
                    for (int attempt = 0; attempt < 20; attempt++) {
                        lock (gate) if (receiptPid == worker.Id) break;
                        await Task.Delay(100);
                    }
                    bool receipt; lock (gate) receipt = receiptPid == worker.Id;
                    string installed = options.InstalledDiagnostic();
                    if (!IsComplete(worker.ExitCode, receipt, installed == "OK"))
                        throw new IOException("安装未完成。退出码：" + worker.ExitCode + "；完成回执：" + (receipt ? "已确认" : "未收到匹配的安装进程回执") + "；文件检查：" + installed + (pipeError == null ? "" : "；状态通道异常：" + pipeError));
                }
            } catch (Exception ex) { failure = ex; }
            finally {
                // If no worker started, this releases the listener's wait. Dispose then closes the
                // pipe, which ends the loop.
                workerIdentity.TrySetResult(0);
                Dispose();
            }
            await listener;
            // Rethrows with the original stack trace, only after the listener has finished.
            if (failure != null) ExceptionDispatchInfo.Capture(failure).Throw();
        }

        [DllImport("kernel32.dll", SetLastError = true)]
        static extern bool GetNamedPipeClientProcessId(Microsoft.Win32.SafeHandles.SafePipeHandle handle, out uint pid);

        internal static bool IsComplete(int exitCode, bool workerReceipt, bool registeredFiles) {
            return exitCode == 0 && workerReceipt && registeredFiles;
        }

        /// <summary>
        /// disposed is set before closing, so the IOException caused by the close is not recorded
        /// as a pipe error.
        /// </summary>
        public void Dispose() { disposed = true; if (pipe != null) pipe.Dispose(); }
    }
}
