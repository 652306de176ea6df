using System;
using System.Linq;
using System.Net.NetworkInformation;
using System.Net.Sockets;
using Microsoft.Win32;

namespace Calralio.Core
{
    /// <summary>检测其他软件占用的系统代理和虚拟网卡。</summary>
    public static class Conflicts
    {
        const string Key = @"Software\Microsoft\Windows\CurrentVersion\Internet Settings";
        public static string OtherSystemProxy()
        {
            try
            {
                using var k = Registry.CurrentUser.OpenSubKey(Key);
                if (k == null) return null;
                if (k.GetValue("AutoConfigURL") is string pac && !string.IsNullOrWhiteSpace(pac))
                    return pac.Trim();
                if (!(k.GetValue("ProxyEnable") is int on) || on == 0) return null;
                var s = (k.GetValue("ProxyServer") as string ?? "").Trim();
                return s.Length > 0 && Listening(s) ? s : null;
            }
            catch (Exception) { return null; }
        }

        static bool Listening(string server)
        {
            var a = server;
            foreach (var part in server.Split(';'))
            {
                var kv = part.Split(new[] { '=' }, 2);
                if (kv.Length == 2 && (kv[0].Trim() == "http" || a == server)) a = kv[1].Trim();
            }
            int c = a.LastIndexOf(':');
            if (c <= 0 || !int.TryParse(a.Substring(c + 1), out int port)) return false;
            try
            {
                using var cli = new TcpClient();
                // 系统代理可能指向无人监听的端口；最多等 500 ms，连不上就不算占用
                return cli.ConnectAsync(a.Substring(0, c), port).Wait(500) && cli.Connected;
            }
            catch (Exception) { return false; }
        }

        static readonly string[] VirtualAdapterWords =
        {
            "wintun","sing-tun","meta tunnel","tap-windows","tap-win32","wireguard","openvpn","clash","mihomo","v2ray","outline",
        };

        public static string[] OtherVpnAdapters(string ownName)
        {
            try
            {
                return NetworkInterface.GetAllNetworkInterfaces()
                    .Where(n => n.OperationalStatus == OperationalStatus.Up)
                    .Where(n => VirtualAdapterWords.Any(w =>
                        n.Description.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0 ||
                        n.Name.IndexOf(w, StringComparison.OrdinalIgnoreCase) >= 0))
                    .Where(n => !string.Equals(n.Name, ownName, StringComparison.OrdinalIgnoreCase))
                    .Select(n => n.Name == n.Description ? n.Name : n.Name + "（" + n.Description + "）")
                    .Distinct().ToArray();
            }
            catch (Exception) { return Array.Empty<string>(); }
        }
    }
}
