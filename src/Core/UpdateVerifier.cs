/*
 * Decides whether a downloaded update installer may run: it must lie in the app's own data folder,
 * have passed the core's sha256 check, carry a valid Authenticode signature, and be signed by the
 * same publisher as the running program.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;
using System.Security.Cryptography.X509Certificates;
using Calralio.I18n;

namespace Calralio.Core
{
    public static class UpdateVerifier
    {
        /// <summary>The core downloads installers below this folder (%LOCALAPPDATA%\Calralio).</summary>
        public static string Folder => Path.Combine(
            Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData), "Calralio");

        /// <summary>Null when the installer may run, else the message to show.</summary>
        public static string Check(string path, bool sha256Checked)
        {
            if (!InFolder(path)) return L.T("安装包位置不对");
            if (!sha256Checked) return L.T("安装包没有通过 sha256 校验");
            var signer = Signer(path);
            if (signer == null || !Trusted(path)) return L.T("无法验证安装包的数字签名，请到官网下载新版本");
            var own = Signer(Assembly.GetEntryAssembly()?.Location);
            if (own == null || own.Subject != signer.Subject) return L.T("安装包的发布者不正确，已停止更新");
            return null;
        }

        private static bool InFolder(string path)
        {
            if (string.IsNullOrEmpty(path) || !Path.IsPathRooted(path)) return false;
            try
            {
                var root = Path.GetFullPath(Folder).TrimEnd(Path.DirectorySeparatorChar) + Path.DirectorySeparatorChar;
                return Path.GetFullPath(path).StartsWith(root, StringComparison.OrdinalIgnoreCase);
            }
            catch (Exception) { return false; }
        }

        private static X509Certificate Signer(string path)
        {
            if (string.IsNullOrEmpty(path)) return null;
            try { return X509Certificate.CreateFromSignedFile(path); }
            catch (Exception) { return null; }
        }

        // ── WinVerifyTrust：签名与文件内容相符、证书链可信 ──

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class FileData
        {
            public int Size = Marshal.SizeOf(typeof(FileData));
            public string Path;
            public IntPtr Handle, KnownSubject;
        }

        [StructLayout(LayoutKind.Sequential, CharSet = CharSet.Unicode)]
        private class TrustData
        {
            public int Size = Marshal.SizeOf(typeof(TrustData));
            public IntPtr PolicyCallback, SipClientData;
            public int UiChoice = 2;            // WTD_UI_NONE
            public int RevocationChecks = 0;    // WTD_REVOKE_NONE
            public int UnionChoice = 1;         // WTD_CHOICE_FILE
            public IntPtr File;
            public int StateAction = 0;
            public IntPtr StateData;
            public string UrlReference;
            public int ProvFlags = 0;
            public int UiContext = 0;
        }

        [DllImport("wintrust.dll", CharSet = CharSet.Unicode)]
        private static extern int WinVerifyTrust(IntPtr hwnd, [MarshalAs(UnmanagedType.LPStruct)] Guid action, TrustData data);

        private static readonly Guid GenericVerifyV2 = new Guid("00AAC56B-CD44-11d0-8CC2-00C04FC295EE");

        private static bool Trusted(string path)
        {
            var file = Marshal.AllocHGlobal(Marshal.SizeOf(typeof(FileData)));
            Marshal.StructureToPtr(new FileData { Path = path }, file, false);
            try { return WinVerifyTrust(IntPtr.Zero, GenericVerifyV2, new TrustData { File = file }) == 0; }
            catch (Exception) { return false; }   // 没有 wintrust（非 Windows）就当验证不了
            finally
            {
                Marshal.DestroyStructure(file, typeof(FileData));
                Marshal.FreeHGlobal(file);
            }
        }
    }
}
