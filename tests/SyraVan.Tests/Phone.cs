/*
 * Runs the repository's stub programs (a MAIA server and the phone app) as separate `dotnet`
 * processes, so that tests can drive them through standard input and read their printed lines.
 * Each child's output is gathered on a background reader into two places: a queue that `ReadUntil`
 * consumes line by line, and a full transcript behind `Output`. A server must be started first,
 * because a `Phone` needs its endpoint. Each constructor blocks until its program prints its start
 * marker. `Dispose` kills whatever is still running.
 */
using System;
using System.Collections.Concurrent;
using System.Diagnostics;
using System.IO;
using System.Net;
using System.Net.Sockets;
using System.Text;
using System.Text.RegularExpressions;
using SkiaSharp;
using ZXing;
using ZXing.Common;

namespace SyraVan.Tests
{
    /// <summary>
    /// A program of the repository run as its users run it, its printed lines collected.
    /// </summary>
    class Program : IDisposable
    {
        private readonly Process process;
        /// <summary>
        /// Filled by the output handler and drained by `ReadUntil`; a taken line is gone, so each
        /// read starts right after the previous match.
        /// </summary>
        private readonly BlockingCollection<string> lines = new BlockingCollection<string>();
        /// <summary>
        /// Keeps every line, including ones already taken from `lines`, for error messages and
        /// `RegistrationCode`; it is written from the reader thread, hence the locks.
        /// </summary>
        private readonly StringBuilder all = new StringBuilder();

        protected Program(string project, string arguments, Action<ProcessStartInfo> setup = null)
        {
            // The name of the folder above the test's own output folder, such as Debug in
            // bin/Debug/net10.0, selects the same build configuration of the stub.
            string configuration = new DirectoryInfo(AppContext.BaseDirectory).Parent.Name;
            string dll = Path.Combine(Root, "stubs", project, "bin", configuration, "net10.0", project + ".dll");
            var start = new ProcessStartInfo("dotnet", $"\"{dll}\" {arguments}") { RedirectStandardInput = true, RedirectStandardOutput = true };
            // Runs before the start, so a subclass can add environment variables or replace the
            // command entirely.
            setup?.Invoke(start);
            process = Process.Start(start);
            process.OutputDataReceived += (s, e) =>
            {
                // A null line marks the end of the child's output stream and is not recorded.
                if (e.Data == null)
                    return;
                lock (all)
                    all.AppendLine(e.Data);
                lines.Add(e.Data);
            };
            process.BeginOutputReadLine();
        }

        public static string Root
        {
            get
            {
                var dir = new DirectoryInfo(AppContext.BaseDirectory);
                // Walks up from the test binaries until it reaches the folder that holds the
                // solution file.
                while (!File.Exists(Path.Combine(dir.FullName, "SyraVan.slnx")))
                    dir = dir.Parent;
                return dir.FullName;
            }
        }

        public string Output
        {
            get
            {
                lock (all)
                    return all.ToString();
            }
        }

        /// <summary>
        /// The lines printed up to the first that matches, 30 s at most.
        /// </summary>
        protected string ReadUntil(string pattern)
        {
            // The 30-second limit applies to the wait for each single line, not to the whole read.
            // Lines taken before a timeout are lost from the queue but stay in `Output`, which the
            // exception includes.
            var text = new StringBuilder();
            while (lines.TryTake(out string line, TimeSpan.FromSeconds(30)))
            {
                text.AppendLine(line);
                if (Regex.IsMatch(line, pattern))
                    return text.ToString();
            }
            throw new TimeoutException("no " + pattern + " in:\n" + Output);
        }

        protected void Write(string line)
        {
            process.StandardInput.WriteLine(line);
            // Flushing makes the child see the command at once, because the caller next blocks
            // waiting for its reply.
            process.StandardInput.Flush();
        }

        public void Dispose()
        {
            // Killing the whole tree also stops the real `dotnet` child when the app was launched
            // through the `unshare`/`sh` wrapper.
            if (!process.HasExited)
                process.Kill(true);
            process.Dispose();
        }
    }

    class MaiaServer : Program
    {
        public int Port { get; }
        public string EndPoint => $"http://127.0.0.1:{Port}/graphql-server.php";

