/*
 * Stores key/value settings through SysGuardDAL and offers an insert-or-update by key.
 */
using CalteTra.DAL;
using CalteTra.Model;
using CalteTra.Utils;

namespace CalteTra.BLL
{
    public class SysGuardBLL
    {
        DataHelper20251029 dataHelper;

        private SysGuardDAL mSysGuardDAL;

        public SysGuardBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mSysGuardDAL = new SysGuardDAL(this.dataHelper);
        }

        public SysGuardModel? GetModel(string sg_key)
        {
            return this.mSysGuardDAL.GetModel(sg_key);
        }

        /// <summary>
        /// Reads by key first. An existing row gets its sg_value replaced and is saved with Change;
        /// otherwise a new row with the key and value is inserted. Returns the count from whichever
        /// DAL call ran.
        /// </summary>
        public int SaveOrUpdate(string key, string value)
        {
            SysGuardModel? tSysGuardModel = mSysGuardDAL.GetModel(key);
            if (tSysGuardModel != null)
            {
                tSysGuardModel.sg_value = value;
                return mSysGuardDAL.Change(tSysGuardModel);
            }
            else
            {
                SysGuardModel mSysGuardModel = new SysGuardModel();
                mSysGuardModel.sg_key = key;
                mSysGuardModel.sg_value = value;
                return mSysGuardDAL.Insert(mSysGuardModel);
            }
        }
    }
}
