using System;
using System.Text;

namespace TeldaTia
{
    static class CACertInfo
    {
        /// <summary>Chuyển chứng thư PEM (có hoặc không xuống dòng) thành mảng byte DER.</summary>
        internal static byte[] GetRawData(string pem)
        {
            string body = pem.Replace("-----BEGIN CERTIFICATE-----", "").Replace("-----END CERTIFICATE-----", "");
            StringBuilder base64 = new StringBuilder(body.Length);
            foreach (char c in body)
                if (!char.IsWhiteSpace(c)) base64.Append(c);
            return Convert.FromBase64String(base64.ToString());
        }
    }
}
