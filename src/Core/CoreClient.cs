using System;
using System.Collections.Generic;
using System.Collections.Concurrent;
using System.IO;
using System.IO.Pipes;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Windows;
using Calralio.I18n;

namespace Calralio.Core
{
    [DataContract] public class Hello {
        [DataMember(Name="version")]      public string Version;
        [DataMember(Name="tenant_id")]    public string TenantId;
        [DataMember(Name="app_name")]     public string AppName;
        [DataMember(Name="slogan")]       public string Slogan;
        [DataMember(Name="logged_in")]    public bool LoggedIn;
        [DataMember(Name="elevated")]     public bool Elevated;
        [DataMember(Name="tun_name")]     public string TunName;
        [DataMember(Name="cleared_proxy")] public string ClearedProxy;
    }

    [DataContract] public class CoreStatus {
        [DataMember(Name="state")]      public string State;
        [DataMember(Name="since")]      public long   Since;
        [DataMember(Name="last_error")] public string LastError;
        [DataMember(Name="port")]       public int    Port;
        [DataMember(Name="tun")]        public bool   Tun;
        [DataMember(Name="logged_in")]  public bool?  LoggedIn;
        [DataMember(Name="clock_skew")] public long   ClockSkew;
    }
    [DataContract] public class NodeMeta {
        [DataMember(Name="tag")]      public string Tag;
        [DataMember(Name="type")]     public string Type;
        [DataMember(Name="region")]   public string Region;
        [DataMember(Name="udp_only")] public bool   UdpOnly;
    }
    [DataContract] public class NodeList {
        [DataMember(Name="nodes")]       public NodeMeta[] Nodes;
        [DataMember(Name="updated_at")]  public long       UpdatedAt;
        [DataMember(Name="selected")]    public string     Selected;
        [DataMember(Name="mode")]        public string     Mode;
        [DataMember(Name="tun")]         public bool       Tun;
        [DataMember(Name="updating")]    public bool       Updating;
        [DataMember(Name="last_error")]  public string     LastError;
        [DataMember(Name="latency")]     public Dictionary<string, int> Latency;
        [DataMember(Name="testing")]     public bool       Testing;
        [DataMember(Name="auto_now")]    public string     AutoNow;
        [DataMember(Name="auto_pick")]   public string     AutoPick;
        [DataMember(Name="auto_testing")] public bool      AutoTesting;
        [DataMember(Name="changed")]     public bool       Changed;
    }
    [DataContract] public class LogLine {
        [DataMember(Name="level")]  public int    Level;
        [DataMember(Name="text")]   public string Text;
        [DataMember(Name="source")] public string Source;
        [DataMember(Name="at")]     public long   At;
    }
    [DataContract] public class LogList {
        [DataMember(Name="lines")]   public LogLine[] Lines;
        [DataMember(Name="verbose")] public bool      Verbose;
    }
    [DataContract] class VerboseRequest { [DataMember(Name="on")] public bool On; }

    /// <summary>面板字段直接来自服务端。服务端加字段旧客户端当作不认识继续工作。</summary>
    [DataContract] public class Account
    {
        [DataMember(Name = "email")]        public string Email;
        [DataMember(Name = "plan_name")]    public string PlanName;
        [DataMember(Name = "has_plan")]     public bool HasPlan;
        [DataMember(Name = "expired_at")]   public long ExpiredAt;
        [DataMember(Name = "reset_day")]    public int ResetDay;
        [DataMember(Name = "used")]         public long Used;
        [DataMember(Name = "total")]        public long Total;
        [DataMember(Name = "state")]        public string State;
        [DataMember(Name = "reason")]       public string Reason;
        [DataMember(Name = "balance")]      public long Balance;
        [DataMember(Name = "commission")]   public long Commission;
        [DataMember(Name = "no_renew")]     public bool NoRenew;
        [DataMember(Name = "plan_content")] public string PlanContent;
    }
    [DataContract] public class UpdateInfo
    {
        [DataMember(Name="current_name")]    public string CurrentName;
        [DataMember(Name="current_code")]    public int CurrentCode;
        [DataMember(Name="available")]       public bool Available;
        [DataMember(Name="version_name")]    public string VersionName;
        [DataMember(Name="version_code")]    public int VersionCode;
        [DataMember(Name="force")]           public bool Force;
        [DataMember(Name="note")]            public string Note;
        [DataMember(Name="sha256_checked")]  public bool Sha256Checked;
        [DataMember(Name="state")]           public string State;
        [DataMember(Name="done")]            public long Done;
        [DataMember(Name="total")]           public long Total;
        [DataMember(Name="error")]           public string Error;
        [DataMember(Name="path")]            public string Path;
    }

    /// <summary>租户品牌与外链。</summary>
    [DataContract] public class Info
    {
        [DataMember(Name = "brand_color")] public string BrandColor;
        [DataMember(Name = "website")]     public string Website;
        [DataMember(Name = "privacy_url")] public string PrivacyUrl;
        [DataMember(Name = "deposit")]     public bool Deposit;
        [DataMember(Name = "terms_url")]   public string TermsUrl;
        [DataMember(Name = "support_url")] public string SupportUrl;
        [DataMember(Name = "version_name")] public string VersionName;
        [DataMember(Name = "version_code")] public int VersionCode;
    }

    /// <summary>游客页配置。</summary>
    [DataContract] public class GuestConfig
    {
        [DataMember(Name = "tos_url")]       public string TosUrl;
        [DataMember(Name = "email_verify")]  public bool EmailVerify;
        [DataMember(Name = "invite_force")]  public bool InviteForce;
        [DataMember(Name = "email_suffixes")] public string[] EmailSuffixes;
    }

    /// <summary>核心代理速率。</summary>
    [DataContract] public class Traffic { [DataMember(Name="up")] public long Up; [DataMember(Name="down")] public long Down; }

    [DataContract] class Credentials { [DataMember(Name="email")] public string Email; [DataMember(Name="password")] public string Password; [DataMember(Name="email_code")] public string EmailCode; [DataMember(Name="invite_code")] public string InviteCode; [DataMember(Name="old")] public string Old; }

    [DataContract] class ErrorBody { [DataMember(Name="error")] public string Error; [DataMember(Name="kind")] public string Kind; }

    [DataContract] class LanCheckResult { [DataMember(Name="ok")] public bool Ok; [DataMember(Name="error")] public string Error; }

    [DataContract] class LoginRequest { [DataMember(Name="email")] public string Email; [DataMember(Name="password")] public string Password; }

    [DataContract] public sealed class SelectResult { [DataMember(Name="switched")] public bool Switched; }

    [DataContract] class ConnectRequest { [DataMember(Name="node")] public string Node; [DataMember(Name="mode")] public string Mode; [DataMember(Name="tun")] public bool Tun; }

    /// <summary>kind 是核心侧的机读分类。</summary>
    public class CoreException : Exception
    {
        public string Kind { get; }
        public CoreException(string message, string kind = "") : base(message) { Kind = kind ?? ""; }
    }
}
