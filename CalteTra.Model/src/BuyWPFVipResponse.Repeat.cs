/*
 * Carries a VIP purchase result: order number, amount, WeChat pay code URL and end time.
 */
namespace CalteTra.Model
{
    public class BuyWPFVipResponse
    {
        public string td_num { get; set; }
        public decimal wpf_vip_money { get; set; }
        public string wx_pay_code_url { get; set; }
        public string vip_endtime { get; set; }
    }
}
