/*
 * Sends notice, repeat, voice and script fields on top of the base request, using the same
 * snake_case names as RequiredMattersModel's JSON keys.
 */
namespace CalteTra.Model
{
    public class RequiredMattersReqeust : BaseRequest
    {
        public string tt { get; set; }
        public string ct { get; set; }
        public string type { get; set; }
        public string notice_date { get; set; }
        public string notice_day { get; set; }
        public string notice_week { get; set; }
        public string notice_time { get; set; }
        public string repeat_time { get; set; }
        public string emotion { get; set; }
        public string voice { get; set; }
        public string man { get; set; }
        /// <summary>
        /// script_id and play_count are nullable ints, so they can be left unset. The model, by
        /// contrast, holds script_id as a string.
        /// </summary>
        public int? script_id { get; set; }
        public int? play_count { get; set; }
        public int[] IdArr { get; set; }
    }
}
