/*
 * Defines the JSON shapes exchanged with the panel API (plans, orders, payments, gift cards,
 * invites and traffic) and the request bodies the client sends, all mapped through DataContract
 * names. SpkiPin hashes a certificate's SubjectPublicKeyInfo by walking its DER bytes, then checks
 * the result against a list of Base64 pins. SupportCache keeps one support entry per tenant.
 * Remember writes it DPAPI-encrypted under the user's local application data. Load reads it back
 * and falls back to Packaged, which decodes a resource bundled in the executable. Both paths end
 * in Normalized, so any non-null result has non-null Key, Hosts and Pins.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Cryptography;
using System.Text;

namespace Calralio.Core
{
    /// <summary>
    /// 商店一条套餐（/user/plan/fetch 的精简）。features 供列表渲染成标签。
    /// </summary>
    [DataContract]
    public class StorePlan
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "features")] public string[] Features;
        [DataMember(Name = "content")] public string Content;   // 面板套餐内容，纯文本（可含换行）
        [DataMember(Name = "traffic_gb")] public long TrafficGb;
        [DataMember(Name = "devices")] public long Devices;
        [DataMember(Name = "periods")] public PlanPeriod[] Periods;
        [DataMember(Name = "renew")] public bool Renew;
        [DataMember(Name = "current")] public bool Current;
        [DataMember(Name = "reset_method")] public long ResetMethod;
        [DataMember(Name = "sold_out")] public bool SoldOut;
        [DataMember(Name = "hidden")] public bool Hidden;
    }

    /// <summary>下单面板的一种计费周期 — 价格单位为分。</summary>
    [DataContract]
    public class PlanPeriod
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "label")] public string Label;
        /// <summary>
        /// Whole cents: an Amount of 1990 stands for 19.90 in the main currency unit.
        /// </summary>
        [DataMember(Name = "amount")] public long Amount;
    }

    /// <summary>支付方式。</summary>
    [DataContract]
    public class PayMethod
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "fee_percent")] public double FeePercent;
        [DataMember(Name = "fee_fixed")] public long FeeFixed;
    }

    /// <summary>优惠券试算结果。</summary>
    [DataContract]
    public class Coupon
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "type")] public long Type;
        [DataMember(Name = "value")] public long Value;
    }

    [DataContract]
    public class OrderResult
    {
        [DataMember(Name = "trade_no")] public string TradeNo;
        [DataMember(Name = "reset_direct")] public bool ResetDirect;
        [DataMember(Name = "new_expired_at")] public long NewExpiredAt;
    }

    /// <summary>订单（/user/order/fetch 的精简）。金额均为「分」；status 0 为待付，1 / 3 / 4 算已付。</summary>
    [DataContract]
    public class Order
    {
        [DataMember(Name = "trade_no")] public string TradeNo;
        [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "period")] public string Period;
        [DataMember(Name = "period_label")] public string PeriodLabel;
        [DataMember(Name = "total")] public long Total;
        [DataMember(Name = "discount")] public long Discount;
        [DataMember(Name = "balance")] public long Balance;
        [DataMember(Name = "surplus")] public long Surplus;
        [DataMember(Name = "handling")] public long Handling;
        [DataMember(Name = "refund")] public long Refund;
        [DataMember(Name = "status")] public long Status;
        [DataMember(Name = "created_at")] public long CreatedAt;
        [DataMember(Name = "bonus")] public long Bonus;
        [DataMember(Name = "get_amount")] public long GetAmount;

        /// <summary>
        /// Deposit orders and orders without a period label show only the plan name. Otherwise the
        /// label is translated and appended after " · ".
        /// </summary>
        public string Title { get { return PlanName + (string.IsNullOrEmpty(PeriodLabel) || Period == "deposit" ? "" : " · " + Calralio.I18n.L.T(PeriodLabel)); } }
        public bool Pending { get { return Status == 0; } }
        /// <summary>
        /// Any status other than 0, 1, 3 or 4 is neither pending nor paid. For example, a status of
        /// 2 makes both properties false.
        /// </summary>
        public bool Paid { get { return Status == 1 || Status == 3 || Status == 4; } }
    }

    [DataContract]
    public class OrderStatus
    {
        [DataMember(Name = "status")] public long Status;
    }

    [DataContract]
    public class CheckoutResult
    {
        [DataMember(Name = "paid")] public bool Paid;
        [DataMember(Name = "url")] public string Url;
    }

    /// <summary>礼品卡试算/兑换返回的奖励。流量字段单位是字节。</summary>
    [DataContract]
    public class GiftRewards
    {
        [DataMember(Name = "balance")] public long Balance;
        [DataMember(Name = "traffic_bytes")] public long TrafficBytes;
        [DataMember(Name = "expire_days")] public long ExpireDays;
        [DataMember(Name = "device_limit")] public long DeviceLimit;
        [DataMember(Name = "reset_traffic")] public bool ResetTraffic;
        [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "plan_days")] public long PlanDays;
    }

    /// <summary>兑换前预览（/user/gift/preview）。</summary>
    [DataContract]
    public class GiftPreview
    {
        [DataMember(Name = "supported")] public bool Supported;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "description")] public string Description;
        [DataMember(Name = "type_name")] public string TypeName;          // 空 = 未知类型
        [DataMember(Name = "mystery")] public bool Mystery;               // 盲盒 — 奖励随机
        [DataMember(Name = "expires_at")] public long ExpiresAt;          // 有效期截止（秒）；0 = 不限
        [DataMember(Name = "rewards")] public GiftRewards Rewards;
        [DataMember(Name = "can_redeem")] public bool CanRedeem;
        [DataMember(Name = "reason")] public string Reason;               // can_redeem=false 的原因
    }

    /// <summary>礼品卡兑换返回的内容。</summary>
    [DataContract]
    public class GiftResult
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "rewards")] public GiftRewards Rewards;
        [DataMember(Name = "message")] public string Message;
    }

    /// <summary>一次推广佣金（/user/invite/details 的精简）。订单金额与实得均为「分」。</summary>
    [DataContract]
    public class CommissionLog
    {
        [DataMember(Name = "order_amount")] public long OrderAmount;
        [DataMember(Name = "get_amount")] public long GetAmount;
        [DataMember(Name = "created_at")] public long CreatedAt;
    }

    /// <summary>个人推广（/user/invite/fetch + /user/invite/details）。</summary>
    [DataContract]
    public class InviteInfo
    {
        [DataMember(Name = "code")] public string Code;            // 邀请码
        [DataMember(Name = "link")] public string Link;            // 邀请链接
        [DataMember(Name = "registered")] public long Registered;  // 经你推广注册的人数
        [DataMember(Name = "valid")] public long Valid;            // 有效佣金合计（分）
        [DataMember(Name = "pending")] public long Pending;        // 待确认金额（分）
        [DataMember(Name = "rate")] public long Rate;              // 佣金比例 %
        [DataMember(Name = "available")] public long Available;   // 当前可提现结余（分）
        [DataMember(Name = "logs")] public CommissionLog[] Logs;   // 佣金明细
        [DataMember(Name = "withdraw_open")] public bool WithdrawOpen;      // 面板是否开放提现
        [DataMember(Name = "withdraw_methods")] public string[] WithdrawMethods; // 面板允许的提现方式
    }

    /// <summary>单日流量（/user/stat/getTrafficLog 的精简）。上下行均为字节。</summary>
    [DataContract]
    public class DayTraffic
    {
        [DataMember(Name = "date")] public string Date;
        [DataMember(Name = "up")] public long Up;
        [DataMember(Name = "down")] public long Down;
    }

    [DataContract]
    internal class CouponRequest
    {
        /// <summary>
        /// Sends the coupon code together with the plan it is being tried against, since the trial
        /// result depends on both.
        /// </summary>
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "plan_id")] public long PlanId;
    }

    [DataContract]
    internal class OrderRequest
    {
        [DataMember(Name = "plan_id")] public long PlanId;
        [DataMember(Name = "period")] public string Period;
        [DataMember(Name = "coupon")] public string Coupon;
    }

    [DataContract]
    internal class TradeRequest
    {
        [DataMember(Name = "trade_no")] public string TradeNo;
        [DataMember(Name = "method")] public long Method;
    }

    [DataContract]
    internal class CodeRequest
    {
        [DataMember(Name = "code")] public string Code;
    }

    [DataContract]
    internal class AmountRequest
    {
        [DataMember(Name = "amount")] public long Amount;
    }

    [DataContract]
    internal class WithdrawRequest
    {
        [DataMember(Name = "method")] public string Method;
        [DataMember(Name = "account")] public string Account;
    }

    /// <summary>
    /// 证书公钥钉：取证书 DER 里 SubjectPublicKeyInfo 的 SHA-256（Base64），与给定钉值比对。
    /// </summary>
    public static class SpkiPin
    {
        /// <summary>读 DER 长度字段（短式或至多 3 字节的长式）。</summary>
        static int Length(byte[] d, ref int p)
        {
            // Reads one byte at p and moves p past the whole length field. For example, 0x82 0x01
            // 0x0A is a two-byte long form giving 0x010A = 266.
            int b = d[p++];
            if (b < 0x80) return b;                              // 短式
            int n = b & 0x7f;
            // The indefinite form (zero length bytes) and more than three length bytes are
            // rejected, which also keeps v within int range.
            if (n == 0 || n > 3) throw new FormatException("length");
            int v = 0;
            while (n-- > 0) v = (v << 8) | d[p++];
            return v;
        }
        /// <summary>
        /// Enter consumes a SEQUENCE tag and its length but stays at the start of its contents, so
        /// the next read is its first child. It also checks that the declared length fits in the
        /// buffer.
        /// </summary>
        static void Enter(byte[] d, ref int p) { if (d[p++] != 0x30) throw new FormatException("not a SEQUENCE"); if (Length(d, ref p) > d.Length - p) throw new FormatException("truncated"); }
        /// <summary>
        /// Skip jumps over one complete element of any tag: one tag byte, then the length field,
        /// then the content.
        /// </summary>
        static void Skip(byte[] d, ref int p) { p += 1; int n = Length(d, ref p); if (n > d.Length - p) throw new FormatException("truncated"); p += n; }
        public static string Of(byte[] der)
        {
            int p = 0;
            Enter(der, ref p);            // Certificate
            Enter(der, ref p);            // TBSCertificate
            // The explicit [0] version is optional in X.509, so it is skipped only when its
            // context tag 0xA0 is present.
            if (der[p] == 0xa0) Skip(der, ref p);   // [0] version
            // The five elements that precede SubjectPublicKeyInfo in TBSCertificate are skipped in
            // their fixed order.
            for (int i = 0; i < 5; i++) Skip(der, ref p); // serial algorithm issuer validity subject
            if (der[p] != 0x30) throw new FormatException("no SubjectPublicKeyInfo");
            // start marks the SPKI tag byte, so the hash covers the tag, length and contents of
            // the whole structure.
            int start = p; Skip(der, ref p);
            using (SHA256 sha = SHA256.Create())
                return Convert.ToBase64String(sha.ComputeHash(der, start, p - start));
        }
        /// <summary>证书的公钥钉在名单里才算匹配；解析失败或名单为空都不匹配。</summary>
        public static bool Matches(byte[] der, string[] pins)
        {
            if (der == null || pins == null || pins.Length == 0) return false;
            string pin;
            try { pin = Of(der); } catch { return false; }
            // Each pin is trimmed, and a null pin becomes empty. The comparison is ordinal, so the
            // Base64 case must match exactly.
            return Array.Exists(pins, x => string.Equals((x ?? "").Trim(), pin, StringComparison.Ordinal));
        }
    }

    /// <summary>
    /// 客服入口的本地缓存：面板下发的客服地址用 DPAPI 存在本机；读不到时退回打包进程序的那一份。
    /// </summary>
    [DataContract]
    public class SupportCache
    {
        [DataMember(Name = "url")] public string Url;
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "hosts")] public string[] Hosts;
        [DataMember(Name = "pins")] public string[] Pins;

        /// <summary>
        /// One file per tenant id, under LocalApplicationData\Calralio\&lt;tenant&gt;\support.bin.
        /// </summary>
        static string PathFor(string tenantId)
        {
            return Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.LocalApplicationData),
                                "Calralio", tenantId, "support.bin");
        }
        /// <summary>
        /// The tenant-specific entropy binds both the DPAPI blob and the packaged key to one tenant
        /// id. With another id, Unprotect fails and Decode yields unparseable bytes.
        /// </summary>
        static byte[] Entropy(string tenantId) { return Encoding.UTF8.GetBytes("calralio-support/" + tenantId); }
        /// <summary>
        /// Only the http and https prefixes count, case-insensitively. Any other value is treated
        /// as no support URL.
        /// </summary>
        static bool Web(string u) { return u != null && (u.StartsWith("https://", StringComparison.OrdinalIgnoreCase) || u.StartsWith("http://", StringComparison.OrdinalIgnoreCase)); }

        /// <summary>面板上没设客服地址就删掉本地缓存。</summary>
        public static void Remember(string tenantId, Info info)
        {
            try
            {
                string path = PathFor(tenantId);
                if (info == null || !Web(info.SupportUrl))
                {
                    // A null info returns without touching the file. Only a non-web URL from the
                    // panel deletes it.
                    if (info != null && File.Exists(path)) File.Delete(path);
                    return;
                }
                // Key falls back to the URL when empty, and missing host or pin lists are stored
                // as empty arrays.
                SupportCache c = new SupportCache { Url = info.SupportUrl, Key = string.IsNullOrEmpty(info.SupportKey) ? info.SupportUrl : info.SupportKey,
                    Hosts = info.SupportHosts ?? new string[0], Pins = info.SupportPins ?? new string[0] };
                byte[] plain;
                using (MemoryStream ms = new MemoryStream())
                {
                    new DataContractJsonSerializer(typeof(SupportCache)).WriteObject(ms, c);
                    plain = ms.ToArray();
                }
                // Protecting the same bytes twice does not produce identical blobs, so the
                // unchanged check below decrypts the stored file and compares plaintext rather
                // than enc.
                byte[] enc = ProtectedData.Protect(plain, Entropy(tenantId), DataProtectionScope.CurrentUser);
                // 同值不刷盘
                byte[] old = null;
                try { if (File.Exists(path)) old = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(tenantId), DataProtectionScope.CurrentUser); }
                catch (CryptographicException) { }   // 读不出的旧缓存照样覆盖
                if (old != null && Equal(old, plain)) return;
                // The tenant folder is created only when a write is actually needed.
                Directory.CreateDirectory(Path.GetDirectoryName(path));
                File.WriteAllBytes(path, enc);
            }
            catch { /* 写不成就算了 — 读不出时退回打包的那份 */ }
        }
        static bool Equal(byte[] a, byte[] b)
        {
            // Compares the lengths first, then byte by byte. It is used only to spot an unchanged
            // cache.
            if (a.Length != b.Length) return false;
            for (int i = 0; i < a.Length; i++) if (a[i] != b[i]) return false;
            return true;
        }

        /// <summary>本机缓存读不出或无效时，退回打包的客服入口（也可能为 null）。</summary>
        public static SupportCache Load(string tenantId)
        {
            try
            {
                string path = PathFor(tenantId);
                if (File.Exists(path))
                {
                    byte[] plain = ProtectedData.Unprotect(File.ReadAllBytes(path), Entropy(tenantId), DataProtectionScope.CurrentUser);
                    using (MemoryStream ms = new MemoryStream(plain))
                    {
                        SupportCache c = (SupportCache)new DataContractJsonSerializer(typeof(SupportCache)).ReadObject(ms);
                        // A cache that decrypts but lacks a web URL is ignored in favour of the
                        // packaged entry.
                        if (c != null && Web(c.Url)) return c.Normalized();
                    }
                }
            }
            catch { }
            // Reached on a missing file, a failed decrypt or parse, or an invalid URL.
            return Packaged(tenantId);
        }
        /// <summary>发版时打进程序资源的客服入口。</summary>
        public static SupportCache Packaged(string tenantId)
        {
            // Any exception while reading or decoding the resource yields null.
            try { return Decode(CoreProcess.ReadResource("CALRALIO_SUPPORT"), tenantId); }
            catch { return null; }
        }

        /// <summary>资源字节与 SHA-256(熵) 异或后是 JSON：pages（第一页为入口）与 pins。</summary>
        public static SupportCache Decode(byte[] raw, string tenantId)
        {
            try
            {
                if (raw == null) return null;
                // The 32-byte digest repeats over the data, so byte 33 is XORed with key[1].
                byte[] key = SHA256.Create().ComputeHash(Entropy(tenantId));
                byte[] plain = new byte[raw.Length];
                for (int i = 0; i < raw.Length; i++) plain[i] = (byte)(raw[i] ^ key[i % key.Length]);
                Packed p;
                using (MemoryStream ms = new MemoryStream(plain))
                    p = (Packed)new DataContractJsonSerializer(typeof(Packed)).ReadObject(ms);
                // 入口是 /widget? 页时，放行各页的主机
                if (p == null || p.Pages == null || p.Pages.Length == 0 || !Web(p.Pages[0])) return null;
                List<string> hosts = new List<string>();
                // Hosts are collected only when the entry page is a widget page. For any other
                // entry, Hosts stays empty. Unparseable pages are skipped, and each host is added
                // once.
                if (p.Pages[0].IndexOf("/widget?", StringComparison.OrdinalIgnoreCase) >= 0) foreach (string u in p.Pages)
                {
                    Uri x;
                    if (Uri.TryCreate(u, UriKind.Absolute, out x) && !hosts.Contains(x.Host)) hosts.Add(x.Host);
                }
                // A packaged entry always uses its first page as both Url and Key.
                return new SupportCache { Url = p.Pages[0], Key = p.Pages[0], Hosts = hosts.ToArray(), Pins = p.Pins ?? new string[0] }.Normalized();
            }
            catch { return null; }
        }
        SupportCache Normalized()
        {
            // Changes this instance in place and returns it, so it can end a construction or a
            // deserialization expression.
            if (string.IsNullOrEmpty(Key)) Key = Url;
            if (Hosts == null) Hosts = new string[0];
            if (Pins == null) Pins = new string[0];
            return this;
        }

        [DataContract]
        class Packed
        {
            /// <summary>
            /// Only the first page must be a web URL; the other pages serve only as a host source.
            /// </summary>
            [DataMember(Name = "pages")] public string[] Pages;
            [DataMember(Name = "pins")] public string[] Pins;
        }
    }
}
