using System;
using System.Runtime.InteropServices;
using Microsoft.Win32.SafeHandles;

namespace TeldaTia
{
    /// <summary>Kết quả WinVerifyTrust; mọi giá trị khác Ok là lỗi (mã HRESULT).</summary>
    enum WinVerifyTrustResult : uint
    {
        Ok = 0
    }

    /// <summary>Kiểm tra chữ ký Authenticode qua wintrust.dll, không hiện giao diện.</summary>
    static class WinTrust
    {
        static readonly Guid WINTRUST_ACTION_GENERIC_VERIFY_V2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");
        static readonly IntPtr INVALID_HANDLE_VALUE = new IntPtr(-1);
        const uint WTD_UI_NONE = 2;
        const uint WTD_REVOKE_NONE = 0;
        const uint WTD_CHOICE_FILE = 1;
        const uint WTD_STATEACTION_VERIFY = 1;
        const uint WTD_STATEACTION_CLOSE = 2;

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        struct WINTRUST_FILE_INFO
        {
            public uint cbStruct;
            [MarshalAs(UnmanagedType.LPWStr)] public string pcwszFilePath;
            public IntPtr hFile;
            public IntPtr pgKnownSubject;
        }

        [StructLayout(LayoutKind.Sequential)]
        struct WINTRUST_DATA
        {
            public uint cbStruct;
            public IntPtr pPolicyCallbackData;
            public IntPtr pSIPClientData;
            public uint dwUIChoice;
            public uint fdwRevocationChecks;
            public uint dwUnionChoice;
            public IntPtr pFile;
            public uint dwStateAction;
            public IntPtr hWVTStateData;
            public IntPtr pwszURLReference;
            public uint dwProvFlags;
            public uint dwUIContext;
            public IntPtr pSignatureSettings;
        }

        [DllImport("wintrust.dll", ExactSpelling = true)]
        static extern WinVerifyTrustResult WinVerifyTrust(IntPtr hwnd, ref Guid pgActionID, ref WINTRUST_DATA pWVTData);

        /// <summary>Kiểm tra chữ ký trên chính handle đang mở của tệp (kèm đường dẫn của nó).</summary>
        internal static WinVerifyTrustResult Verify(string path, SafeFileHandle handle)
        {
            bool addedRef = false;
            IntPtr fileInfo = IntPtr.Zero;
            try
            {
                handle.DangerousAddRef(ref addedRef);
                var file = new WINTRUST_FILE_INFO();
                file.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_FILE_INFO));
                file.pcwszFilePath = path;
                file.hFile = handle.DangerousGetHandle();
                fileInfo = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(WINTRUST_FILE_INFO)));
                Marshal.StructureToPtr(file, fileInfo, false);

                var data = new WINTRUST_DATA();
                data.cbStruct = (uint)Marshal.SizeOf(typeof(WINTRUST_DATA));
                data.dwUIChoice = WTD_UI_NONE;
                data.fdwRevocationChecks = WTD_REVOKE_NONE;
                data.dwUnionChoice = WTD_CHOICE_FILE;
                data.pFile = fileInfo;
                data.dwStateAction = WTD_STATEACTION_VERIFY;

                Guid action = WINTRUST_ACTION_GENERIC_VERIFY_V2;
                WinVerifyTrustResult result = WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);
                // The verify call keeps state in hWVTStateData, which the close action releases.
                data.dwStateAction = WTD_STATEACTION_CLOSE;
                WinVerifyTrust(INVALID_HANDLE_VALUE, ref action, ref data);
                return result;
            }
            finally
            {
                if (fileInfo != IntPtr.Zero)
                {
                    Marshal.DestroyStructure(fileInfo, typeof(WINTRUST_FILE_INFO));
                    Marshal.FreeHGlobal(fileInfo);
                }
                if (addedRef) handle.DangerousRelease();
            }
        }
    }
}
