using System;
using System.IO;
using System.Linq;
using System.Runtime.Serialization.Json;
using System.Text;
using System.Threading.Tasks;
using System.IO.Pipes;
using System.Security.Principal;

namespace Calralio.Core
{
    /// <summary>A stable pipe per core. The name includes the Windows user's SID,
    /// as pipes are shared machine-wide and would otherwise collide between
    /// accounts.</summary>
    public class CoreClient
    {
        public static readonly string UserSid =
            WindowsIdentity.GetCurrent().User.Value;

        private readonly string pipeName;

        public CoreClient(string tenantId)
        {
            pipeName = "calralio-core-" + tenantId + "-" + UserSid;
        }

        public async Task<byte[]> LogoAsync()
        {
            int status;
            var body = Body(await SendRawAsync("GET", "/v1/logo").ConfigureAwait(false), out status);
            return status == 200 && body.Length != 0 ? body : null;
        }
        public Task<Hello> HelloAsync() => SendAsync<Hello>("GET", "/v1/hello");
        public Task<CoreStatus> StatusAsync() => SendAsync<CoreStatus>("GET", "/v1/status");
        public Task<NodeList> NodesAsync() => SendAsync<NodeList>("GET", "/v1/nodes");
        public Task<NodeList> UpdateNodesAsync() => SendAsync<NodeList>("POST", "/v1/nodes/update");
        public Task<Account> AccountAsync() => SendAsync<Account>("GET", "/v1/account");
        public Task<Account> CachedAccountAsync() => SendAsync<Account>("GET", "/v1/account?cached=1");
        public Task LogoutAsync() => SendAsync<ErrorBody>("POST", "/v1/logout");
        public Task<CoreStatus> DisconnectAsync() => SendAsync<CoreStatus>("POST", "/v1/disconnect");
        public Task QuitAsync() => SendAsync<ErrorBody>("POST", "/v1/quit");
        public Task<Info> InfoAsync() => SendAsync<Info>("GET", "/v1/info");
        public Task<GuestConfig> GuestConfigAsync() => SendAsync<GuestConfig>("GET", "/v1/guest-config");
        public Task<Traffic> TrafficAsync() => SendAsync<Traffic>("GET", "/v1/traffic");
        public Task<UpdateInfo> UpdateAsync(bool refresh)
            => SendAsync<UpdateInfo>("GET", "/v1/update" + (refresh ? "?refresh=1" : ""));
        public Task<UpdateInfo> StartUpdateDownloadAsync(bool again)
            => SendAsync<UpdateInfo>("POST", "/v1/update/download" + (again ? "?again=1" : ""));
        public Task ResetSubscriptionAsync() => SendAsync<ErrorBody>("POST", "/v1/subscription/reset");

        public Task RegisterAsync(string email, string password, string emailCode, string inviteCode)
            => SendAsync<ErrorBody>("POST", "/v1/register", Serialize(new Credentials
            {
                Email = email, Password = password, EmailCode = emailCode, InviteCode = inviteCode,
            }));
        public Task SendEmailCodeAsync(string email)
            => SendAsync<ErrorBody>("POST", "/v1/email-code", Serialize(new Credentials { Email = email }));
        public Task ResetPasswordAsync(string email, string emailCode, string password)
            => SendAsync<ErrorBody>("POST", "/v1/password/reset", Serialize(new Credentials
            {
                Email = email, EmailCode = emailCode, Password = password,
            }));
        public Task ChangePasswordAsync(string old, string password)
            => SendAsync<ErrorBody>("POST", "/v1/password/change", Serialize(new Credentials
            {
                Old = old, Password = password,
            }));
        public Task TestLatencyAsync() => SendAsync<ErrorBody>("POST", "/v1/latency");
        public Task<LogList> LogsAsync() => SendAsync<LogList>("GET", "/v1/logs");
        public Task ClearLogsAsync() => SendAsync<ErrorBody>("POST", "/v1/logs/clear");
        public Task SetVerboseAsync(bool on)
            => SendAsync<ErrorBody>("POST", "/v1/logs/verbose", Serialize(new VerboseRequest { On = on }));
        public async Task<string> ExportLogsAsync()
        {
            int status;
            var body = Body(await SendRawAsync("GET", "/v1/logs/export").ConfigureAwait(false), out status);
            return Encoding.UTF8.GetString(body);
        }

