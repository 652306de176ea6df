/*
 * Part of the stand-in core (see Program.cs): the JSON shapes it reads and writes. The DataMember
 * names are those of the client's data classes (src/Core/Bridge.cs, src/I18n/Calralio.cs,
 * src/Core/LocalApi.cs, src/Core/Records.cs, src/Core/StrategyDto.cs); Data is the shape of
 * data.json.
 */
using System.Collections.Generic;
using System.Runtime.Serialization;

// The serializer fills these fields.
#pragma warning disable CS0649

namespace Calralio.CoreStub
{
    /// <summary>data.json beside the exe: what the panel would serve.</summary>
    [DataContract] class Data
    {
        [DataMember(Name = "app_name")] public string AppName;    [DataMember(Name = "slogan")] public string Slogan;
        [DataMember(Name = "version")] public string Version;     [DataMember(Name = "tun_name")] public string TunName;
        [DataMember(Name = "info")] public Info Info;             [DataMember(Name = "guest")] public GuestConfig Guest;
        [DataMember(Name = "nodes")] public NodeMeta[] Nodes;     [DataMember(Name = "plans")] public StorePlan[] Plans;
        [DataMember(Name = "payment_methods")] public PayMethod[] PaymentMethods;
        [DataMember(Name = "notices")] public Notice[] Notices;
        [DataMember(Name = "rules")] public RuleLine[] Rules;     [DataMember(Name = "builtin_rules")] public bool BuiltinRules;
        [DataMember(Name = "invite_rate")] public long InviteRate;
        [DataMember(Name = "withdraw_open")] public bool WithdrawOpen;
        [DataMember(Name = "withdraw_methods")] public string[] WithdrawMethods;
    }

    [DataContract] class TenantId { [DataMember(Name = "tenant_id")] public string Value; }

