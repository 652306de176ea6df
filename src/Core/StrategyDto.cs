/*
 * Plain data classes that hold no logic and map snake_case wire names onto public fields for any
 * serializer honoring DataContract attributes. AdvancedState wraps an AdvancedSettings with a node
 * list. RulesInfo pairs CustomRule entries with RuleLine entries.
 */
using System;
using System.Runtime.Serialization;

namespace Calralio.Core
{
    #region 进阶分流
    [DataContract]
    public class AdvancedSettings
    {
        [DataMember(Name = "custom_rules")] public CustomRule[] CustomRules;
        [DataMember(Name = "chain_enabled")] public bool ChainEnabled;
        [DataMember(Name = "chains")] public ChainRule[] Chains;
        [DataMember(Name = "lan_share")] public bool LanShare;
        /// <summary>
        /// DataContract deserialization skips constructors and field initializers, so a payload
        /// without lan_port leaves this at 0, not 7890. The default only holds for instances
        /// created with new.
        /// </summary>
        [DataMember(Name = "lan_port")] public int LanPort = 7890;
    }

    [DataContract]
    public class AdvancedState
    {
        /// <summary>
        /// Nested contract, so it serializes as an object inside the state payload.
        /// </summary>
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
        /// <summary>
        /// Unlike IdRequest, this id is a string, so it is written as a string rather than a
        /// number.
        /// </summary>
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
