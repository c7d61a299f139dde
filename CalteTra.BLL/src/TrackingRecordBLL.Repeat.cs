/*
 * Forwards tracking record operations to TrackingRecordDAL with no checks; each method returns the
 * DAL result.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class TrackingRecordBLL
    {
        DataHelper20251029 dataHelper;

        private TrackingRecordDAL mTrackingRecordDAL;

        public TrackingRecordBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mTrackingRecordDAL = new TrackingRecordDAL(this.dataHelper);
        }
        public int Insert(TrackingRecordModel m)
        {
            return this.mTrackingRecordDAL.Insert(m);
        }
        /// <summary>
        /// Change calls UpdateTime rather than a full update, so only what that DAL method writes
        /// is saved.
        /// </summary>
        public int Change(TrackingRecordModel m)
        {
            return this.mTrackingRecordDAL.UpdateTime(m);
        }
        public TrackingRecordModel? GetModel(int tr_id)
        {
            return this.mTrackingRecordDAL.GetModel(tr_id);
        }
        /// <summary>
        /// This GetList overload pages with PageInfo; the other overload filters by a status value.
        /// </summary>
        public List<TrackingRecordModel> GetList(PageInfo pi)
        {
            List<TrackingRecordModel> mTrackingRecordModelList = this.mTrackingRecordDAL.GetList(pi);
            return mTrackingRecordModelList;
        }
        public List<TrackingRecordModel> GetList(int status)
        {
            List<TrackingRecordModel> mTrackingRecordModelList = this.mTrackingRecordDAL.GetList(status);
            return mTrackingRecordModelList;
        }

        /// <summary>
        /// Note the argument order: status first, then tr_id.
        /// </summary>
        public int UpdateStatus(int status, int tr_id)
        {
            return this.mTrackingRecordDAL.UpdateStatus(status, tr_id);
        }

        public int Del(int tr_id)
        {
            return this.mTrackingRecordDAL.Del(tr_id);
        }
    }
}
