/*
 * Sends HTTP/1.1-style requests to a local core service over a named pipe for each user and maps
 * its JSON replies onto data-contract types. Every public call goes through SendAsync or
 * SendRawAsync. SendOnceAsync opens a fresh pipe, writes a request marked Connection: close, and
 * reads until the service closes its end. Body then separates headers from payload and undoes
 * chunked encoding, and Parse turns any non-200 status into a CoreException. When the pipe is
 * gone, SendRawAsync asks CoreProcess to revive the service and retries once, but only if the
 * request never reached it or was a GET.
 */
using System;
using System.IO;
using System.IO.Pipes;
using System.Runtime.InteropServices;
using System.Runtime.Serialization;
using System.Runtime.Serialization.Json;
using System.Security.Principal;
using System.Text;
using System.Threading.Tasks;
using Microsoft.Win32.SafeHandles;

namespace Calralio.Core
{
    /// <summary>
    /// Reply of GET /v1/support/open. The DataMember names are the JSON keys shared with the
    /// service, so renaming a C# field is harmless but changing a Name breaks the mapping.
    /// </summary>
    [DataContract]
    public class SupportOpen
    {
        [DataMember(Name = "url")]  public string Url;
        [DataMember(Name = "key")]  public string Key;
        [DataMember(Name = "hosts")] public string[] Hosts;
        [DataMember(Name = "pins")]  public string[] Pins;
    }

    [DataContract]
    public class Info
    {
        /// <summary>
        /// Keys missing from the reply leave fields at their defaults (null, false, 0), because no
        /// member is marked IsRequired.
        /// </summary>
        [DataMember(Name = "brand_color")] public string BrandColor;
        [DataMember(Name = "website")]     public string Website;
        [DataMember(Name = "privacy_url")] public string PrivacyUrl;
        [DataMember(Name = "deposit")]     public bool   Deposit;
        [DataMember(Name = "terms_url")]   public string TermsUrl;
        [DataMember(Name = "support_url")]  public string SupportUrl;
        [DataMember(Name = "support_key")]  public string SupportKey;
        [DataMember(Name = "support_hosts")] public string[] SupportHosts;
        [DataMember(Name = "support_pins")]  public string[] SupportPins;
        [DataMember(Name = "version_name")] public string VersionName;
        [DataMember(Name = "version_code")] public int    VersionCode;
        [DataMember(Name = "download_url")] public string DownloadUrl;
    }

    // What a guest needs before being able to register.
    [DataContract]
    public class GuestConfig
    {
        /// <summary>
        /// Filled from GET /v1/guest-config by GuestConfigAsync.
        /// </summary>
        [DataMember(Name = "tos_url")]        public string   TosUrl;
        [DataMember(Name = "email_verify")]   public bool     EmailVerify;
        [DataMember(Name = "invite_force")]   public bool     InviteForce;
        [DataMember(Name = "email_suffixes")] public string[] EmailSuffixes;
    }

    [DataContract]
    public class Traffic
    {
        /// <summary>
        /// Declared as long, so counts above int.MaxValue deserialize without overflow.
        /// </summary>
        [DataMember(Name = "up")]   public long Up;
        [DataMember(Name = "down")] public long Down;
    }

    /// <summary>
    /// One request shape shared by register, email-code, password reset and password change. Each
    /// caller sets only the members it needs. The unset ones still go out as JSON null, because
    /// EmitDefaultValue is left at its default of true.
    /// </summary>
    [DataContract]
    internal class Credentials
    {
        [DataMember(Name = "email")]       public string Email;
        [DataMember(Name = "password")]    public string Password;
        [DataMember(Name = "email_code")]  public string EmailCode;
        [DataMember(Name = "invite_code")] public string InviteCode;
        [DataMember(Name = "old")]         public string Old;
    }

    /// <summary>
    /// Read by Parse when the status is not 200. Calls whose success body is ignored also use it as
    /// their result type, so a 200 body the serializer rejects just becomes null.
    /// </summary>
    [DataContract]
    internal class ErrorBody
    {
        [DataMember(Name = "error")] public string Error;
        [DataMember(Name = "kind")]  public string Kind;
    }

