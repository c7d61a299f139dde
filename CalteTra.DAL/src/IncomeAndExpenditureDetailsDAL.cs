/*
 * Reads and writes rows of the IncomeAndExpenditureDetails table through the DataHelper20251029
 * given to the constructor. Every read, update and delete filters on iaed_user_id, so each only
 * matches rows of the given user. The paged list, its count and the filtered statistics all build
 * their conditions with BuildListWhereClause, which appends optional filters to a base user
 * condition and fills a parameter dictionary in step. That keeps the three consistent for the same
 * filter arguments. Values reach SQL as named @ parameters, while table and column text is fixed.
 * Rows come back through Convert and ToString, so ids and times are strings and numeric columns
 * are int or decimal.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 收支明细表 DAL 层
    /// 提供收支明细表数据库操作方法
    /// </summary>
    public partial class IncomeAndExpenditureDetailsDAL
    {
        /// <summary>
        /// Every statement goes through this helper; it is set once in the constructor.
        /// </summary>
        private DataHelper20251029 dataHelper;
        /// <summary>
        /// Every statement in this class is built against this table name.
        /// </summary>
        private string TableName = "IncomeAndExpenditureDetails"; // 表名

        /// <summary>
        /// 构造函数（依赖注入DataHelper）
        /// </summary>
        public IncomeAndExpenditureDetailsDAL(DataHelper20251029 mdataHelper)
        {
            this.dataHelper = mdataHelper;
        }

        /// <summary>
        /// 插入收支记录
        /// </summary>
        /// <param name="m">收支记录模型</param>
        /// <returns>自增ID</returns>
        public int Insert(IncomeAndExpenditureDetailsModel m)
        {
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("iaed_user_id", m.iaed_user_id);
            dict.Add("iaed_type", m.iaed_type);
            dict.Add("iaed_amount", m.iaed_amount);
            dict.Add("iaed_category_id", m.iaed_category_id);
            dict.Add("iaed_account_id", m.iaed_account_id);
            dict.Add("iaed_object_id", m.iaed_object_id);
            // A null object name or note becomes an empty string, so neither is inserted as null.
            dict.Add("iaed_object_name", m.iaed_object_name ?? "");
            // A null or empty currency code falls back to CNY, and empty photo paths fall back to
            // the literal text [].
            dict.Add("iaed_currency_code", string.IsNullOrEmpty(m.iaed_currency_code) ? "CNY" : m.iaed_currency_code);
            dict.Add("iaed_note", m.iaed_note ?? "");
            dict.Add("iaed_photo_paths", string.IsNullOrEmpty(m.iaed_photo_paths) ? "[]" : m.iaed_photo_paths);
            // A missing record time is filled with the current local time as yyyy-MM-dd HH:mm:ss,
            // the text form that the date() and strftime filters below compare against.
            dict.Add("iaed_record_time", string.IsNullOrEmpty(m.iaed_record_time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : m.iaed_record_time);
           
            // Creation and update times are sent only when the caller set them; otherwise the
            // column is left out of the insert.
            if (!string.IsNullOrEmpty(m.iaed_create_time))
            {
                dict.Add("iaed_create_time", m.iaed_create_time);
            }
            if (!string.IsNullOrEmpty(m.iaed_update_time))
            {
                dict.Add("iaed_update_time", m.iaed_update_time);
            }

            // Returns the id the helper reports for the new row.
            return dataHelper.InsertRecordAndGetId(TableName, dict);
        }

        /// <summary>
        /// 修改收支记录
        /// </summary>
        /// <param name="m">收支记录模型</param>
        /// <returns>影响行数</returns>
        public int Change(IncomeAndExpenditureDetailsModel m)
        {
            // The SET list leaves out iaed_user_id and iaed_create_time, so an edit cannot move a
            // record to another user or change its creation time.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("iaed_type", m.iaed_type);
            dict.Add("iaed_amount", m.iaed_amount);
            dict.Add("iaed_category_id", m.iaed_category_id);
            dict.Add("iaed_account_id", m.iaed_account_id);
            dict.Add("iaed_object_id", m.iaed_object_id);
            dict.Add("iaed_object_name", m.iaed_object_name ?? "");
            dict.Add("iaed_currency_code", string.IsNullOrEmpty(m.iaed_currency_code) ? "CNY" : m.iaed_currency_code);
            dict.Add("iaed_note", m.iaed_note ?? "");
            dict.Add("iaed_photo_paths", string.IsNullOrEmpty(m.iaed_photo_paths) ? "[]" : m.iaed_photo_paths);
            // An empty record time here replaces the stored one with the current time, so callers
            // editing other fields must send the existing value back.
            dict.Add("iaed_record_time", string.IsNullOrEmpty(m.iaed_record_time) ? DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss") : m.iaed_record_time);
            // The update time is always stamped with the current time, and any value in the model
            // is ignored.
            dict.Add("iaed_update_time", DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));

            // The id and owner go only into the WHERE parameters. If the id belongs to a different
            // user, no row matches and nothing is changed.
            Dictionary<string, object> dict2 = new Dictionary<string, object>();
            dict2.Add("iaed_id", m.iaed_id);
            dict2.Add("iaed_user_id", m.iaed_user_id);

            return dataHelper.UpdateRecords(TableName, dict, dict2, "iaed_id=@iaed_id and iaed_user_id=@iaed_user_id");
        }

        /// <summary>
        /// 删除单条收支记录
        /// </summary>
        /// <param name="iaed_id">ID</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <returns>影响行数</returns>
        public int Del(int iaed_id, int iaed_user_id)
        {
            // Both the id and the owner must match, so a wrong user id deletes nothing.
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("iaed_id", iaed_id);
            dict.Add("iaed_user_id", iaed_user_id);

            return dataHelper.DeleteRecords(TableName, "iaed_id=@iaed_id and iaed_user_id=@iaed_user_id", dict);
        }

        /// <summary>
        /// 批量删除收支记录
        /// </summary>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="IdArr">ID数组</param>
        /// <returns>影响行数</returns>
        public int DeleteAll(int iaed_user_id, int[] IdArr)
        {
            // Returns 0 for a null or empty array before any SQL is built, so no empty in () list
            // is ever produced.
            if (IdArr == null || IdArr.Length == 0)
                return 0;

            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("iaed_user_id", iaed_user_id);

            List<string> paramPlaceholders = new List<string>();
            for (int i = 0; i < IdArr.Length; i++)
            {
                // Each id gets its own numbered parameter. For example, ids {5, 9} give @iaed_id_0
                // and @iaed_id_1, and the clause iaed_user_id=@iaed_user_id and iaed_id in
                // (@iaed_id_0,@iaed_id_1). Numbering by index keeps the keys unique even if an id
                // repeats.
                string paramName = "iaed_id_" + i;
                paramPlaceholders.Add("@" + paramName);
                dict.Add(paramName, IdArr[i]);
            }
            string whereClause = "iaed_user_id=@iaed_user_id and iaed_id in (" + string.Join(",", paramPlaceholders) + ")";

            // Ids owned by another user are not matched by the user condition; they are skipped
            // rather than failing the whole delete.
            return dataHelper.DeleteRecords(TableName, whereClause, dict);
        }

        /// <summary>
        /// 根据ID获取收支记录详情
        /// </summary>
        /// <param name="iaed_id">ID</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <returns>收支记录模型</returns>
        public IncomeAndExpenditureDetailsModel GetModel(int iaed_id, int iaed_user_id)
        {
            // Matching on both id and user means another user's id yields null instead of their
            // record.
            Dictionary<string, object> dict2 = new Dictionary<string, object>();
            dict2.Add("iaed_id", iaed_id);
            dict2.Add("iaed_user_id", iaed_user_id); // 添加用户隔离过滤

            DataTable dt = dataHelper.QueryTop1Record(TableName, "iaed_id=@iaed_id and iaed_user_id=@iaed_user_id", dict2);

            IncomeAndExpenditureDetailsModel model = null;
            // With zero rows the model stays null, so callers must check for it.
            if (dt.Rows.Count > 0)
            {
                model = new IncomeAndExpenditureDetailsModel();
                // iaed_id is held in the model as a string, while Del, DeleteAll and GetModel take
                // it as int.
                model.iaed_id = dt.Rows[0]["iaed_id"].ToString();
                // Convert.ToInt32 and Convert.ToDecimal throw on a database NULL, so these numeric
                // columns must be filled; the ToString columns turn NULL into an empty string.
                model.iaed_user_id = Convert.ToInt32(dt.Rows[0]["iaed_user_id"]);
                model.iaed_type = Convert.ToInt32(dt.Rows[0]["iaed_type"]);
                model.iaed_amount = Convert.ToDecimal(dt.Rows[0]["iaed_amount"]);
                model.iaed_category_id = Convert.ToInt32(dt.Rows[0]["iaed_category_id"]);
                model.iaed_account_id = Convert.ToInt32(dt.Rows[0]["iaed_account_id"]);
                model.iaed_object_id = Convert.ToInt32(dt.Rows[0]["iaed_object_id"]);
                model.iaed_object_name = dt.Rows[0]["iaed_object_name"].ToString();
                model.iaed_currency_code = dt.Rows[0]["iaed_currency_code"].ToString();
                model.iaed_note = dt.Rows[0]["iaed_note"].ToString();
                model.iaed_photo_paths = dt.Rows[0]["iaed_photo_paths"].ToString();
                model.iaed_record_time = dt.Rows[0]["iaed_record_time"].ToString();
                model.iaed_create_time = dt.Rows[0]["iaed_create_time"].ToString();
                model.iaed_update_time = dt.Rows[0]["iaed_update_time"].ToString();
            }

            return model;
        }

        /// <summary>
        /// 分页查询收支记录列表（支持分类筛选）
        /// iaed_parent_category_id：父分类ID，当指定时查询该父分类下所有子分类的记录
        /// </summary>
        /// <param name="pi">分页参数</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="iaed_type">类型：1支出、2收入，0-其他（可选）</param>
        /// <param name="iaed_category_id">分类ID（0表示不筛选）</param>
        /// <param name="iaed_parent_category_id">父分类ID（0表示不筛选）</param>
        /// <param name="startDate">开始日期（为空表示不限制）</param>
        /// <param name="endDate">结束日期（为空表示不限制）</param>
        /// <returns>列表数据</returns>
        public List<IncomeAndExpenditureDetailsModel> GetList(PageInfo pi, int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0, int iaed_parent_category_id = 0, string startDate = "", string endDate = "")
        {
            Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();
            // BuildListWhereClause adds every parameter its clause references to keyValuePairs, so
            // a fresh dictionary is needed for each call.
            string whereClause = BuildListWhereClause(pi, iaed_user_id, iaed_type, iaed_category_id, iaed_parent_category_id, startDate, endDate, keyValuePairs);
            // The sort column is forced to iaed_record_time, overwriting what the caller put in
            // pi.OrderByFld; the change stays on the caller's PageInfo object.
            pi.OrderByFld = "iaed_record_time";

            // Page index and size come straight from pi, and every @ name in whereClause must have
            // a matching key in keyValuePairs.
            DataTable dt = dataHelper.QueryRecordsWithPagination(TableName, pi.OrderByFld, false, pi.PageIndex, pi.PageSize, whereClause, 1, keyValuePairs);

            List<IncomeAndExpenditureDetailsModel> list = new List<IncomeAndExpenditureDetailsModel>();
            // Columns are mapped the same way as in GetModel; a column added to the table must be
            // added to each of these mappings.
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                IncomeAndExpenditureDetailsModel model = new IncomeAndExpenditureDetailsModel();
                model.iaed_id = dt.Rows[i]["iaed_id"].ToString();
                model.iaed_user_id = Convert.ToInt32(dt.Rows[i]["iaed_user_id"]);
                model.iaed_type = Convert.ToInt32(dt.Rows[i]["iaed_type"]);
                model.iaed_amount = Convert.ToDecimal(dt.Rows[i]["iaed_amount"]);
                model.iaed_category_id = Convert.ToInt32(dt.Rows[i]["iaed_category_id"]);
                model.iaed_account_id = Convert.ToInt32(dt.Rows[i]["iaed_account_id"]);
                model.iaed_object_id = Convert.ToInt32(dt.Rows[i]["iaed_object_id"]);
                model.iaed_object_name = dt.Rows[i]["iaed_object_name"].ToString();
                model.iaed_currency_code = dt.Rows[i]["iaed_currency_code"].ToString();
                model.iaed_note = dt.Rows[i]["iaed_note"].ToString();
                model.iaed_photo_paths = dt.Rows[i]["iaed_photo_paths"].ToString();
                model.iaed_record_time = dt.Rows[i]["iaed_record_time"].ToString();
                model.iaed_create_time = dt.Rows[i]["iaed_create_time"].ToString();
                model.iaed_update_time = dt.Rows[i]["iaed_update_time"].ToString();
                list.Add(model);
            }

            return list;
        }

        /// <summary>
        /// 查询用户的全部收支记录列表（不分页，按记录时间倒序）
        /// </summary>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="iaed_type">类型（0-其他，1-支出，2-收入）</param>
        /// <param name="iaed_category_id">分类ID（0表示不筛选）</param>
        /// <returns>列表数据</returns>
        public List<IncomeAndExpenditureDetailsModel> GetList(int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0)
        {
            // 参数初始化
            Dictionary<string, object> dict = new Dictionary<string, object>();
            // Unlike the paged overload, this one ignores keyword and date filters and has no page
            // limit, so it returns every matching row of the user.
            dict.Add("iaed_user_id", iaed_user_id);
          
            // A complete SELECT statement is built here and handed to QueryRecords, rather than a
            // table name plus condition.
            string where = "SELECT * FROM " + TableName + " WHERE iaed_user_id=@iaed_user_id";
            // A type or category of zero or less adds neither the condition nor its parameter,
            // which keeps the text and the dictionary in step.
            if (iaed_type > 0) where += " and iaed_type=@iaed_type";
            if (iaed_type > 0) dict.Add("iaed_type", iaed_type);
            if (iaed_category_id > 0) where += " and iaed_category_id=@iaed_category_id";
            if (iaed_category_id > 0) dict.Add("iaed_category_id", iaed_category_id);
            where += " ORDER BY iaed_record_time DESC, iaed_id DESC";

            // Rows with the same record time are ordered by iaed_id descending, so the higher id
            // comes first.
            DataTable dt = dataHelper.QueryRecords(where, dict);
            List<IncomeAndExpenditureDetailsModel> list = new List<IncomeAndExpenditureDetailsModel>();
            // 填充数据
            for (int i = 0; i < dt.Rows.Count; i++)
            {
                IncomeAndExpenditureDetailsModel model = new IncomeAndExpenditureDetailsModel();
                model.iaed_id = dt.Rows[i]["iaed_id"].ToString();
                model.iaed_user_id = Convert.ToInt32(dt.Rows[i]["iaed_user_id"]);
                model.iaed_type = Convert.ToInt32(dt.Rows[i]["iaed_type"]);
                model.iaed_amount = Convert.ToDecimal(dt.Rows[i]["iaed_amount"]);
                model.iaed_category_id = Convert.ToInt32(dt.Rows[i]["iaed_category_id"]);
                model.iaed_account_id = Convert.ToInt32(dt.Rows[i]["iaed_account_id"]);
                model.iaed_object_id = Convert.ToInt32(dt.Rows[i]["iaed_object_id"]);
                model.iaed_object_name = dt.Rows[i]["iaed_object_name"].ToString();
                model.iaed_currency_code = dt.Rows[i]["iaed_currency_code"].ToString();
                model.iaed_note = dt.Rows[i]["iaed_note"].ToString();
                model.iaed_photo_paths = dt.Rows[i]["iaed_photo_paths"].ToString();
                model.iaed_record_time = dt.Rows[i]["iaed_record_time"].ToString();
                model.iaed_create_time = dt.Rows[i]["iaed_create_time"].ToString();
                model.iaed_update_time = dt.Rows[i]["iaed_update_time"].ToString();
                list.Add(model);
            }
            return list;
        }

        /// <summary>
        /// 查询指定条件的记录总条数
        /// iaed_parent_category_id：父分类ID，当指定时查询该父分类下所有子分类的记录
        /// </summary>
        /// <param name="pi">分页参数（含搜索关键词）</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="iaed_type">类型：1支出、2收入，0-其他（可选）</param>
        /// <param name="iaed_category_id">分类ID（0表示不筛选）</param>
        /// <param name="iaed_parent_category_id">父分类ID（0表示不筛选）</param>
        /// <param name="startDate">开始日期（为空表示不限制）</param>
        /// <param name="endDate">结束日期（为空表示不限制）</param>
        /// <returns>总条数</returns>
        public int GetCount(PageInfo pi, int iaed_user_id, int iaed_type = 0, int iaed_category_id = 0, int iaed_parent_category_id = 0, string startDate = "", string endDate = "")
        {
            Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();
            // Uses the same clause builder as the paged GetList, so for the same arguments the
            // count equals the rows the pages walk through.
            string whereClause = BuildListWhereClause(pi, iaed_user_id, iaed_type, iaed_category_id, iaed_parent_category_id, startDate, endDate, keyValuePairs);
            // The clause follows WHERE with no ordering or paging, so all matching rows are
            // counted.
            DataTable dt = dataHelper.QueryRecords("SELECT COUNT(1) AS TotalCount FROM " + TableName + " WHERE " + whereClause, keyValuePairs);
            if (dt.Rows.Count > 0)
            {
                // TotalCount is the alias set in the SELECT above; the two names must match.
                return Convert.ToInt32(dt.Rows[0]["TotalCount"]);
            }
            return 0;
        }

        /// <summary>
        /// 构建列表查询WHERE条件（公共方法，GetList、GetCount和GetStatistics共用）
        /// 根据父分类ID查询该父分类下所有子分类的记录
        /// </summary>
        /// <param name="pi">分页参数（含搜索关键词）</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="iaed_type">类型：1支出、2收入</param>
        /// <param name="iaed_category_id">分类ID</param>
        /// <param name="iaed_parent_category_id">父分类ID</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <param name="keyValuePairs">参数字典（统一返回参数）</param>
        /// <returns>WHERE条件字符串</returns>
        private string BuildListWhereClause(PageInfo pi, int iaed_user_id, int iaed_type, int iaed_category_id, int iaed_parent_category_id, string startDate, string endDate, Dictionary<string, object> keyValuePairs)
        {
            // 填充固定参数
            keyValuePairs.Add("iaed_user_id", iaed_user_id);

            // 构建WHERE条件
            string whereClause = "iaed_user_id=@iaed_user_id";

            // 类型筛选
            if (iaed_type > 0)
            {
                // A type of zero or less adds nothing, so all types are included. pi must be
                // non-null because pi.Kw is read below. keyValuePairs must start empty because
                // Dictionary.Add throws on a repeated key such as iaed_user_id.
                whereClause += " and iaed_type=@iaed_type";
                keyValuePairs.Add("iaed_type", iaed_type);
            }

            // 分类筛选
            if (iaed_category_id > 0)
            {
                // The category and parent filters can both apply; a record must then equal that
                // category and also be a child of the parent.
                whereClause += " and iaed_category_id=@iaed_category_id";
                keyValuePairs.Add("iaed_category_id", iaed_category_id);
            }

            // 父分类筛选（根据type查询对应的子分类，兼容支出和收入）
            if (iaed_parent_category_id > 0 && iaed_type == 1)
            {
                // 支出查询：通过子查询获取属于该父分类的所有子分类ID列表
                whereClause += " and iaed_category_id in (select ec_id from ExpenseCategory where ec_parent_id=@iaed_parent_category_id)";
                // The parent filter needs type 1 or 2 to choose between ExpenseCategory and
                // IncomeCategory; with any other type the parent id adds no condition and no
                // parameter. For example, type 1 with parent 7 keeps records whose category has
                // ec_parent_id 7.
                keyValuePairs.Add("iaed_parent_category_id", iaed_parent_category_id);
            }
            else if (iaed_parent_category_id > 0 && iaed_type == 2)
            {
                // 收入查询：通过子查询获取属于该父分类的所有子分类ID列表
                whereClause += " and iaed_category_id in (select ic_id from IncomeCategory where ic_parent_id=@iaed_parent_category_id)";
                // Same subquery against IncomeCategory, reusing the @iaed_parent_category_id
                // parameter name.
                keyValuePairs.Add("iaed_parent_category_id", iaed_parent_category_id);
            }

            // 搜索关键词筛选（支持备注、分类名、往来对象名称）
            if (!string.IsNullOrEmpty(pi.Kw))
            {
               
                // The keyword matches the note, the object name, or the record's category name.
                // Category names are looked up in ExpenseCategory for type 1 rows and
                // IncomeCategory for type 2 rows. All four tests share the single @kw parameter.
                whereClause += " and (iaed_note like @kw or iaed_object_name like @kw or (iaed_type=1 and iaed_category_id in (select ec_id from ExpenseCategory where ec_name like @kw)) or (iaed_type=2 and iaed_category_id in (select ic_id from IncomeCategory where ic_name like @kw)))";
                // The keyword is wrapped in percent signs for a contains match; for example, food
                // becomes %food%.
                keyValuePairs.Add("kw", "%" + pi.Kw + "%");
            }

            // 开始日期筛选
            if (!string.IsNullOrEmpty(startDate))
            {
                // Only the day part of the stored record time is compared, so any time of day on
                // the start date matches.
                whereClause += " and date(iaed_record_time)>=date(@start_date)";
                keyValuePairs.Add("start_date", startDate);
            }

            // 结束日期筛选
            if (!string.IsNullOrEmpty(endDate))
            {
                // Because only the day part is compared, the end date is inclusive; a record at
                // 23:59 on that day still matches.
                whereClause += " and date(iaed_record_time)<=date(@end_date)";
                keyValuePairs.Add("end_date", endDate);
            }

            // Returns the condition without a leading WHERE; callers prepend it or pass it to the
            // helper.
            return whereClause;
        }

        /// <summary>
        /// 获取收支统计数据（兼容原方法）
        /// </summary>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="statisticsRange">统计范围（0-其他，1-今天，2-本月，3-本年）</param>
        /// <returns>统计模型</returns>
        public IncomeAndExpenditureStatisticsModel GetStatistics(int iaed_user_id, int statisticsRange)
        {
            // 参数初始化
            Dictionary<string, object> dict = new Dictionary<string, object>();
            dict.Add("iaed_user_id", iaed_user_id);

            // 构建WHERE条件
            string whereClause = "iaed_user_id=@iaed_user_id";
            // Range 1, 2 and 3 restrict to today, this month and this year in local time. Any
            // other value adds no date condition, so the user's entire history is totaled.
            if (statisticsRange == 1)
            {
                // Compares the day part of the stored text with today's local date.
                whereClause += " and date(iaed_record_time)=date('now','localtime')";
            }
            else if (statisticsRange == 2)
            {
                // Year-month strings must be equal, so stored times need a format strftime can
                // parse, such as the yyyy-MM-dd HH:mm:ss text Insert writes.
                whereClause += " and strftime('%Y-%m',iaed_record_time)=strftime('%Y-%m','now','localtime')";
            }
            else if (statisticsRange == 3)
            {
                whereClause += " and strftime('%Y',iaed_record_time)=strftime('%Y','now','localtime')";
            }

            // 查询收入和支出汇总
            string sql = "SELECT COALESCE(SUM(CASE WHEN iaed_type=2 THEN iaed_amount ELSE 0 END),0) AS IncomeAmount, COALESCE(SUM(CASE WHEN iaed_type=1 THEN iaed_amount ELSE 0 END),0) AS ExpenseAmount FROM " + TableName + " WHERE " + whereClause;
            // Income sums type 2 rows and expense sums type 1 rows in one pass; other types count
            // toward neither. COALESCE turns an empty set into 0 rather than NULL.
            DataTable dt = dataHelper.QueryRecords(sql, dict);

            // If no row comes back, the model is returned as constructed, without amounts set
            // here.
            IncomeAndExpenditureStatisticsModel model = new IncomeAndExpenditureStatisticsModel();
            if (dt.Rows.Count > 0)
            {
                model.income_amount = Convert.ToDecimal(dt.Rows[0]["IncomeAmount"]);
                model.expense_amount = Convert.ToDecimal(dt.Rows[0]["ExpenseAmount"]);
                // Savings are income minus expense; for example, 300 income and 120 expense give
                // 180. The value goes negative when expense exceeds income.
                model.total_savings = model.income_amount - model.expense_amount;
            }

            return model;
        }

        /// <summary>
        /// 获取统计数据（复用WHERE条件生成方法）
        /// iaed_parent_category_id：父分类ID，当指定时查询该父分类下所有子分类的记录
        /// </summary>
        /// <param name="pi">分页参数（含搜索关键词）</param>
        /// <param name="iaed_user_id">用户ID</param>
        /// <param name="iaed_type">类型（1-支出、2-收入）</param>
        /// <param name="iaed_category_id">分类ID</param>
        /// <param name="iaed_parent_category_id">父分类ID（0-不筛选）</param>
        /// <param name="startDate">开始日期</param>
        /// <param name="endDate">结束日期</param>
        /// <returns>统计模型</returns>
        public IncomeAndExpenditureStatisticsModel GetStatistics(PageInfo pi, int iaed_user_id, int iaed_type, int iaed_category_id, int iaed_parent_category_id, string startDate, string endDate)
        {
            Dictionary<string, object> keyValuePairs = new Dictionary<string, object>();
            // Reusing BuildListWhereClause makes these totals cover exactly the rows the filtered
            // list and count show.
            string whereClause = BuildListWhereClause(pi, iaed_user_id, iaed_type, iaed_category_id, iaed_parent_category_id, startDate, endDate, keyValuePairs);

            // 数据查询
            string sql = "SELECT COALESCE(SUM(CASE WHEN iaed_type=2 THEN iaed_amount ELSE 0 END),0) AS IncomeAmount, COALESCE(SUM(CASE WHEN iaed_type=1 THEN iaed_amount ELSE 0 END),0) AS ExpenseAmount FROM " + TableName + " WHERE " + whereClause;
            // With iaed_type 1 the clause admits only expense rows, so IncomeAmount comes back 0
            // and total_savings is the expense negated. Type 0 fills both sides.
            DataTable dt = dataHelper.QueryRecords(sql, keyValuePairs);

            IncomeAndExpenditureStatisticsModel model = new IncomeAndExpenditureStatisticsModel();
            if (dt.Rows.Count > 0)
            {
                model.income_amount = Convert.ToDecimal(dt.Rows[0]["IncomeAmount"]);
                model.expense_amount = Convert.ToDecimal(dt.Rows[0]["ExpenseAmount"]);
                model.total_savings = model.income_amount - model.expense_amount;
            }

            return model;
        }
    }
}
