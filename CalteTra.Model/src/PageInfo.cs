/*
 * Bundles paging, sorting, filtering and date-range options with the requesting user for list
 * queries. Nothing has a default, so unset numbers are 0, unset strings are null and
 * IncludeFullContent is false.
 */
namespace CalteTra.Model
{
    public class PageInfo
    {
        public int TypeId { get; set; }
        public int TypeIndex { get; set; }
        public string OrderByType { get; set; }
        public int OrderByCode { get; set; }
        public UserInfoModel mUserInfoModel { get; set; }
        public int SelectCode { get; set; }
        public string Kw { get; set; }
        public int PageIndex { get; set; }
        public int PageSize { get; set; }
        public string OrderByFld { get; set; }
        public string StartDate { get; set; }
        public string EndDate { get; set; }
        public bool IncludeFullContent { get; set; }
    }
}