        public MaiaServer(int port, string data = "") : base("MaiaServer", $"{port} {data}")
        {
            Port = port;
            // Blocks until the server's banner appears, so requests are not sent before it
            // listens.
            ReadUntil("MAIA server");
        }

        public static int FreePort()
        {
            // Port 0 lets the OS choose an unused port; the listener is stopped at once, so the
            // port is only known to have been free at that moment.
            var listener = new TcpListener(IPAddress.Loopback, 0);
            listener.Start();
            int port = ((IPEndPoint)listener.LocalEndpoint).Port;
            listener.Stop();
            return port;
        }

        /// <summary>
        /// Takes the last match in the whole transcript, so it returns the most recently printed
        /// code as the complete JSON fragment, not just its digits; it throws if none was printed.
        /// </summary>
        public string RegistrationCode() => Regex.Matches(Output, @"\{""registration_code"":""\d+""\}")[^1].Value;
    }

    /// <summary>
    /// The app on the phone stand-in, with its own secure-storage folder.
    /// </summary>
    class Phone : Program
    {
        public string Storage { get; }
        public string Started { get; }

        public Phone(string endPoint, string storage = null, string hosts = null)
            : base("Phone", "", start =>
            {
                start.Environment["MAIA_ENDPOINT"] = endPoint;
                // The app's secure-storage file is placed under this folder, at
                // SyraVan/securestorage.json, as `SecureStorage` reads it.
                start.Environment["XDG_DATA_HOME"] = storage;
                if (hosts != null)
                {
                    // Where local-server.example resolves: a hosts file of this process alone.
                    foreach (string argument in new[] { "-m", "sh", "-c", $"mount --bind {hosts} /etc/hosts && exec dotnet {start.Arguments}" })
                        start.ArgumentList.Add(argument);
                    // `Arguments` and `ArgumentList` cannot both be set on one start, so the
                    // string is cleared once it has been copied into the shell command.
                    start.Arguments = null;
                    start.FileName = "unshare";
                }
            })
        {
            Storage = storage;
            // Holds everything the app printed up to its first prompt.
            Started = ReadUntil("^ready$");
        }

        public static Phone Start(MaiaServer server, string storage = null, string hosts = null) =>
            new Phone(server.EndPoint, storage ?? Directory.CreateTempSubdirectory().FullName, hosts);

        public string Do(params string[] commands)
        {
            var text = new StringBuilder();
            foreach (string command in commands)
            {
                Write(command);
                // Each command is answered once the app prints `ready` again, so commands run
                // strictly one after another and their outputs are concatenated in order.
                text.Append(ReadUntil("^ready$"));
            }
            return text.ToString();
        }

        public string Show() => Do("show");

        public string LogIn(string username = "mrossi", string password = "studente") =>
            Do("type txtUser " + username, "type txtPassword " + password, "tap btnAuthenticate", "show");

        public string SecureStorage => File.ReadAllText(Path.Combine(Storage, "SyraVan", "securestorage.json"));

        /// <summary>
        /// A PNG of the QR code of the text, as a camera frame.
        /// </summary>
        public static string Qr(string text)
        {
            // ZXing's pixel-data writer gives 32-bit pixels whose byte order matches `Bgra8888`,
            // so they can be copied into the bitmap without any conversion.
            var writer = new BarcodeWriterPixelData { Format = BarcodeFormat.QR_CODE, Options = new EncodingOptions { Width = 300, Height = 300 } };
            var pixels = writer.Write(text);
            using var bitmap = new SKBitmap(new SKImageInfo(pixels.Width, pixels.Height, SKColorType.Bgra8888));
            System.Runtime.InteropServices.Marshal.Copy(pixels.Pixels, 0, bitmap.GetPixels(), pixels.Pixels.Length);
            // Each call uses a new temporary folder, so earlier images are never overwritten.
            string path = Path.Combine(Directory.CreateTempSubdirectory().FullName, "qr.png");
            File.WriteAllBytes(path, bitmap.Encode(SKEncodedImageFormat.Png, 100).ToArray());
            return path;
        }
    }
}
