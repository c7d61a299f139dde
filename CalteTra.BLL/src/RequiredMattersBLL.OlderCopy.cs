/*
 * Business layer for required matters, mostly forwarding to RequiredMattersDAL. Finish uses
 * rm_type to decide whether a completed item is deleted or moved forward by its period. Delay
 * pushes an item back by a small fixed step. DeleteAll checks that some of the given ids exist
 * before deleting them.
 */
using CalteTra.DAL;
using CalteTra.Model;

namespace CalteTra.BLL
{
    public class RequiredMattersBLL
    {
        DataHelper20251029 dataHelper;

        private RequiredMattersDAL mRequiredMattersDAL;

        public RequiredMattersBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            this.mRequiredMattersDAL = new RequiredMattersDAL(this.dataHelper);
        }
        public int Insert(RequiredMattersModel m)
        {
            return this.mRequiredMattersDAL.Insert(m);
        }

        /// <summary>
        /// Looks up the item and acts on rm_type. "单次" deletes it and "重复" passes rm_repeat_time to
        /// AddMin. "每日" adds 24 hours and "每周" adds 7 days. "每月", "每季" and "每年" add 1, 3 and 12
        /// months. Returns the DAL result, or 0 when the id is missing or the type is none of
        /// these. Example: a "每季" item gives AddMonths(id, 3).
        /// </summary>
        public int Finish(int id)
        {
            int rst = 0;
            RequiredMattersModel? mRequiredMattersModel = GetModel(id);
            if (mRequiredMattersModel != null)
            {
                if (mRequiredMattersModel.rm_type == "单次")
                {
                    rst = Delete(id);
                }
                else if (mRequiredMattersModel.rm_type == "重复")
                {
                    int rm_repeat_time = Convert.ToInt32(mRequiredMattersModel.rm_repeat_time);
                    rst = this.mRequiredMattersDAL.AddMin(id, rm_repeat_time);
                }
                else if (mRequiredMattersModel.rm_type == "每日")
                {
                    rst = this.mRequiredMattersDAL.AddHours(id, 24);
                }
                else if (mRequiredMattersModel.rm_type == "每周")
                {
                    rst = this.mRequiredMattersDAL.AddDay(id, 7);
                }
                else if (mRequiredMattersModel.rm_type == "每月")
                {
                    rst = this.mRequiredMattersDAL.AddMonths(id, 1);
                }
                else if (mRequiredMattersModel.rm_type == "每季")
                {
                    rst = this.mRequiredMattersDAL.AddMonths(id, 3);
                }
                else if (mRequiredMattersModel.rm_type == "每年")
                {
                    rst = this.mRequiredMattersDAL.AddMonths(id, 12);
                }
            }
            return rst;
        }

        public int Update(RequiredMattersModel m)
        {
            return this.mRequiredMattersDAL.Update(m);
        }

        /// <summary>
        /// Uses rm_id from the passed model rather than a fresh read. "重复" items get AddMin(id, 1);
        /// every other type gets AddHours(id, 1).
        /// </summary>
        public int Delay(RequiredMattersModel mRequiredMattersModel)
        {
            int id = Convert.ToInt32(mRequiredMattersModel.rm_id);
            int rst = 0;
            if (mRequiredMattersModel.rm_type != "重复")
            {
                rst = this.mRequiredMattersDAL.AddHours(id, 1);
            }
            else
            {
                rst = this.mRequiredMattersDAL.AddMin(id, 1);
            }
            return rst;
        }

        public RequiredMattersModel? GetModel(int id)
        {
            return this.mRequiredMattersDAL.GetModel(id);
        }

        public List<RequiredMattersModel> GetList(PageInfo pi, string Type)
        {
            List<RequiredMattersModel> mRequiredMattersModelList = this.mRequiredMattersDAL.GetList(pi, Type);
            return mRequiredMattersModelList;
        }

        public List<RequiredMattersModel> GetNoticeList()
        {
            List<RequiredMattersModel> mRequiredMattersModelList = this.mRequiredMattersDAL.GetNoticeList();
            return mRequiredMattersModelList;
        }

        public int Delete(int id)
        {
            return this.mRequiredMattersDAL.Delete(id);
        }

        /// <summary>
        /// Returns the DAL delete count. A non-empty IdArr fails with code 1 when GetListWidthIdArr
        /// finds none of the ids, and with code 2 when the DAL deletes nothing. An empty array
        /// skips the lookup and goes straight to DeleteAll.
        /// </summary>
        public int DeleteAll(int user_id, int[] IdArr, out string ErrMessage)
        {
            int Result = 1;
            ErrMessage = "";
            List<RequiredMattersModel> mRequiredMattersModelList = new List<RequiredMattersModel>();

            // Deletion proceeds if at least one id exists. Example: [3, 99] with only 3 stored
            // passes this check.
            if (IdArr.Length != 0 && this.mRequiredMattersDAL.GetListWidthIdArr(IdArr).Count == 0)
            {
                Result = 0;
                ErrMessage = "删除失败，错误码：1";
            }

            if (Result > 0)
            {
                Result = this.mRequiredMattersDAL.DeleteAll(IdArr);
                if (Result == 0)
                {
                    ErrMessage = "删除失败，错误码：2";
                }
            }

            return Result;
        }
    }
}
