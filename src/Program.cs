using System;
using System.Collections.Generic;
using System.Windows.Forms;

namespace TeldaTia
{
    /// <summary>
    /// Filled from the manifest JSON by property name. A Size of 0 means no size is given.
    /// </summary>
    public class ClientInfo
    {
        public string Version { get; set; }
        public List<string> UpdateUrls { get; set; }
        public string Sha256 { get; set; }
        public long Size { get; set; }
    }

    static class Program
    {
        /// <summary>
        /// "/silent" kiểm tra không hiện cửa sổ; frmMain tự hiện khi có cập nhật và tự đóng khi không có.
        /// </summary>
        [STAThread]
        static void Main(string[] args)
        {
            Application.EnableVisualStyles();
            Application.SetCompatibleTextRenderingDefault(false);
            bool silent = Array.Exists(args, a => string.Equals(a, "/silent", StringComparison.OrdinalIgnoreCase));
            frmMain form = new frmMain(silent);
            // Application.Run(form) would show a hidden form, so the loop runs without one and
            // ends when the form closes.
            form.FormClosed += delegate { Application.ExitThread(); };
            Application.Run();
        }
    }
}
