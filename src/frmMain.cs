/*
 * Drives the updater window. On construction it checks for a newer version on a BackgroundWorker,
 * and when the user clicks update it downloads, verifies and installs the package on that same
 * worker. Each phase attaches its DoWork, ProgressChanged and RunWorkerCompleted handlers just
 * before RunWorkerAsync and detaches them in its completion handler. Worker code touches the UI
 * only through ShowFrame and ShowProgress, which marshal with Invoke. Results pass between phases
 * through shared fields such as installedVersion, updateInfo, errorTitle and errorEx, while
 * FrameOn records the visible screen and decides what Close and the closing handler do.
 */
using System;
using System.ComponentModel;
using System.Diagnostics;
using System.Drawing;
using System.IO;
using System.Net;
using System.Reflection;
using System.Security.Cryptography.X509Certificates;
using System.Windows.Forms;
using System.Security.Principal;
using VELTARA.Configuration;

#pragma warning disable 1591
#pragma warning disable 0168
namespace TeldaTia
{
    public partial class frmMain : Form
    {
        /// <summary>
        /// Set by the check phase and may be null; it is passed to OpenAndVerify and shown in the
        /// up-to-date frame.
        /// </summary>
        private Version installedVersion;
        /// <summary>
        /// Filled by the check phase and read by the install phase for UpdateUrls, Size and
        /// Version, so installing relies on a completed check.
        /// </summary>
        private ClientInfo updateInfo;
        /// <summary>
        /// Replaced at the start of each phase; FormClosing cancels whichever instance is current.
        /// </summary>
        private FileDownloader downloader;
        private VELTARA.Configuration.Configuration config;
        /// <summary>
        /// The screen last shown, written only inside ShowFrame on the UI thread.
        /// </summary>
        private Frame FrameOn;
        /// <summary>
        /// One worker serves both phases; only the attached handler set changes.
        /// </summary>
        private BackgroundWorker bw = new BackgroundWorker();

        /// <summary>
        /// When true, the window stays hidden during the check and appears only if an update is
        /// found; otherwise the form closes itself.
        /// </summary>
        public bool SilentCheck = true;

        public int ReturnCode;
        public string BaseDirectory;

        /// <summary>
        /// Temporary folder holding the downloaded installer, removed by RemoveWorkDirectory after
        /// every install attempt.
        /// </summary>
        private string workDirectory;
        /// <summary>
        /// Together with errorEx, this must be assigned before ShowFrame(Frame.Error), which copies
        /// both into the info panel.
        /// </summary>
        private string errorTitle;
        private Exception errorEx;
        /// <summary>
        /// Set for the MSI reboot exit codes; it adds the restart notice to the success frame.
        /// </summary>
        private bool rebootRequired;

        public frmMain(bool silent)
        {
            InitializeComponent();
            // Reading Handle forces the window handle to exist, so the worker's Invoke calls work
            // even while the form is hidden in silent mode.
            IntPtr handle = this.Handle;

            this.bw.WorkerReportsProgress = true;
            this.bw.WorkerSupportsCancellation = true;

            this.config = new VELTARA.Configuration.Configuration();
            TrustAnchors.ConfigureStrictTls();
            // Must run before CheckForUpdate so CustomProxy is in place when the manifest is
            // fetched.
            ConfigureProxySettings();
            Application.DoEvents();
            this.SilentCheck = silent;
            // Starts the check at once; in silent mode nothing is shown yet.
            this.CheckForUpdate();
        }

        #region Thao tác kiểm tra cập nhật
        /// <summary>
        /// Runs on the worker thread. Errors are caught here, so e.Result stays null and the
        /// completion handler treats the run as finding no update.
        /// </summary>
        private void bw_DoCheckForUpdate(object sender, DoWorkEventArgs e)
        {
            try
            {
                ShowFrame(Frame.Checking);
                bw.ReportProgress(0, new object[] { -1, "Kiểm tra thông tin cập nhật...", ProgressStatus.None, null });
                this.installedVersion = InstallLocation.GetInstalledVersion();
                bw.ReportProgress(0, new object[] { -1, "Kiểm tra thông tin cập nhật....", ProgressStatus.None, null });
                this.downloader = new FileDownloader();
                this.updateInfo = UpdateManifest.Fetch(this.downloader);
                // CompareTo counts any version as newer than a null one (no VELTARASignService.exe),
                // where the > operator would throw.
                if (UpdateManifest.ParseVersion(this.updateInfo.Version).CompareTo(this.installedVersion) > 0)
                {
                    ShowFrame(Frame.UpdateInfo);
                    // True tells the completion handler to reveal a hidden form.
                    e.Result = true;
                }
                else
                {
                    ShowFrame(Frame.AlreadyUpToDate);
                    e.Result = false;
                }
            }
            catch (Exception ex)
            {
                this.errorTitle = "Lỗi kiểm tra thông tin cập nhật.";
                this.errorEx = ex;
                ShowFrame(Frame.Error);
            }
        }

