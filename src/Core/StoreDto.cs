using System.Runtime.Serialization;

namespace Calralio.Core
{
    #region 商城

    [DataContract]
    public class PlanPeriod
    {
        [DataMember(Name = "key")] public string Key;
        [DataMember(Name = "label")] public string Label;
        [DataMember(Name = "amount")] public long Amount;
    }

    [DataContract]
    public class StorePlan
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "features")] public string[] Features;
        [DataMember(Name = "content")] public string Content;
        [DataMember(Name = "traffic_gb")] public long TrafficGb;
        [DataMember(Name = "devices")] public long Devices;
        [DataMember(Name = "periods")] public PlanPeriod[] Periods;
        [DataMember(Name = "renew")] public bool Renew;      // 能续费
        [DataMember(Name = "current")] public bool Current;  // 用户手上就是这个套餐
        [DataMember(Name = "reset_method")] public long ResetMethod;
        [DataMember(Name = "sold_out")] public bool SoldOut;
    }

    [DataContract]
    public class PayMethod
    {
        [DataMember(Name = "id")] public long Id;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "fee_percent")] public double FeePercent;
        [DataMember(Name = "fee_fixed")] public long FeeFixed;
    }

    [DataContract]
    public class Coupon
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "type")] public long Type;
        [DataMember(Name = "value")] public long Value;
    }

    // 下单两步：先建出订单号，再按支付方式请求结账
    [DataContract]
    public class OrderResult
    {
        [DataMember(Name = "trade_no")] public string TradeNo;
        [DataMember(Name = "reset_direct")] public bool ResetDirect;
        [DataMember(Name = "new_expired_at")] public long NewExpiredAt;
    }

    [DataContract]
    public class Order
    {
        [DataMember(Name = "trade_no")] public string TradeNo;
        [DataMember(Name = "plan_name")] public string PlanName;
        [DataMember(Name = "period")] public string Period;
        [DataMember(Name = "period_label")] public string PeriodLabel;
        [DataMember(Name = "total")] public long Total;
        [DataMember(Name = "discount")] public long Discount;      // 优惠码折扣
        [DataMember(Name = "balance")] public long Balance;        // 用账户余额抵掉的部分
        [DataMember(Name = "surplus")] public long Surplus;        // 旧套餐折抵掉的部分
        [DataMember(Name = "handling")] public long Handling;      // 网关收的手续费
        [DataMember(Name = "refund")] public long Refund;
        [DataMember(Name = "status")] public long Status;
        [DataMember(Name = "created_at")] public long CreatedAt;
        [DataMember(Name = "bonus")] public long Bonus;
        [DataMember(Name = "get_amount")] public long GetAmount;

        public string Title
        {
            get { return PlanName + (string.IsNullOrEmpty(PeriodLabel) || Period == "deposit" ? "" : " · " + I18n.L.T(PeriodLabel)); }
        }
        public bool Pending { get { return Status == 0; } }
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

    // 礼物码领取预览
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

    [DataContract]
    public class GiftPreview
    {
        [DataMember(Name = "supported")] public bool Supported;
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "description")] public string Description;
        [DataMember(Name = "type_name")] public string TypeName;
        [DataMember(Name = "mystery")] public bool Mystery;
        [DataMember(Name = "expires_at")] public long ExpiresAt;
        [DataMember(Name = "rewards")] public GiftRewards Rewards;
        [DataMember(Name = "can_redeem")] public bool CanRedeem;
        [DataMember(Name = "reason")] public string Reason;
    }

    [DataContract]
    public class GiftResult
    {
        [DataMember(Name = "name")] public string Name;
        [DataMember(Name = "rewards")] public GiftRewards Rewards;
        [DataMember(Name = "message")] public string Message;
    }

    [DataContract]
    public class CommissionLog
    {
        [DataMember(Name = "order_amount")] public long OrderAmount;
        [DataMember(Name = "get_amount")] public long GetAmount;
        [DataMember(Name = "created_at")] public long CreatedAt;
    }

    [DataContract]
    public class InviteInfo
    {
        [DataMember(Name = "code")] public string Code;
        [DataMember(Name = "link")] public string Link;
        [DataMember(Name = "registered")] public long Registered;
        [DataMember(Name = "valid")] public long Valid;
        [DataMember(Name = "pending")] public long Pending;
        [DataMember(Name = "rate")] public long Rate;
        [DataMember(Name = "available")] public long Available;
        [DataMember(Name = "logs")] public CommissionLog[] Logs;
        [DataMember(Name = "withdraw_open")] public bool WithdrawOpen;
        [DataMember(Name = "withdraw_methods")] public string[] WithdrawMethods;
    }

    // 最近每天的用量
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
    #endregion
}