    /// <summary>Every request body the client sends but the advanced settings and a withdrawal.</summary>
    [DataContract] class Req
    {
        [DataMember(Name = "email")] public string Email;         [DataMember(Name = "password")] public string Password;
        [DataMember(Name = "email_code")] public string EmailCode; [DataMember(Name = "invite_code")] public string InviteCode;
        [DataMember(Name = "old")] public string Old;
        [DataMember(Name = "node")] public string Node;           [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "tun")] public bool Tun;               [DataMember(Name = "on")] public bool On;
        [DataMember(Name = "plan_id")] public long PlanId;        [DataMember(Name = "period")] public string Period;
        [DataMember(Name = "coupon")] public string Coupon;       [DataMember(Name = "amount")] public long Amount;
        [DataMember(Name = "trade_no")] public string TradeNo;    [DataMember(Name = "method")] public long Method;
        [DataMember(Name = "id")] public long Id;                 [DataMember(Name = "subject")] public string Subject;
        [DataMember(Name = "level")] public long Level;           [DataMember(Name = "message")] public string Message;
    }

    [DataContract] class WithdrawRequest
    {
        [DataMember(Name = "method")] public string Method;       [DataMember(Name = "account")] public string Account;
    }

    [DataContract] class ErrorBody
    {
        [DataMember(Name = "error")] public string Error;         [DataMember(Name = "kind")] public string Kind;
    }

    [DataContract] class Hello
    {
        [DataMember(Name = "version")] public string Version;     [DataMember(Name = "tenant_id")] public string TenantId;
        [DataMember(Name = "app_name")] public string AppName;    [DataMember(Name = "slogan")] public string Slogan;
        [DataMember(Name = "logged_in")] public bool LoggedIn;    [DataMember(Name = "elevated")] public bool Elevated;
        [DataMember(Name = "tun_name")] public string TunName;    [DataMember(Name = "cleared_proxy")] public string ClearedProxy;
    }

    [DataContract] class CoreStatus
    {
        [DataMember(Name = "state")] public string State;         [DataMember(Name = "since")] public long Since;
        [DataMember(Name = "last_error")] public string LastError; [DataMember(Name = "port")] public int Port;
        [DataMember(Name = "tun")] public bool Tun;               [DataMember(Name = "logged_in")] public bool? LoggedIn;
        [DataMember(Name = "clock_skew")] public long ClockSkew;  [DataMember(Name = "bypass")] public string Bypass;
        [DataMember(Name = "firewall")] public string Firewall;
    }

    [DataContract] class Info
    {
        [DataMember(Name = "brand_color")] public string BrandColor; [DataMember(Name = "website")] public string Website;
        [DataMember(Name = "privacy_url")] public string PrivacyUrl; [DataMember(Name = "deposit")] public bool Deposit;
        [DataMember(Name = "terms_url")] public string TermsUrl;   [DataMember(Name = "support_url")] public string SupportUrl;
        [DataMember(Name = "support_key")] public string SupportKey;
        [DataMember(Name = "support_hosts")] public string[] SupportHosts;
        [DataMember(Name = "support_pins")] public string[] SupportPins;
        [DataMember(Name = "version_name")] public string VersionName; [DataMember(Name = "version_code")] public int VersionCode;
        [DataMember(Name = "download_url")] public string DownloadUrl;
    }

    [DataContract] class SupportOpen
    {
        [DataMember(Name = "url")] public string Url;             [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "hosts")] public string[] Hosts;       [DataMember(Name = "pins")] public string[] Pins;
    }

    [DataContract] class GuestConfig
    {
        [DataMember(Name = "tos_url")] public string TosUrl;      [DataMember(Name = "email_verify")] public bool EmailVerify;
        [DataMember(Name = "invite_force")] public bool InviteForce;
        [DataMember(Name = "email_suffixes")] public string[] EmailSuffixes;
    }

    [DataContract] class Traffic { [DataMember(Name = "up")] public long Up; [DataMember(Name = "down")] public long Down; }

    [DataContract] class LanCheckResult { [DataMember(Name = "ok")] public bool Ok; [DataMember(Name = "error")] public string Error; }

    [DataContract] class SelectResult { [DataMember(Name = "switched")] public bool Switched; }

    [DataContract] class NodeMeta
    {
        [DataMember(Name = "tag")] public string Tag;             [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "region")] public string Region;       [DataMember(Name = "udp_only")] public bool UdpOnly;
    }

    [DataContract] class NodeList
    {
        [DataMember(Name = "nodes")] public NodeMeta[] Nodes;     [DataMember(Name = "updated_at")] public long UpdatedAt;
        [DataMember(Name = "selected")] public string Selected;   [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "tun")] public bool Tun;               [DataMember(Name = "updating")] public bool Updating;
        [DataMember(Name = "last_error")] public string LastError;
        [DataMember(Name = "latency")] public Dictionary<string, int> Latency;
        [DataMember(Name = "testing")] public bool Testing;       [DataMember(Name = "auto_now")] public string AutoNow;
        [DataMember(Name = "auto_pick")] public string AutoPick;  [DataMember(Name = "auto_testing")] public bool AutoTesting;
        [DataMember(Name = "changed")] public bool Changed;
    }

    [DataContract] class LogLine
    {
        [DataMember(Name = "level")] public int Level;            [DataMember(Name = "text")] public string Text;
        [DataMember(Name = "source")] public string Source;       [DataMember(Name = "at")] public long At;
    }

    [DataContract] class LogList
    {
        [DataMember(Name = "lines")] public LogLine[] Lines;      [DataMember(Name = "verbose")] public bool Verbose;
    }

    [DataContract] class Account
    {
        [DataMember(Name = "email")] public string Email;         [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "has_plan")] public bool HasPlan;      [DataMember(Name = "expired_at")] public long ExpiredAt;
        [DataMember(Name = "reset_day")] public int ResetDay;     [DataMember(Name = "used")] public long Used;
        [DataMember(Name = "total")] public long Total;           [DataMember(Name = "state")] public string State;
        [DataMember(Name = "reason")] public string Reason;       [DataMember(Name = "balance")] public long Balance;
        [DataMember(Name = "commission")] public long Commission; [DataMember(Name = "no_renew")] public bool NoRenew;
        [DataMember(Name = "plan_id")] public long PlanId;        [DataMember(Name = "reset_price")] public long? ResetPrice;
        [DataMember(Name = "reset_method")] public long ResetMethod; [DataMember(Name = "reset_cycle")] public long ResetCycle;
        [DataMember(Name = "reset_free")] public bool ResetFree;  [DataMember(Name = "reset_unknown")] public bool ResetUnknown;
        [DataMember(Name = "plan_content")] public string PlanContent;
    }

    [DataContract] class UpdateInfo
    {
        [DataMember(Name = "current_name")] public string CurrentName; [DataMember(Name = "current_code")] public int CurrentCode;
        [DataMember(Name = "available")] public bool Available;   [DataMember(Name = "version_name")] public string VersionName;
        [DataMember(Name = "version_code")] public int VersionCode; [DataMember(Name = "force")] public bool Force;
        [DataMember(Name = "note")] public string Note;           [DataMember(Name = "sha256_checked")] public bool Sha256Checked;
        [DataMember(Name = "state")] public string State;         [DataMember(Name = "done")] public long Done;
        [DataMember(Name = "total")] public long Total;           [DataMember(Name = "error")] public string Error;
        [DataMember(Name = "path")] public string Path;
    }

    [DataContract] class StorePlan
    {
        [DataMember(Name = "id")] public long Id;                 [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "features")] public string[] Features; [DataMember(Name = "content")] public string Content;
        [DataMember(Name = "traffic_gb")] public long TrafficGb;  [DataMember(Name = "devices")] public long Devices;
        [DataMember(Name = "periods")] public PlanPeriod[] Periods; [DataMember(Name = "renew")] public bool Renew;
        [DataMember(Name = "current")] public bool Current;       [DataMember(Name = "reset_method")] public long ResetMethod;
        [DataMember(Name = "sold_out")] public bool SoldOut;      [DataMember(Name = "hidden")] public bool Hidden;
    }

    [DataContract] class PlanPeriod
    {
        [DataMember(Name = "key")] public string Key;             [DataMember(Name = "label")] public string Label;
        [DataMember(Name = "amount")] public long Amount;
    }

    [DataContract] class PayMethod
    {
        [DataMember(Name = "id")] public long Id;                 [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "fee_percent")] public double FeePercent; [DataMember(Name = "fee_fixed")] public long FeeFixed;
    }

    [DataContract] class OrderResult
    {
        [DataMember(Name = "trade_no")] public string TradeNo;    [DataMember(Name = "reset_direct")] public bool ResetDirect;
        [DataMember(Name = "new_expired_at")] public long NewExpiredAt;
    }

    /// <summary>status 0 unpaid, 2 cancelled; the stand-in never reaches the paid ones (1, 3, 4).</summary>
    [DataContract] class Order
    {
        [DataMember(Name = "trade_no")] public string TradeNo;    [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "period")] public string Period;       [DataMember(Name = "period_label")] public string PeriodLabel;
        [DataMember(Name = "total")] public long Total;           [DataMember(Name = "discount")] public long Discount;
        [DataMember(Name = "balance")] public long Balance;       [DataMember(Name = "surplus")] public long Surplus;
        [DataMember(Name = "handling")] public long Handling;     [DataMember(Name = "refund")] public long Refund;
        [DataMember(Name = "status")] public long Status;         [DataMember(Name = "created_at")] public long CreatedAt;
        [DataMember(Name = "bonus")] public long Bonus;           [DataMember(Name = "get_amount")] public long GetAmount;
    }

    [DataContract] class OrderStatus { [DataMember(Name = "status")] public long Status; }

    [DataContract] class InviteInfo
    {
        [DataMember(Name = "code")] public string Code;           [DataMember(Name = "link")] public string Link;
        [DataMember(Name = "registered")] public long Registered; [DataMember(Name = "valid")] public long Valid;
        [DataMember(Name = "pending")] public long Pending;       [DataMember(Name = "rate")] public long Rate;
        [DataMember(Name = "available")] public long Available;   [DataMember(Name = "logs")] public object[] Logs;
        [DataMember(Name = "withdraw_open")] public bool WithdrawOpen;
        [DataMember(Name = "withdraw_methods")] public string[] WithdrawMethods;
    }

    [DataContract] class Notice
    {
        [DataMember(Name = "id")] public long Id;                 [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "lines")] public string[] Lines;       [DataMember(Name = "content")] public string Content;
        [DataMember(Name = "created_at")] public long CreatedAt;  [DataMember(Name = "updated_at")] public long UpdatedAt;
    }

    [DataContract] class TicketMessage
    {
        [DataMember(Name = "message")] public string Message;     [DataMember(Name = "is_me")] public bool IsMe;
        [DataMember(Name = "created_at")] public long CreatedAt;
    }

    [DataContract] class Ticket
    {
        [DataMember(Name = "id")] public long Id;                 [DataMember(Name = "subject")] public string Subject;
        [DataMember(Name = "level")] public long Level;           [DataMember(Name = "closed")] public bool Closed;
        [DataMember(Name = "replied")] public bool Replied;       [DataMember(Name = "updated_at")] public long UpdatedAt;
        [DataMember(Name = "messages")] public List<TicketMessage> Messages;
        [DataMember(Name = "preview")] public string Preview;
    }

    [DataContract] class CustomRule
    {
        [DataMember(Name = "id")] public string Id;               [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "value")] public string Value;         [DataMember(Name = "target")] public string Target;
    }

    [DataContract] class ExitProxy
    {
        [DataMember(Name = "name")] public string Name;           [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "host")] public string Host;           [DataMember(Name = "port")] public string Port;
        [DataMember(Name = "username")] public string Username;   [DataMember(Name = "password")] public string Password;
        [DataMember(Name = "auth")] public bool Auth;             [DataMember(Name = "tls")] public bool Tls;
        [DataMember(Name = "sni")] public string Sni;
    }

    [DataContract] class ChainRule
    {
        [DataMember(Name = "id")] public string Id;               [DataMember(Name = "entries")] public string[] Entries;
        [DataMember(Name = "exit")] public ExitProxy Exit;        [DataMember(Name = "enabled")] public bool Enabled;
    }

    [DataContract] class AdvancedSettings
    {
        [DataMember(Name = "custom_rules")] public CustomRule[] CustomRules;
        [DataMember(Name = "chain_enabled")] public bool ChainEnabled; [DataMember(Name = "chains")] public ChainRule[] Chains;
        [DataMember(Name = "lan_share")] public bool LanShare;    [DataMember(Name = "lan_port")] public int LanPort = 7890;
    }

    [DataContract] class AdvancedState
    {
        [DataMember(Name = "settings")] public AdvancedSettings Settings; [DataMember(Name = "nodes")] public string[] Nodes;
    }

    [DataContract] class RuleLine
    {
        [DataMember(Name = "type")] public string Type;           [DataMember(Name = "value")] public string Value;
        [DataMember(Name = "target")] public string Target;       [DataMember(Name = "supported")] public bool Supported;
    }

    [DataContract] class RulesInfo
    {
        [DataMember(Name = "custom")] public CustomRule[] Custom; [DataMember(Name = "default")] public RuleLine[] Default;
        [DataMember(Name = "builtin")] public bool Builtin;
    }
}