    [DataContract]
    internal class LanCheckResult
    {
        /// <summary>
        /// CheckLanPortAsync treats a null reply, or Ok set to true, as a free port.
        /// </summary>
        [DataMember(Name = "ok")]    public bool   Ok;
        [DataMember(Name = "error")] public string Error;
    }

    /// <summary>
    /// Unlike Credentials, serializes only email and password, so the login JSON carries no null
    /// code fields.
    /// </summary>
    [DataContract]
    internal class LoginRequest
    {
        [DataMember(Name = "email")]    public string Email;
        [DataMember(Name = "password")] public string Password;
    }

    [DataContract]
    public sealed class SelectResult
    {
        /// <summary>
        /// SelectNodeAsync reads this and reports false when the reply is missing or unparsable.
        /// </summary>
        [DataMember(Name = "switched")] public bool Switched;
    }

    /// <summary>
    /// Shared body for /v1/prefs, /v1/select and /v1/connect. SetPrefsAsync leaves Tun false, and
    /// SelectNodeAsync leaves Mode null and Tun false. Those defaults are still written into the
    /// JSON.
    /// </summary>
    [DataContract]
    internal class ConnectRequest
    {
        [DataMember(Name = "node")] public string Node;
        [DataMember(Name = "mode")] public string Mode;
        [DataMember(Name = "tun")]  public bool   Tun;
    }

    /// <summary>A core failure with the kind the service reported.</summary>
    public class CoreException : Exception
    {
        /// <summary>
        /// Never null: the constructor maps a null kind to an empty string, so callers can compare
        /// Kind directly.
        /// </summary>
        public string Kind { get; }

        public CoreException(string message, string kind = "")
            : base(message)
        {
            Kind = kind ?? "";
        }
    }

    /// <summary>Talks to the core service over its named pipe, one connection per request.</summary>
    public class CoreClient
    {
        /// <summary>
        /// Built once from the tenant id and the current user's SID, so different users or tenants
        /// on one machine reach different pipes.
        /// </summary>
        private readonly string pipeName;
        /// <summary>
        /// Read once, when the class is first used: the string form of the current Windows user's
        /// security identifier.
        /// </summary>
        public static readonly string UserSid = WindowsIdentity.GetCurrent().User.Value;

        /// <summary>
        /// Win32 call that reports the process id of whoever owns the server end of a connected
        /// pipe. Only ServerPid uses it.
        /// </summary>
        [DllImport("kernel32.dll", SetLastError = true)]
        private static extern bool GetNamedPipeServerProcessId(SafePipeHandle pipe, out uint pid);

        public CoreClient(string tenantId)
        {
            // The fixed prefix, the tenant id and the SID are joined by hyphens. For example,
            // tenant t1 gives prefix, then t1, then the SID.
            pipeName = "calralio-core-" + tenantId + "-" + UserSid;
        }

        /// <summary>The client logo, or null when the panel has none.</summary>
        public async Task<byte[]> LogoAsync()
        {
            // Goes through SendRawAsync instead of SendAsync because the body is image bytes, not
            // JSON. A non-200 status or an empty body returns null rather than throwing.
            var resp = await SendRawAsync("GET", "/v1/logo", null).ConfigureAwait(false);
            int code;
            var body = Body(resp, out code);
            return code == 200 && body.Length != 0 ? body : null;
        }

