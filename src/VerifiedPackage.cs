/*
 * Opens a downloaded MSI once and runs every check through that same open file, then installs it
 * while the file stays open. OpenAndVerify rejects reparse points and hard-linked files, resolves
 * the real path from the handle, compares size and SHA-256 with the manifest, checks the
 * Authenticode signature and signer thumbprint, and reads UpgradeCode and ProductVersion from the
 * MSI. Install runs msiexec on that resolved path, and Dispose closes the handle, so calls go
 * OpenAndVerify, then Install, then Dispose. CreateWorkDirectory and TryDeleteDirectory create and
 * remove a per-run folder.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.IO;
using System.Security.Cryptography;
using System.Security.Cryptography.X509Certificates;

namespace TeldaTia
{
    /// <summary>
    /// tệp bắt buộc `.msi`, mở một lần theo handle, file system attributes,
    /// final path, Authenticode trên cùng handle, package UpgradeCode + ProductVersion,
    /// rồi install bằng msiexec.
    /// </summary>
    sealed class VerifiedPackage : IDisposable
    {
        /// <summary>
        /// Null after Dispose; Install treats null as a disposed object.
        /// </summary>
        FileStream lockStream;   // FileShare.Read: giữ khóa tới khi install xong
        public string FinalPath { get; private set; }
        public Version ProductVersion { get; private set; }

        /// <summary>
        /// Private, so an instance can only come from OpenAndVerify after every check has passed.
        /// </summary>
        VerifiedPackage() { }

        internal static string CreateWorkDirectory()
        {
            // A new 32-hex-digit GUID folder per run keeps downloads from different runs apart.
            string dir = Path.Combine(Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), @"VELTARA\SignService\Update"), Guid.NewGuid().ToString("N"));
            Directory.CreateDirectory(dir);
            return dir;
        }

        /// <summary>
        /// A null installedVersion skips only the downgrade check; every other check still runs.
        /// </summary>
        internal static VerifiedPackage OpenAndVerify(string path, ClientInfo manifest, Version installedVersion)
        {
            VerifiedPackage pkg = new VerifiedPackage();
            try
            {
                // mở một lần, đo và băm trên CÙNG handle (không mở lại theo đường dẫn).
                pkg.lockStream = new FileStream(path, FileMode.Open, System.IO.FileAccess.Read,
                    FileShare.Read, 65536, FileOptions.SequentialScan);

                // reparse point / hard link / đường dẫn cuối.
                NativeMethods.BY_HANDLE_FILE_INFORMATION info;
                // Throws Win32Exception, which carries the last Win32 error.
                if (!NativeMethods.GetFileInformationByHandle(pkg.lockStream.SafeFileHandle, out info))
                    throw new Win32Exception();
                // More than one link means the same data is reachable by another name, so the file
                // is rejected.
                if ((info.FileAttributes & NativeMethods.FILE_ATTRIBUTE_REPARSE_POINT) != 0 || info.NumberOfLinks != 1)
                    throw new Exception("Tệp cài đặt không hợp lệ (liên kết).");

                // Later checks and msiexec all use this resolved path rather than the path passed
                // in.
                pkg.FinalPath = NativeMethods.GetFinalPath(pkg.lockStream.SafeFileHandle);
                if (!pkg.FinalPath.EndsWith(".msi", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Tệp cài đặt không hợp lệ.");

                long size = pkg.lockStream.Length;
                // The limit is 314572800 bytes (300 × 1024 × 1024); a manifest Size of 0 skips the
                // exact-size match.
                if (size <= 0 || size > 314572800L ||
                    (manifest.Size > 0 && size != manifest.Size))
                    throw new Exception("Kích thước tệp cài đặt không khớp thông tin phiên bản.");

                // Băm trên handle đang khóa.
                if (!string.IsNullOrEmpty(manifest.Sha256) || SecurityPolicy.RequireSignedManifest)
                {
                    // ComputeHash reads to the end, so the position is reset before and after
                    // hashing; when the manifest has no hash but signing is required, the
                    // comparison with null fails and rejects the file.
                    pkg.lockStream.Position = 0;
                    string actual;
                    using (SHA256 sha = SHA256.Create())
                        actual = UpdateManifest.ToHex(sha.ComputeHash(pkg.lockStream));
                    pkg.lockStream.Position = 0;
                    if (!string.Equals(actual, manifest.Sha256, StringComparison.OrdinalIgnoreCase))
                        throw new Exception("Mã băm tệp cài đặt không khớp thông tin phiên bản đã ký.");
                }

                // Authenticode trên cùng handle.
                WinVerifyTrustResult trust = WinTrust.Verify(pkg.FinalPath, pkg.lockStream.SafeFileHandle);
                // The result is shown as eight hex digits in the error message.
                if (trust != WinVerifyTrustResult.Ok)
                    throw new Exception("Nguồn cập nhật không xác thực (chữ ký số: 0x" + ((uint)trust).ToString("X8") + ").");

                // The signer's thumbprint must be on the same allow-list used for the manifest
                // signer.
                X509Certificate2 pkgSigner = new X509Certificate2(X509Certificate.CreateFromSignedFile(pkg.FinalPath));
                if (!SecurityPolicy.IsTrustedSignerThumbprint(pkgSigner.Thumbprint))
                    throw new Exception("Nguồn cập nhật không xác thực (người ký không được phép).");

                // đúng sản phẩm, phiên bản MSI phải khớp manifest đã ký và mới hơn cài hiện tại.
                string upgradeCode = ReadMsiProperty(pkg.FinalPath, "UpgradeCode");
                // The package must carry this fixed UpgradeCode; a missing property gives null and
                // fails.
                if (!string.Equals(upgradeCode, "{475D7E8E-4388-45AF-BD0D-ED24B88FA099}", StringComparison.OrdinalIgnoreCase))
                    throw new Exception("Gói cài đặt không phải VELTARASignService.");

                Version pkgVersion;
                string msiVer = ReadMsiProperty(pkg.FinalPath, "ProductVersion");
                if (!Version.TryParse(msiVer, out pkgVersion))
                    throw new Exception("Gói cài đặt không có phiên bản hợp lệ.");
                if (pkgVersion != UpdateManifest.ParseVersion(manifest.Version))
                    throw new Exception("Phiên bản gói cài đặt không khớp thông tin phiên bản.");
                // Equal versions are rejected too: with 2.0.1 installed, a 2.0.1 package throws.
                if (installedVersion != null && pkgVersion <= installedVersion)
                    throw new Exception("Gói cài đặt không mới hơn phiên bản hiện tại (chặn hạ cấp).");

                pkg.ProductVersion = pkgVersion;
                return pkg;
            }
            catch { pkg.Dispose(); throw; }
        }

        /// <summary>chạy msiexec trong khi tệp cài đặt vẫn đang bị khóa ghi.</summary>
        internal int Install()
        {
            if (lockStream == null) throw new ObjectDisposedException("VerifiedPackage");

            // msiexec đường dẫn cố định trong System32 (không PATH).
            string msiexec = Path.Combine(Environment.SystemDirectory, "msiexec.exe");
            var psi = new ProcessStartInfo();
            psi.FileName = msiexec;
            psi.Arguments = "/i \"" + FinalPath + "\" /qn /norestart";
            psi.UseShellExecute = true; // hiện UAC prompt
            psi.WorkingDirectory = Environment.SystemDirectory;
            // Elevation is requested only when the user is not already an administrator.
            if (!VELTARA.Configuration.VistaTools.IsUserAnAdmin()) psi.Verb = "runas";

            try
            {
                using (Process p = Process.Start(psi))
                {
                    // Blocks until msiexec exits and hands its exit code to the caller.
                    p.WaitForExit();
                    return p.ExitCode;
                }
            }
            catch (Win32Exception wex)
            {
                // A declined elevation prompt then returns an exit code like any other instead of
                // throwing.
                if (wex.NativeErrorCode == 1223) return 1602; // ERROR_CANCELLED -> ERROR_INSTALL_USEREXIT
                throw;
            }
        }

        static string ReadMsiProperty(string msiPath, string property)
        {
            IntPtr db = IntPtr.Zero, view = IntPtr.Zero, record = IntPtr.Zero;
            try
            {
                int err = NativeMethods.MsiOpenDatabase(msiPath, NativeMethods.MSIDBOPEN_READONLY, out db);
                if (err != 0) throw new Exception("Không mở được gói cài đặt (MSI " + err + ").");
                // Selects the Value column of the Property table row whose name matches.
                err = NativeMethods.MsiDatabaseOpenView(db, "SELECT `Value` FROM `Property` WHERE `Property`='" + property + "'", out view);
                if (err != 0) throw new Exception("Không đọc được gói cài đặt (MSI " + err + ").");
                err = NativeMethods.MsiViewExecute(view, IntPtr.Zero);
                if (err != 0) throw new Exception("Không đọc được gói cài đặt (MSI " + err + ").");
                err = NativeMethods.MsiViewFetch(view, out record);
                // No matching row returns null, which then fails the callers' comparisons.
                if (err != 0) return null;
                // On ERROR_MORE_DATA, size holds the needed length without the terminator, so one
                // is added before the retry.
                uint size = 256;
                var sb = new System.Text.StringBuilder((int)size);
                err = NativeMethods.MsiRecordGetString(record, 1, sb, ref size);
                if (err == 234) // ERROR_MORE_DATA
                {
                    size++;
                    sb = new System.Text.StringBuilder((int)size);
                    err = NativeMethods.MsiRecordGetString(record, 1, sb, ref size);
                }
                return err == 0 ? sb.ToString() : null;
            }
            finally
            {
                // Only handles that were actually opened are closed, in reverse order of opening.
                if (record != IntPtr.Zero) NativeMethods.MsiCloseHandle(record);
                if (view != IntPtr.Zero) NativeMethods.MsiCloseHandle(view);
                if (db != IntPtr.Zero) NativeMethods.MsiCloseHandle(db);
            }
        }

        public void Dispose()
        {
            if (lockStream != null)
            {
                try { lockStream.Dispose(); } catch { }
                // Clearing the field makes repeated Dispose calls do nothing and makes Install
                // refuse to run.
                lockStream = null;
            }
        }

        internal static void TryDeleteDirectory(string dir)
        {
            // Deletes recursively and ignores every error, for example a file still in use.
            try { if (!string.IsNullOrEmpty(dir) && Directory.Exists(dir)) Directory.Delete(dir, true); }
            catch { }
        }
    }
}
