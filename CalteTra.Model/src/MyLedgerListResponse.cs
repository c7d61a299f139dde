/*
 * Adds string paging fields to a ledger-detail list response; a response with none of them set
 * reports page 1, size 20, total 0.
 */
using Newtonsoft.Json;

namespace CalteTra.Model
{
    public class MyLedgerListResponse : JsonDataResponse<IncomeAndExpenditureDetailsModel>
    {
        [JsonProperty("PageIndex")]
        public string PageIndex { get; set; } = "1";

        [JsonProperty("PageSize")]
        public string PageSize { get; set; } = "20";

        [JsonProperty("TotalCount")]
        public string TotalCount { get; set; } = "0";
    }
}
