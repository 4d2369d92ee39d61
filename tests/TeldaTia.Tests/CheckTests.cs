using System;
using System.IO;
using System.Reflection;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using Xunit;

namespace TeldaTia.Tests
{
    public class CheckTests
    {
        const string Manifest = "{\"Version\":\"2.0.0\",\"UpdateUrls\":[\"https://localhost/setup.msi\"]}";

        [Fact]
        public void NewerManifestFromTheSecondUrlShowsTheUpdate()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json", 200, Manifest);
                Settings.Unsigned(server.Url("/down.json") + ";" + server.Url("/version.json"));
                var program = new RunningProgram();

                program.WaitForResult();
                Assert.Equal("Đã có cập nhật mới.", program.Text("lbTitle"));
                Assert.StartsWith("Phiên bản mới 2.0.0.", program.Text("lbDetails"));
                Assert.True(program.Visible("btnUpdate"));
                Assert.Equal(new[] { "/down.json", "/version.json" }, server.Requests);
                program.CloseWindow();

                // With no VELTARASignService.exe beside the updater nothing is installed: the update is offered too.
                string service = Path.Combine(Path.GetDirectoryName(typeof(frmMain).Assembly.Location), "VELTARASignService.exe");
                File.Move(service, service + ".bak");
                try
                {
                    var fresh = new RunningProgram();
                    fresh.WaitForResult();
                    Assert.Equal("Đã có cập nhật mới.", fresh.Text("lbTitle"));
                    fresh.CloseWindow();
                }
                finally { File.Move(service + ".bak", service); }
            }
        }

        [Fact]
        public void SameVersionShowsUpToDate()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json", 200, Manifest.Replace("2.0.0", "1.0.0.0"));
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram();

                program.WaitForResult();
                Assert.Equal("Bạn đang sử dụng phiên bản mới nhất.", program.Text("lbTitle"));
                Assert.Equal("Phiên bản hiện tại 1.0.0.0", program.Text("lbDetails"));
                Assert.False(program.Visible("btnUpdate"));
                program.CloseWindow();
            }
        }

        [Fact]
        public void NoValidManifestShowsTheErrorFrameWithTheReason()
        {
            using (var server = new HttpsServer())
            {
                Settings.Unsigned(server.Url("/version.json"));
                var program = new RunningProgram();

                program.WaitForResult();
                Assert.Equal("Lỗi kiểm tra thông tin cập nhật.", program.Text("lbTitle"));
                Assert.Contains("404", program.Text("lbDetails"));
                program.CloseWindow();
            }
        }

        static ClientInfo Parse(string json, bool signed)
        {
            Settings.Set("RequireSignedManifest", signed ? "true" : "false");
            try
            {
                return (ClientInfo)typeof(UpdateManifest).GetMethod("ParseAndValidate", BindingFlags.NonPublic | BindingFlags.Static)
                    .Invoke(null, new object[] { Encoding.UTF8.GetBytes(json) });
            }
            catch (TargetInvocationException ex) { throw ex.InnerException; }
        }

        const string Hash = "ABCDEF0123456789abcdef0123456789ABCDEF0123456789abcdef0123456789";

        [Theory]
        [InlineData(" ", false, "Thông tin phiên bản rỗng.")]
        [InlineData("{\"Version\":\"abc\",\"UpdateUrls\":[\"https://a/b\"]}", false, "Số phiên bản không hợp lệ.")]
        [InlineData("{\"Version\":\"1.0\",\"UpdateUrls\":[]}", false, "Không có đường dẫn tải bộ cài đặt.")]
        [InlineData("{\"Version\":\"1.0\",\"UpdateUrls\":[\"https://a/b\",\"http://a/b\"]}", false, "Đường dẫn tải bộ cài đặt không hợp lệ (chỉ chấp nhận HTTPS).")]
        [InlineData("{\"Version\":\"1.0\",\"UpdateUrls\":[\"https://a/b\"],\"Sha256\":\"abc\",\"Size\":5}", true, "Thiếu hoặc sai mã băm SHA-256 của bộ cài đặt.")]
        [InlineData("{\"Version\":\"1.0\",\"UpdateUrls\":[\"https://a/b\"],\"Sha256\":\"" + Hash + "\",\"Size\":314572801}", true, "Kích thước bộ cài đặt không hợp lệ.")]
        public void ManifestRejections(string json, bool signed, string message)
        {
            Assert.Equal(message, Assert.Throws<Exception>(() => Parse(json, signed)).Message);
        }

        [Fact]
        public void ManifestVersionAndHashAreNormalized()
        {
            ClientInfo info = Parse("{\"Version\":\" 1.02.3\",\"UpdateUrls\":[\"https://a/b\"],\"Sha256\":\" " + Hash + " \",\"Size\":5}", true);
            Assert.Equal("1.2.3", info.Version);
            Assert.Equal(Hash.ToLowerInvariant(), info.Sha256);
        }

        static string B64Url(byte[] data) { return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_'); }

        static string Jws(string payload, bool detached, string alg = "RS256")
        {
            string header = B64Url(Encoding.UTF8.GetBytes("{\"alg\":\"" + alg + "\",\"x5c\":[\"" + Convert.ToBase64String(Certs.Signer.RawData) + "\"]}"));
            string body = B64Url(Encoding.UTF8.GetBytes(payload));
            byte[] signature = Certs.Signer.GetRSAPrivateKey().SignData(Encoding.ASCII.GetBytes(header + "." + body), HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1);
            return header + "." + (detached ? "" : body) + "." + B64Url(signature);
        }

        [Fact]
        public void JwsWithEmbeddedOrDetachedPayloadIsAccepted()
        {
            JwsVerifier.Result embedded = JwsVerifier.Verify(Jws(Manifest, false) + "\r\n", null);
            Assert.Equal(Manifest, Encoding.UTF8.GetString(embedded.Payload));
            Assert.Equal(Certs.Signer.Thumbprint, embedded.Signer.Thumbprint);

            JwsVerifier.Result detached = JwsVerifier.Verify(Jws(Manifest, true), Encoding.UTF8.GetBytes(Manifest));
            Assert.Equal(Manifest, Encoding.UTF8.GetString(detached.Payload));
        }

        [Fact]
        public void JwsThatIsTamperedOrMalformedIsRefused()
        {
            string[] parts = Jws(Manifest, false).Split('.');
            string tampered = parts[0] + "." + B64Url(Encoding.UTF8.GetBytes(Manifest.Replace("2.0.0", "9.0.0"))) + "." + parts[2];
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(tampered, null));
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(Jws(Manifest, true), Encoding.UTF8.GetBytes(Manifest + " ")));
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(Jws(Manifest, true), null));
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(Jws(Manifest, false, "HS256"), null));
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(parts[0] + "." + parts[1], null));
            Assert.Throws<JwsException>(() => JwsVerifier.Verify("e30." + parts[1] + "." + parts[2], null)); // header {} without alg
            Assert.Throws<JwsException>(() => JwsVerifier.Verify(parts[0] + "." + parts[1] + ".a+b/", null));
        }

        [Fact]
        public void SignedManifestFromASignerNotOnTheAllowListIsRefused()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json.jws", 200, Jws(Manifest, false));
                Settings.Set("ManifestUrls", server.Url("/version.json"));
                Settings.Set("RequireSignedManifest", "true");
                Settings.Set("TrustedSignerThumbprints", "00FF");

                Exception ex = Assert.Throws<Exception>(() => UpdateManifest.Fetch(new FileDownloader()));
                Assert.Contains("không được ký bởi chứng thư được phép (thumbprint " + Certs.Signer.Thumbprint + ")", ex.Message);
                Assert.Equal(new[] { "/version.json.jws" }, server.Requests);
            }
        }

        [Fact]
        public void DetachedManifestFromAnAllowListedSignerOutsideTheEmbeddedCaIsRefused()
        {
            using (var server = new HttpsServer())
            {
                server.Reply("/version.json.jws", 200, Jws(Manifest, true));
                server.Reply("/version.json", 200, Manifest);
                Settings.Set("ManifestUrls", server.Url("/version.json"));
                Settings.Set("RequireSignedManifest", "true");
                Settings.Set("TrustedSignerThumbprints", "00FF; " + Certs.Signer.Thumbprint.ToLowerInvariant());

                Exception ex = Assert.Throws<Exception>(() => UpdateManifest.Fetch(new FileDownloader()));
                Assert.Contains("Chứng thư ký thông tin phiên bản không hợp lệ: ", ex.Message);
                Assert.Equal(new[] { "/version.json.jws", "/version.json" }, server.Requests);
            }
        }

        const string Expired = "MIIBETCBt6ADAgECAgEBMAoGCCqGSM49BAMCMBIxEDAOBgNVBAMMB2V4cGlyZWQwHhcNMjAwMTAxMDAwMDAwWhcNMjEwMTAxMDAwMDAwWjASMRAwDgYDVQQDDAdleHBpcmVkMFkwEwYHKoZIzj0CAQYIKoZIzj0DAQcDQgAENq65TtYM7skFAqJYmi9CrbnIIHL/rbACIAfnBFdwlZoFtMH64lJ8j7iyb/a1vPvPy/4qFiMKq9MuWrwg8CdYgDAKBggqhkjOPQQDAgNJADBGAiEAqViaBSKmsSZAhnWkShYtfwVc3OkJ8iFcYV4LcKDgMY8CIQCbnO8YIlM+bOgF9wFSaRkOcDKBnUJQoXJB4RBOxirBLA==";

        [Fact]
        public void ChainErrorsForMissingExpiredAndForeignCertificates()
        {
            Assert.Equal("không có chứng thư", TrustAnchors.GetChainError(null, null));
            Assert.StartsWith("chứng thư hết hạn hoặc chưa có hiệu lực (2020-01-01 - 2021-01-01)",
                TrustAnchors.GetChainError(new X509Certificate2(Convert.FromBase64String(Expired)), null));
            Assert.Equal("chuỗi chứng thư không thuộc hệ thống CA chuyên dùng Chính phủ: signer",
                TrustAnchors.GetChainError(Certs.Signer, "1.3.6.1.5.5.7.3.3"));
            // The embedded root alone is no chain; the SubCa chains to it.
            Assert.StartsWith("chuỗi chứng thư không thuộc", TrustAnchors.GetChainError(TrustAnchors.Root, null));
            Assert.Null(TrustAnchors.GetChainError(TrustAnchors.SubCa, null));
        }

        [Fact]
        public void PemWithLineBreaksGivesTheSameCertificate()
        {
            string base64 = Convert.ToBase64String(TrustAnchors.Root.RawData);
            var pem = new StringBuilder("-----BEGIN CERTIFICATE-----\r\n");
            for (int i = 0; i < base64.Length; i += 64)
                pem.Append(base64.Substring(i, Math.Min(64, base64.Length - i))).Append("\r\n");
            pem.Append("-----END CERTIFICATE-----\r\n");
            Assert.Equal(TrustAnchors.Root.RawData, CACertInfo.GetRawData(pem.ToString()));
        }
    }
}
