using System;
using System.Runtime.Serialization;

namespace Calralio.Core
{
    #region 进阶分流
    [DataContract]
    public class ConnItem
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "host")] public string Host;
        [DataMember(Name = "network")] public string Network;
        [DataMember(Name = "protocol")] public string Protocol;
        [DataMember(Name = "process")] public string Process;
        [DataMember(Name = "route")] public string Route;
        [DataMember(Name = "up")] public long Up;
        [DataMember(Name = "down")] public long Down;
        [DataMember(Name = "created_at")] public long CreatedAt;
        [DataMember(Name = "live")] public bool Live;
    }

    // 公告：给的是整段正文，另有截出来的前几行
    [DataContract]
    public class Notice
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "title")] public string Title;
        [DataMember(Name = "lines")] public string[] Lines;
        [DataMember(Name = "content")] public string Content;
        [DataMember(Name = "created_at")] public long CreatedAt;
        [DataMember(Name = "updated_at")] public long UpdatedAt;   // 同一则改了正文，这一个会跟着变

        // 已读记号：编号加上更新时间，正文改过也算新的一则
        public string ReadKey { get { return Id + ":" + UpdatedAt; } }
    }

    [DataContract]
    public class TicketMessage
    {
        [DataMember(Name = "message")] public string Message;
        [DataMember(Name = "is_me")] public bool IsMe;
        [DataMember(Name = "created_at")] public long CreatedAt;
    }

    [DataContract]
    public class Ticket
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "subject")] public string Subject;
        [DataMember(Name = "level")] public long Level;
        [DataMember(Name = "closed")] public bool Closed;
        [DataMember(Name = "replied")] public bool Replied;
        [DataMember(Name = "updated_at")] public long UpdatedAt;
        [DataMember(Name = "messages")] public TicketMessage[] Messages;
        [DataMember(Name = "preview")] public string Preview;
    }

    [DataContract]
    public class CustomRule
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "value")] public string Value;
        [DataMember(Name = "target")] public string Target;
    }

    [DataContract]
    public class ExitProxy
    {
        [DataMember(Name = "auth")] public bool Auth;
        [DataMember(Name = "tls")] public bool Tls;
        [DataMember(Name = "name")] public string Name = "";
        [DataMember(Name = "type")] public string Type = "socks5";
        [DataMember(Name = "host")] public string Host = "";
        [DataMember(Name = "port")] public string Port = "1080";
        [DataMember(Name = "username")] public string Username = "";
        [DataMember(Name = "password")] public string Password = "";
        [DataMember(Name = "sni")] public string Sni = "";
    }

    [DataContract]
    public class ChainRule
    {
        [DataMember(Name = "id")] public string Id;
        [DataMember(Name = "entries")] public string[] Entries;
        [DataMember(Name = "exit")] public ExitProxy Exit;
        [DataMember(Name = "enabled")] public bool Enabled = true;
    }

    [DataContract]
    public class AdvancedSettings
    {
        [DataMember(Name = "custom_rules")] public CustomRule[] CustomRules;
        [DataMember(Name = "chain_enabled")] public bool ChainEnabled;
        [DataMember(Name = "chains")] public ChainRule[] Chains;
        [DataMember(Name = "lan_share")] public bool LanShare;
        [DataMember(Name = "lan_port")] public int LanPort = 7890;
    }

    [DataContract]
    public class AdvancedState
    {
        [DataMember(Name = "settings")] public AdvancedSettings Settings;
        [DataMember(Name = "nodes")] public string[] Nodes;
    }

    [DataContract]
    public class RuleLine
    {
        [DataMember(Name = "type")] public string Type;
        [DataMember(Name = "value")] public string Value;
        [DataMember(Name = "target")] public string Target;
        [DataMember(Name = "supported")] public bool Supported;
    }

    [DataContract]
    public class RulesInfo
    {
        [DataMember(Name = "custom")] public CustomRule[] Custom;
        [DataMember(Name = "default")] public RuleLine[] Default;
        [DataMember(Name = "builtin")] public bool Builtin;
    }

    [DataContract]
    internal class IdRequest
    {
        [DataMember(Name = "id")] public long Id;
    }

    [DataContract]
    internal class ConnRequest
    {
        [DataMember(Name = "id")] public string Id;
    }

    [DataContract]
    internal class TicketCreate
    {
        [DataMember(Name = "subject")] public string Subject;
        [DataMember(Name = "level")] public long Level;
        [DataMember(Name = "message")] public string Message;
    }

    [DataContract]
    internal class TicketReply
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "message")] public string Message;
    }
    #endregion
}
