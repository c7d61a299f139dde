/*
 * Thin pass-through over TrackingRecordDAL for tracking records: it inserts, fetches one by id,
 * lists by page or by status, sets a status and deletes, each time returning the DAL result
 * unchanged.
 */
using CalteTra.Model;
using CalteTra.DAL;
namespace CalteTra.BLL;
public class TrackingRecordBLL {
    private DataHelper20251029 dataHelper;
    private TrackingRecordDAL mTrackingRecordDAL;
    public TrackingRecordBLL(DataHelper20251029 mdataHelper) {
        dataHelper = mdataHelper;
        mTrackingRecordDAL = new TrackingRecordDAL(dataHelper);
    }
    public int Insert(TrackingRecordModel m) {
        return mTrackingRecordDAL.Insert(m);
    }
    /// <summary>
    /// Change forwards to the DAL's UpdateTime, so it writes whatever that method updates, which
    /// need not be every field of m.
    /// </summary>
    public int Change(TrackingRecordModel m) {
        return mTrackingRecordDAL.UpdateTime(m);
    }
    public TrackingRecordModel GetModel(int tr_id) {
        return mTrackingRecordDAL.GetModel(tr_id);
    }
    public List<TrackingRecordModel> GetList(PageInfo pi) {
        return mTrackingRecordDAL.GetList(pi);
    }
    public List<TrackingRecordModel> GetList(int status) {
        return mTrackingRecordDAL.GetList(status);
    }
    public int UpdateStatus(int status, int tr_id) {

        return mTrackingRecordDAL.UpdateStatus(status, tr_id);
    }
    public int Del(int tr_id) {
        return mTrackingRecordDAL.Del(tr_id);
    }
}
