/*
 * Extends JsonDataResponse of IncomeAndExpenditureDetailsModel with paging values held as strings,
 * defaulting to page "1", size "20" and total "0".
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
