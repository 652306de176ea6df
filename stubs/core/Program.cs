/*
 * Stand-in for calralio-core.exe, the separate core (a proxy engine with a service panel behind it)
 * that the client starts with "-parent <pid> -user <sid>" (CoreProcess.StartAsync) and drives over
 * the named pipe calralio-core-<tenant>-<sid> (CoreClient in src/Core/Bridge.cs). It is not that
 * core and proxies nothing: it answers the paths CoreClient calls, one HTTP/1.1 request per
 * connection. Accounts (with their orders, tickets, balance and invite data), the signed-in account
 * and the node and mode choice are saved in state.json beside the exe after each request that may
 * change them, and read back at start, so a restarted core answers as before; the connection
 * state, logs, advanced settings and rules are kept in memory for the run. Nodes, plans, payment
 * methods and notices come from data.json beside the exe. It is a stand-in for billing too:
 * payment never completes and gift cards are refused, so no account gets a plan, and an account
 * without a plan cannot connect. It exits on POST /v1/quit and when the parent process is gone.
 */
using System;
using System.Collections.Generic;
using System.Diagnostics;
using System.IO;
using System.IO.Pipes;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.AccessControl;
using System.Security.Principal;
using System.Text;
using System.Threading;

namespace Calralio.CoreStub
{
    /// <summary>A refusal, sent as {"error":…,"kind":…} with a status other than 200.</summary>
    class Fail : Exception
    {
        public readonly int Code; public readonly string Kind;
        public Fail(int code, string error, string kind = "") : base(error) { Code = code; Kind = kind; }
    }

    class Reply { public int Code = 200; public string Type = "application/json"; public byte[] Body; }

    /// <summary>One registered account, kept in the state file.</summary>
    [DataContract] class Member
    {
        [DataMember(Name = "email")] public string Email;              [DataMember(Name = "password")] public string Password;
        [DataMember(Name = "invite_code")] public string InviteCode;   [DataMember(Name = "balance")] public long Balance;
        [DataMember(Name = "commission")] public long Commission;      [DataMember(Name = "registered")] public long Registered;
        /// <summary>Only a paid order would set it, and the stand-in completes no payment.</summary>
        [DataMember(Name = "plan")] public StorePlan Plan = null;
        [DataMember(Name = "orders")] public List<Order> Orders = new List<Order>();
        [DataMember(Name = "tickets")] public List<Ticket> Tickets = new List<Ticket>();
    }

    /// <summary>What outlives a restart: the accounts, who is signed in, and the node and mode choice.</summary>
    [DataContract] class Saved
    {
        [DataMember(Name = "members")] public Member[] Members;    [DataMember(Name = "session")] public string Session;
        [DataMember(Name = "selected")] public string Selected;    [DataMember(Name = "mode")] public string Mode;
    }

    static class Program
    {
        static readonly bool Windows = Environment.OSVersion.Platform == PlatformID.Win32NT;
        static readonly object Gate = new object();
        static readonly Random Rng = new Random();
        static readonly Reply Done = Raw("{}");
        static readonly DataContractJsonSerializerSettings Settings = new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true };

        static string tenant, sid;
        static Data data;
        static bool quitting;

        // state for the run
        static readonly Dictionary<string, Member> members = new Dictionary<string, Member>(StringComparer.OrdinalIgnoreCase);
        static readonly Dictionary<string, string> codes = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        static readonly List<LogLine> logs = new List<LogLine>();
        static Member session;
        static bool verbose, connected, tun;
        static string selected = "", mode = "rule", lastError;
        static long since, nodesAt, serial;
        static AdvancedSettings advanced = new AdvancedSettings { CustomRules = new CustomRule[0], Chains = new ChainRule[0] };

