using System;
using System.Collections.Generic;
using Calralio.I18n;

namespace Calralio.Views
{
    internal static class Format
    {
        public static string Gb(long bytes)
        {
            double gb = bytes / 1.073741824e+09;
            return gb.ToString(bytes >= 107374182400L ? "0" : "0.0");
        }

        /// <summary>Correction in seconds that Now adds to the PC clock.</summary>
        public static long ClockSkew;

        /// <summary>The PC clock corrected by ClockSkew.</summary>
        public static DateTimeOffset Now => DateTimeOffset.Now.AddSeconds(ClockSkew);

        /// <summary>A byte count in the largest unit that keeps it at or above one.</summary>
        public static string Bytes(long b)
        {
            double d = b;
            string[] u = { "B", "KB", "MB", "GB", "TB" };
            int i = 0;
            while (d >= 1024 && i < u.Length - 1) { d /= 1024; i++; }
            return d.ToString(i == 0 ? "0" : "0.#") + " " + u[i];
        }

        /// <summary>A transfer rate split into value and unit.</summary>
        public static (string Value, string Unit) Rate(double bytesPerSecond) =>
            bytesPerSecond >= 1048576
                ? ((bytesPerSecond / 1048576).ToString("0.0"), "MB/s")
                : ((bytesPerSecond / 1024).ToString("0"), "KB/s");

        public static string Date(long unixSeconds) =>
            System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("yyyy/MM/dd");

        public static string Money(long cents) => "¥" + (cents / 100.0).ToString("0.00");

        /// <summary>Whole yuan amounts without decimals, anything else as Money.</summary>
        public static string Price(long cents) =>
            cents % 100 == 0 ? "¥" + (cents / 100) : Money(cents);

        /// <summary>
        /// Short timestamp: date and time within the current year, the date with its
        /// year otherwise; empty when unset.
        /// </summary>
        public static string Short(long unixSeconds)
        {
            if (unixSeconds <= 0) return "";
            var date = System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime;
            return date.Year == Now.LocalDateTime.Year
                ? date.ToString("MM/dd HH:mm")
                : date.ToString("yyyy/MM/dd");
        }

        public static string DateTime(long unixSeconds) =>
            System.DateTimeOffset.FromUnixTimeSeconds(unixSeconds).LocalDateTime.ToString("yyyy/MM/dd HH:mm");

        /// <summary>Localised country name for a region code; empty when unknown.</summary>
        public static string Region(string code) =>
            code != null && Regions.TryGetValue(code, out var name) ? L.T(name) : "";

        static readonly Dictionary<string, string> Regions = new Dictionary<string, string>
        {
            {"HK","香港"},{"TW","台湾"},{"JP","日本"},{"SG","新加坡"},{"US","美国"},{"GB","英国"},{"KR","韩国"},
            {"DE","德国"},{"FR","法国"},{"NL","荷兰"},{"CA","加拿大"},{"AU","澳大利亚"},{"RU","俄罗斯"},{"IN","印度"},
            {"TR","土耳其"},{"MY","马来西亚"},{"TH","泰国"},{"VN","越南"},{"PH","菲律宾"},{"ID","印度尼西亚"},{"AR","阿根廷"},{"BR","巴西"},{"CN","中国"},
        };

        /// <summary>Protocol display name; an unrecognized type stands for itself.</summary>
        public static string Protocol(string type)
        {
            if (type is null) return "";
            return Types.TryGetValue(type, out var name) ? name : type;
        }

        static readonly Dictionary<string, string> Types = new Dictionary<string, string> {
            {"shadowsocks","Shadowsocks"},{"vmess","VMess"},{"vless","VLESS"},{"trojan","Trojan"},
            {"hysteria2","Hysteria2"},{"tuic","TUIC"},{"anytls","AnyTLS"},
            {"socks","SOCKS5"},{"http","HTTP"},
        };
    }
}
