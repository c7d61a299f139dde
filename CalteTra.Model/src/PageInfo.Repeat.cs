/*
 * Paging, sorting and search parameters for a list query, plus the requesting user's info model;
 * no value is checked or given a default here.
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

    }
}