        /// <summary>
        /// UserState is the four-item array passed to ReportProgress (percent, message, status,
        /// payload); the casts must follow that order.
        /// </summary>
        private void bw_DoCheckChanged(object sender, ProgressChangedEventArgs e)
        {
            object[] result = e.UserState as object[];
            ShowProgress((int)result[0], (string)result[1], (ProgressStatus)result[2], result[3]);
        }

        /// <summary>
        /// Detaches the check handlers so the install phase can attach its own to the same worker.
        /// </summary>
        private void bw_DoCheckCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bw.DoWork -= new DoWorkEventHandler(bw_DoCheckForUpdate);
            bw.ProgressChanged -= new ProgressChangedEventHandler(bw_DoCheckChanged);
            bw.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(bw_DoCheckCompleted);
            this.Invoke((MethodInvoker)delegate
            {
                try
                {
                    // Example: a silent check that throws leaves Result null, so hasUpdate is
                    // false and the hidden form closes.
                    bool hasUpdate = e.Error == null && e.Result != null && (bool)e.Result;
                    if (!this.Visible && hasUpdate)
                    {
                        this.Show();
                        // Toggling TopMost brings the window to the front without leaving it
                        // pinned above other windows.
                        this.TopMost = true;
                        this.TopMost = false;
                    }
                    else if (!this.Visible)
                    {
                        Close();
                    }
                }
                catch
                {
                }
            });
        }

        public void CheckForUpdate()
        {
            this.CheckForUpdate(this.SilentCheck);
        }

