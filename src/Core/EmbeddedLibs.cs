/*
 * Supplies bundled managed assemblies and the native browser loader from this assembly's embedded
 * resources. Install hooks assembly resolution so that a failed load is answered from a
 * "lib.<name>.dll" resource, and LoaderFolder writes the loader DLL matching the process
 * architecture to disk and returns its folder.
 */
using System;
using System.IO;
using System.Reflection;
using System.Runtime.InteropServices;

namespace Calralio.Core
{
    internal static class EmbeddedLibs
    {
        public static void Install()
        {
            // Only loads attempted after this handler is attached can be answered from the
            // embedded resources.
            AppDomain.CurrentDomain.AssemblyResolve += Resolve;
        }

        private static Assembly Resolve(object sender, ResolveEventArgs e)
        {
            string name = new AssemblyName(e.Name).Name;
            byte[] dll = Read("lib." + name + ".dll");
            // Returning null lets the runtime's normal load failure go ahead for names that have
            // no bundled resource.
            return dll == null ? null : Assembly.Load(dll);
        }

        private static byte[] Read(string resource)
        {
            using (Stream s = typeof(EmbeddedLibs).Assembly.GetManifestResourceStream(resource))
            {
                if (s == null) return null;
                MemoryStream ms = new MemoryStream();
                s.CopyTo(ms);
                return ms.ToArray();
            }
        }

        public static string LoaderFolder(string dataDir)
        {
            string arch;
            switch (RuntimeInformation.ProcessArchitecture)
            {
                case Architecture.X86: arch = "x86"; break;
                case Architecture.X64: arch = "x64"; break;
                // Other architectures have no bundled loader, so null is returned and no file is
                // written.
                default: return null;
            }
            byte[] loader = Read("native." + arch + ".WebView2Loader.dll");
            if (loader == null) return null;

            string dir  = Path.Combine(dataDir, "webview", arch);
            string path = Path.Combine(dir, "WebView2Loader.dll");
            try
            {
                // The file is rewritten only when it is missing or its size differs from the
                // resource.
                if (!File.Exists(path) || new FileInfo(path).Length != loader.Length)
                {
                    Directory.CreateDirectory(dir);
                    File.WriteAllBytes(path, loader);
                }
                return dir;
            }
            catch (Exception)
            {
                // If the write fails, the folder is still usable as long as an earlier copy is
                // already present.
                return File.Exists(path) ? dir : null;
            }
        }
    }
}
