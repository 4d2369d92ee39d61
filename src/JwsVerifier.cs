using System;
using System.Collections;
using System.Collections.Generic;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;
using System.Text;
using System.Web.Script.Serialization;

namespace TeldaTia
{
    /// <summary>JWS sai định dạng hoặc sai chữ ký.</summary>
    class JwsException : Exception
    {
        public JwsException(string message) : base(message) { }
    }

    /// <summary>
    /// Xác thực JWS dạng compact (header.payload.signature, base64url) ký RS256. Người ký là chứng
    /// thư đầu tiên trong x5c; phần payload rỗng nghĩa là nội dung tách rời (detached).
    /// </summary>
    static class JwsVerifier
    {
        internal class Result
        {
            public byte[] Payload;
            public X509Certificate2 Signer;
        }

        internal static Result Verify(string jws, byte[] detachedPayload)
        {
            if (jws == null) throw new JwsException("Không có chữ ký JWS.");
            // Trimmed as UpdateManifest.FetchSigned trims it before splitting.
            string[] parts = jws.Trim().TrimStart('\uFEFF').Split('.');
            if (parts.Length != 3 || parts[0].Length == 0 || parts[2].Length == 0)
                throw new JwsException("JWS không đúng định dạng compact.");

            IDictionary<string, object> header;
            try
            {
                string headerJson = new UTF8Encoding(false, true).GetString(Base64UrlDecode(parts[0]));
                header = new JavaScriptSerializer().DeserializeObject(headerJson) as IDictionary<string, object>;
            }
            catch (Exception) { header = null; }
            if (header == null) throw new JwsException("Phần đầu JWS không hợp lệ.");

            object alg;
            if (!header.TryGetValue("alg", out alg) || !"RS256".Equals(alg))
                throw new JwsException("Thuật toán ký không được hỗ trợ (chỉ chấp nhận RS256).");

            object x5c;
            IList chain = header.TryGetValue("x5c", out x5c) ? x5c as IList : null;
            if (chain == null || chain.Count == 0 || !(chain[0] is string))
                throw new JwsException("Thiếu chứng thư ký (x5c).");
            X509Certificate2 signer;
            try { signer = new X509Certificate2(Convert.FromBase64String((string)chain[0])); }
            catch (Exception) { throw new JwsException("Chứng thư ký (x5c) không hợp lệ."); }

            byte[] payload;
            string signingInput;
            if (parts[1].Length == 0)
            {
                if (detachedPayload == null) throw new JwsException("Thiếu nội dung tách rời của JWS.");
                payload = detachedPayload;
                signingInput = parts[0] + "." + Base64UrlEncode(detachedPayload);
            }
            else
            {
                payload = Base64UrlDecode(parts[1]);
                signingInput = parts[0] + "." + parts[1];
            }
            byte[] signature = Base64UrlDecode(parts[2]);

            RSA key = signer.GetRSAPublicKey();
            if (key == null) throw new JwsException("Chứng thư ký không có khóa RSA.");
            bool valid;
            try { valid = key.VerifyData(Encoding.ASCII.GetBytes(signingInput), signature, HashAlgorithmName.SHA256, RSASignaturePadding.Pkcs1); }
            catch (CryptographicException) { valid = false; }
            if (!valid) throw new JwsException("Chữ ký JWS không đúng.");

            return new Result { Payload = payload, Signer = signer };
        }

        static byte[] Base64UrlDecode(string s)
        {
            foreach (char c in s)
                if (!((c >= 'A' && c <= 'Z') || (c >= 'a' && c <= 'z') || (c >= '0' && c <= '9') || c == '-' || c == '_'))
                    throw new JwsException("JWS chứa ký tự base64url không hợp lệ.");
            if (s.Length % 4 == 1) throw new JwsException("JWS có độ dài base64url không hợp lệ.");
            string b64 = s.Replace('-', '+').Replace('_', '/') + new string('=', (4 - s.Length % 4) % 4);
            return Convert.FromBase64String(b64);
        }

        static string Base64UrlEncode(byte[] data)
        {
            return Convert.ToBase64String(data).TrimEnd('=').Replace('+', '-').Replace('/', '_');
        }
    }
}
