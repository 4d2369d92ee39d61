using System;
using System.Diagnostics;
using System.IO;

namespace TeldaTia
{
    /// <summary>Thư mục cài đặt VELTARA Sign Service: chính thư mục chứa bộ cập nhật.</summary>
    static class InstallLocation
    {
        internal static string GetInstallDirectory()
        {
            return Path.GetDirectoryName(typeof(InstallLocation).Assembly.Location);
        }

        /// <summary>Đường dẫn VELTARASignService.exe, hoặc null nếu không có.</summary>
        internal static string GetServiceExePath()
        {
            string path = Path.Combine(GetInstallDirectory(), "VELTARASignService.exe");
            return File.Exists(path) ? path : null;
        }

        /// <summary>Phiên bản tệp của VELTARASignService.exe, hoặc null nếu không có.</summary>
        internal static Version GetInstalledVersion()
        {
            string path = GetServiceExePath();
            if (path == null) return null;
            FileVersionInfo info = FileVersionInfo.GetVersionInfo(path);
            return new Version(info.FileMajorPart, info.FileMinorPart, info.FileBuildPart, info.FilePrivatePart);
        }
    }
}
