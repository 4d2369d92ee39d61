using System;
using System.IO;
using System.Net;
using System.Text;
using System.Threading;
using Xunit;

namespace TeldaTia.Tests
{
    public class DownloaderTests
    {
        static string Fails(Action download) { return Assert.Throws<Exception>(download).Message; }

        static void WriteRaw(Stream s, string head, byte[] body)
        {
            byte[] bytes = Encoding.ASCII.GetBytes(head);
            s.Write(bytes, 0, bytes.Length);
            s.Write(body, 0, body.Length);
        }

        [Fact]
        public void NonHttpsAndUserInfoUrlsAreRefused()
        {
            var downloader = new FileDownloader();
            Assert.StartsWith("Đường dẫn cập nhật không hợp lệ (chỉ chấp nhận HTTPS)", Fails(() => downloader.DownloadBytes("http://localhost/a", 10)));
            Assert.StartsWith("Đường dẫn cập nhật không hợp lệ (chỉ chấp nhận HTTPS)", Fails(() => downloader.DownloadBytes("https://user:pw@localhost/a", 10)));
        }

        [Fact]
        public void RedirectsAreFollowedOnlyToHttpsAndAtMostThreeTimes()
        {
            using (var server = new HttpsServer())
            {
                var downloader = new FileDownloader();
                server.Reply("/a", 302, "", "Location: /b\r\n");
                server.Reply("/b", 200, "ok");
                Assert.Equal("ok", Encoding.UTF8.GetString(downloader.DownloadBytes(server.Url("/a"), 10)));

                server.Reply("/plain", 301, "", "Location: " + server.Url("/b").Replace("https:", "http:") + "\r\n");
                Assert.StartsWith("Đường dẫn cập nhật không hợp lệ (chỉ chấp nhận HTTPS)", Fails(() => downloader.DownloadBytes(server.Url("/plain"), 10)));

                server.Reply("/loop", 302, "", "Location: /loop\r\n");
                Assert.Equal("Quá nhiều lần chuyển hướng.", Fails(() => downloader.DownloadBytes(server.Url("/loop"), 10)));
                Assert.Equal(4, server.Requests.FindAll(p => p == "/loop").Count);
            }
        }

        [Fact]
        public void ErrorStatusIsReportedWithItsCode()
        {
            using (var server = new HttpsServer())
            {
                string url = server.Url("/missing");
                Assert.Equal("Máy chủ trả về mã lỗi 404 cho \"" + url + "\".", Fails(() => new FileDownloader().DownloadBytes(url, 10)));
            }
        }

        [Fact]
        public void BodyOverTheLimitOrOffTheExpectedSizeIsRefused()
        {
            using (var server = new HttpsServer())
            {
                var downloader = new FileDownloader();
                server.Reply("/ten", 200, "0123456789");
                Assert.Equal("Kích thước tệp tải về vượt quá giới hạn cho phép.", Fails(() => downloader.DownloadBytes(server.Url("/ten"), 9)));
                Assert.Equal("Kích thước tệp tải về không khớp với thông tin phiên bản.", Fails(() => downloader.DownloadTo(server.Url("/ten"), new MemoryStream(), 100, 11)));

                // Without a Content-Length the limits are kept while reading.
                server.Route("/unsized", s => WriteRaw(s, "HTTP/1.1 200 OK\r\nConnection: close\r\n\r\n", new byte[10]));
                var destination = new MemoryStream();
                Assert.Equal("Kích thước tệp tải về vượt quá giới hạn cho phép.", Fails(() => downloader.DownloadTo(server.Url("/unsized"), destination, 9, 0)));
                Assert.Equal(0, destination.Length);
                Assert.Equal("Kích thước tệp tải về không khớp với thông tin phiên bản.", Fails(() => downloader.DownloadTo(server.Url("/unsized"), new MemoryStream(), 100, 11)));
            }
        }

        [Fact]
        public void CancelStopsTheDownloadAtTheNextRead()
        {
            using (var server = new HttpsServer())
            {
                server.Route("/slow", s =>
                {
                    WriteRaw(s, "HTTP/1.1 200 OK\r\nContent-Length: 655360\r\nConnection: close\r\n\r\n", new byte[0]);
                    for (int i = 0; i < 10; i++) { s.Write(new byte[65536], 0, 65536); s.Flush(); Thread.Sleep(50); }
                });
                var downloader = new FileDownloader();
                int reports = 0;
                downloader.Downloading += (percent, message, status, payload) => { reports++; downloader.CancelSync(); };
                Assert.Throws<OperationCanceledException>(() => downloader.DownloadTo(server.Url("/slow"), new MemoryStream(), 655360, 655360));
                Assert.Equal(1, reports);
            }
        }

        [Fact]
        public void StrictTlsRefusesAServerTrustedNeitherBySystemNorByTheEmbeddedCa()
        {
            using (var server = new HttpsServer(Certs.Untrusted))
            {
                server.Reply("/a", 200, "ok");
                ServicePointManager.ServerCertificateValidationCallback = delegate { return true; };
                TrustAnchors.ConfigureStrictTls();
                Assert.StartsWith("Không kết nối được tới \"" + server.Url("/a") + "\"", Fails(() => new FileDownloader().DownloadBytes(server.Url("/a"), 10)));
                Assert.Empty(server.Requests);
            }
        }
    }
}
