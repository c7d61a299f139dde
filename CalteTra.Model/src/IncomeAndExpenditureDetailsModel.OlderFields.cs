using Newtonsoft.Json;

namespace CalteTra.Model
{
    /// <summary>
    /// 旧字段保存在收支明细表的 iaed_type、iaed_note、iaed_object_name、iaed_amount、iaed_record_time 中。
    /// One income or expense entry. The type, amount and time are kept as strings, so any numeric
    /// or date handling has to parse them.
    /// </summary>
    public partial class IncomeAndExpenditureDetailsModel
    {
        /// <summary>
        /// 类型  1支出 2收入
        /// </summary>
        [JsonProperty("tt", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_tt { get => iaed_type.ToString(); set => iaed_type = Convert.ToInt32(value); }


        /// <summary>
        /// 做了什么
        /// </summary>
        [JsonProperty("dowhat", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_dowhat { get => iaed_note; set => iaed_note = value; }


        /// <summary>
        /// 目的
        /// </summary>
        [JsonProperty("pur", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_pur { get => iaed_object_name; set => iaed_object_name = value; }


        /// <summary>
        /// 花费
        /// </summary>
        [JsonProperty("money", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_money { get => iaed_amount.ToString(System.Globalization.CultureInfo.InvariantCulture); set => iaed_amount = Convert.ToDecimal(value, System.Globalization.CultureInfo.InvariantCulture); }


        /// <summary>
        /// 记录时间
        /// </summary>
        [JsonProperty("addtime", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_addtime { get => iaed_record_time; set => iaed_record_time = value; }

    }
}
