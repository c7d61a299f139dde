/*
 * A thin pass-through over WebsiteRecordDAL that inserts, updates and reads a website record
 * through the DataHelper given at construction, returning the DAL's results unchanged.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class WebsiteRecordBLL
    {
        DataHelper20251029 dataHelper = null;
        WebsiteRecordDAL mWebsiteRecordDAL = null;


        public WebsiteRecordBLL(DataHelper20251029 mdataHelper)
        {
            dataHelper = mdataHelper;
            mWebsiteRecordDAL = new WebsiteRecordDAL(dataHelper);
        }


        public int Insert(WebsiteRecordModel m)
        {
            return mWebsiteRecordDAL.Insert(m);
        }

        public int Update(WebsiteRecordModel m)
        {
            return mWebsiteRecordDAL.Update(m);
        }

        /// <summary>
        /// Takes no key and returns whatever single record the DAL yields.
        /// </summary>
        public WebsiteRecordModel GetData()
        {
            return mWebsiteRecordDAL.GetData();
        }

    }

}
