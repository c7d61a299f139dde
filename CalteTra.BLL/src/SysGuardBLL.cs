/*
 * Reads and writes guard settings as key–value rows: it fetches a SysGuardModel by key and upserts
 * a value, changing the existing row when the key is found and inserting a new one otherwise.
 */
using CalteTra.DAL;
using CalteTra.Model;
namespace CalteTra.BLL;
public class SysGuardBLL
{
    private DataHelper20251029 dataHelper;
    private SysGuardDAL mSysGuardDAL;
    public SysGuardBLL(DataHelper20251029 mdataHelper)
    {
        dataHelper = mdataHelper;
        mSysGuardDAL = new SysGuardDAL(dataHelper);
    }
    public SysGuardModel GetModel(String sg_key)  {      return mSysGuardDAL.GetModel(sg_key);  }
    /// <summary>
    /// Returns the DAL's Change or Insert result; the lookup and the write are separate calls.
    /// </summary>
    public int SaveOrUpdate(String key, String value) {
        SysGuardModel model = mSysGuardDAL.GetModel(key);
        if (model != null) { 
            model.sg_value= value;
            return mSysGuardDAL.Change(model);
        } else {//不存在
            SysGuardModel child = new SysGuardModel();
            child.sg_key = key;
            child.sg_value = value;
            return mSysGuardDAL.Insert(child);
        }
    }


}
