using System;
using System.Collections.Generic;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace TeldaTia
{
    /// <summary>
    /// cập nhật không có xác thực toàn vẹn/nguồn gốc. Bộ cập nhật kiểm tra:
    ///   1) manifest JWS (chứng thư ký phải được phép, chuỗi tới neo tin cậy nhúng sẵn, có EKU chữ ký mã),
    ///   2) tệp MSI phải được ký Authenticode bởi chứng thư được phép,
    ///   3) mã SHA-256 của MSI, kích thước, mã sản phẩm MSI, phiên bản khớp manifest (chống hạ cấp).
    /// </summary>
    static class UpdateManifest
    {
        /// <summary>Tải manifest, lần lượt thử từng nguồn, xác thực toàn bộ trước khi dùng.</summary>
        internal static ClientInfo Fetch(FileDownloader downloader)
        {
            // Collects every source's failure, so the final exception lists why each URL was
            // rejected.
            var errors = new List<string>();
            // Sources are tried in order, and the first one that passes full validation is used.
            foreach (var manifestUrl in SecurityPolicy.ManifestUrls)
            {
                // Any failure, including a bad signature, moves on to the next source. Only
                // cancellation stops the loop.
                try
                {
                    byte[] jsonBytes;
                    // In unsigned mode the JSON is read directly, and ParseAndValidate skips the
                    // hash and size requirements.
                    if (SecurityPolicy.RequireSignedManifest)
                        jsonBytes = FetchSigned(downloader, manifestUrl); // phân tích sau khi xong crypto
                    else
                        jsonBytes = downloader.DownloadBytes(manifestUrl, 65536L);
                    return ParseAndValidate(jsonBytes);
                }
                catch (OperationCanceledException) { throw; }
                catch (Exception ex) { errors.Add(ex.Message); }
            }
            throw new Exception("Không tìm thấy thông tin phiên bản cập nhật hợp lệ. " + string.Join(" | ", errors.ToArray()));
        }

        static byte[] FetchSigned(FileDownloader downloader, string manifestUrl)
        {
            // The signature sits next to the manifest as "<url>.jws". Every download is capped at
            // 65536 bytes (64 KiB).
            byte[] sigBytes = downloader.DownloadBytes(manifestUrl + ".jws", 65536L);
            string jws;
            // The throwing decoder rejects malformed UTF-8 instead of substituting replacement
            // characters.
            try { jws = new UTF8Encoding(false, true).GetString(sigBytes); }
            catch (Exception) { throw new Exception("Tệp chữ ký JWS không hợp lệ."); }

            byte[] detached = null;
            // A compact JWS is header.payload.signature. An empty middle part means the payload is
            // detached and must be fetched from the manifest URL itself.
            string[] parts = jws.Trim().TrimStart('\uFEFF').Split('.');
            if (parts.Length == 3 && parts[1].Length == 0)
                detached = downloader.DownloadBytes(manifestUrl, 65536L);

            // When the payload is embedded, detached stays null and the manifest URL is never
            // downloaded.
            return VerifyJws(jws, detached);
        }

        /// <summary>Xác thực chữ ký JWS và người ký, trả về payload.</summary>
        internal static byte[] VerifyJws(string jws, byte[] detachedPayload)
        {
            JwsVerifier.Result r;
            try
            {
                r = JwsVerifier.Verify(jws, detachedPayload);
            }
            catch (JwsException ex)
            {
                throw new Exception("Chữ ký số của thông tin phiên bản không hợp lệ: " + ex.Message, ex);
            }

            // Chứng thư ký manifest phải được phép và chuỗi hợp lệ tới neo tin cậy nhúng sẵn.
            VerifySigner(r.Signer);
            // The signer is checked before the payload is used. An empty payload, or one over 64
            // KiB, is rejected even when correctly signed.
            if (r.Payload == null || r.Payload.Length == 0 || r.Payload.Length > 65536L)
                throw new Exception("Nội dung thông tin phiên bản đã ký không hợp lệ.");
            return r.Payload;
        }

        /// <summary>chứng thư ký manifest phải có thumbprint được phép và chuỗi tới neo nhúng sẵn với EKU chữ ký mã.</summary>
        internal static void VerifySigner(X509Certificate2 signer)
        {
            // The thumbprint allow-list is checked first, so an unlisted certificate fails even if
            // it chains correctly.
            if (!SecurityPolicy.IsTrustedSignerThumbprint(signer.Thumbprint))
                throw new Exception("Thông tin phiên bản không được ký bởi chứng thư được phép (thumbprint " + signer.Thumbprint + ").");

            string chainError = TrustAnchors.GetChainError(signer, "1.3.6.1.5.5.7.3.3"); // codeSigning
            if (chainError != null)
                throw new Exception("Chứng thư ký thông tin phiên bản không hợp lệ: " + chainError);
        }

        static ClientInfo ParseAndValidate(byte[] jsonBytes)
        {
            UTF8Encoding strict = new UTF8Encoding(false, true); // từ chối chuỗi UTF-8 không hợp lệ
            string json = strict.GetString(jsonBytes);
            // The strict decoder leaves a leading BOM in the string as U+FEFF, so it is removed
            // here.
            if (json.Length > 0 && json[0] == '\uFEFF') json = json.Substring(1);

            JavaScriptSerializer ser = new JavaScriptSerializer();
            // The length limit matches the 64 KiB download cap. A depth of 8 is enough for the
            // flat ClientInfo shape.
            ser.MaxJsonLength = 65536;
            ser.RecursionLimit = 8;
            ClientInfo info = ser.Deserialize<ClientInfo>(json);
            if (info == null)
                throw new Exception("Thông tin phiên bản rỗng.");

            Version ver;
            // Surrounding spaces are allowed here. Version is rewritten in canonical form below,
            // e.g. " 1.02.3" is stored as "1.2.3".
            if (string.IsNullOrEmpty(info.Version) || !Version.TryParse(info.Version.Trim(), out ver))
                throw new Exception("Số phiên bản không hợp lệ.");

            if (info.UpdateUrls == null || info.UpdateUrls.Count == 0)
                throw new Exception("Không có đường dẫn tải bộ cài đặt.");

            // Every URL must be absolute HTTPS. One bad entry rejects the whole manifest.
            foreach (string u in info.UpdateUrls)
            {
                Uri uri;
                if (!Uri.TryCreate(u, UriKind.Absolute, out uri) || uri.Scheme != Uri.UriSchemeHttps)
                    throw new Exception("Đường dẫn tải bộ cài đặt không hợp lệ (chỉ chấp nhận HTTPS).");
            }

            if (SecurityPolicy.RequireSignedManifest)
            {
                if (!IsSha256Hex(info.Sha256))
                    throw new Exception("Thiếu hoặc sai mã băm SHA-256 của bộ cài đặt.");
                // 314572800 bytes is 300 MiB (300 × 1024 × 1024). The same cap is applied to the
                // downloaded file.
                if (info.Size <= 0 || info.Size > 314572800L)
                    throw new Exception("Kích thước bộ cài đặt không hợp lệ.");
            }

            info.Version = ver.ToString();
            // Lowercased so it matches ToHex output.
            if (info.Sha256 != null) info.Sha256 = info.Sha256.Trim().ToLowerInvariant();
            return info;
        }

        /// <summary>
        /// True only for exactly 64 hex digits (32 bytes) after trimming, in either letter case.
        /// </summary>
        static bool IsSha256Hex(string s)
        {
            if (s == null) return false;
            s = s.Trim();
            if (s.Length != 64) return false;
            foreach (char c in s)
                if (!Uri.IsHexDigit(c)) return false;
            return true;
        }

        /// <summary>
        /// Throws on malformed input. Callers pass manifest.Version, which ParseAndValidate has
        /// already normalized.
        /// </summary>
        internal static Version ParseVersion(string s) { return Version.Parse(s.Trim()); }

        /// <summary>
        /// Lowercase, two digits per byte, e.g. {0x0A, 0xFF} gives "0aff".
        /// </summary>
        internal static string ToHex(byte[] data)
        {
            StringBuilder sb = new StringBuilder(data.Length * 2);
            foreach (byte b in data) sb.Append(b.ToString("x2", System.Globalization.CultureInfo.InvariantCulture));
            return sb.ToString();
        }
    }
}
