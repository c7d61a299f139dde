/*
 * Passes income-and-expenditure detail operations straight to one IncomeAndExpenditureDetailsDAL
 * built from the constructor's helper, returning each DAL result unchanged. Every query and delete
 * takes a user id alongside the record ids or filters, and the DAL receives them as given. No
 * validation, caching or transactions happen at this layer.
 */
using CalteTra.Model;
using CalteTra.DAL;
using System;
using System.Collections.Generic;
namespace CalteTra.BLL
{
    /// <summary>
    /// 收支明细 数据逻辑类
    /// </summary>
    public partial class IncomeAndExpenditureDetailsBLL
    {
        /// <summary>数据库通用操作工具类</summary>
        private CalteTra.DAL.DataHelper20251029 dataHelper;

        /// <summary>收支明细表数据访问类</summary>
        private CalteTra.DAL.IncomeAndExpenditureDetailsDAL mIncomeAndExpenditureDetailsDAL;

        /// <summary>
        /// 构造函数
        /// </summary>
        public IncomeAndExpenditureDetailsBLL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
            mIncomeAndExpenditureDetailsDAL = new IncomeAndExpenditureDetailsDAL(dataHelper);
        }

        /// <summary>
        /// 新增
        /// </summary>
        public Int32 Insert(IncomeAndExpenditureDetailsModel m)
        {
            return mIncomeAndExpenditureDetailsDAL.Insert(m);
        }
        /// <summary>
        /// 修改
        /// </summary>
        public Int32 Change(IncomeAndExpenditureDetailsModel m)
        {
            return mIncomeAndExpenditureDetailsDAL.Change(m);
        }
        /// <summary>
        /// 根据条件取一个数据模型
        /// </summary>
        public IncomeAndExpenditureDetailsModel GetModel(int iaed_id, int iaed_user_id)
        {
            return mIncomeAndExpenditureDetailsDAL.GetModel(iaed_id, iaed_user_id);
        }
        /// <summary>
        /// 根据条件取列表
        /// </summary>
        public List<IncomeAndExpenditureDetailsModel> GetList(PageInfo pi, int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0, int iaed_parent_category_id = 0, string startDate = "", string endDate = "")
        {
            return mIncomeAndExpenditureDetailsDAL.GetList(pi, iaed_user_id, iaed_type, iaed_category_id, iaed_parent_category_id, startDate, endDate);
        }
        /// <summary>
        /// 根据条件取数量
        /// </summary>
        public int GetCount(PageInfo pi, int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0, int iaed_parent_category_id = 0, string startDate = "", string endDate = "")
        {
            return mIncomeAndExpenditureDetailsDAL.GetCount(pi, iaed_user_id, iaed_type, iaed_category_id, iaed_parent_category_id, startDate, endDate);
        }
        /// <summary>
        /// 根据条件取列表
        /// </summary>
        public List<IncomeAndExpenditureDetailsModel> GetList(int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0)
        {
            return mIncomeAndExpenditureDetailsDAL.GetList(iaed_user_id, iaed_type, iaed_category_id);
        }
        /// <summary>
        /// 收支汇总按收支类型统计
        /// </summary>
        public IncomeAndExpenditureStatisticsModel GetStatistics(int iaed_user_id, int statisticsRange)
        {
            return mIncomeAndExpenditureDetailsDAL.GetStatistics(iaed_user_id, statisticsRange);
        }
        /// <summary>
        /// 收支汇总按收支类型统计（筛选条件与明细列表一致）
        /// </summary>
        public IncomeAndExpenditureStatisticsModel GetStatistics(
            PageInfo pi,
            int iaed_user_id,
            int iaed_type,
            int iaed_category_id,
            int iaed_parent_category_id,
            string startDate,
            string endDate)
        {
            return mIncomeAndExpenditureDetailsDAL.GetStatistics(
                pi,
                iaed_user_id,
                iaed_type,
                iaed_category_id,
                iaed_parent_category_id,
                startDate,
                endDate);
        }

        /// <summary>
        /// 根据编号，删除一条数据
        /// </summary>
        /// <returns>是否删除成功 >0成功</returns>
        public Int32 Del(int iaed_id, int iaed_user_id)
        {
            return mIncomeAndExpenditureDetailsDAL.Del(iaed_id, iaed_user_id);
        }

        /// <summary>
        /// 按指定编号列表删除（限当前用户）
        /// </summary>
        /// <returns>成功删除的行数</returns>
        public int DeleteAll(int iaed_user_id, int[] IdArr)
        {
            return mIncomeAndExpenditureDetailsDAL.DeleteAll(iaed_user_id, IdArr);
        }
    }
}