        public Task<Hello> HelloAsync() { return SendAsync<Hello>("GET", "/v1/hello", null); }
        public Task<CoreStatus> StatusAsync() { return SendAsync<CoreStatus>("GET", "/v1/status", null); }
        public Task<NodeList> NodesAsync() { return SendAsync<NodeList>("GET", "/v1/nodes", null); }
        public Task<NodeList> UpdateNodesAsync() { return SendAsync<NodeList>("POST", "/v1/nodes/update", null); }
        public Task<Account> AccountAsync() { return SendAsync<Account>("GET", "/v1/account", null); }
        /// <summary>
        /// The cached=1 query is passed to the service as is. Route strips it when the path appears
        /// in log messages.
        /// </summary>
        public Task<Account> CachedAccountAsync() { return SendAsync<Account>("GET", "/v1/account?cached=1", null); }
        /// <summary>
        /// The reply is parsed as ErrorBody and dropped. Only a non-200 status matters, and Parse
        /// turns that into a CoreException.
        /// </summary>
        public Task LogoutAsync() { return SendAsync<ErrorBody>("POST", "/v1/logout", null); }
        public Task<CoreStatus> DisconnectAsync() { return SendAsync<CoreStatus>("POST", "/v1/disconnect", null); }
        public async Task QuitAsync()
        {
            // CoreProcess is notified before the request goes out, so the note is in place even if
            // the service exits before replying.
            CoreProcess.NoteQuit();
            // revive: false means a lost pipe ends in CoreException without restarting the
            // service. Parse still checks the status of any reply that does arrive.
            Parse<ErrorBody>(await SendRawAsync("POST", "/v1/quit", null, revive: false).ConfigureAwait(false));
        }

        public Task<Info> InfoAsync() { return SendAsync<Info>("GET", "/v1/info", null); }
        public Task<SupportOpen> SupportOpenAsync() { return SendAsync<SupportOpen>("GET", "/v1/support/open", null); }
        public Task<GuestConfig> GuestConfigAsync() { return SendAsync<GuestConfig>("GET", "/v1/guest-config", null); }
        public Task<Traffic> TrafficAsync() { return SendAsync<Traffic>("GET", "/v1/traffic", null); }
        public Task<UpdateInfo> UpdateAsync(bool refresh)
        {
            // refresh true appends ?refresh=1; false sends the bare path. The same pattern gives
            // ?again=1 for downloads.
            return SendAsync<UpdateInfo>("GET", "/v1/update" + (refresh ? "?refresh=1" : ""), null);
        }
        public Task<UpdateInfo> StartUpdateDownloadAsync(bool again)
        {
            return SendAsync<UpdateInfo>("POST", "/v1/update/download" + (again ? "?again=1" : ""), null);
        }
        public Task ResetSubscriptionAsync() { return SendAsync<ErrorBody>("POST", "/v1/subscription/reset", null); }
        public Task RegisterAsync(string email, string password, string emailCode, string inviteCode)
        {
            var c = new Credentials { Email = email, Password = password,
                EmailCode = emailCode, InviteCode = inviteCode };
            return SendAsync<ErrorBody>("POST", "/v1/register", Serialize(c));
        }

        public Task SendEmailCodeAsync(string email)
        {
            // Only Email is set; the other Credentials members are sent as null.
            return SendAsync<ErrorBody>("POST", "/v1/email-code", Serialize(new Credentials { Email = email }));
        }
        public Task ResetPasswordAsync(string email, string emailCode, string password)
        {
            var c = new Credentials { Email = email, EmailCode = emailCode, Password = password };
            return SendAsync<ErrorBody>("POST", "/v1/password/reset", Serialize(c));
        }
        public Task ChangePasswordAsync(string old, string password)
        {
            return SendAsync<ErrorBody>("POST", "/v1/password/change", Serialize(new Credentials { Old = old, Password = password }));
        }
        public Task TestLatencyAsync() { return SendAsync<ErrorBody>("POST", "/v1/latency", null); }
        public Task<LogList> LogsAsync() { return SendAsync<LogList>("GET", "/v1/logs", null); }
        public Task ClearLogsAsync() { return SendAsync<ErrorBody>("POST", "/v1/logs/clear", null); }
        public Task SetVerboseAsync(bool on) { return SendAsync<ErrorBody>("POST", "/v1/logs/verbose", Serialize(new VerboseRequest { On = on })); }

