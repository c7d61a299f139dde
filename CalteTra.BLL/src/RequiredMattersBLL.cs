/*
 * Handles required matters, meaning timed reminder records. Most calls pass straight through to
 * RequiredMattersDAL. Finish and Delay choose how far to move a record's time based on its rm_type
 * string. DeleteAll checks that the requested ids exist before it deletes them as a batch.
 */
using System;
using System.Collections.Generic;
using CalteTra.Model;
using CalteTra.Utils;
using CalteTra.DAL;

namespace CalteTra.BLL
{
    public class RequiredMattersBLL
    {
        DataHelper20251029 dataHelper;
        RequiredMattersDAL mRequiredMattersDAL;

        public RequiredMattersBLL(DataHelper20251029 mdataHelper)
        {

            dataHelper = mdataHelper;
            mRequiredMattersDAL = new RequiredMattersDAL(dataHelper);
        }

        public int Insert(RequiredMattersModel m)
        {
            return mRequiredMattersDAL.Insert(m);
        }
        /// <summary>
        /// Completes a matter. A one-off type is deleted, and each recurring type is moved forward
        /// by its period. Returns the DAL result, or 0 when the id is not found or rm_type matches
        /// none of the listed values.
        /// </summary>
        public int Finish(int id)
        {
            int IdResult = 0;
            RequiredMattersModel model = GetModel(id);
            if (model != null)
            {
                if (model.rm_type == "单次")
                {
                    IdResult = Delete(id);
                }
                else if (model.rm_type == "重复")
                {
                    // For the repeating type, rm_repeat_time is a number of minutes; a value of 30
                    // moves the record forward by 30 minutes.
                    Int32 min = Convert.ToInt32(model.rm_repeat_time);
                    IdResult = mRequiredMattersDAL.AddMin(id, min);
                }
                else if (model.rm_type == "每日")
                {
                    // Daily adds 24 hours and weekly adds 7 days. The monthly, quarterly and
                    // yearly types add 1, 3 and 12 calendar months.
                    IdResult = mRequiredMattersDAL.AddHours(id, 24);
                }
                else if (model.rm_type == "每周")
                {
                    IdResult = mRequiredMattersDAL.AddDay(id, 7);
                }
                else if (model.rm_type == "每月")
                {
                    IdResult = mRequiredMattersDAL.AddMonths(id, 1);
                }
                else if (model.rm_type == "每季")
                {
                    IdResult = mRequiredMattersDAL.AddMonths(id, 3);
                }
                else if (model.rm_type == "每年")
                {
                    IdResult = mRequiredMattersDAL.AddMonths(id, 12);
                }
            }
            return IdResult;
        }

        public int MarkScriptRun(int id, string occurrenceKey)
        {
            return mRequiredMattersDAL.MarkScriptRun(id, occurrenceKey);
        }

        public int Update(RequiredMattersModel m)
        {
            return mRequiredMattersDAL.Update(m);
        }
        /// <summary>
        /// Postpones a matter: the repeating type moves 1 minute, and every other type, including
        /// unknown ones, moves 1 hour.
        /// </summary>
        public int Delay(RequiredMattersModel mRequiredMattersModel)
        {
            Int32 id = Convert.ToInt32(mRequiredMattersModel.rm_id);
            int iResult = 0;
            if (mRequiredMattersModel.rm_type != "重复")
            {
                iResult = mRequiredMattersDAL.AddHours(id, 1);
            }
            else
            {
                iResult = mRequiredMattersDAL.AddMin(id, 1);
            }
            return iResult;
        }
        public RequiredMattersModel GetModel(int id)
        {
            return mRequiredMattersDAL.GetModel(id);
        }

        public bool ExistsByTitle(string title)
        {
            return mRequiredMattersDAL.ExistsByTitle(title);
        }

        public List<RequiredMattersModel> GetList(PageInfo pi, string Type)
        {
            return mRequiredMattersDAL.GetList(pi, Type);
        }

        public List<RequiredMattersModel> GetNoticeList()
        {
            return mRequiredMattersDAL.GetNoticeList();
        }
        public int Delete(int id)
        {
            return mRequiredMattersDAL.Delete(id);
        }
        /// <summary>
        /// Deletes several matters at once. Returns 0 with ErrMessage ending in code 1 when none of
        /// the ids exist, or code 2 when the batch delete affects nothing; otherwise returns the
        /// DAL result.
        /// </summary>
        public int DeleteAll(int user_id, int[] IdArr, out string ErrMessage)
        {
            int iResult = 1;
            ErrMessage = "";
            List<RequiredMattersModel> SourceList = new List<RequiredMattersModel>();
            // An empty IdArr skips the existence lookup, so the batch delete is still called with
            // an empty array.
            if (IdArr.Length > 0)
            {
                SourceList = mRequiredMattersDAL.GetListWidthIdArr(IdArr);
                // A non-empty IdArr fails only when none of its ids match; if two of three ids
                // exist, the batch delete still goes ahead.
                if (SourceList.Count == 0)
                {
                    iResult = 0;
                    ErrMessage = "删除失败，错误码：1";
                }
            }

            if (iResult > 0)
            {
                iResult = mRequiredMattersDAL.DeleteAll(IdArr);
                if (iResult == 0)
                {
                    ErrMessage = "删除失败，错误码：2";
                }
            }
            return iResult;
        }
    }
}
