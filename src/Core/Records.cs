/*
 * Declares the data shapes for connection records, notices, support tickets and routing rules, all
 * serialized with DataContractJsonSerializer. Each field maps to a fixed JSON key through its
 * DataMember name, so changing a Name changes the key that is read and written. ExitProxy and
 * ChainRule also carry field initializers as defaults for instances the client builds itself.
 */
using System;
using System.Net.NetworkInformation;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;

namespace Calralio.Core
{
    /// <summary>
    /// 一条连接记录：目标、协议、进程、走的线路与上下行字节。
    /// </summary>
    [DataContract]
    public class ConnItem
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="host")] public string Host;
        [DataMember(Name="network")] public string Network;
        [DataMember(Name="protocol")] public string Protocol;
        [DataMember(Name="process")] public string Process;
        [DataMember(Name="route")] public string Route;
        [DataMember(Name="up")] public long Up;
        [DataMember(Name="down")] public long Down;
        [DataMember(Name="created_at")] public long CreatedAt;
        [DataMember(Name="live")] public bool Live;
    }

    /// <summary>官方公告。id+更新时间 用来判「是不是还没看过」。</summary>
    [DataContract]
    public class Notice
    {
        [DataMember(Name="id")] public long Id;
        [DataMember(Name="title")] public string Title;
        [DataMember(Name="lines")] public string[] Lines;
        [DataMember(Name="content")] public string Content;   // HTML，客户端只抽可见文字
        [DataMember(Name="created_at")] public long CreatedAt;
        /// <summary>
        /// Part of ReadKey, which combines Id and UpdatedAt. Editing a notice changes UpdatedAt, so
        /// a notice with Id 7 read as "7:500" counts as unread again once UpdatedAt becomes 600.
        /// </summary>
        [DataMember(Name="updated_at")] public long UpdatedAt;

        /// <summary>已读标记的键：id 与更新时间。</summary>
        public string ReadKey { get { return Id.ToString() + ":" + UpdatedAt.ToString(); } }
    }

    [DataContract]
    public class TicketMessage
    {
        [DataMember(Name="message")] public string Message;
        /// <summary>
        /// Separates the user's own messages from the other messages in the ticket thread.
        /// </summary>
        [DataMember(Name="is_me")] public bool IsMe;
        [DataMember(Name="created_at")] public long CreatedAt;
    }

    /// <summary>一条工单（/user/ticket/fetch）。</summary>
    [DataContract]
    public class Ticket
    {
        [DataMember(Name="id")] public long Id;
        [DataMember(Name="subject")] public string Subject;
        [DataMember(Name="level")] public long Level;
        [DataMember(Name="closed")] public bool Closed;
        [DataMember(Name="replied")] public bool Replied;
        [DataMember(Name="updated_at")] public long UpdatedAt;
        [DataMember(Name="messages")] public TicketMessage[] Messages;
        [DataMember(Name="preview")] public string Preview;
    }

    /// <summary>一条自定义分流规则 — type: domain / ip / regex；target: direct / exit / 链路名。</summary>
    [DataContract]
    public class CustomRule
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="type")] public string Type;
        [DataMember(Name="value")] public string Value;
        [DataMember(Name="target")] public string Target;
    }

    /// <summary>
    /// 出口代理。type: socks5 / http / https；Tls=true 时走 TLS 上游。
    /// </summary>
    [DataContract]
    public class ExitProxy
    {
        /// <summary>
        /// These initializers apply only to instances created with new. DataContractJsonSerializer
        /// does not run them, so a key absent from the JSON comes out as null or false, not as the
        /// default shown.
        /// </summary>
        [DataMember(Name="name")] public string Name = "";
        [DataMember(Name="type")] public string Type = "socks5";
        [DataMember(Name="host")] public string Host = "";
        /// <summary>
        /// The port is kept as a string, so the JSON value is stored without numeric parsing.
        /// </summary>
        [DataMember(Name="port")] public string Port = "1080";
        [DataMember(Name="username")] public string Username = "";
        [DataMember(Name="password")] public string Password = "";
        /// <summary>
        /// Username and Password are stored independently of Auth, so credentials stay in the
        /// object even while Auth is false.
        /// </summary>
        [DataMember(Name="auth")] public bool Auth = false;
        [DataMember(Name="tls")] public bool Tls = false;
        [DataMember(Name="sni")] public string Sni = "";
    }

    /// <summary>
    /// 链路规则：多跳串连，层序即连接顺序；Exit 为可选的出口代理。
    /// </summary>
    [DataContract]
    public class ChainRule
    {
        [DataMember(Name="id")] public string Id;
        [DataMember(Name="entries")] public string[] Entries;
        [DataMember(Name="exit")] public ExitProxy Exit;
        /// <summary>
        /// Like ExitProxy, a deserialized rule missing "enabled" comes out false, not true.
        /// </summary>
        [DataMember(Name="enabled")] public bool Enabled = true;
    }
}