        // The whole log file as text, for troubleshooting reports.
        public async Task<string> ExportLogsAsync()
        {
            // Read raw and decoded as UTF-8 after Body has removed any chunked framing.
            var resp = await SendRawAsync("GET", "/v1/logs/export", null).ConfigureAwait(false);
            int code;
            var body = Body(resp, out code);
            if (code != 200) Parse<ErrorBody>(resp);   // throws the core's error
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>The response body, chunked encoding handled.</summary>
        private static byte[] Body(byte[] response, out int code)
        {
            // code stays 0 when the status line has no parsable second word.
            code = 0;
            int split = -1;
            // Finds the first CRLF CRLF, which ends the headers. The i + 3 bound keeps the
            // four-byte check inside the array, and a reply without that sequence throws.
            for (int i = 0; i + 3 < response.Length; i++)
            {
                if (response[i] == '\r' && response[i + 1] == '\n'
                    && response[i + 2] == '\r' && response[i + 3] == '\n')
                {
                    split = i;
                    break;
                }
            }
            if (split < 0) throw new CoreException("bad response from core");

            // Header bytes are decoded as ASCII, and head[0] is the status line. For example,
            // "HTTP/1.1 200 OK" split on spaces gives "200", so code is 200.
            var head = Encoding.ASCII.GetString(response, 0, split).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var parts = head[0].Split(' ');
            if (parts.Length > 1) int.TryParse(parts[1], out code);

            // Any Transfer-Encoding header mentioning chunked, in any letter case, switches to
            // chunk decoding. Content-Length is never consulted.
            bool chunked = false;
            foreach (var h in head)
            {
                if (h.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)
                    && h.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0)
                    chunked = true;
            }

            int start = split + 4;
            // Without chunking, the body is every byte after the blank line. That works because
            // the service closes the pipe once it has replied.
            if (!chunked)
            {
                var plain = new byte[response.Length - start];
                Array.Copy(response, start, plain, 0, plain.Length);
                return plain;
            }
            var body = new MemoryStream();
            // Each chunk is a hex size line, CRLF, the data, then CRLF. For
            // "5\r\nhello\r\n0\r\n\r\n", the first pass reads size 5, copies "hello" and skips its
            // trailing CRLF. The next pass reads 0 and stops. Extensions after ';' are dropped,
            // and a size that will not parse also ends the loop.
            while (start < response.Length)
            {
                int line = start;
                while (line + 1 < response.Length && !(response[line] == '\r' && response[line + 1] == '\n')) line++;
                var sizeLine = Encoding.ASCII.GetString(response, start, line - start).Split(new[] { ';' })[0].Trim();
                int size;
                if (!int.TryParse(sizeLine, System.Globalization.NumberStyles.HexNumber, null, out size) || size == 0) break;
                start = line + 2;
                // Math.Min clamps a chunk that claims more bytes than arrived, so a truncated
                // reply keeps what is present instead of throwing.
                body.Write(response, start, Math.Min(size, response.Length - start));
                start += size + 2;
            }
            return body.ToArray();
        }

        /// <summary>Null when the port is free, otherwise what is wrong with it.</summary>
        public async Task<string> CheckLanPortAsync(int port)
        {
            var r = await SendAsync<LanCheckResult>("GET", "/v1/lan/check?port=" + port, null).ConfigureAwait(false);
            // A refused port returns the service's error text passed through I18n.L.Core, or an
            // empty string when the service sent no error text.
            return r == null || r.Ok ? null : I18n.L.Core(r.Error ?? "");
        }

        public Task LoginAsync(string email, string password)
        {
            var body = Serialize(new LoginRequest { Email = email, Password = password });
            return SendAsync<ErrorBody>("POST", "/v1/login", body);
        }

        public Task<NodeList> SetPrefsAsync(string node, string mode)
        {
            // A null node becomes an empty string, so the JSON carries "" rather than null.
            var body = Serialize(new ConnectRequest { Node = node ?? "", Mode = mode });
            return SendAsync<NodeList>("POST", "/v1/prefs", body);
        }

        /// <summary>The core's answer: whether a running connection switched
        /// nodes without reconnecting.</summary>
        public async Task<bool> SelectNodeAsync(string node)
        {
            var body = Serialize(new ConnectRequest { Node = node ?? "" });
            var r = await SendAsync<SelectResult>("POST", "/v1/select", body).ConfigureAwait(false);
            // A null or unparsable reply counts as not switched.
            return r != null && r.Switched;
        }

