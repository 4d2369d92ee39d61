using System;
using System.Collections.Concurrent;
using System.Collections.Generic;
using System.Configuration;
using System.Diagnostics;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Security;
using System.Net.Sockets;
using System.Reflection;
using System.Security.Authentication;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

// The program keeps process-wide state (ServicePointManager, FileDownloader.CustomProxy, appSettings).
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace TeldaTia.Tests
{
    /// <summary>Certificates made with openssl; only Trusted is made trusted by Mono (cert-sync --user).</summary>
    static class Certs
    {
        static readonly string Dir = Path.Combine(Path.GetTempPath(), "teldatia-tests");
        // update.test is the name the proxy test asks its proxy for; the proxy tunnels it to localhost.
        public static readonly X509Certificate2 Trusted = Make("server", "subjectAltName=DNS:localhost,DNS:update.test", true);
        public static readonly X509Certificate2 Untrusted = Make("untrusted", "subjectAltName=DNS:localhost", false);
        public static readonly X509Certificate2 Signer = Make("signer", "extendedKeyUsage=codeSigning", false);

        static X509Certificate2 Make(string name, string extension, bool trust)
        {
            Directory.CreateDirectory(Dir);
            string path = Path.Combine(Dir, name);
            if (!File.Exists(path + ".pfx"))
            {
                // A subject of its own: cert-sync drops a trusted certificate that shares its subject.
                Run("openssl", "req -x509 -newkey rsa:2048 -nodes -days 3650 -subj /CN=" + name + "/serialNumber=" + Guid.NewGuid().ToString("N") +
                    " -addext " + extension +
                    " -addext basicConstraints=critical,CA:TRUE -keyout " + path + ".key -out " + path + ".crt");
                // Mono reads PKCS#12 files only with the older SHA-1/3DES protection.
                Run("openssl", "pkcs12 -export -passout pass: -keypbe PBE-SHA1-3DES -certpbe PBE-SHA1-3DES -macalg sha1 -inkey " +
                    path + ".key -in " + path + ".crt -out " + path + ".pfx");
            }
            if (trust) Run("cert-sync", "--user " + path + ".crt");
            return new X509Certificate2(path + ".pfx", "");
        }

        static void Run(string file, string arguments)
        {
            var psi = new ProcessStartInfo(file, arguments) { UseShellExecute = false, RedirectStandardOutput = true, RedirectStandardError = true };
            using (Process p = Process.Start(psi))
            {
                p.StandardOutput.ReadToEnd();
                string error = p.StandardError.ReadToEnd();
                p.WaitForExit();
                if (p.ExitCode != 0) throw new Exception(file + " failed: " + error);
            }
        }
    }

    static class Settings
    {
        /// <summary>Sets a value of the appSettings that SecurityPolicy reads.</summary>
        public static void Set(string key, string value)
        {
            // Mono builds AppSettings anew on each read from the configuration it holds, so the
            // value is changed there.
            object system = typeof(ConfigurationManager).GetField("configSystem", BindingFlags.NonPublic | BindingFlags.Static).GetValue(null);
            var config = (Configuration)system.GetType().GetProperty("Configuration", BindingFlags.NonPublic | BindingFlags.Instance).GetValue(system, null);
            config.AppSettings.Settings.Remove(key);
            config.AppSettings.Settings.Add(key, value);
        }

        public static void Unsigned(string manifestUrls)
        {
            Set("ManifestUrls", manifestUrls);
            Set("RequireSignedManifest", "false");
            Set("TrustedSignerThumbprints", "");
        }
    }

    /// <summary>HTTPS server on 127.0.0.1 answering each path with its route (404 when none).</summary>
    sealed class HttpsServer : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        readonly X509Certificate2 certificate;
        readonly Dictionary<string, Action<Stream>> routes = new Dictionary<string, Action<Stream>>();
        public readonly List<string> Requests = new List<string>();

        public HttpsServer(X509Certificate2 certificate = null)
        {
            this.certificate = certificate ?? Certs.Trusted;
            listener.Start();
            new Thread(Serve) { IsBackground = true }.Start();
        }

        public string Url(string path) { return "https://localhost:" + ((IPEndPoint)listener.LocalEndpoint).Port + path; }

        public void Route(string path, Action<Stream> respond) { lock (routes) routes[path] = respond; }

        public void Reply(string path, int status, string body, string headers = "")
        {
            Route(path, s => Write(s, status, Encoding.UTF8.GetBytes(body), headers));
        }

        public static void Write(Stream s, int status, byte[] body, string headers = "")
        {
            byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 " + status + " Status\r\nContent-Length: " + body.Length +
                                                  "\r\nConnection: close\r\n" + headers + "\r\n");
            s.Write(head, 0, head.Length);
            s.Write(body, 0, body.Length);
        }

        void Serve()
        {
            while (true)
            {
                TcpClient client;
                try { client = listener.AcceptTcpClient(); } catch { return; }
                new Thread(() => Handle(client)) { IsBackground = true }.Start();
            }
        }

        void Handle(TcpClient client)
        {
            using (client)
            {
                try
                {
                    var ssl = new SslStream(client.GetStream());
                    ssl.AuthenticateAsServer(certificate, false, SslProtocols.Tls12, false);
                    string path = Net.ReadHead(ssl).Split(' ')[1];
                    lock (Requests) Requests.Add(path);
                    Action<Stream> respond;
                    lock (routes) routes.TryGetValue(path, out respond);
                    (respond ?? (s => Write(s, 404, new byte[0])))(ssl);
                    ssl.Close();
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { listener.Stop(); }
    }

    /// <summary>HTTP proxy on 127.0.0.1 that records CONNECT requests and tunnels them to that port on localhost.</summary>
    sealed class ConnectProxy : IDisposable
    {
        readonly TcpListener listener = new TcpListener(IPAddress.Loopback, 0);
        public readonly List<string> Requests = new List<string>();

        public ConnectProxy()
        {
            listener.Start();
            new Thread(() =>
            {
                while (true)
                {
                    TcpClient client;
                    try { client = listener.AcceptTcpClient(); } catch { return; }
                    new Thread(() => Tunnel(client)) { IsBackground = true }.Start();
                }
            }) { IsBackground = true }.Start();
        }

        public int Port { get { return ((IPEndPoint)listener.LocalEndpoint).Port; } }

        void Tunnel(TcpClient client)
        {
            using (client)
            {
                try
                {
                    NetworkStream down = client.GetStream();
                    string request = Net.ReadHead(down);
                    lock (Requests) Requests.Add(request);
                    using (var upstream = new TcpClient("localhost", int.Parse(request.Split(' ')[1].Split(':')[1])))
                    {
                        byte[] ok = Encoding.ASCII.GetBytes("HTTP/1.1 200 Connection established\r\n\r\n");
                        down.Write(ok, 0, ok.Length);
                        NetworkStream up = upstream.GetStream();
                        new Thread(() => { try { up.CopyTo(down); } catch { } }) { IsBackground = true }.Start();
                        down.CopyTo(up);
                    }
                }
                catch (Exception) { }
            }
        }

        public void Dispose() { listener.Stop(); }
    }

    static class Net
    {
        /// <summary>Reads a request head byte by byte and returns its first line.</summary>
        public static string ReadHead(Stream s)
        {
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int b = s.ReadByte();
                if (b < 0) throw new IOException("closed");
                head.Append((char)b);
            }
            return head.ToString().Split('\r')[0];
        }
    }

    /// <summary>Runs the program's entry point on its own STA thread, as TeldaTia.exe does.</summary>
    sealed class RunningProgram
    {
        // Mono's WinForms ends a message loop only on the thread that ran the first one, so every
        // run uses the same STA thread, as the runs of the program each use their main thread.
        static readonly BlockingCollection<Action> UiThread = new BlockingCollection<Action>();
        readonly ManualResetEvent ended = new ManualResetEvent(false);
        public Exception Error;

        static RunningProgram()
        {
            // LocalApplicationData (the work folder, the Sign Service settings) goes to a folder of the tests.
            Environment.SetEnvironmentVariable("XDG_DATA_HOME", Path.Combine(Path.GetTempPath(), "teldatia-tests", "data"));
            // The installed version is that of VELTARASignService.exe beside the updater: 1.0.0.0.
            string exe = typeof(frmMain).Assembly.Location;
            File.Copy(exe, Path.Combine(Path.GetDirectoryName(exe), "VELTARASignService.exe"), true);
            var thread = new Thread(() => { foreach (Action run in UiThread.GetConsumingEnumerable()) run(); });
            thread.SetApartmentState(ApartmentState.STA);
            thread.IsBackground = true;
            thread.Start();
        }

        public RunningProgram(params string[] args)
        {
            FileDownloader.CustomProxy = null; // a new process starts without one
            UiThread.Add(() =>
            {
                try { typeof(frmMain).Assembly.EntryPoint.Invoke(null, new object[] { args }); }
                catch (Exception ex) { Error = ex; }
                ended.Set();
            });
        }

        public static string DataFolder { get { return Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData); } }

        public Form Form
        {
            get
            {
                Form form = null;
                WaitFor(() => (form = FindForm()) != null);
                return form;
            }
        }

        public static Form FindForm()
        {
            foreach (Form f in Application.OpenForms.Cast<Form>().ToArray())
                if (f is frmMain && !f.IsDisposed) return f;
            return null;
        }

        public T OnUi<T>(Func<Form, T> read)
        {
            Form form = Form;
            return (T)form.Invoke((Func<T>)(() => read(form)));
        }

        public string Text(string control) { return OnUi(f => f.Controls.Find(control, true)[0].Text); }

        public bool Visible(string control) { return OnUi(f => f.Controls.Find(control, true)[0].Visible); }

        public void Click(string button) { OnUi(f => { ((Button)f.Controls.Find(button, true)[0]).PerformClick(); return 0; }); }

        /// <summary>Waits until the check or install has put up the result panel and its worker has ended.</summary>
        public void WaitForResult()
        {
            // The worker shows the panel before it ends; a click before then finds it still busy.
            FieldInfo worker = typeof(frmMain).GetField("bw", BindingFlags.NonPublic | BindingFlags.Instance);
            WaitFor(() => Visible("pnlInfo") && !OnUi(f => ((System.ComponentModel.BackgroundWorker)worker.GetValue(f)).IsBusy));
        }

        public void CloseWindow()
        {
            Click("btnClose");
            Assert.True(Ended());
        }

        public bool Ended(int milliseconds = 30000)
        {
            bool done = ended.WaitOne(milliseconds);
            Assert.Null(Error);
            return done;
        }

        public static void WaitFor(Func<bool> condition, int milliseconds = 30000)
        {
            var clock = Stopwatch.StartNew();
            while (!condition())
            {
                Assert.True(clock.ElapsedMilliseconds < milliseconds, "timed out");
                Thread.Sleep(20);
            }
        }
    }
}
