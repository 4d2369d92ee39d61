/*
 * Downloads a resource over HTTPS into a caller's stream or a byte array, enforcing a size ceiling
 * and, optionally, an exact expected length. GetResponse builds each request by hand and follows
 * up to three redirects itself, so every hop passes RequireHttps. Download then streams the body
 * in 64 KiB chunks and checks the limits before each write. A volatile flag set by CancelSync from
 * another thread is polled once per chunk. The Downloading event reports percentages only for
 * DownloadTo calls, and the static CustomProxy is shared by every instance, with the system proxy
 * used when it is null.
 */
using System;
using System.Linq;
using System.Net;
using System.IO;
using System.Security.Cryptography;
using System.Threading;
using System.Windows.Forms;


#pragma warning disable 1591
#pragma warning disable 0168
namespace TeldaTia
{
    /// <summary>
    /// Tải tệp về qua HTTPS có giới hạn kích thước và có thể báo tiến trình
    /// (dùng chung cho tải manifest và bộ cài đặt).
    /// </summary>
    public class FileDownloader
    {
        /// <summary>
        /// Chunk size for each read from the response stream; it is also how often cancellation and
        /// the size limits are checked.
        /// </summary>
        private const int BufferSize = 65536;

        /// <summary>
        /// Shared by all instances and read by GetResponse on every attempt;
        /// frmMain.ConfigureProxySettings assigns it from configuration before the first request.
        /// </summary>
        public static WebProxy CustomProxy;
        /// <summary>
        /// Volatile because CancelSync runs on the UI thread while Download polls it on a worker
        /// thread; nothing here clears it, so the instance stays cancelled for any later download.
        /// </summary>
        private volatile bool cancellationPending;

        /// <summary>
        /// Raised on the downloading thread after each written chunk; handlers must marshal to the
        /// UI themselves, as frmMain.ShowProgress does with Invoke.
        /// </summary>
        public event ProgressChangedHandler Downloading;

        /// <summary>
        /// Only requests cancellation: the running download notices it after its next read returns,
        /// so a stalled read is bounded by ReadWriteTimeout rather than by this call.
        /// </summary>
        public void CancelSync()
        {
            cancellationPending = true;
        }