        static int Main(string[] args)
        {
            int parent = 0;
            for (int i = 0; i + 1 < args.Length; i++)
            {
                if (args[i] == "-parent") int.TryParse(args[i + 1], out parent);
                if (args[i] == "-user") sid = args[i + 1];
            }
            if (sid == null)
            {
                Console.Error.WriteLine("usage: calralio-core -parent <pid> -user <sid>");
                return 1;
            }
            try
            {
                // As CoreProcess.ReadTenantId reads it when the exe carries no tenant resource.
                tenant = Read<TenantId>(File.ReadAllBytes("tenant.windows.json")).Value;
                data = LoadData();
                Load();
            }
            catch (Exception e)
            {
                Console.Error.WriteLine("startup: " + e.Message);
                return 1;
            }
            nodesAt = Now();
            if (parent > 0)
                new Thread(() => { while (Alive(parent)) Thread.Sleep(1000); Environment.Exit(0); }) { IsBackground = true }.Start();
            string name = "calralio-core-" + tenant + "-" + sid;
            Log(4, "替身核心已启动，管道 " + name);
            var pipe = Open(name);
            while (true)
            {
                pipe.WaitForConnection();
                var served = pipe;
                // The next instance is opened before the served one can close: under Mono the
                // socket behind the pipe name goes away with the last open instance.
                pipe = Open(name);
                ThreadPool.QueueUserWorkItem(_ => Serve(served));
            }
        }

