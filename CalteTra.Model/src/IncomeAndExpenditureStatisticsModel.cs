/*
 * Carries three decimal totals under their own JSON keys, each set on its own; nothing here
 * derives total_savings from the other two.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class IncomeAndExpenditureStatisticsModel
    {
        [JsonProperty("income_amount")]
        public decimal income_amount { get; set; }

        [JsonProperty("expense_amount")]
        public decimal expense_amount { get; set; }

        [JsonProperty("total_savings")]
        public decimal total_savings { get; set; }
    }
}