        /// <summary>
        /// Tải tối đa <paramref name="maxSize"/> byte và trả về mảng byte.
        /// </summary>
        public byte[] DownloadBytes(string url, long maxSize)
        {
            // Buffers the whole body in memory without progress events; expectedSize 0 disables
            // the exact-length checks, so only maxSize limits the result.
            using (var ms = new MemoryStream())
            {
                Download(url, ms, maxSize, 0, false);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// Tải tệp về <paramref name="destination"/> (đã mở sẵn), bỏ qua tệp vượt kích thước
        /// <paramref name="maxSize"/>. Nếu <paramref name="expectedSize"/> &gt; 0 thì kích thước phải
        /// khớp chính xác với giá trị đó (dùng để đối chiếu với thông tin phiên bản).
        /// </summary>
        public void DownloadTo(string url, Stream destination, long maxSize, long expectedSize)
        {
            // The caller owns destination and must discard partial content if this throws, as
            // frmMain does by deleting the file before trying the next URL.
            Download(url, destination, maxSize, expectedSize, true);
        }

        private void Download(string url, Stream destination, long maxSize, long expectedSize, bool reportProgress)
        {
            using (HttpWebResponse response = GetResponse(url))
            {
                // Redirects are already consumed by GetResponse, so any other status here, such as
                // a 404 taken from WebException.Response, becomes an error naming the URL.
                if (response.StatusCode != System.Net.HttpStatusCode.OK)
                {
                    throw new Exception("Máy chủ trả về mã lỗi " + (int)response.StatusCode + " cho \"" + url + "\".");
                }

                // ContentLength is -1 when the server sends no length, which passes both header
                // checks; the read loop then enforces the limits on the bytes actually received.
                long contentLength = response.ContentLength;
                if (contentLength > maxSize)
                {
                    throw new Exception("Kích thước tệp tải về vượt quá giới hạn cho phép.");
                }
                // Example: expectedSize 5000 with a header of 4999 fails here before any body byte
                // is read.
                if (expectedSize > 0 && contentLength >= 0 && contentLength != expectedSize)
                {
                    throw new Exception("Kích thước tệp tải về không khớp với thông tin phiên bản.");
                }

                long fileSize = 0;
                byte[] buffer = new byte[BufferSize];
                using (Stream responseStream = response.GetResponseStream())
                {
                    int read;
                    while ((read = responseStream.Read(buffer, 0, buffer.Length)) > 0)
                    {
                        // Checked after a read and before the write, so at most one chunk is read
                        // after cancellation and it is never written.
                        if (cancellationPending)
                        {
                            throw new OperationCanceledException("Đã hủy tải về.");
                        }
                        fileSize += read;
                        // Counting before writing means destination never receives more than
                        // maxSize bytes, nor more than expectedSize when that is set.
                        if (fileSize > maxSize || (expectedSize > 0 && fileSize > expectedSize))
                        {
                            throw new Exception("Kích thước tệp tải về vượt quá giới hạn cho phép.");
                        }
                        destination.Write(buffer, 0, read);

                        if (reportProgress && Downloading != null)
                        {
                            // The manifest size wins over the header; with neither known it sends
                            // -1, which ShowProgress ignores for the bar. Example: 32768 of 131072
                            // bytes gives 25.
                            long total = expectedSize > 0 ? expectedSize : contentLength;
                            int percent = total > 0 ? (int)((fileSize * 100) / total) : -1;
                            Downloading(percent, "", ProgressStatus.None, null);
                        }
                    }
                }

                destination.Flush();
                // Catches a body shorter than expected, such as a connection that ends early
                // without a length header.
                if (expectedSize > 0 && fileSize != expectedSize)
                {
                    throw new Exception("Kích thước tệp tải về không khớp với thông tin phiên bản.");
                }
            }
        }

        /// <summary>
        /// Makes at most four requests, the first plus three redirects; each Location is resolved
        /// against the current URI and revalidated as HTTPS before the next pass.
        /// </summary>
        private static HttpWebResponse GetResponse(string url)
        {
            Uri currentUri = RequireHttps(url);
            const int maxRedirects = 3;
            for (int attempt = 0; attempt <= maxRedirects; attempt++)
            {
                HttpWebRequest request = (HttpWebRequest)WebRequest.Create(currentUri);
                request.Method = "GET";
                // Không tự theo chuyển hướng để giữ mọi chặng đích đều là HTTPS đã được kiểm tra.
                request.AllowAutoRedirect = false;
                // Không gửi kèm thông tin đăng nhập NTLM/Windows của người dùng tới máy chủ lạ.
                request.Credentials = null;
                request.UseDefaultCredentials = false;
                request.PreAuthenticate = false;
                // 30 seconds for connecting and receiving headers, and 60 seconds for each body
                // read.
                request.Timeout = 30000;
                request.ReadWriteTimeout = 60000;
                // Caching is disabled so neither a stored manifest nor a stored installer is
                // served instead of the server's current copy.
                request.CachePolicy = new System.Net.Cache.RequestCachePolicy(System.Net.Cache.RequestCacheLevel.NoCacheNoStore);
                request.UserAgent = "TeldaTia/"
                    + typeof(FileDownloader).Assembly.GetName().Version?.ToString();

                if (CustomProxy != null)
                {
                    request.Proxy = CustomProxy;
                }
                else
                {
                    // The user's default network credentials go only to the system proxy;
                    // request.Credentials stays null for the target server.
                    IWebProxy proxy = WebRequest.GetSystemWebProxy();
                    proxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    request.Proxy = proxy;
                }

                HttpWebResponse response;
                try
                {
                    // A failing status may arrive as a WebException; the catch below recovers its
                    // response so the status can still be inspected.
                    response = (HttpWebResponse)request.GetResponse();
                }
                catch (WebException ex)
                {
                    // Gip van doc noi dung tra loi (vi du 404) de bao loi dung ly do.
                    response = ex.Response as HttpWebResponse;
                    if (response == null)
                    {
                        throw new Exception("Không kết nối được tới \"" + currentUri + "\": " + ex.Message, ex);
                    }
                }

                int status = (int)response.StatusCode;
                // Any 3xx is closed before looping; a relative Location such as "/files/x" is
                // combined with currentUri.
                if (status >= 300 && status < 400)
                {
                    string location = response.Headers[HttpResponseHeader.Location];
                    response.Close();
                    if (string.IsNullOrEmpty(location))
                    {
                        throw new Exception("Chuyển hướng không hợp lệ.");
                    }
                    // Chap nhan chi HTTPS.
                    currentUri = RequireHttps(new Uri(currentUri, location).AbsoluteUri);
                    continue;
                }

                // Final guard on the URI the response reports; a non-HTTPS scheme closes the
                // response instead of returning it.
                if (!string.Equals(response.ResponseUri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase))
                {
                    response.Close();
                    throw new Exception("Kết nối tới máy chủ cập nhật không an toàn (không phải HTTPS).");
                }
                // Ownership passes to the caller, which disposes it through Download's using
                // block.
                return response;
            }
            // Reached only when the fourth response is still a redirect.
            throw new Exception("Quá nhiều lần chuyển hướng.");
        }

        /// <summary>
        /// Rejects relative URLs, any scheme but https, and URLs carrying user information in the
        /// authority; the rejected string is echoed in the message.
        /// </summary>
        private static Uri RequireHttps(string url)
        {
            Uri uri;
            if (!Uri.TryCreate(url, UriKind.Absolute, out uri)
                || !string.Equals(uri.Scheme, Uri.UriSchemeHttps, StringComparison.OrdinalIgnoreCase)
                || !string.IsNullOrEmpty(uri.UserInfo))
            {
                throw new Exception("Đường dẫn cập nhật không hợp lệ (chỉ chấp nhận HTTPS): \"" + url + "\"");
            }
            return uri;
        }
    }
}
