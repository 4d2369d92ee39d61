namespace TeldaTia
{
    /// <summary>Khung hiển thị hiện tại của cửa sổ cập nhật.</summary>
    enum Frame
    {
        Checking,
        DownloadingSetup,
        InstallUpdates,
        UpdatedSuccessfully,
        AlreadyUpToDate,
        UpdateInfo,
        Error
    }
}
