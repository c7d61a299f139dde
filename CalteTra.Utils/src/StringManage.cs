using System.Globalization;
using System.Text;
using System.Text.RegularExpressions;

namespace CalteTra.Utils
{
    /// <summary>
    /// 字符串校验与转换。
    /// </summary>
    public class StringManage
    {
        static StringManage()
        {
            Encoding.RegisterProvider(CodePagesEncodingProvider.Instance);
        }

        // GB2312 一级汉字按拼音排序：每个首字母从表中这个区位码开始，到下一个前结束。
        private static readonly int[] LetterStartCodes = { 45217, 45253, 45761, 46318, 46826, 47010, 47297, 47614, 48119, 49062, 49324, 49896, 50371, 50614, 50622, 50906, 51387, 51446, 52218, 52698, 52980, 53689, 54481, 55290 };
        private const string Letters = "ABCDEFGHJKLMNOPQRSTWXYZ";

        /// <summary>
        /// 取首字母：汉字取拼音首字母，英文字母转大写，数字保留，其它字符跳过。
        /// </summary>
        public string GetFirstLetters(string text)
        {
            if (string.IsNullOrEmpty(text)) return "";
            var gb2312 = Encoding.GetEncoding("GB2312");
            var sb = new StringBuilder();
            foreach (char c in text)
            {
                if (c < 128)
                {
                    if (char.IsLetterOrDigit(c)) sb.Append(char.ToUpperInvariant(c));
                    continue;
                }
                byte[] bytes = gb2312.GetBytes(c.ToString());
                if (bytes.Length != 2) continue;
                int code = bytes[0] * 256 + bytes[1];
                for (int i = 0; i < Letters.Length; i++)
                {
                    if (code >= LetterStartCodes[i] && code < LetterStartCodes[i + 1])
                    {
                        sb.Append(Letters[i]);
                        break;
                    }
                }
            }
            return sb.ToString();
        }

        /// <summary>
        /// 整数；allowNegative 为 true 时允许前导负号。
        /// </summary>
        public bool IsNumber(string value, bool allowNegative)
        {
            if (string.IsNullOrEmpty(value)) return false;
            return Regex.IsMatch(value, allowNegative ? @"^-?\d+$" : @"^\d+$");
        }

        /// <summary>
        /// 中国大陆手机号：1 开头的 11 位数字。
        /// </summary>
        public bool IsPhone(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^1[3-9]\d{9}$");
        }

        /// <summary>
        /// 5 位数字验证码。
        /// </summary>
        public bool IsPhoneCode(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^\d{5}$");
        }

        /// <summary>
        /// 金额：非负，最多两位小数。
        /// </summary>
        public bool IsMoney(string value)
        {
            return !string.IsNullOrEmpty(value) && Regex.IsMatch(value, @"^\d+(\.\d{1,2})?$");
        }

        /// <summary>
        /// 日期，格式 yyyy-MM-dd。
        /// </summary>
        public bool IsDates(string value)
        {
            return DateTime.TryParseExact(value, "yyyy-MM-dd", CultureInfo.InvariantCulture, DateTimeStyles.None, out _);
        }

        /// <summary>
        /// 文件夹名：非空，不含路径分隔符和非法字符，不是 "." 或 ".."。
        /// </summary>
        public bool IsValidFolderName(string value)
        {
            if (string.IsNullOrWhiteSpace(value) || value == "." || value == "..") return false;
            return value.IndexOfAny(Path.GetInvalidFileNameChars()) < 0 && value.IndexOfAny(new[] { '/', '\\', ':', '*', '?', '"', '<', '>', '|' }) < 0;
        }
    }
}
