/*
 * Payment response fields: td_num, decimal prices for the wpf, annual and lifetime tiers, a
 * wx_pay_code_url, the VIP end time, and plan and level names.
 */
namespace CalteTra.Model
{
    public class BuyWPFVipResponse
    {
        public string? td_num { get; set; }
        public decimal wpf_vip_money { get; set; }
        public string? wx_pay_code_url { get; set; }

        public string? vip_endtime { get; set; }

        public string? membership_plan { get; set; }
        public decimal annual_vip_money { get; set; }

        public decimal lifetime_vip_money { get; set; }

        public int? ui_vip_what_batch { get; set; }

        public string? membership_level_name { get; set; }
    }
}
