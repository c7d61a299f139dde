/*
 * Declares the ledger entry record and a three-value statistics result, both serialized by
 * Newtonsoft under snake_case names. Every string property on the entry starts non-null (as empty,
 * "CNY", "现金" or "[]"), and photo_items starts as an empty list. As a result, a new instance
 * writes all of its fields, because Ignore drops only values a caller has explicitly set to null.
 * Numeric fields are value types and are always written, as 0 when unset. iaed_photo_paths holds a
 * JSON array as text while iaed_photo_items holds objects, and nothing in this class keeps the two
 * in step.
 */
using Newtonsoft.Json;
namespace CalteTra.Model
{
    /// <summary>
    /// 记账记录模型。表示一笔收入或支出记录。
    /// </summary>
    public partial class IncomeAndExpenditureDetailsModel
    {
        /// <summary>
        /// 主键。记录唯一标识（数据库字段：id）。
        /// </summary>
        [JsonProperty(PropertyName = "id", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_id { get; set; } = "";

        /// <summary>
        /// 用户 ID。（数据库字段：user_id）
        /// </summary>
        [JsonProperty(PropertyName = "user_id", NullValueHandling = NullValueHandling.Ignore)]
        public int iaed_user_id { get; set; }

        /// <summary>
        /// 记录类型。0=支出、1=收入（数据库字段：type）。
        /// </summary>
        [JsonProperty(PropertyName = "type", NullValueHandling = NullValueHandling.Ignore)]
        public int iaed_type { get; set; }

        /// <summary>
        /// 金额。使用 decimal 精度类型（数据库字段：amount）。
        /// </summary>
        [JsonProperty(PropertyName = "amount", NullValueHandling = NullValueHandling.Ignore)]
        public decimal iaed_amount { get; set; }

        /// <summary>
        /// 收支分类 ID。（数据库字段：category_id）
        /// </summary>
        [JsonProperty(PropertyName = "category_id", NullValueHandling = NullValueHandling.Ignore)]
        public int iaed_category_id { get; set; }

        /// <summary>
        /// 账户 ID。（数据库字段：account_id）
        /// </summary>
        [JsonProperty(PropertyName = "account_id", NullValueHandling = NullValueHandling.Ignore)]
        public int iaed_account_id { get; set; }

        /// <summary>
        /// 账户名称。默认为现金。
        /// </summary>
        [JsonProperty(PropertyName = "account_name")]
        public string AccountName { get; set; } = "现金";

        /// <summary>
        /// 往来对象 ID。（数据库字段：object_id）
        /// </summary>
        [JsonProperty(PropertyName = "object_id", NullValueHandling = NullValueHandling.Ignore)]
        public int iaed_object_id { get; set; }

        /// <summary>
        /// 往来对象名称。（数据库字段：object_name）
        /// </summary>
        [JsonProperty(PropertyName = "object_name", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_object_name { get; set; } = "";

        /// <summary>
        /// 币种。默认 CNY（数据库字段：currency_code）。
        /// </summary>
        [JsonProperty(PropertyName = "currency_code", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_currency_code { get; set; } = "CNY";

        /// <summary>
        /// 备注。简洁文字说明（数据库字段：note）。
        /// </summary>
        [JsonProperty(PropertyName = "note", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_note { get; set; } = "";

        /// <summary>
        /// 照片/票据路径。JSON 格式存储路径列表（数据库字段：photo_paths）。
        /// </summary>
        /// <remarks>
        /// photo_paths 字段默认值为 "[]"，空 JSON 数组格式。
        /// </remarks>
        [JsonProperty(PropertyName = "photo_paths", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_photo_paths { get; set; } = "[]";

        /// <summary>
        /// 图片附件列表。
        /// </summary>
        [JsonProperty(PropertyName = "photo_items", NullValueHandling = NullValueHandling.Ignore)]
        public List<BusinessAttachmentModel> iaed_photo_items { get; set; } = new();

        /// <summary>
        /// 记账时间。用户感知的发生时间（数据库字段：record_time）。
        /// </summary>
        [JsonProperty(PropertyName = "record_time", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_record_time { get; set; } = "";

        /// <summary>
        /// 创建时间。（数据库字段：create_time）
        /// </summary>
        [JsonProperty(PropertyName = "create_time", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_create_time { get; set; } = "";

        /// <summary>
        /// 更新时间。（数据库字段：update_time）
        /// </summary>
        [JsonProperty(PropertyName = "update_time", NullValueHandling = NullValueHandling.Ignore)]
        public string iaed_update_time { get; set; } = "";
    }

    /// <summary>
    /// 统计模型。收入、支出、结余三值。
    /// </summary>
    public class IncomeAndExpenditureStatisticsModel
    {
        /// <summary>
        /// This property has no null handling, and a decimal can never be null, so income_amount is
        /// always written; it is 0 by default.
        /// </summary>
        [JsonProperty(PropertyName = "income_amount")]
        public decimal income_amount { get; set; }

        /// <summary>
        /// Follows the same rule as income_amount: it is always written and defaults to 0.
        /// </summary>
        [JsonProperty(PropertyName = "expense_amount")]
        public decimal expense_amount { get; set; }

        /// <summary>
        /// This is a plain settable value. The class does not compute it from income_amount and
        /// expense_amount, so the code that fills the model sets all three independently.
        /// </summary>
        [JsonProperty(PropertyName = "total_savings")]
        public decimal total_savings { get; set; }
    }
}
