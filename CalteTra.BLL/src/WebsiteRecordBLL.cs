/*
 * Forwards website record inserts, updates and reads to a WebsiteRecordDAL built on the caller's
 * DataHelper20251029. Each result comes back unchanged, with no checks at this layer.
 */
using CalteTra.DAL;

using CalteTra.Model;


namespace CalteTra.BLL
{
    /// <summary>
    /// 任务关联网站
    /// </summary>
    public class WebsiteRecordBLL
    {
        DataHelper20251029 dataHelper = null;
        WebsiteRecordDAL mWebsiteRecordDAL = null;
        /// <summary>
        /// 构造函数
        /// </summary>
        public WebsiteRecordBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            mWebsiteRecordDAL = new WebsiteRecordDAL(dataHelper);
        }
        /// <summary>
        /// Returns whatever integer the DAL reports for the insert.
        /// </summary>
        public int Insert(WebsiteRecordModel m)
        {
            return mWebsiteRecordDAL.Insert(m);
        }

        public int Update(WebsiteRecordModel m)
        {
            return mWebsiteRecordDAL.Update(m);
        }

        public WebsiteRecordModel GetData()
        {
            return mWebsiteRecordDAL.GetData();
        }
    }
}
