namespace TeldaTia
{
    /// <summary>None ghi thông báo vào dòng trạng thái; giá trị khác ghi vào tiêu đề.</summary>
    public enum ProgressStatus
    {
        None
    }

    /// <summary>Báo tiến trình; percentDone -1 giữ nguyên thanh tiến trình.</summary>
    public delegate void ProgressChangedHandler(int percentDone, string message, ProgressStatus status, object payload);
}