        /// <summary>Splits an HTTP/1.1 response read off the pipe into its JSON body,
        /// un-chunking it when the core used chunked transfer.</summary>
        private static byte[] Body(byte[] response, out int code)
        {
            code = 0;
            var head = -1;
            for (var i = 0; i + 3 < response.Length; i++)
            {
                if (response[i] == '\r' && response[i + 1] == '\n'
                    && response[i + 2] == '\r' && response[i + 3] == '\n')
                {
                    head = i;
                    break;
                }
            }
            if (head < 0) throw new CoreException("bad response from core");
            var lines = Encoding.ASCII.GetString(response, 0, head).Split(new[] { "\r\n" }, StringSplitOptions.None);
            var parts = lines[0].Split(' ');
            if (parts.Length > 1) int.TryParse(parts[1], out code);
            var chunked = false;
            foreach (var line in lines)
                if (line.StartsWith("Transfer-Encoding:", StringComparison.OrdinalIgnoreCase)
                    && line.IndexOf("chunked", StringComparison.OrdinalIgnoreCase) >= 0) chunked = true;
            var pos = head + 4;
            if (!chunked)
            {
                var raw = new byte[response.Length - pos];
                Array.Copy(response, pos, raw, 0, raw.Length);
                return raw;
            }
            var output = new MemoryStream();
            while (pos < response.Length)
            {
                var lineEnd = pos;
                while (lineEnd + 1 < response.Length
                    && (response[lineEnd] != '\r' || response[lineEnd + 1] != '\n')) lineEnd++;
                int size;
                if (!int.TryParse(Encoding.ASCII.GetString(response, pos, lineEnd - pos).Split(';')[0].Trim(),
                        System.Globalization.NumberStyles.HexNumber, null, out size) || size == 0) break;
                pos = lineEnd + 2;
                output.Write(response, pos, Math.Min(size, response.Length - pos));
                pos += size + 2;
            }
            return output.ToArray();
        }

        /// <summary>Returns a localized reason the port cannot be used, or <c>null</c>
        /// when it is free.</summary>
        public async Task<string> CheckLanPortAsync(int port)
        {
            var r = await SendAsync<LanCheckResult>("GET",
                "/v1/lan/check?port=" + port).ConfigureAwait(false);
            return r == null || r.Ok ? null : Calralio.I18n.L.Core(r.Error ?? "");
        }
        public Task LoginAsync(string email, string password)
            => SendAsync<ErrorBody>("POST", "/v1/login", Serialize(new LoginRequest
            {
                Email = email, Password = password,
            }));
        public Task<NodeList> SetPrefsAsync(string node, string mode)
            => SendAsync<NodeList>("POST", "/v1/prefs", Serialize(new ConnectRequest { Node = node ?? "", Mode = mode }));
        /// <summary>Picks the node to use next and returns whether the core switched
        /// to it.</summary>
        public async Task<bool> SelectNodeAsync(string node)
        {
            var result = await SendAsync<SelectResult>("POST", "/v1/select",
                Serialize(new ConnectRequest { Node = node ?? "" })).ConfigureAwait(false);
            return result != null && result.Switched;
        }

        public Task<CoreStatus> ConnectAsync(string node, string mode, bool tun)
            => SendAsync<CoreStatus>("POST", "/v1/connect", Serialize(new ConnectRequest
            {
                Node = node ?? "", Mode = mode, Tun = tun,
            }));

        /// <summary>Checks whether the core accepts a pipe connection within the
        /// timeout. A successful connection is closed at once.</summary>
        public bool TryConnect(int timeoutMs)
        {
            try
            {
                using (var pipe = new NamedPipeClientStream(".", pipeName,
                    PipeDirection.InOut))
                {
                    pipe.Connect(timeoutMs);
                    return true;
                }
            }
            catch (TimeoutException)
            {
                return false;
            }
            catch (IOException)
            {
                return false;
            }
        }

        private static string Serialize<T>(T value)
        {
            var serializer = new DataContractJsonSerializer(typeof(T));
            using (var stream = new MemoryStream())
            {
                serializer.WriteObject(stream, value);
                return Encoding.UTF8.GetString(stream.ToArray());
            }
        }