        public void CheckForUpdate(bool silent)
        {
            this.SilentCheck = silent;
            // In interactive mode the form is shown before the worker starts, so the Checking
            // frame is visible from the first moment.
            if (!this.SilentCheck)
            {
                Application.DoEvents();
                this.Show();
                this.TopMost = true;
                this.TopMost = false;
            }
            bw.DoWork += new DoWorkEventHandler(bw_DoCheckForUpdate);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_DoCheckChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoCheckCompleted);
            bw.RunWorkerAsync();
        }
        #endregion

        #region Thao tác cài đặt cập nhật
        // Tải bộ cài đặt từ liên kết lấy được ở manifest, xác minh MSI/chữ ký/số phiên bản trước khi thực thi.
        private void bw_InstallUpdate(object sender, DoWorkEventArgs e)
        {
            // Declared outside try so finally can dispose it even when verification or
            // installation throws.
            VerifiedPackage package = null;
            try
            {
                ShowFrame(Frame.DownloadingSetup);
                bw.ReportProgress(0, new object[] { 0, "Đang tải cập nhật mới ....", ProgressStatus.None, null });

                // A fresh directory for each run; FileMode.CreateNew below fails if the file
                // already exists, which is why a failed attempt deletes it before the next URL.
                workDirectory = VerifiedPackage.CreateWorkDirectory();
                string setupFile = Path.Combine(workDirectory, "VELTARASignServiceSetup.msi");

                downloader = new FileDownloader();
                downloader.Downloading += new ProgressChangedHandler(ShowProgress);

                // Lan luot thu tung lien ket du phong cho den khi tai thanh cong.
                Exception lastDownloadError = null;
                bool downloaded = false;
                foreach (string downloadUrl in this.updateInfo.UpdateUrls)
                {
                    try
                    {
                        using (FileStream fs = new FileStream(setupFile, FileMode.CreateNew, FileAccess.Write, FileShare.None))
                        {
                            // A cap of 314572800 bytes plus an exact-size check against the
                            // manifest; a mismatch moves on to the next URL.
                            downloader.DownloadTo(downloadUrl, fs, 314572800L, this.updateInfo.Size);
                        }
                        downloaded = true;
                        break;
                    }
                    catch (OperationCanceledException)
                    {
                        throw; // nguoi dung huy
                    }
                    catch (Exception ex)
                    {
                        // Only the latest failure is kept. Example: with two URLs, a 404 on the
                        // first and a size mismatch on the second reports the mismatch.
                        lastDownloadError = ex;
                        try
                        {
                            File.Delete(setupFile);
                        }
                        catch
                        {
                        }
                    }
                }
                if (!downloaded)
                {
                    // An empty UpdateUrls leaves lastDownloadError null, which is why the generic
                    // message exists.
                    throw lastDownloadError ?? new Exception("Không tải được bộ cài đặt.");
                }

                ShowFrame(Frame.InstallUpdates);
                bw.ReportProgress(0, new object[] { 0, "Đang kiểm tra đường dẫn chứng thực ....", ProgressStatus.None, null });
                // Cài chứng thư gốc và trung gian vào kho của người dùng nếu còn thiếu.
                if (!EnsureCaCertificates())
                {
                    this.errorTitle = "Lỗi cài đặt cập nhật mới.";
                    this.errorEx = new Exception("Không thể cài đặt đường dẫn chứng thực.");
                    ShowFrame(Frame.Error);
                    // Returning still runs finally, so the downloaded file and the work directory
                    // are removed.
                    return;
                }

                bw.ReportProgress(0, new object[] { 0, "Đang kiểm tra chữ ký số bộ cài đặt ....", ProgressStatus.None, null });
                // Mở và kiểm chứng bộ cài đặt đã tải so với thông tin cập nhật và phiên bản đang cài.
                package = VerifiedPackage.OpenAndVerify(setupFile, this.updateInfo, this.installedVersion);

                // Runs after verification, so nothing is closed for a package that fails its
                // checks.
                ClosingProcessesNeeded(InstallLocation.GetInstallDirectory());

                bw.ReportProgress(0, new object[] { 0, "Đang cài đặt cập nhật mới ....", ProgressStatus.None, null });
                // Cài đặt từ gói đã kiểm chứng.
                int exitCode = package.Install();
                switch (exitCode)
                {
                    case 0:
                        ShowFrame(Frame.UpdatedSuccessfully);
                        break;
                    case 0x669: // 1641: ERROR_SUCCESS_REBOOT_INITIATED
                    case 0xBC2: // 3010: ERROR_SUCCESS_REBOOT_REQUIRED
                        // Both reboot codes count as success; only the extra notice differs.
                        this.rebootRequired = true;
                        ShowFrame(Frame.UpdatedSuccessfully);
                        break;
                    case 0x642: // 1602: ERROR_INSTALL_USEREXIT
                        this.errorTitle = "Lỗi cài đặt cập nhật mới.";
                        this.errorEx = new Exception("Người dùng đã hủy cài đặt.");
                        ShowFrame(Frame.Error);
                        break;
                    default:
                        this.errorTitle = "Lỗi cài đặt cập nhật mới.";
                        this.errorEx = new Exception("Cài đặt cập nhật lỗi " + exitCode + ".");
                        ShowFrame(Frame.Error);
                        break;
                }
            }
            catch (Exception ex)
            {
                this.errorTitle = "Lỗi tải/cài đặt bộ cài đặt cập nhật.";
                this.errorEx = ex;
                ShowFrame(Frame.Error);
            }
            finally
            {
                if (package != null)
                {
                    package.Dispose();
                }
                if (downloader != null)
                {
                    // Unsubscribes so the downloader kept in the field no longer drives this
                    // form's progress bar.
                    downloader.Downloading -= new ProgressChangedHandler(ShowProgress);
                }
                RemoveWorkDirectory();
            }
        }

        // Đảm bảo các chứng thư gốc/trung gian cần cho chuỗi tin cậy nằm trong Store của người dùng hiện tại.
        // Bỏ qua nếu đã có. Trả về false nếu không cài được.
        private bool EnsureCaCertificates()
        {
            try
            {
                // The root goes to the trusted root store and SubCa to the intermediate store; an
                // exception from either becomes false.
                AddIfMissing(StoreName.Root, TrustAnchors.Root);
                AddIfMissing(StoreName.CertificateAuthority, TrustAnchors.SubCa);
                return true;
            }
            catch
            {
                return false;
            }
        }

        private static void AddIfMissing(StoreName storeName, X509Certificate2 cert)
        {
            // Bo qua neu da co o cua may (Machine) hoac cua nguoi dung (User).
            if (IsInStore(storeName, StoreLocation.LocalMachine, cert) || IsInStore(storeName, StoreLocation.CurrentUser, cert))
            {
                return;
            }
            // Only the current user's store is written, so no administrator rights are needed.
            X509Store store = new X509Store(storeName, StoreLocation.CurrentUser);
            try
            {
                store.Open(OpenFlags.ReadWrite);
                store.Add(cert);
            }
            finally
            {
                store.Close();
            }
        }

        private static bool IsInStore(StoreName storeName, StoreLocation location, X509Certificate2 cert)
        {
            X509Store store = new X509Store(storeName, location);
            try
            {
                // OpenExistingOnly makes a missing store throw, which the catch reports as not
                // present.
                store.Open(OpenFlags.OpenExistingOnly);
                // Matches by thumbprint with validOnly false, so any copy counts regardless of its
                // validity.
                return store.Certificates.Find(X509FindType.FindByThumbprint, cert.Thumbprint, false).Count > 0;
            }
            catch
            {
                return false;
            }
            finally
            {
                store.Close();
            }
        }
        //Cập nhật tiến độ thao động cài đặt
        private void bw_InstallChanged(object sender, ProgressChangedEventArgs e)
        {
            object[] result = e.UserState as object[];
            ShowProgress((int)result[0], (string)result[1], (ProgressStatus)result[2], result[3]);
        }

        /// <summary>
        /// Only detaches the install handlers; the frame chosen in bw_InstallUpdate stays on
        /// screen.
        /// </summary>
        private void bw_DoInstallCompleted(object sender, RunWorkerCompletedEventArgs e)
        {
            bw.DoWork -= new DoWorkEventHandler(bw_InstallUpdate);
            bw.ProgressChanged -= new ProgressChangedEventHandler(bw_InstallChanged);
            bw.RunWorkerCompleted -= new RunWorkerCompletedEventHandler(bw_DoInstallCompleted);
        }

        private void InstallUpdate()
        {
            bw.DoWork += new DoWorkEventHandler(bw_InstallUpdate);
            bw.ProgressChanged += new ProgressChangedEventHandler(bw_InstallChanged);
            bw.RunWorkerCompleted += new RunWorkerCompletedEventHandler(bw_DoInstallCompleted);
            bw.RunWorkerAsync();
        }
        #endregion

        #region Cấu hình Proxy
        private void ConfigureProxySettings()
        {
            // With the proxy disabled or no address configured, CustomProxy stays null and
            // FileDownloader uses the system proxy.
            if (this.config != null && this.config.UsedProxy)
            {
                if (!string.IsNullOrEmpty(this.config.PxAddress))
                {
                    FileDownloader.CustomProxy = new WebProxy(this.config.PxAddress, this.config.PxPort);
                    // Both username and password must be non-empty; otherwise the default network
                    // credentials are sent to the proxy.
                    if (this.config.UsePxAuth && !string.IsNullOrEmpty(this.config.PxUsername) && !string.IsNullOrEmpty(this.config.PxPassword))
                    {
                        FileDownloader.CustomProxy.Credentials = new NetworkCredential(this.config.PxUsername, this.config.PxPassword, string.Empty);
                    }
                    else
                    {
                        FileDownloader.CustomProxy.Credentials = CredentialCache.DefaultNetworkCredentials;
                    }
                }
            }
        }
        #endregion

        #region Functions

        /// <summary>
        /// Resetting the field keeps a later attempt from reusing the removed path.
        /// </summary>
        private void RemoveWorkDirectory()
        {
            VerifiedPackage.TryDeleteDirectory(this.workDirectory);
            this.workDirectory = null;
        }

        /// <summary>
        /// Called from worker threads through ReportProgress and the Downloading event; Invoke
        /// blocks the caller until the UI has applied the change.
        /// </summary>
        private void ShowProgress(int percentDone, string message, ProgressStatus status, object payload)
        {
            this.Invoke((MethodInvoker)delegate
            {
                // Values outside 0 to 100, like the -1 sent when the size is unknown, leave the
                // bar unchanged.
                if (percentDone > -1 && percentDone < 101) this.pBar.Value = percentDone;
                // None writes the progress label; any other status writes the info panel title
                // instead.
                if (status == ProgressStatus.None)
                {
                    if (!string.IsNullOrEmpty(message)) this.lbStatus.Text = message;
                }
                else
                {
                    if (!string.IsNullOrEmpty(message)) this.lbTitle.Text = message;
                }
            });
        }

        /// <summary>
        /// Switches between the progress panel and the info panel and sets the buttons for each
        /// screen; Invoke keeps this on the UI thread when the worker calls it.
        /// </summary>
        private void ShowFrame(Frame frame)
        {
            this.Invoke((MethodInvoker)delegate
            {
                Application.DoEvents();
                switch (frame)
                {
                    case Frame.Checking:
                        {
                            FrameOn = Frame.Checking;
                            this.lbStatus.Text = "Kiểm tra thông tin cập nhật....";
                            this.btnClose.Visible = true;
                            this.btnUpdate.Visible = false;
                            this.pnlProgress.Visible = true;
                            this.pnlInfo.Visible = false;
                            // The designer places pnlInfo off to the side, so each frame moves it
                            // over the progress panel's position.
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.pBar.Value = 0;
                            break;
                        }
                    case Frame.DownloadingSetup:
                        {
                            FrameOn = Frame.DownloadingSetup;
                            this.lbStatus.Text = "Đang tải cập nhật mới...";
                            this.btnClose.Visible = true;
                            this.btnUpdate.Visible = true;
                            this.btnUpdate.Enabled = false;
                            this.pnlProgress.Visible = true;
                            this.pnlInfo.Visible = false;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.pBar.Value = 0;
                            break;
                        }
                    case Frame.InstallUpdates:
                        {
                            FrameOn = Frame.InstallUpdates;
                            this.lbStatus.Text = "Đang cài đặt cập nhật mới...";
                            this.btnClose.Visible = true;
                            this.btnUpdate.Visible = true;
                            this.btnUpdate.Enabled = false;
                            this.pnlProgress.Visible = true;
                            this.pnlInfo.Visible = false;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.pBar.Value = 0;
                            break;
                        }
                    case Frame.UpdatedSuccessfully:
                        {
                            FrameOn = Frame.UpdatedSuccessfully;
                            this.lbTitle.Text = "Cập nhật phiên bản mới thành công.";
                            // Reports the manifest version rather than re-reading what is
                            // installed.
                            this.lbDetails.Text = "Phiên bản hiện tại " + this.updateInfo.Version +
                                                  (this.rebootRequired ? ". Vui lòng khởi động lại máy để hoàn tất." : "");
                            this.pnlProgress.Visible = false;
                            this.pnlInfo.Visible = true;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.btnUpdate.Visible = false;
                            this.btnClose.Visible = true;
                            this.picStatus.Image = TeldaTia.Properties.Resources.ok48;
                            break;
                        }
                    case Frame.AlreadyUpToDate:
                        {
                            FrameOn = Frame.AlreadyUpToDate;
                            this.lbTitle.Text = "Bạn đang sử dụng phiên bản mới nhất.";
                            // Falls back to the manifest version when no installed version was
                            // found.
                            this.lbDetails.Text = "Phiên bản hiện tại " + ((this.installedVersion != null) ? this.installedVersion.ToString() : this.updateInfo.Version);
                            this.pnlProgress.Visible = false;
                            this.pnlInfo.Visible = true;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.btnUpdate.Visible = false;
                            this.btnClose.Visible = true;
                            this.picStatus.Image = TeldaTia.Properties.Resources.ok48;
                            break;
                        }
                    case Frame.UpdateInfo:
                        {
                            FrameOn = Frame.UpdateInfo;
                            this.lbTitle.Text = "Đã có cập nhật mới.";
                            this.lbDetails.Text = "Phiên bản mới " + this.updateInfo.Version + ". Hãy cập nhật ngay để sử dụng phiên bản mới nhất!";
                            this.pnlProgress.Visible = false;
                            this.pnlInfo.Visible = true;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.btnUpdate.Visible = true;
                            this.btnUpdate.Enabled = true;
                            this.btnClose.Visible = true;
                            this.picStatus.Image = TeldaTia.Properties.Resources.info48;
                            break;
                        }
                    case Frame.Error:
                        {
                            FrameOn = Frame.Error;
                            this.lbTitle.Text = errorTitle;
                            this.lbDetails.Text = (this.errorEx != null) ? this.errorEx.Message : "";
                            this.pnlProgress.Visible = false;
                            this.pnlInfo.Visible = true;
                            this.pnlInfo.Location = this.pnlProgress.Location;
                            this.btnUpdate.Visible = false;
                            this.btnClose.Visible = true;
                            this.picStatus.Image = TeldaTia.Properties.Resources.error48;
                            break;
                        }
                    default:
                        break;
                }
            });
        }

        // Đóng các tiến trình chạy từ thư mục cài đặt để MSI Restart Manager có thể tắt và cập nhật file
        private static void ClosingProcessesNeeded(string programDirectory)
        {
            // Does nothing when the install directory is unknown or missing.
            if (string.IsNullOrEmpty(programDirectory) || !Directory.Exists(programDirectory)) return;

            // Khong tu tat chinh tien trinh dang chay updater
            int selfPid;
            using (Process self = Process.GetCurrentProcess())
            {
                selfPid = self.Id;
            }

            try
            {
                DirectoryInfo directory = new DirectoryInfo(programDirectory);
                // Every executable under the directory, including subfolders, is matched to
                // running processes by name and then filtered by full path.
                foreach (FileInfo file in directory.GetFiles("*.exe", SearchOption.AllDirectories))
                {
                    foreach (Process runningProcess in Process.GetProcessesByName(Path.GetFileNameWithoutExtension(file.Name)))
                    {
                        try
                        {
                            if (runningProcess.Id == selfPid)
                            {
                                continue;
                            }
                            // Chi tac dong toi tien trinh chay TRUC TIEP tu tep .exe do trong thu muc cai dat.
                            if (runningProcess.MainModule != null && string.Equals(runningProcess.MainModule.FileName, file.FullName, StringComparison.OrdinalIgnoreCase))
                            {
                                // Dong cua so neu co GUI; neu khong co cua so thi ket thuc truc tiep.
                                if (runningProcess.MainWindowHandle == IntPtr.Zero)
                                {
                                    runningProcess.Kill();
                                }
                                else
                                {
                                    runningProcess.CloseMainWindow();
                                }
                                // Waits up to 5 seconds per process and moves on either way;
                                // reading MainModule can throw for processes this one cannot
                                // inspect, and the catch skips those.
                                runningProcess.WaitForExit(5000);
                            }
                        }
                        catch
                        {
                            // Could not signal the process; the installer's Restart Manager will retry.
                        }
                        finally
                        {
                            runningProcess.Dispose();
                        }
                    }
                }
            }
            catch
            {
                // Best effort - the installer's Restart Manager will still attempt to close busy files.
            }
        }
        #endregion

        #region Sự kiện trên Form
        /// <summary>
        /// After a successful update it launches the installed service executable before closing;
        /// if that fails the error frame is set, but Close still runs.
        /// </summary>
        private void btnClose_Click(object sender, EventArgs e)
        {
            if (FrameOn == Frame.UpdatedSuccessfully)
            {
                try
                {
                    string exePath = InstallLocation.GetServiceExePath();
                    if (exePath == null)
                    {
                        throw new FileNotFoundException();
                    }
                    ProcessStartInfo psi = new ProcessStartInfo(exePath);
                    // Started directly rather than through the shell, with the executable's own
                    // folder as its working directory.
                    psi.UseShellExecute = false;
                    psi.WorkingDirectory = Path.GetDirectoryName(exePath);
                    Process.Start(psi);
                }
                catch (Exception)
                {
                    this.errorTitle = "Khởi chạy dịch vụ";
                    this.errorEx = new Exception("Chạy dịch vụ không thành công!");
                    ShowFrame(Frame.Error);
                }
            }
            Close();
        }

        /// <summary>
        /// Disabled at once so a second click cannot start the worker again.
        /// </summary>
        private void btnUpdate_Click(object sender, EventArgs e)
        {
            this.btnUpdate.Enabled = false;
            InstallUpdate();
        }

        private void frmMain_FormClosing(object sender, System.Windows.Forms.FormClosingEventArgs e)
        {
            // Closing is refused only while installing; in other frames, including during the
            // download, the form closes after requesting cancellation.
            if (this.bw.IsBusy && this.FrameOn == Frame.InstallUpdates)
            {
                e.Cancel = true;
                return;
            }
            try
            {
                // Neu dang tai bo cai dat thi bao huy truoc khi dong.
                if (this.downloader != null)
                {
                    // The download stops only at its next chunk; the form does not wait for it.
                    this.downloader.CancelSync();
                }
            }
            catch
            { }
        }
        #endregion
    }
}
