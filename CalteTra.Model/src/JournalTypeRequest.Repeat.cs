/*
 * Request carrying a journal type name on top of BaseRequest.
 */
namespace CalteTra.Model
{
    public class JournalTypeRequest : BaseRequest
    {
        /// <summary>
        /// 类型名称
        /// </summary>
        public string JournalType { get; set; }
    }
}
