using System;
using System.Collections.Generic;
using System.Configuration;

namespace TeldaTia
{
    /// <summary>Chính sách bảo mật đọc từ appSettings của tệp cấu hình (App.config).</summary>
    static class SecurityPolicy
    {
        /// <summary>Các nguồn manifest (phân cách bởi ';'), thử theo thứ tự.</summary>
        internal static string[] ManifestUrls
        {
            get { return Split(ConfigurationManager.AppSettings["ManifestUrls"]); }
        }

        /// <summary>Bắt buộc manifest đã ký, trừ khi cấu hình ghi rõ "false".</summary>
        internal static bool RequireSignedManifest
        {
            get
            {
                string value = ConfigurationManager.AppSettings["RequireSignedManifest"];
                return !string.Equals(value == null ? null : value.Trim(), "false", StringComparison.OrdinalIgnoreCase);
            }
        }

        /// <summary>Thumbprint có nằm trong danh sách TrustedSignerThumbprints (không phân biệt hoa thường).</summary>
        internal static bool IsTrustedSignerThumbprint(string thumbprint)
        {
            if (string.IsNullOrEmpty(thumbprint)) return false;
            foreach (string allowed in Split(ConfigurationManager.AppSettings["TrustedSignerThumbprints"]))
                if (string.Equals(allowed, thumbprint, StringComparison.OrdinalIgnoreCase)) return true;
            return false;
        }

        static string[] Split(string value)
        {
            var items = new List<string>();
            foreach (string item in (value ?? "").Split(';'))
                if (item.Trim().Length > 0) items.Add(item.Trim());
            return items.ToArray();
        }
    }
}
