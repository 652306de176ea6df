using System;
using System.Diagnostics;
using System.IO;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;

namespace Calralio.Core
{
    [DataContract]
    internal class TenantId
    {
        [DataMember(Name = "tenant_id")]
        public string Value;
    }

    public static class CoreProcess
    {
        public static string InstallDir => AppDomain.CurrentDomain.BaseDirectory;

        public static string ReadTenantId()
        {
            var resource = ReadResource("CALRALIO_TENANT");
            if (resource != null) return Encoding.UTF8.GetString(resource);
            var path = Path.Combine(InstallDir, "tenant.windows.json");
            var serializer = new DataContractJsonSerializer(typeof(TenantId));
            using (var stream = File.OpenRead(path))
                return ((TenantId)serializer.ReadObject(stream)).Value;
        }

        /// <summary>Defaults to calralio-core.exe when no usable name is embedded.</summary>
        public static string CoreExe
        {
            get
            {
                var resource = ReadResource("CALRALIO_CORE");
                var name = resource != null ? Encoding.UTF8.GetString(resource) : "";
                return name.Length > 0 && name.IndexOfAny(Path.GetInvalidFileNameChars()) < 0
                    ? name : "calralio-core.exe";
            }
        }

        public static async Task<CoreClient> EnsureRunningAsync()
        {
            var client = new CoreClient(ReadTenantId());
            if (await Task.Run(() => client.TryConnect(200)).ConfigureAwait(false)) return client;
            return await StartAsync(client, false).ConfigureAwait(false);
        }

        /// <summary>Quits the core serving this user's pipe, waits for the pipe to
        /// go away and brings up a replacement, elevated when asked.</summary>
        public static async Task<CoreClient> RestartAsync(CoreClient running, bool elevated)
        {
            try { await running.QuitAsync().ConfigureAwait(false); } catch (Exception) { }
            var deadline = DateTime.UtcNow.AddSeconds(15);
            while (DateTime.UtcNow < deadline
                && await Task.Run(() => running.TryConnect(100)).ConfigureAwait(false))
            {
                await Task.Delay(200).ConfigureAwait(false);
            }
            return await StartAsync(new CoreClient(ReadTenantId()), elevated).ConfigureAwait(false);
        }

        private const int ErrorCancelled = 1223;

        private static async Task<CoreClient> StartAsync(CoreClient client, bool elevated)
        {
            var exe = Path.Combine(InstallDir, CoreExe);
            var arguments = "-parent " + Process.GetCurrentProcess().Id
                + " -user " + CoreClient.UserSid;
            string lastError = null;
            Process process;
            if (elevated)
            {
                var startInfo = new ProcessStartInfo(exe, arguments)
                {
                    UseShellExecute = true, Verb = "runas",
                    WindowStyle = ProcessWindowStyle.Hidden, WorkingDirectory = InstallDir,
                };
                try { process = Process.Start(startInfo); }
                catch (System.ComponentModel.Win32Exception e) when (e.NativeErrorCode == ErrorCancelled)
                {
                    throw new CoreException(Calralio.I18n.L.T("已取消管理员授权，无法使用虚拟网卡模式"), "cancelled");
                }
            }
            else
            {
                var startInfo = new ProcessStartInfo(exe, arguments)
                {
                    UseShellExecute = false, CreateNoWindow = true,
                    WorkingDirectory = InstallDir, RedirectStandardError = true,
                };
                process = new Process { StartInfo = startInfo };
                process.ErrorDataReceived += (s, e) => { if (!string.IsNullOrEmpty(e.Data)) lastError = e.Data; };
                process.Start();
                process.BeginErrorReadLine();
            }

            var deadline = DateTime.UtcNow.AddSeconds(10);
            while (DateTime.UtcNow < deadline)
            {
                if (process != null && process.HasExited)
                {
                    if (!elevated) process.WaitForExit();
                    throw new CoreException("calralio-core exited with code " + process.ExitCode
                        + (lastError == null ? "" : "\n" + lastError));
                }
                if (await Task.Run(() => client.TryConnect(300)).ConfigureAwait(false)) return client;
                await Task.Delay(100).ConfigureAwait(false);
            }
            throw new CoreException("calralio-core did not start");
        }

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr GetModuleHandle(string name);

        [DllImport("kernel32.dll", CharSet = CharSet.Unicode)]
        private static extern IntPtr FindResource(IntPtr module, string name, IntPtr type);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LoadResource(IntPtr module, IntPtr res);

        [DllImport("kernel32.dll")]
        private static extern uint SizeofResource(IntPtr module, IntPtr res);

        [DllImport("kernel32.dll")]
        private static extern IntPtr LockResource(IntPtr data);

        private static byte[] ReadResource(string name)
        {
            var module = GetModuleHandle(null);
            var res = FindResource(module, name, (IntPtr)10 /* RT_RCDATA */);
            if (res == IntPtr.Zero) return null;
            var size = SizeofResource(module, res);
            var data = LockResource(LoadResource(module, res));
            if (data == IntPtr.Zero || size == 0) return null;
            var bytes = new byte[(int)size];
            Marshal.Copy(data, bytes, 0, (int)size);
            return bytes;
        }
    }
}