        public Task<CoreStatus> ConnectAsync(string node, string mode, bool tun)
        {
            var body = Serialize(new ConnectRequest { Node = node ?? "", Mode = mode, Tun = tun });
            return SendAsync<CoreStatus>("POST", "/v1/connect", body);
        }

        /// <summary>
        /// Only checks whether a server end is listening. The connection closes at once and nothing
        /// is sent. A timeout or IOException gives false; other exception types are not caught
        /// here.
        /// </summary>
        public bool TryConnect(int timeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    return true;
                }
            }
            catch (TimeoutException) { return false; }
            catch (IOException) { return false; }
        }

        /// <summary>
        /// Connects with a 300 ms limit and returns 0 on any exception, or when the Win32 call
        /// reports failure. Otherwise it returns the pid of the process serving the pipe.
        /// </summary>
        public int ServerPid()
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut))
                {
                    pipe.Connect(300);
                    uint pid;
                    return GetNamedPipeServerProcessId(pipe.SafePipeHandle, out pid) ? (int)pid : 0;
                }
            }
            catch (Exception) { return 0; }
        }

        /// <summary>
        /// Writes the data contract as JSON and returns it as a UTF-8 string. SendOnceAsync turns
        /// it back into UTF-8 bytes for the wire.
        /// </summary>
        private static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var ms = new MemoryStream())
            {
                serializer.WriteObject(ms, value);
                return Encoding.UTF8.GetString(ms.ToArray());
            }
        }

        /// <summary>
        /// Every typed call comes through here: first the raw exchange with revive-and-retry, then
        /// Parse. Parse throws on non-200 and returns null for a body the serializer rejects.
        /// </summary>
        private async Task<T> SendAsync<T>(string method, string path, string body) where T : class
        {
            var resp = await SendRawAsync(method, path, body).ConfigureAwait(false);
            return Parse<T>(resp);
        }

        // The pipe can vanish: the service exits after a fatal startup failure
        // (nothing left to manage) and can be killed by security software.
        // Revive once and retry instead of failing every later call.
        private sealed class CoreGoneException : Exception
        {
            /// <summary>
            /// False when the failure happened while connecting, so the service never saw the
            /// request. True once writing has begun, because the service may already have acted on
            /// it.
            /// </summary>
            public bool Sent { get; }
            public CoreGoneException(string message, bool sent) : base(message) { Sent = sent; }
        }

        /// <summary>
        /// Static, so the once-a-minute limit holds across all CoreClient instances.
        /// DateTime.UtcNow does not jump at daylight-saving changes.
        /// </summary>
        private static DateTime lastGoneLog = DateTime.MinValue;

        private async Task<byte[]> SendRawAsync(string method, string path, string body, bool revive = true)
        {
            try
            {
                return await SendOnceAsync(method, path, body).ConfigureAwait(false);
            }
            catch (CoreGoneException e)
            {
                // When the core keeps dying, log at most once a minute.
                if (!CoreProcess.KeepsDying || DateTime.UtcNow - lastGoneLog > TimeSpan.FromMinutes(1))
                {
                    // Outside the KeepsDying state every loss is logged. Starting from MinValue
                    // means the first loss is always logged.
                    GuiLog.Warn(e.Message);
                    lastGoneLog = DateTime.UtcNow;
                }
                // A request that reached the core may have run: retrying it
                // would log out twice or connect twice. Reads are safe.
                bool safe = revive && (!e.Sent || method == "GET");
                // Revive is tried only for safe requests, and no retry happens if ReviveAsync
                // returns false. For example, a POST /v1/connect that lost the pipe after writing
                // has Sent true and is not retried. A POST that failed to connect is retried.
                if (safe) safe = await CoreProcess.ReviveAsync(this).ConfigureAwait(false);
                if (safe)
                {
                    try
                    {
                        // The retry calls SendOnceAsync directly, not SendRawAsync, so a second
                        // loss cannot trigger another revive. That loss is logged and falls
                        // through to the exception below.
                        var retried = await SendOnceAsync(method, path, body).ConfigureAwait(false);
                        GuiLog.Info("重新启动核心后请求成功（" + method + " " + Route(path) + "）");
                        return retried;
                    }
                    catch (CoreGoneException e2)
                    {
                        GuiLog.Warn(e2.Message);
                    }
                }
                // The message depends on CoreProcess state, checked in this order: missing core
                // file, repeated deaths with a crash, repeated deaths, then a generic message. The
                // pipe-loss details reach only the log, and Kind is left empty.
                throw new CoreException(
                    CoreProcess.CoreFileMissing
                        ? I18n.L.T("找不到核心文件，可能被安全软件删除或隔离了。请把本软件加入安全软件的信任列表，然后重新安装")
                    : CoreProcess.KeepsDying && CoreProcess.LastExitCrashed
                        ? CoreProcess.CrashAdvice
                    : CoreProcess.KeepsDying
                        ? I18n.L.T("核心多次被意外结束，可能被安全软件拦截了。请把本软件加入安全软件的信任列表，然后重新打开；还不行请点「复制错误信息」发给客服")
                        : I18n.L.T("无法连接核心，请重新打开程序"));
            }
        }

        private static string Route(string path)
        {
            // Drops the query string, so "/v1/update?refresh=1" becomes "/v1/update" in log lines.
            var q = path.IndexOf('?');
            return q < 0 ? path : path.Substring(0, q);
        }

        private async Task<byte[]> SendOnceAsync(string method, string path, string body)
        {
            // A null body is sent as zero bytes with Content-Length: 0.
            var payload = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            var what = method + " " + Route(path);
            // A new pipe is opened for each request. The using block disposes it on every path,
            // including the throws below.
            using (var pipe = new NamedPipeClientStream(".", pipeName, PipeDirection.InOut, PipeOptions.Asynchronous))
            {
            try
            {
                // Connect is synchronous, so it runs on the thread pool to keep the caller's
                // thread free. It waits at most 3000 ms, and any failure here means the request
                // was never sent.
                await Task.Run(() => pipe.Connect(3000)).ConfigureAwait(false);
            }
            catch (Exception e)
            {
                // Never reached the core, so it is safe to retry.
                throw new CoreGoneException("连不上核心（" + what + "）：" + e.GetType().Name + "：" + e.Message, false);
            }
            // Declared outside the try so its length can go into the error message when reading
            // breaks partway.
            var buffer = new MemoryStream();
            try
            {
                // The request is written by hand in HTTP/1.1 form. Connection: close asks the
                // service to end the stream after replying, which is what lets CopyToAsync finish.
                // Content-Length counts UTF-8 bytes, not characters: a body holding "é" has length
                // 2. The header is ASCII-encoded, and callers keep query values ASCII by passing
                // them through Uri.EscapeDataString.
                byte[] header = Encoding.ASCII.GetBytes(method + " " + path + " HTTP/1.1\r\n"
                    + "Host: core\r\nConnection: close\r\n"
                    + "Content-Language: " + I18n.L.Locale + "\r\n"
                    + "Content-Type: application/json\r\n"
                    + "Content-Length: " + payload.Length + "\r\n\r\n");
                await pipe.WriteAsync(header, 0, header.Length).ConfigureAwait(false);
                await pipe.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);

                // Reads until the service closes its end of the pipe.
                await pipe.CopyToAsync(buffer).ConfigureAwait(false);
            }
            catch (IOException e)
            {
                // The request may already have run in the core.
                throw new CoreGoneException("与核心的通信中断（" + what + "，已收到 "
                    + buffer.Length + " 字节）：" + e.Message, true);
            }
            // The pipe closed cleanly with no bytes after the request was written. Sent is
            // therefore true, and only a GET will be retried.
            if (buffer.Length == 0)
            {
                throw new CoreGoneException("核心没有回复就断开了（" + what + "）", true);
            }
            return buffer.ToArray();
            }
        }

        private static T Parse<T>(byte[] response) where T : class
        {
            int code;
            var body = Body(response, out code);
            if (code != 200)
            {
                // For example, status 403 with {"error":"x","kind":"auth"} throws with Kind
                // "auth". A 500 with no JSON throws "core returned 500" with Kind empty, and a
                // reply with no parsable status reports code 0.
                var err = Deserialize<ErrorBody>(body);
                throw new CoreException(err != null && err.Error != null ? I18n.L.Core(err.Error)
                                                                         : "core returned " + code,
                                        err != null ? err.Kind : null);
            }
            return Deserialize<T>(body);
        }

        private static T Deserialize<T>(byte[] json) where T : class
        {
            try
            {
                // UseSimpleDictionaryFormat accepts dictionaries as plain JSON objects. Only
                // SerializationException becomes null; other exceptions propagate to the caller.
                var serializer = new DataContractJsonSerializer(typeof(T),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var ms = new MemoryStream(json))
                {
                    return (T)serializer.ReadObject(ms);
                }
            }
            catch (SerializationException)
            {
                return null;
            }
        }

        // shop
        public Task<StorePlan[]>    PlansAsync()          { return SendAsync<StorePlan[]>   ("GET", "/v1/shop/plans", null); }
        public Task<StorePlan[]>    CachedPlansAsync()    { return SendAsync<StorePlan[]>   ("GET", "/v1/shop/plans?cached=1", null); }
        public Task<PayMethod[]>    PaymentMethodsAsync() { return SendAsync<PayMethod[]>   ("GET", "/v1/shop/payment-methods", null); }
        public Task<PayMethod[]>    CachedPaymentMethodsAsync() { return SendAsync<PayMethod[]>("GET", "/v1/shop/payment-methods?cached=1", null); }
        public Task<Coupon>         CheckCouponAsync(string code, long planId)
        { return SendAsync<Coupon>("POST", "/v1/shop/coupon", Serialize(new CouponRequest { Code = code, PlanId = planId })); }
        /// <summary>
        /// The body is built by concatenation instead of Serialize. For example, 1500 gives
        /// {"amount":1500}.
        /// </summary>
        public Task<OrderResult>    DepositAsync(long cents) { return SendAsync<OrderResult>("POST", "/v1/shop/deposit", "{\"amount\":" + cents + "}"); }
        public Task<OrderResult>    PlaceOrderAsync(long planId, string period, string coupon)
        { return SendAsync<OrderResult>("POST", "/v1/shop/order", Serialize(new OrderRequest { PlanId = planId, Period = period, Coupon = coupon ?? "" })); }

        // orders and invite
        public Task<Order[]>        OrdersAsync()                { return SendAsync<Order[]>      ("GET", "/v1/orders", null); }
        public Task<Order[]>        CachedOrdersAsync()          { return SendAsync<Order[]>      ("GET", "/v1/orders?cached=1", null); }
        /// <summary>
        /// tradeNo is escaped for the query string, and Uri.EscapeDataString throws
        /// ArgumentNullException if it is null.
        /// </summary>
        public Task<Order>          OrderAsync(string tradeNo)   { return SendAsync<Order>        ("GET", "/v1/orders/detail?trade_no=" + Uri.EscapeDataString(tradeNo), null); }
        public Task<OrderStatus>    OrderStatusAsync(string tradeNo) { return SendAsync<OrderStatus>("GET", "/v1/orders/status?trade_no=" + Uri.EscapeDataString(tradeNo), null); }
        public Task                 CancelOrderAsync(string tradeNo) { return SendAsync<ErrorBody>("POST", "/v1/orders/cancel", Serialize(new TradeRequest { TradeNo = tradeNo })); }
        public Task<CheckoutResult> CheckoutAsync(string tradeNo, long method)
        { return SendAsync<CheckoutResult>("POST", "/v1/orders/checkout", Serialize(new TradeRequest { TradeNo = tradeNo, Method = method })); }

        /// <summary>
        /// Gift checks use POST, so a pipe loss after sending is not retried even though the check
        /// only reads.
        /// </summary>
        public Task<GiftPreview>    GiftCheckAsync(string code)  { return SendAsync<GiftPreview>  ("POST", "/v1/gift/check",  Serialize(new CodeRequest { Code = code })); }
        public Task<GiftResult>     GiftRedeemAsync(string code) { return SendAsync<GiftResult>   ("POST", "/v1/gift/redeem", Serialize(new CodeRequest { Code = code })); }

        public Task<InviteInfo>     InviteAsync()                { return SendAsync<InviteInfo>   ("GET",  "/v1/invite", null); }
        public Task<InviteInfo>     CachedInviteAsync()          { return SendAsync<InviteInfo>   ("GET",  "/v1/invite?cached=1", null); }
        public Task                 CreateInviteCodeAsync()      { return SendAsync<ErrorBody>    ("POST", "/v1/invite/code", null); }
        public Task                 TransferAsync(long cents)    { return SendAsync<ErrorBody>    ("POST", "/v1/invite/transfer", Serialize(new AmountRequest { Amount = cents })); }
        public Task                 WithdrawAsync(string method, string account)
        { return SendAsync<ErrorBody>("POST", "/v1/invite/withdraw", Serialize(new WithdrawRequest { Method = method, Account = account })); }

        // traffic, connections, notices, tickets
        public Task<DayTraffic[]>   TrafficLogAsync()            { return SendAsync<DayTraffic[]>("GET", "/v1/traffic-log", null); }
        public Task<DayTraffic[]>   CachedTrafficLogAsync()      { return SendAsync<DayTraffic[]>("GET", "/v1/traffic-log?cached=1", null); }
        public Task<ConnItem[]>     ConnectionsAsync()           { return SendAsync<ConnItem[]>  ("GET", "/v1/connections", null); }
        /// <summary>
        /// A null id is sent as an empty string.
        /// </summary>
        public Task                 CloseConnectionAsync(string id) { return SendAsync<ErrorBody> ("POST", "/v1/connections/close", Serialize(new ConnRequest { Id = id ?? "" })); }
        public Task<Notice[]>       NoticesAsync()               { return SendAsync<Notice[]>    ("GET", "/v1/notices", null); }
        public Task<Notice[]>       CachedNoticesAsync()         { return SendAsync<Notice[]>    ("GET", "/v1/notices?cached=1", null); }
        public Task<Ticket[]>       TicketsAsync()               { return SendAsync<Ticket[]>    ("GET", "/v1/tickets", null); }
        public Task<Ticket[]>       CachedTicketsAsync()         { return SendAsync<Ticket[]>    ("GET", "/v1/tickets?cached=1", null); }
        /// <summary>
        /// Fetches one ticket with POST and a JSON id. As with other POSTs, a pipe loss after
        /// sending is not retried.
        /// </summary>
        public Task<Ticket>         TicketAsync(long id)         { return SendAsync<Ticket>      ("POST", "/v1/tickets/get", Serialize(new IdRequest { Id = id })); }
        public Task                 CreateTicketAsync(string subject, long level, string message)
        { return SendAsync<ErrorBody>("POST", "/v1/tickets/create",
            Serialize(new TicketCreate { Subject = subject, Level = level, Message = message })); }
        public Task                 ReplyTicketAsync(long id, string message)
        { return SendAsync<ErrorBody>("POST", "/v1/tickets/reply", Serialize(new TicketReply { Id = id, Message = message })); }
        public Task                 CloseTicketAsync(long id) { return SendAsync<ErrorBody>("POST", "/v1/tickets/close", Serialize(new IdRequest { Id = id })); }

        // advanced
        public Task<AdvancedState>  AdvancedAsync()              { return SendAsync<AdvancedState>("GET", "/v1/advanced", null); }
        public Task                 SaveAdvancedAsync(AdvancedSettings s)
        { return SendAsync<ErrorBody>("POST", "/v1/advanced", Serialize(s)); }
        public Task<RulesInfo>      RulesAsync()                 { return SendAsync<RulesInfo>   ("GET", "/v1/rules", null); }
    }

    [DataContract]
    internal class TenantId
    {
        /// <summary>
        /// Holds a single tenant_id key.
        /// </summary>
        [DataMember(Name = "tenant_id")] public string Value;
    }
}