        private async Task<T> SendAsync<T>(string method, string path, string body = null) where T : class
            => Parse<T>(await SendRawAsync(method, path, body).ConfigureAwait(false));

        /// <summary>Writes one HTTP/1.1 request to the core and returns the response
        /// bytes, which the caller parses or passes on (the logo is an image, not
        /// JSON). Connection: close ends the response at end of stream.</summary>
        private async Task<byte[]> SendRawAsync(string method, string path, string body = null)
        {
            var payload = body == null ? new byte[0] : Encoding.UTF8.GetBytes(body);
            using (var pipe = new NamedPipeClientStream(".", pipeName,
                PipeDirection.InOut, PipeOptions.Asynchronous))
            {
                try
                {
                    await Task.Run(() => pipe.Connect(3000)).ConfigureAwait(false);
                }
                catch (Exception)
                {
                    throw new CoreException(Calralio.I18n.L.T("无法连接核心，请重新打开程序"));
                }

                var head = Encoding.ASCII.GetBytes(
                    method + " " + path + " HTTP/1.1\r\n"
                    + "Host: core\r\n"
                    + "Connection: close\r\n"
                    // The core renders its error messages in the panel's own language.
                    + "Content-Language: " + Calralio.I18n.L.Panel + "\r\n"
                    + "Content-Type: application/json\r\n"
                    + "Content-Length: " + payload.Length + "\r\n\r\n");
                await pipe.WriteAsync(head, 0, head.Length).ConfigureAwait(false);
                await pipe.WriteAsync(payload, 0, payload.Length).ConfigureAwait(false);
                await pipe.FlushAsync().ConfigureAwait(false);
                var buffer = new MemoryStream();
                await pipe.CopyToAsync(buffer).ConfigureAwait(false);
                return buffer.ToArray();
            }
        }

        private static T Parse<T>(byte[] response) where T : class
        {
            int code;
            var body = Body(response, out code);
            if (code != 200)
            {
                var error = Deserialize<ErrorBody>(body);
                throw new CoreException(
                    error != null && error.Error != null
                        ? Calralio.I18n.L.Core(error.Error) : "core returned " + code,
                    error != null ? error.Kind : null);
            }
            return Deserialize<T>(body);
        }

        private static T Deserialize<T>(byte[] json) where T : class
        {
            try
            {
                var serializer = new DataContractJsonSerializer(typeof(T),
                    new DataContractJsonSerializerSettings { UseSimpleDictionaryFormat = true });
                using (var stream = new MemoryStream(json))
                    return (T)serializer.ReadObject(stream);
            }
            catch (System.Runtime.Serialization.SerializationException)
            {
                return null;
            }
        }

        public Task<StorePlan[]> PlansAsync() => SendAsync<StorePlan[]>("GET", "/v1/shop/plans");
        public Task<StorePlan[]> CachedPlansAsync() => SendAsync<StorePlan[]>("GET", "/v1/shop/plans?cached=1");
        public Task<PayMethod[]> PaymentMethodsAsync() => SendAsync<PayMethod[]>("GET", "/v1/shop/payment-methods");
        public Task<PayMethod[]> CachedPaymentMethodsAsync() => SendAsync<PayMethod[]>("GET", "/v1/shop/payment-methods?cached=1");

