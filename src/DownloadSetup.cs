/*
 * Fetches the installer in numbered pieces into a new temporary folder, checks its total length
 * and SHA-512 digest, then runs it and returns its exit code. Main checks the command line first.
 * With no arguments it shows a window whose Shown handler runs the download on a worker thread,
 * and the closing handler turns a close request into cancellation until that work ends.
 */
using System;
using System.Diagnostics;
using System.Globalization;
using System.IO;
using System.Net;
using System.Net.Http;
using System.Security.Cryptography;
using System.Threading;
using System.Threading.Tasks;
using System.Windows.Forms;

static class DownloadSetup {
    /// <summary>
    /// Maps the command line to installer switches. No arguments gives an empty string, which means
    /// interactive mode. Otherwise the first argument must be /S, an optional /currentuser may
    /// follow, and anything left must be /D= with a drive path. For example, /S /D=C:\My Apps gives
    /// /S /currentuser /D=C:\My Apps. Any other input throws, and Main turns that into exit code 1.
    /// </summary>
    private static string InstallArguments(string[] args) {
        if (args.Length == 0) { return ""; }
        if (!String.Equals(args[0], "/S", StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException(); }
        var i = 1;
        if (i < args.Length && args[i] == "/currentuser") { i++; }
        if (i == args.Length) { return "/S /currentuser"; }
        // Rejoins the remaining arguments with spaces, so a folder name containing spaces survives
        // the shell splitting it.
        var destination = String.Join(" ", args, i, args.Length - i);
        if (!destination.StartsWith("/D=", StringComparison.OrdinalIgnoreCase)) { throw new ArgumentException(); }
        var path = destination.Substring(3);
        if (path.Length < 3 || path[1] != ':' || path[2] != '\\' || path.IndexOfAny(Path.GetInvalidPathChars()) >= 0) { throw new ArgumentException(); }
        return "/S /currentuser /D=" + Path.GetFullPath(path);
    }

    private static async Task<int> Install(string arguments, Action<int> progress, CancellationToken stop) {
        // The GUID-named folder keeps concurrent runs apart, and CreateNew below fails rather than
        // reuse an existing file.
        var directory = Path.Combine(Path.GetTempPath(), "talsavia-setup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(directory);
        var path = Path.Combine(directory, "TALSAVIA-Setup.exe");
        try {
        // With redirects off, a 3xx answer fails the OK check instead of being followed.
        var handler = new HttpClientHandler { AllowAutoRedirect = false };
        using (var client = new HttpClient(handler))
        using (var output = new FileStream(path, FileMode.CreateNew, FileAccess.Write, FileShare.None)) {
            var buffer = new byte[81920];
            // 961026294 bytes in 20971520-byte pieces gives indices 000 to 045, and the last piece
            // holds 17307894 bytes.
            for (var index = 0; output.Position < ReleaseInfo.Size; index++) {
                var expected = Math.Min(ReleaseInfo.ChunkSize, ReleaseInfo.Size - output.Position);
                var chunk = ReleaseInfo.Prefix + index.ToString("000", CultureInfo.InvariantCulture) + ".bin";
                using (var chunkStop = CancellationTokenSource.CreateLinkedTokenSource(stop)) {
                    // Each piece gets its own four-minute limit, on top of the overall token.
                    chunkStop.CancelAfter(TimeSpan.FromMinutes(4));
                    using (var response = await client.GetAsync(chunk, HttpCompletionOption.ResponseHeadersRead, chunkStop.Token).ConfigureAwait(false)) {
                        if (response.StatusCode != HttpStatusCode.OK) { throw new IOException(); }
                        using (var input = await response.Content.ReadAsStreamAsync().ConfigureAwait(false)) {
                            int size;
                            while ((size = await input.ReadAsync(buffer, 0, buffer.Length, chunkStop.Token).ConfigureAwait(false)) > 0) {
                                // A piece that is longer or shorter than expected aborts the whole
                                // download.
                                if (size > expected) { throw new InvalidDataException(); }
                                output.Write(buffer, 0, size);
                                expected -= size;
                            }
                            if (expected != 0) { throw new EndOfStreamException(); }
                        }
                    }
                }
                // Long arithmetic avoids overflow; after the first piece this reports 2.
                progress((int)(100 * output.Position / ReleaseInfo.Size));
            }
        }
        // The file is reopened after the writer is disposed, so the hash covers every written
        // byte.
        using (var input = new FileStream(path, FileMode.Open, FileAccess.Read, FileShare.Read))
        using (var hash = SHA512.Create()) {
            if (input.Length != ReleaseInfo.Size || Convert.ToBase64String(hash.ComputeHash(input)) != ReleaseInfo.Hash) { throw new InvalidDataException(); }
        }
        // Checked again, so a cancel during hashing never launches the installer.
        stop.ThrowIfCancellationRequested();
        using (var process = Process.Start(new ProcessStartInfo(path, arguments) { UseShellExecute = false, WorkingDirectory = directory })) {
            process.WaitForExit();
            return process.ExitCode;
        }
        } finally {
            // An IOException during cleanup is swallowed, so the install result or the earlier
            // exception still comes through.
            try {
                File.Delete(path);
                Directory.Delete(directory);
            } catch (IOException) {}
        }
    }

    [STAThread]
    private static int Main(string[] args) {
        try {
        ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls12;
        var arguments = InstallArguments(args);
        // A single two-hour token covers the whole run. In silent mode, when it expires the
        // exception becomes exit code 1.
        using (var stop = new CancellationTokenSource(TimeSpan.FromHours(2))) {
        if (arguments.Length != 0) { return Install(arguments, delegate {}, stop.Token).GetAwaiter().GetResult(); }
        Application.EnableVisualStyles();
        using (var form = new Form { Text = "피움 설치", Width = 400, Height = 125, MaximizeBox = false, StartPosition = FormStartPosition.CenterScreen }) {
        var label = new Label { Text = "피움 설치 파일을 내려받고 있습니다.", Dock = DockStyle.Top, Height = 32 };
        var bar = new ProgressBar { Dock = DockStyle.Top };
        // The bar is added before the label, so the label docks above it.
        form.Controls.Add(bar);
        form.Controls.Add(label);
        // Stays 1 after an error message; 2 means cancelled or timed out.
        var result = 1;
        var finished = false;
        form.FormClosing += delegate(object sender, FormClosingEventArgs e) {
            // Until the work ends, a close only requests cancellation and the window stays open.
            if (!finished) {
                stop.Cancel();
                e.Cancel = true;
            }
        };
        form.Shown += async delegate {
            try {
                // BeginInvoke moves progress updates from the worker thread onto the UI thread.
                result = await Task.Run(() => Install(arguments, delegate(int value) { form.BeginInvoke(new Action(delegate {
                    bar.Value = value;
                    if (value == 100) { label.Text = "파일 무결성을 확인하고 설치를 시작합니다."; }
                })); }, stop.Token));
            } catch (OperationCanceledException) {
                result = 2;
            } catch (Exception) {
                MessageBox.Show(form, "설치 파일을 확인하지 못했습니다. 인터넷 연결을 확인하고 다시 시도해 주세요.", "피움");
            } finally {
                // Set before Close so the closing handler lets the window close.
                finished = true;
                form.Close();
            }
        };
        Application.Run(form);
        return result;
        }}} catch (Exception) { return 1; }
    }
}
