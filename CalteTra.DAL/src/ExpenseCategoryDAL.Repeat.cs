/*
 * Reads and changes the expense category tree, where rows with ec_parent_id 0 act as first-level
 * categories and rows with ec_user_id 0 are system rows shared by every user. Save maps the
 * request's Act string to Insert, Update, Delete or Restore, and each of those passes into
 * ExecuteSave. ExecuteSave opens its own connection and runs every check and the final write in
 * one transaction, committing only when all checks pass. GetList returns system rows plus the
 * user's own rows, and CanUse tells whether an id may be assigned as a second-level category.
 */
using System;
using System.Collections.Generic;
using System.Data;
using System.Linq;
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL
{
    /// <summary>
    /// 支出分类
    /// </summary>
    public class ExpenseCategoryDAL
    {
        /// <summary>
        /// 数据库执行对象
        /// </summary>
        private readonly DataHelper20251029 _mDataHelper20251029;

        /// <summary>
        /// 初始化数据访问层
        /// </summary>
        /// <param name="helper">查询执行器</param>
        public ExpenseCategoryDAL(DataHelper20251029 helper)
        {
            _mDataHelper20251029 = helper;
        }

        /// <summary>
        /// 新增、修改、删除或恢复
        /// </summary>
        public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId)
        {
            if (userId <= 0) throw new ArgumentException("用户身份无效");

            // An unknown Act, including null, reaches the throwing arm, so nothing is opened or
            // written for it.
            return request.Act switch
            {
                "Add" => Insert(request, userId),
                "Change" => Update(request, userId),
                "Delete" => Delete(request, userId),
                "Restore" => Restore(request, userId),
                _ => throw new ArgumentException("不支持的分类操作")
            };
        }

        /// <summary>
        /// 新增分类
        /// </summary>
        public LedgerCategorySaveResponse Insert(LedgerCategoryRequest request, int userId)
        {
            // Insert, Update, Restore and Delete are thin public entry points that can be called
            // without Save, which is why ExecuteSave repeats the user check.
            return ExecuteSave(request, userId, "Add");
        }

        /// <summary>
        /// 修改分类
        /// </summary>
        public LedgerCategorySaveResponse Update(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Change");
        }

        /// <summary>
        /// 恢复
        /// </summary>
        public LedgerCategorySaveResponse Restore(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Restore");
        }

        /// <summary>
        /// 执行保存动作
        /// </summary>
        private LedgerCategorySaveResponse ExecuteSave(LedgerCategoryRequest request, int userId, string act)
        {
            if (userId <= 0) throw new ArgumentException("用户身份无效");
            // ExecuteSave is private and its only callers are the four wrappers, so this guard
            // fires only if a new caller passes some other string.
            if (act != "Add" && act != "Change" && act != "Delete" && act != "Restore") throw new ArgumentException("不支持的分类操作");
            // A null name becomes empty and surrounding whitespace is dropped before the length
            // check and the duplicate lookup, so " Food " and "Food" count as the same name.
            var name = (request.Name ?? "").Trim();
            // The connection is opened here rather than through the helper's query methods, so
            // every read and write below shares tx; leaving the using blocks without Commit rolls
            // everything back.
            using (var con = new SqliteConnection(_mDataHelper20251029._connectionString))
            {
                con.Open();
                using (var tx = con.BeginTransaction())
                using (var cmd = con.CreateCommand())
                {
                    cmd.Transaction = tx;
                    // The parameters are bound once and reused by each CommandText below; @parent
                    // and @name are overwritten once the stored row has been read.
                    cmd.Parameters.AddWithValue("@user", userId);
                    cmd.Parameters.AddWithValue("@id", request.Id);
                    cmd.Parameters.AddWithValue("@name", name);
                    cmd.Parameters.AddWithValue("@parent", request.ParentId);
                    var parentId = request.ParentId;
                    // For every action except Add the row must belong to this user. Because userId
                    // is positive, system rows (ec_user_id 0) never match, so they cannot be
                    // changed, deleted or restored.
                    if (act != "Add")
                    {
                        cmd.CommandText = "SELECT ec_parent_id,ec_name,ec_is_deleted FROM ExpenseCategory WHERE ec_id=@id AND ec_user_id=@user";
                        using (var r = cmd.ExecuteReader())
                        {
                            if (!r.Read()) throw new ArgumentException("分类不存在或不属于你；系统分类不可修改、删除");

                            // The stored parent replaces the request's ParentId, so Change cannot
                            // move a category, and Restore takes the stored name and ignores
                            // request.Name.
                            parentId = r.GetInt32(0);
                            if (act == "Restore") name = r.GetString(1);
                            if (act == "Change" && r.GetInt32(2) != 0) throw new ArgumentException("请先恢复已删除的分类");
                        }
                    }
                    cmd.Parameters["@parent"].Value = parentId;
                    cmd.Parameters["@name"].Value = name;
                    // Any non-Delete action on a second-level row needs a live first-level parent
                    // owned by the user or the system. For example, restoring a child whose parent
                    // is still deleted fails here, so the parent has to be restored first.
                    if (act != "Delete" && parentId != 0)
                    {
                        cmd.CommandText = "SELECT COUNT(*) FROM ExpenseCategory WHERE ec_id=@parent AND ec_parent_id=0 AND ec_user_id IN (0,@user) AND ec_is_deleted=0";
                        if (Convert.ToInt32(cmd.ExecuteScalar()) != 1) throw new ArgumentException("一级分类不存在或已删除，请先恢复一级分类");
                    }
                    if (act == "Delete")
                    {
                        // A first-level row with live children cannot be deleted; for a
                        // second-level row the count is 0. Deletion is soft: the row stays with
                        // ec_is_deleted=1 and can be restored later.
                        cmd.CommandText = "SELECT COUNT(*) FROM ExpenseCategory WHERE ec_parent_id=@id AND ec_is_deleted=0";
                        if (Convert.ToInt32(cmd.ExecuteScalar()) > 0) throw new ArgumentException("此一级分类还有有效二级分类，请先处理二级分类");

                        cmd.CommandText = "UPDATE ExpenseCategory SET ec_is_deleted=1,ec_update_time=datetime('now','localtime') WHERE ec_id=@id AND ec_user_id=@user";
                        cmd.ExecuteNonQuery();
                        tx.Commit();
                        return new LedgerCategorySaveResponse { Id = request.Id };
                    }
                    // This check runs after the Delete branch, so Delete never checks the name,
                    // while Restore checks the stored name. Length counts UTF-16 chars, and tabs
                    // and newlines count as control characters.
                    if (name.Length == 0 || name.Length > 50 || name.Any(char.IsControl)) throw new ArgumentException("分类名称须为1至50个字符，不能包含换行或控制字符");

                    // Looks for a sibling with the same name under the same parent among system
                    // and user rows, deleted ones included. ORDER BY ec_user_id puts a system row
                    // (0) first, so when both exist the system match is the one read and rejected.
                    cmd.CommandText = "SELECT ec_id,ec_user_id,ec_is_deleted FROM ExpenseCategory WHERE ec_parent_id=@parent AND ec_name=@name AND ec_user_id IN (0,@user) ORDER BY ec_user_id";
                    var existingId = 0;
                    var existingUser = -1;
                    var existingDeleted = 0;
                    using (var r = cmd.ExecuteReader())
                    {
                        if (r.Read())
                        {
                            existingId = r.GetInt32(0);
                            existingUser = r.GetInt32(1);
                            existingDeleted = r.GetInt32(2);
                        }
                    }
                    if (existingId > 0 && existingUser == 0) throw new ArgumentException("已有同名系统分类，请直接使用系统分类");

                    // For Change and Restore a match on the row itself is accepted. For example,
                    // renaming id 12 to its current name finds id 12 and goes on. Any other match,
                    // live or deleted, is refused.
                    if (existingId > 0 && existingId != request.Id && act != "Add")
                        throw new ArgumentException("已有同名分类，请使用其他名称；已删除的同名分类请先恢复");

                    // When Add finds the user's own deleted row with that name, it becomes a
                    // restore. Without ConfirmRestore nothing is written and RestoreRequired is
                    // returned. With it, @id is pointed at the old row and the default UPDATE arm
                    // below clears its deleted flag.
                    if (act == "Add" && existingId > 0)
                    {
                        if (existingDeleted == 0) throw new ArgumentException("你已添加同名分类");

                        if (!request.ConfirmRestore)
                            return new LedgerCategorySaveResponse
                            {
                                Id = existingId,
                                RestoreRequired = true
                            };

                        cmd.Parameters["@id"].Value = existingId;
                    }
                    else if (act == "Restore" && !request.ConfirmRestore)
                    {
                        // Restore also needs confirmation; the first call only reports
                        // RestoreRequired after all checks pass, and the read-only transaction is
                        // rolled back on dispose.
                        return new LedgerCategorySaveResponse
                        {
                            Id = request.Id,
                            RestoreRequired = true
                        };
                    }
                    // The insert copies the parent's icon key, or '' when no row has id @parent,
                    // and places the new row after its siblings. With sibling sorts 10 and 30 it
                    // gets 40; with no siblings MAX is NULL and it gets 10.
                    cmd.CommandText = act switch
                    {
                        "Add" when existingId == 0 => "INSERT INTO ExpenseCategory(ec_user_id,ec_parent_id,ec_code,ec_name,ec_icon_key,ec_sort) VALUES(@user,@parent,@code,@name,COALESCE((SELECT ec_icon_key FROM ExpenseCategory WHERE ec_id=@parent),''),COALESCE((SELECT MAX(ec_sort)+10 FROM ExpenseCategory WHERE ec_parent_id=@parent),10)) RETURNING ec_id",
                        "Change" => "UPDATE ExpenseCategory SET ec_name=@name,ec_update_time=datetime('now','localtime') WHERE ec_id=@id AND ec_user_id=@user RETURNING ec_id",
                        _ => "UPDATE ExpenseCategory SET ec_is_deleted=0,ec_update_time=datetime('now','localtime') WHERE ec_id=@id AND ec_user_id=@user RETURNING ec_id"
                    };
                    // Only the INSERT uses @code; a fresh GUID in "N" form (32 hex digits) gives
                    // each new row a distinct code.
                    cmd.Parameters.AddWithValue("@code", "custom_" + Guid.NewGuid().ToString("N"));
                    try
                    {
                        // RETURNING gives no row when the UPDATE matched nothing, for example when
                        // the row no longer matches @id and @user. The resulting null becomes 0,
                        // and the transaction is left uncommitted.
                        var id = Convert.ToInt32(cmd.ExecuteScalar() ?? 0);
                        if (id <= 0) throw new ArgumentException("分类已变化，请刷新重试");

                        tx.Commit();
                        return new LedgerCategorySaveResponse { Id = id };
                    }
                    catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067) { throw new ArgumentException("已有同名分类，请刷新后重试"); }
                }
            }
        }

        /// <summary>
        /// 删除分类
        /// </summary>
        public LedgerCategorySaveResponse Delete(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Delete");
        }

        /// <summary>
        /// 获取列表
        /// </summary>
        public List<ExpenseCategoryModel> GetList(int userId = 0)
        {
            // Returns system rows plus the given user's rows, deleted ones included. First-level
            // rows (parent 0) come first, and siblings follow in ec_sort order, then id order. The
            // default userId 0 yields system rows only.
            var dt = _mDataHelper20251029.QueryRecords(
                "SELECT * FROM ExpenseCategory WHERE ec_user_id IN (0,@user) ORDER BY ec_parent_id,ec_sort,ec_id",
                new Dictionary<string, object> { { "user", userId } });
            var list = new List<ExpenseCategoryModel>();
            foreach (DataRow r in dt.Rows)
            {
                // ec_id is kept as text, while the other numeric columns go through
                // Convert.ToInt32, which throws on a DBNull value.
                list.Add(new ExpenseCategoryModel
                {
                    ec_id = r["ec_id"].ToString() ?? "",
                    ec_parent_id = Convert.ToInt32(r["ec_parent_id"]),
                    ec_user_id = Convert.ToInt32(r["ec_user_id"]),
                    ec_is_deleted = Convert.ToInt32(r["ec_is_deleted"]),
                    ec_code = r["ec_code"].ToString() ?? "",
                    ec_name = r["ec_name"].ToString() ?? "",
                    ec_icon_key = r["ec_icon_key"].ToString() ?? "",
                    ec_sort = Convert.ToInt32(r["ec_sort"]),
                    ec_create_time = r["ec_create_time"].ToString() ?? "",
                    ec_update_time = r["ec_update_time"].ToString() ?? ""
                });
            }
            return list;
        }

        /// <summary>
        /// 是否可用
        /// </summary>
        public bool CanUse(int id, int userId, int previousId = 0)
        {
            // Accepts only a second-level row: the join requires a parent whose own ec_parent_id
            // is 0, with both rows owned by the system or the user. Both rows must be live unless
            // id equals previousId, which lets an already-stored id pass even if it or its parent
            // was later deleted.
            return _mDataHelper20251029.QueryRecords(
                    "SELECT C.ec_id FROM ExpenseCategory C INNER JOIN ExpenseCategory P ON P.ec_id=C.ec_parent_id WHERE C.ec_id=@id AND C.ec_user_id IN (0,@user) AND P.ec_user_id IN (0,@user) AND P.ec_parent_id=0 AND (C.ec_id=@previous OR (C.ec_is_deleted=0 AND P.ec_is_deleted=0))",
                    new Dictionary<string, object> { { "id", id }, { "user", userId }, { "previous", previousId } })
                .Rows.Count == 1;
        }
    }
}
