using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// One income or expense entry. The type, amount and time are kept as strings, so any numeric
    /// or date handling has to parse them.
    /// </summary>
    public partial class IncomeAndExpenditureDetailsModel
    {
        /// <summary>
        /// 类型  1支出 2收入
        /// </summary>
        [JsonProperty("tt", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_tt { get; set; }


        /// <summary>
        /// 做了什么
        /// </summary>
        [JsonProperty("dowhat", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_dowhat { get; set; }


        /// <summary>
        /// 目的
        /// </summary>
        [JsonProperty("pur", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_pur { get; set; }


        /// <summary>
        /// 花费
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_money { get; set; }


        /// <summary>
        /// 记录时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_addtime { get; set; }

    }
}
