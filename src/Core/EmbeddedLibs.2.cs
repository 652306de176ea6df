using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Calralio.Core
{
    /// <summary>
    /// 运行所需的依赖库改为嵌进这一个文件里，不用单独装。
    /// 装过 WebView2 之类的环境就直接用本来的，没装的话在这里现拿出来。
    /// </summary>
    internal static class EmbeddedLibs
    {
        public static void Install()
        {
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        // 只管自己嵌的那几个 DLL，别的找不到就老老实实报错
        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            var name = new AssemblyName(e.Name).Name;
            var bytes = Read("lib." + name + ".dll");
            return bytes == null ? null : Assembly.Load(bytes);
        }

        private static byte[] Read(string resource)
        {
            using (var s = typeof(EmbeddedLibs).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                var ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        /// <summary>
        /// WebView2 还要它本机的加载器。释出的版本带着它，解到数据目录里给它一个地方落脚。
        /// </summary>
        public static string LoaderFolder(string dataDir)
        {
            string arch;
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X64: arch = "x64"; break;
                case Architecture.X86: arch = "x86"; break;
                default: return null;   // ARM 没有，那就看这台机器自己有没有
            }
            var bytes = Read("native." + arch + ".WebView2Loader.dll");
            if (bytes == null) return null;

            var dir = Path.Combine(dataDir, "webview", arch);
            var path = Path.Combine(dir, "WebView2Loader.dll");
            try
            {
                // 不另外存一份校验，大小不对就重写，省得跟文件赛跑
                if (!File.Exists(path) || new FileInfo(path).Length != bytes.Length)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, bytes);
                }
                return dir;
            }
            catch (Exception)
            {
                // 写不进去就看看上次是不是已经写好了
                return File.Exists(path) ? dir : null;
            }
        }
    }
}
