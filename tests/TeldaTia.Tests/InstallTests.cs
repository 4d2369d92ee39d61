/*
 * End-to-end xUnit tests that run the updater's form through RunningProgram against a local
 * HttpsServer and click its update button. The first test serves a manifest whose first URL has no
 * route, then checks the order of requests, the two trust-anchor certificates in the current
 * user's stores, and that the work folder ends up empty. The second test streams a large package
 * slowly, closes the window once the progress bar moves, and checks that the server could not
 * finish sending.
 */
using System;
using System.IO;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Threading;
using System.Windows.Forms;
using Xunit;

namespace TeldaTia.Tests
{
    public class InstallTests
    {
        /// <summary>
        /// Builds the manifest JSON by concatenation: Manifest(300000, "a", "b") gives
        /// {"Version":"2.0.0","UpdateUrls":["a","b"],"Size":300000}; with no urls the list holds
        /// one empty string.
        /// </summary>
        static string Manifest(long size, params string[] urls)
        {
            return "{\"Version\":\"2.0.0\",\"UpdateUrls\":[\"" + string.Join("\",\"", urls) + "\"],\"Size\":" + size + "}";
        }

        /// <summary>
        /// Returns the exact thumbprint matches in the named current-user store, including
        /// certificates that do not validate.
        /// </summary>
        static X509Certificate2Collection Find(StoreName name, X509Certificate2 cert)
        {
            using (var store = new X509Store(name, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false);
            }
        }

        /// <summary>
        /// Deletes every copy with the certificate's thumbprint from the named current-user store.
        /// </summary>
        static void Remove(StoreName name, X509Certificate2 cert)
        {
            using (var store = new X509Store(name, StoreLocation.CurrentUser))
            {
                store.Open(OpenFlags.ReadWrite);
                store.RemoveRange(store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false));
            }
        }

        [Fact]
        public void InstallDownloadsFromTheNextUrlAndStopsAtPackageVerification()
        {
            // Both anchors are taken out first, so the single-match asserts below show one copy
            // was put back during the run.
            Remove(StoreName.Root, TrustAnchors.Root);
            Remove(StoreName.CertificateAuthority, TrustAnchors.SubCa);
            using (var server = new HttpsServer())
            {
                // 300000 zero bytes, the same as the Size the manifest states.
                server.Route("/setup.msi", s => HttpsServer.Write(s, 200, new byte[300000]));
                // /gone.msi has no route, so it gets a 404 and the program has to move on to the
                // second URL.
                server.Reply("/version.json", 200, Manifest(300000, server.Url("/gone.msi"), server.Url("/setup.msi")));
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram();
                program.WaitForResult();

                program.Click("btnUpdate");
                RunningProgram.WaitFor(() => program.Text("lbTitle") == "Lỗi tải/cài đặt bộ cài đặt cập nhật.");
                // kernel32 does not exist under Mono: the package's first verification step fails.
                Assert.Contains("GetFileInformationByHandle", program.Text("lbDetails"));
                Assert.Equal(new[] { "/version.json", "/gone.msi", "/setup.msi" }, server.Requests);
                Assert.Single(Find(StoreName.Root, TrustAnchors.Root));
                Assert.Single(Find(StoreName.CertificateAuthority, TrustAnchors.SubCa));
                string work = Path.Combine(RunningProgram.DataFolder, @"VELTARA\SignService\Update");
                // Polled rather than checked once, because the folder may still hold files just
                // after the title changes.
                RunningProgram.WaitFor(() => Directory.GetFileSystemEntries(work).Length == 0);
                program.CloseWindow();
            }
        }

        [Fact]
        public void ClosingTheWindowDuringTheDownloadCancelsIt()
        {
            using (var server = new HttpsServer())
            {
                // 100 chunks of 65536 bytes is 6,553,600 bytes; with a 50 ms pause per chunk, a
                // full send takes at least 5 seconds.
                const int size = 100 * 65536;
                // Stays null until the route returns; false means a write threw because the client
                // went away.
                bool? sentWhole = null;
                server.Route("/setup.msi", s =>
                {
                    byte[] head = Encoding.ASCII.GetBytes("HTTP/1.1 200 OK\r\nContent-Length: " + size + "\r\nConnection: close\r\n\r\n");
                    s.Write(head, 0, head.Length);
                    try
                    {
                        for (int i = 0; i < 100; i++) { s.Write(new byte[65536], 0, 65536); s.Flush(); Thread.Sleep(50); }
                        sentWhole = true;
                    }
                    catch (Exception) { sentWhole = false; }
                });
                server.Reply("/version.json", 200, Manifest(size, server.Url("/setup.msi")));
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram();
                program.WaitForResult();

                program.Click("btnUpdate");
                // A progress value above zero shows the download has started.
                RunningProgram.WaitFor(() => program.OnUi(f => ((ProgressBar)f.Controls.Find("pBar", true)[0]).Value) > 0);
                // Closes the form directly on the UI thread instead of through btnClose.
                program.OnUi(f => { f.Close(); return 0; });
                Assert.True(program.Ended());
                RunningProgram.WaitFor(() => sentWhole != null);
                Assert.False(sentWhole);
            }
        }
    }
}