        static readonly string StatePath = Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "state.json");

        /// <summary>Reads the state file that an earlier run left; without one the stand-in starts afresh.</summary>
        static void Load()
        {
            if (!File.Exists(StatePath)) return;
            var saved = Read<Saved>(File.ReadAllBytes(StatePath));
            foreach (var m in saved.Members ?? new Member[0]) members[m.Email] = m;
            if (saved.Session != null) members.TryGetValue(saved.Session, out session);
            selected = saved.Selected ?? "";
            mode = saved.Mode ?? mode;
        }

        static void Save() => File.WriteAllBytes(StatePath, Json(new Saved { Members = members.Values.ToArray(),
            Session = session?.Email, Selected = selected, Mode = mode }));

        static Data LoadData() => Read<Data>(File.ReadAllBytes(Path.Combine(AppDomain.CurrentDomain.BaseDirectory, "data.json")));

        static bool Alive(int pid)
        {
            try { using (var p = Process.GetProcessById(pid)) return !p.HasExited; }
            catch (ArgumentException) { return false; }
            catch (InvalidOperationException) { return false; }
            catch (System.ComponentModel.Win32Exception) { return true; }   // not ours to query: can't tell
        }

        static NamedPipeServerStream Open(string name)
        {
            PipeSecurity security = null;
            if (Windows)
            {
                // A core started elevated must still let the client of the -user account in.
                security = new PipeSecurity();
                security.AddAccessRule(new PipeAccessRule(new SecurityIdentifier(sid), PipeAccessRights.FullControl, AccessControlType.Allow));
                security.AddAccessRule(new PipeAccessRule(WindowsIdentity.GetCurrent().User, PipeAccessRights.FullControl, AccessControlType.Allow));
            }
            return new NamedPipeServerStream(name, PipeDirection.InOut, NamedPipeServerStream.MaxAllowedServerInstances,
                PipeTransmissionMode.Byte, PipeOptions.None, 0, 0, security);
        }

        // ── the wire ─────────────────────────────────────────────

        static void Serve(NamedPipeServerStream pipe)
        {
            using (pipe)
            {
                try
                {
                    string method, target;
                    byte[] body;
                    // CoreClient.TryConnect connects and sends nothing.
                    if (!ReadRequest(pipe, out method, out target, out body)) return;
                    var reply = Handle(method, target, body);
                    var head = Encoding.ASCII.GetBytes("HTTP/1.1 " + reply.Code + (reply.Code == 200 ? " OK" : " Error")
                        + "\r\nContent-Type: " + reply.Type + "\r\nContent-Length: " + reply.Body.Length
                        + "\r\nConnection: close\r\n\r\n");
                    pipe.Write(head, 0, head.Length);
                    pipe.Write(reply.Body, 0, reply.Body.Length);
                    pipe.Flush();
                    if (Windows) pipe.WaitForPipeDrain();
                }
                catch (Exception) { }   // the client went away; the next connection is served as usual
            }
            if (quitting) Environment.Exit(0);
        }

        static bool ReadRequest(Stream s, out string method, out string target, out byte[] body)
        {
            method = target = null;
            body = null;
            var head = new StringBuilder();
            while (!head.ToString().EndsWith("\r\n\r\n"))
            {
                int c = s.ReadByte();
                if (c < 0) return false;
                head.Append((char)c);
            }
            var lines = head.ToString().Split(new[] { "\r\n" }, StringSplitOptions.None);
            var first = lines[0].Split(' ');
            if (first.Length < 2) return false;
            method = first[0];
            target = first[1];
            int length = 0, got = 0;
            foreach (var h in lines)
                if (h.StartsWith("Content-Length:", StringComparison.OrdinalIgnoreCase)) int.TryParse(h.Substring(15).Trim(), out length);
            body = new byte[length];
            for (int n; got < length && (n = s.Read(body, got, length - got)) > 0; got += n) { }
            return true;
        }

        static Reply Handle(string method, string target, byte[] body)
        {
            int q = target.IndexOf('?');
            string path = q < 0 ? target : target.Substring(0, q);
            var query = new Dictionary<string, string>();
            foreach (var pair in q < 0 ? new string[0] : target.Substring(q + 1).Split('&'))
            {
                var kv = pair.Split(new[] { '=' }, 2);
                query[Uri.UnescapeDataString(kv[0])] = kv.Length > 1 ? Uri.UnescapeDataString(kv[1]) : "";
            }
            lock (Gate)
            {
                if (verbose) Log(5, method + " " + path);
                try
                {
                    var reply = Route(method + " " + path, query, body);
                    if (method != "GET") Save();
                    return reply;
                }
                catch (Fail f)
                {
                    if (f.Kind != "auth") Log(3, method + " " + path + "：" + f.Message);
                    return new Reply { Code = f.Code, Body = Json(new ErrorBody { Error = f.Message, Kind = f.Kind }) };
                }
                catch (Exception e)
                {
                    // A body the serializer rejects, or a fault of the stand-in itself.
                    Log(2, method + " " + path + "：" + e.Message);
                    return new Reply { Code = e is SerializationException ? 400 : 500, Body = Json(new ErrorBody { Error = e.Message, Kind = "" }) };
                }
            }
        }

        // ── the paths CoreClient calls ───────────────────────────

        static Reply Route(string route, Dictionary<string, string> query, byte[] body)
        {
            Member m;
            Req r;
            switch (route)
            {
                case "GET /v1/hello":
                    return Ok(new Hello { Version = data.Version, TenantId = tenant, AppName = data.AppName, Slogan = data.Slogan,
                        LoggedIn = session != null, Elevated = Elevated(), TunName = data.TunName });
                case "GET /v1/status": return Ok(Status());
                case "GET /v1/info": return Ok(data.Info);
                case "GET /v1/guest-config": return Ok(data.Guest);
                case "GET /v1/logo": return new Reply { Code = 404, Body = new byte[0] };   // the panel has no logo
                case "GET /v1/support/open":
                    if (string.IsNullOrEmpty(data.Info.SupportUrl)) throw new Fail(404, "服务商没有设置客服入口");
                    return Ok(new SupportOpen { Url = data.Info.SupportUrl,
                        Key = string.IsNullOrEmpty(data.Info.SupportKey) ? data.Info.SupportUrl : data.Info.SupportKey,
                        Hosts = data.Info.SupportHosts ?? new string[0], Pins = data.Info.SupportPins ?? new string[0] });
                case "GET /v1/update":
                    return Ok(new UpdateInfo { CurrentName = data.Version, CurrentCode = data.Info.VersionCode, State = "idle" });
                case "POST /v1/update/download":
                    return Ok(new UpdateInfo { CurrentName = data.Version, CurrentCode = data.Info.VersionCode, State = "failed", Error = "没有可用的更新" });
                case "GET /v1/lan/check": return Ok(LanCheck(query));
                case "POST /v1/quit":
                    Log(4, "收到退出请求");
                    quitting = true;
                    return Done;

                // sign-in and account
                case "POST /v1/register": Register(Read<Req>(body)); return Done;
                case "POST /v1/email-code": SendCode(Read<Req>(body).Email); return Done;
                case "POST /v1/login":
                    r = Read<Req>(body);
                    if (r.Email == null || !members.TryGetValue(r.Email.Trim(), out m) || m.Password != r.Password)
                        throw new Fail(400, "邮箱或密码错误", "password");
                    session = m;
                    Log(4, "已登录 " + m.Email);
                    return Done;
                case "POST /v1/logout":
                    Me();
                    session = null;
                    connected = false;
                    Log(4, "已退出登录");
                    return Done;
                case "POST /v1/password/reset":
                    r = Read<Req>(body);
                    if (r.Email == null || !members.TryGetValue(r.Email.Trim(), out m)) throw new Fail(400, "该邮箱未注册");
                    if (!codes.TryGetValue(m.Email, out var code) || code != (r.EmailCode ?? "").Trim()) throw new Fail(400, "邮箱验证码错误");
                    m.Password = CheckPassword(r.Password);
                    codes.Remove(m.Email);
                    return Done;
                case "POST /v1/password/change":
                    m = Me();
                    r = Read<Req>(body);
                    if (m.Password != r.Old) throw new Fail(400, "当前密码不正确", "password");
                    if (r.Password == r.Old) throw new Fail(400, "新密码不能与当前密码相同。");
                    m.Password = CheckPassword(r.Password);
                    return Done;
                case "GET /v1/account": return Ok(AccountOf(Me()));
                case "POST /v1/subscription/reset":
                    if (Me().Plan == null) throw new Fail(400, "尚未开通套餐，无需重置订阅链接");
                    return Done;

                // nodes and the connection (nothing is proxied)
                case "GET /v1/nodes": Me(); return Ok(Nodes(false));
                case "POST /v1/nodes/update":
                    Me();
                    var before = string.Join("\n", data.Nodes.Select(n => n.Tag));
                    data.Nodes = LoadData().Nodes;
                    nodesAt = Now();
                    return Ok(Nodes(before != string.Join("\n", data.Nodes.Select(n => n.Tag))));
                case "POST /v1/prefs":
                    r = Read<Req>(body);
                    Choose(r.Node, r.Mode);
                    return Ok(Nodes(false));
                case "POST /v1/select":
                    Choose(Read<Req>(body).Node, null);
                    return Ok(new SelectResult { Switched = connected });
                case "POST /v1/connect":
                    m = Me();
                    r = Read<Req>(body);
                    if (m.Plan == null)
                    {
                        lastError = "没有有效的订阅，请先购买套餐";
                        throw new Fail(403, lastError, "plan");
                    }
                    Choose(r.Node, r.Mode);
                    connected = true;
                    tun = r.Tun;
                    since = Now();
                    lastError = null;
                    Log(4, "已连接（不转发任何流量）");
                    return Ok(Status());
                case "POST /v1/disconnect":
                    if (connected) Log(4, "已断开连接");
                    connected = false;
                    since = Now();
                    return Ok(Status());
                case "POST /v1/latency":
                    Me();
                    Log(4, "替身核心不连接节点，没有延迟可测");
                    return Done;
                case "GET /v1/traffic": return Ok(new Traffic());
                case "GET /v1/connections": return Raw("[]");
                case "POST /v1/connections/close": throw new Fail(404, "连接不存在");
                case "GET /v1/traffic-log": Me(); return Raw("[]");

                // shop and orders (payment never completes)
                case "GET /v1/shop/plans": Me(); return Ok(data.Plans);
                case "GET /v1/shop/payment-methods": Me(); return Ok(data.PaymentMethods);
                case "POST /v1/shop/coupon": Me(); throw new Fail(400, "优惠券无效");
                case "POST /v1/shop/order": return Ok(PlaceOrder(Me(), Read<Req>(body)));
                case "POST /v1/shop/deposit":
                    m = Me();
                    r = Read<Req>(body);
                    if (!data.Info.Deposit) throw new Fail(400, "服务商未开放充值");
                    if (r.Amount <= 0) throw new Fail(400, "请输入正确的金额");
                    return Ok(AddOrder(m, new Order { PlanName = "账户充值", Period = "deposit", Total = r.Amount, GetAmount = r.Amount }));
                case "GET /v1/orders": return Ok(Enumerable.Reverse(Me().Orders).ToArray());
                case "GET /v1/orders/detail": return Ok(FindOrder(Me(), query));
                case "GET /v1/orders/status": return Ok(new OrderStatus { Status = FindOrder(Me(), query).Status });
                case "POST /v1/orders/cancel":
                {
                    m = Me();
                    var o = FindOrder(m, Read<Req>(body).TradeNo);
                    if (o.Status != 0) throw new Fail(400, "只能取消待支付的订单");
                    o.Status = 2;
                    m.Balance += o.Balance;
                    return Done;
                }
                case "POST /v1/orders/checkout":
                    m = Me();
                    r = Read<Req>(body);
                    if (FindOrder(m, r.TradeNo).Status != 0) throw new Fail(400, "订单不是待支付状态");
                    if (!data.PaymentMethods.Any(p => p.Id == r.Method)) throw new Fail(400, "支付方式不存在");
                    throw new Fail(502, "替身核心不处理支付，订单保持待支付");
                case "POST /v1/gift/check":
                case "POST /v1/gift/redeem":
                    Me();
                    throw new Fail(400, "兑换码无效");

                // invite
                case "GET /v1/invite":
                    m = Me();
                    return Ok(new InviteInfo { Code = m.InviteCode, Registered = m.Registered, Rate = data.InviteRate,
                        Available = m.Commission, Logs = new object[0], WithdrawOpen = data.WithdrawOpen,
                        WithdrawMethods = data.WithdrawMethods ?? new string[0] });
                case "POST /v1/invite/code":
                    m = Me();
                    if (m.InviteCode != null) throw new Fail(400, "已有邀请码");
                    m.InviteCode = new string(Enumerable.Range(0, 8).Select(_ => "ABCDEFGHJKLMNPQRSTUVWXYZ23456789"[Rng.Next(32)]).ToArray());
                    return Done;
                case "POST /v1/invite/transfer":
                    m = Me();
                    r = Read<Req>(body);
                    if (r.Amount <= 0 || r.Amount > m.Commission) throw new Fail(400, "可用佣金不足");
                    m.Commission -= r.Amount;
                    m.Balance += r.Amount;
                    return Done;
                case "POST /v1/invite/withdraw":
                {
                    m = Me();
                    var w = Read<WithdrawRequest>(body);
                    if (!data.WithdrawOpen) throw new Fail(400, "服务商未开放提现");
                    if (!(data.WithdrawMethods ?? new string[0]).Contains(w.Method)) throw new Fail(400, "提现方式无效");
                    if (string.IsNullOrWhiteSpace(w.Account)) throw new Fail(400, "请填写收款账号");
                    if (m.Commission <= 0) throw new Fail(400, "可用佣金不足");
                    AddTicket(m, "提现申请", 2, w.Method + " " + w.Account + " " + m.Commission);
                    m.Commission = 0;
                    return Done;
                }

                // notices and tickets
                case "GET /v1/notices": Me(); return Ok(data.Notices);
                case "GET /v1/tickets": return Ok(Me().Tickets.OrderByDescending(t => t.UpdatedAt).ToArray());
                case "POST /v1/tickets/get": return Ok(FindTicket(Me(), Read<Req>(body).Id));
                case "POST /v1/tickets/create":
                    m = Me();
                    r = Read<Req>(body);
                    if (string.IsNullOrWhiteSpace(r.Subject) || string.IsNullOrWhiteSpace(r.Message)) throw new Fail(400, "请填写主题和问题描述");
                    AddTicket(m, r.Subject.Trim(), r.Level, r.Message.Trim());
                    return Done;
                case "POST /v1/tickets/reply":
                {
                    m = Me();
                    r = Read<Req>(body);
                    var t = FindTicket(m, r.Id);
                    if (t.Closed) throw new Fail(400, "工单已关闭");
                    if (string.IsNullOrWhiteSpace(r.Message)) throw new Fail(400, "请输入回复内容");
                    Say(t, r.Message.Trim());
                    return Done;
                }
                case "POST /v1/tickets/close": FindTicket(Me(), Read<Req>(body).Id).Closed = true; return Done;

                // logs
                case "GET /v1/logs": return Ok(new LogList { Lines = logs.ToArray(), Verbose = verbose });
                case "POST /v1/logs/clear": logs.Clear(); return Done;
                case "POST /v1/logs/verbose": verbose = Read<Req>(body).On; return Done;
                case "GET /v1/logs/export":
                    var text = new StringBuilder();
                    foreach (var l in logs)
                        text.Append(DateTimeOffset.FromUnixTimeMilliseconds(l.At).LocalDateTime.ToString("yyyy-MM-dd HH:mm:ss"))
                            .Append(" [").Append(l.Level).Append("] ").AppendLine(l.Text);
                    return new Reply { Type = "text/plain; charset=utf-8", Body = Encoding.UTF8.GetBytes(text.ToString()) };

                // advanced settings and rules
                case "GET /v1/advanced": return Ok(new AdvancedState { Settings = advanced, Nodes = data.Nodes.Select(n => n.Tag).ToArray() });
                case "POST /v1/advanced": advanced = Read<AdvancedSettings>(body); return Done;
                case "GET /v1/rules":
                    return Ok(new RulesInfo { Custom = advanced.CustomRules ?? new CustomRule[0], Default = data.Rules ?? new RuleLine[0], Builtin = data.BuiltinRules });
            }
            throw new Fail(404, "没有这个接口：" + route);
        }

        // ── helpers ──────────────────────────────────────────────

        /// <summary>The signed-in account; without one the client is sent back to sign-in.</summary>
        static Member Me() => session ?? throw new Fail(401, "请先登录", "auth");

        static void Register(Req r)
        {
            var email = (r.Email ?? "").Trim();
            int at = email.IndexOf('@');
            if (at <= 0 || at == email.Length - 1) throw new Fail(400, "邮箱格式不正确");
            var suffixes = data.Guest.EmailSuffixes ?? new string[0];
            if (suffixes.Length > 0 && !suffixes.Any(s => string.Equals(s.Trim().TrimStart('@'), email.Substring(at + 1), StringComparison.OrdinalIgnoreCase)))
                throw new Fail(400, "不支持此邮箱后缀");
            if (members.ContainsKey(email)) throw new Fail(400, "该邮箱已注册");
            CheckPassword(r.Password);
            if (data.Guest.EmailVerify && (!codes.TryGetValue(email, out var code) || code != (r.EmailCode ?? "").Trim()))
                throw new Fail(400, "邮箱验证码错误");
            var invite = (r.InviteCode ?? "").Trim();
            if (data.Guest.InviteForce && invite.Length == 0) throw new Fail(400, "请输入邀请码");
            if (invite.Length > 0)
            {
                var inviter = members.Values.FirstOrDefault(x => x.InviteCode == invite);
                if (inviter == null) throw new Fail(400, "邀请码无效");
                inviter.Registered++;
            }
            session = members[email] = new Member { Email = email, Password = r.Password };
            codes.Remove(email);
            Log(4, "已注册并登录 " + email);
        }

        /// <summary>The stand-in sends no mail: the code goes to the core log.</summary>
        static void SendCode(string email)
        {
            email = (email ?? "").Trim();
            if (email.IndexOf('@') <= 0) throw new Fail(400, "邮箱格式不正确");
            codes[email] = Rng.Next(100000, 1000000).ToString();
            Log(4, "邮箱验证码（" + email + "）：" + codes[email] + "（替身核心不发邮件）");
        }

        static string CheckPassword(string password)
        {
            if (password == null || password.Length < 8) throw new Fail(400, "密码至少 8 位");
            return password;
        }

        static Account AccountOf(Member m) => new Account { Email = m.Email, HasPlan = m.Plan != null, State = m.Plan == null ? "none" : "ok",
            PlanName = m.Plan?.Name, PlanId = m.Plan?.Id ?? 0, PlanContent = m.Plan?.Content, Total = (m.Plan?.TrafficGb ?? 0) << 30,
            ResetDay = -1, Balance = m.Balance, Commission = m.Commission };

        static CoreStatus Status() => new CoreStatus { State = connected ? "connected" : "disconnected", Since = since,
            LastError = lastError, Tun = connected && tun, LoggedIn = session != null };

        static NodeList Nodes(bool changed) => new NodeList { Nodes = data.Nodes, UpdatedAt = nodesAt, Selected = selected,
            Mode = mode, Tun = connected && tun, Latency = new Dictionary<string, int>(), Changed = changed };

        /// <summary>"" is the automatic choice; a null mode keeps the current one.</summary>
        static void Choose(string node, string newMode)
        {
            node = node ?? "";
            if (node != "" && !data.Nodes.Any(n => n.Tag == node)) throw new Fail(400, "节点不存在：" + node);
            if (newMode != null && newMode != "rule" && newMode != "global") throw new Fail(400, "未知的模式：" + newMode);
            selected = node;
            mode = newMode ?? mode;
        }

        static LanCheckResult LanCheck(Dictionary<string, string> query)
        {
            if (!query.TryGetValue("port", out var p) || !int.TryParse(p, out var port) || port < 1 || port > 65535)
                return new LanCheckResult { Error = "端口无效" };
            var listener = new TcpListener(IPAddress.Any, port);
            try
            {
                listener.Start();
                return new LanCheckResult { Ok = true };
            }
            catch (SocketException) { return new LanCheckResult { Error = "端口 " + port + " 已被占用" }; }
            finally { listener.Stop(); }
        }

        static OrderResult PlaceOrder(Member m, Req r)
        {
            if (r.Period == "reset_price") throw new Fail(400, m.Plan == null ? "尚未开通套餐" : "此套餐不支持重置流量");
            var plan = data.Plans.FirstOrDefault(p => p.Id == r.PlanId);
            if (plan == null) throw new Fail(404, "套餐不存在");
            if (plan.SoldOut) throw new Fail(400, "套餐已售罄");
            var period = (plan.Periods ?? new PlanPeriod[0]).FirstOrDefault(x => x.Key == r.Period);
            if (period == null) throw new Fail(400, "此套餐没有这个周期");
            if (!string.IsNullOrEmpty(r.Coupon)) throw new Fail(400, "优惠券无效");
            return AddOrder(m, new Order { PlanName = plan.Name, Period = period.Key, PeriodLabel = period.Label, Total = period.Amount });
        }

        /// <summary>Takes what it can from the balance; the rest stays due, and unpaid.</summary>
        static OrderResult AddOrder(Member m, Order o)
        {
            if (m.Orders.Any(x => x.Status == 0)) throw new Fail(400, "已有待支付订单");
            o.Balance = o.Period == "deposit" ? 0 : Math.Min(m.Balance, o.Total);
            m.Balance -= o.Balance;
            o.Total -= o.Balance;
            o.CreatedAt = Now();
            o.TradeNo = DateTime.Now.ToString("yyyyMMddHHmmss") + (++serial).ToString("D4");
            m.Orders.Add(o);
            Log(4, "已下单 " + o.TradeNo + "（" + o.PlanName + "），待支付");
            return new OrderResult { TradeNo = o.TradeNo };
        }

        static Order FindOrder(Member m, Dictionary<string, string> query) =>
            FindOrder(m, query.TryGetValue("trade_no", out var tradeNo) ? tradeNo : null);

        static Order FindOrder(Member m, string tradeNo) =>
            m.Orders.FirstOrDefault(x => x.TradeNo == tradeNo) ?? throw new Fail(404, "订单不存在");

        static void AddTicket(Member m, string subject, long level, string message)
        {
            var t = new Ticket { Id = m.Tickets.Count + 1, Subject = subject, Level = level, Messages = new List<TicketMessage>() };
            m.Tickets.Add(t);
            Say(t, message);
        }

        static void Say(Ticket t, string message)
        {
            t.UpdatedAt = Now();
            t.Messages.Add(new TicketMessage { Message = message, IsMe = true, CreatedAt = t.UpdatedAt });
            t.Preview = message;
        }

        static Ticket FindTicket(Member m, long id) => m.Tickets.FirstOrDefault(x => x.Id == id) ?? throw new Fail(404, "工单不存在");

        static bool Elevated()
        {
            try { return Windows && new WindowsPrincipal(WindowsIdentity.GetCurrent()).IsInRole(WindowsBuiltInRole.Administrator); }
            catch (Exception) { return false; }
        }

        /// <summary>Levels as the client's log window reads them: 2 error, 3 warning, 4 information, 5 detail.</summary>
        static void Log(int level, string text)
        {
            lock (logs)
            {
                logs.Add(new LogLine { Level = level, Text = text, Source = "core", At = DateTimeOffset.UtcNow.ToUnixTimeMilliseconds() });
                if (logs.Count > 500) logs.RemoveAt(0);
            }
        }

        static long Now() => DateTimeOffset.UtcNow.ToUnixTimeSeconds();

        static Reply Ok(object value) => new Reply { Body = Json(value) };

        static Reply Raw(string json) => new Reply { Body = Encoding.UTF8.GetBytes(json) };

        static byte[] Json(object value)
        {
            using (var ms = new MemoryStream())
            {
                new DataContractJsonSerializer(value.GetType(), Settings).WriteObject(ms, value);
                return ms.ToArray();
            }
        }

        static T Read<T>(byte[] json)
        {
            if (json.Length == 0) throw new Fail(400, "请求缺少内容");
            using (var ms = new MemoryStream(json))
                return (T)new DataContractJsonSerializer(typeof(T), Settings).ReadObject(ms);
        }
    }
}