        public Task<Coupon> CheckCouponAsync(string code, long planId)
            => SendAsync<Coupon>("POST", "/v1/shop/coupon", Serialize(new CouponRequest
            {
                Code = code, PlanId = planId,
            }));
        public Task<OrderResult> DepositAsync(long cents)
            => SendAsync<OrderResult>("POST", "/v1/shop/deposit", "{\"amount\":" + cents + "}");
        public Task<OrderResult> PlaceOrderAsync(long planId, string period, string coupon)
            => SendAsync<OrderResult>("POST", "/v1/shop/order", Serialize(new OrderRequest
            {
                PlanId = planId, Period = period, Coupon = coupon ?? "",
            }));
        public Task<Order[]> OrdersAsync() => SendAsync<Order[]>("GET", "/v1/orders");
        public Task<Order[]> CachedOrdersAsync() => SendAsync<Order[]>("GET", "/v1/orders?cached=1");
        public Task<Order> OrderAsync(string tradeNo)
            => SendAsync<Order>("GET", "/v1/orders/detail?trade_no=" + Uri.EscapeDataString(tradeNo));
        public Task<OrderStatus> OrderStatusAsync(string tradeNo)
            => SendAsync<OrderStatus>("GET", "/v1/orders/status?trade_no=" + Uri.EscapeDataString(tradeNo));
        public Task CancelOrderAsync(string tradeNo)
            => SendAsync<ErrorBody>("POST", "/v1/orders/cancel", Serialize(new TradeRequest { TradeNo = tradeNo }));
        public Task<CheckoutResult> CheckoutAsync(string tradeNo, long method)
            => SendAsync<CheckoutResult>("POST", "/v1/orders/checkout", Serialize(new TradeRequest
            {
                TradeNo = tradeNo, Method = method,
            }));
        public Task<GiftPreview> GiftCheckAsync(string code)
            => SendAsync<GiftPreview>("POST", "/v1/gift/check", Serialize(new CodeRequest { Code = code }));
        public Task<GiftResult> GiftRedeemAsync(string code)
            => SendAsync<GiftResult>("POST", "/v1/gift/redeem", Serialize(new CodeRequest { Code = code }));

        public Task<InviteInfo> InviteAsync() => SendAsync<InviteInfo>("GET", "/v1/invite");
        public Task<InviteInfo> CachedInviteAsync() => SendAsync<InviteInfo>("GET", "/v1/invite?cached=1");
        public Task CreateInviteCodeAsync() => SendAsync<ErrorBody>("POST", "/v1/invite/code");
        public Task TransferAsync(long cents)
            => SendAsync<ErrorBody>("POST", "/v1/invite/transfer", Serialize(new AmountRequest { Amount = cents }));
        public Task WithdrawAsync(string method, string account)
            => SendAsync<ErrorBody>("POST", "/v1/invite/withdraw", Serialize(new WithdrawRequest
            {
                Method = method, Account = account,
            }));
        public Task<DayTraffic[]> TrafficLogAsync() => SendAsync<DayTraffic[]>("GET", "/v1/traffic-log");
        public Task<DayTraffic[]> CachedTrafficLogAsync() => SendAsync<DayTraffic[]>("GET", "/v1/traffic-log?cached=1");
        public Task<ConnItem[]> ConnectionsAsync() => SendAsync<ConnItem[]>("GET", "/v1/connections");
        public Task CloseConnectionAsync(string id)
            => SendAsync<ErrorBody>("POST", "/v1/connections/close", Serialize(new ConnRequest { Id = id ?? "" }));

        public Task<Notice[]> NoticesAsync() => SendAsync<Notice[]>("GET", "/v1/notices");
        public Task<Notice[]> CachedNoticesAsync() => SendAsync<Notice[]>("GET", "/v1/notices?cached=1");
        public Task<Ticket[]> TicketsAsync() => SendAsync<Ticket[]>("GET", "/v1/tickets");
        public Task<Ticket[]> CachedTicketsAsync() => SendAsync<Ticket[]>("GET", "/v1/tickets?cached=1");
        public Task<Ticket> TicketAsync(long id)
            => SendAsync<Ticket>("POST", "/v1/tickets/get", Serialize(new IdRequest { Id = id }));
        public Task CreateTicketAsync(string subject, long level, string message)
            => SendAsync<ErrorBody>("POST", "/v1/tickets/create", Serialize(new TicketCreate
            {
                Subject = subject, Level = level, Message = message,
            }));
        public Task ReplyTicketAsync(long id, string message)
            => SendAsync<ErrorBody>("POST", "/v1/tickets/reply", Serialize(new TicketReply
            {
                Id = id, Message = message,
            }));
        public Task CloseTicketAsync(long id)
            => SendAsync<ErrorBody>("POST", "/v1/tickets/close", Serialize(new IdRequest { Id = id }));

        public Task<AdvancedState> AdvancedAsync() => SendAsync<AdvancedState>("GET", "/v1/advanced");
        public Task SaveAdvancedAsync(AdvancedSettings s) => SendAsync<ErrorBody>("POST", "/v1/advanced", Serialize(s));

        public Task<RulesInfo> RulesAsync() => SendAsync<RulesInfo>("GET", "/v1/rules");
    }
}
