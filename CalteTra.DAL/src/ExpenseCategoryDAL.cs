/*
 * Maintains a two-level tree of expense categories in SQLite. Rows with user id 0 are shared
 * system categories, and other rows belong to one user. Save routes an action name to ExecuteSave,
 * which makes every change inside one transaction on one reused command: it loads the current row
 * for non-add actions, checks the parent, then either soft-deletes or checks for name conflicts
 * before inserting, renaming or undeleting. Restoring a deleted category takes two calls, the
 * first returning RestoreRequired. GetList reads system and user rows, and CanUse decides whether
 * a category may be attached to a record.
 */
using System.Data;
using Microsoft.Data.Sqlite;
using CalteTra.Model;

namespace CalteTra.DAL
{
    public class ExpenseCategoryDAL
    {
        private readonly DataHelper20251029 _mDataHelper20251029;
        public ExpenseCategoryDAL(DataHelper20251029 helper) => _mDataHelper20251029 = helper;

        /// <summary>
        /// Action names are matched exactly and case-sensitively. Any other value throws before any
        /// database work.
        /// </summary>
        public LedgerCategorySaveResponse Save(LedgerCategoryRequest request, int userId)
        {
            if (userId <= 0) throw new ArgumentException("用户身份无效");
            return request.Act switch
            {
                "Add" => Insert(request, userId),
                "Change" => Update(request, userId),
                "Delete" => Delete(request, userId),
                "Restore" => Restore(request, userId),
                _ => throw new ArgumentException("不支持的分类操作")
            };
        }

        public LedgerCategorySaveResponse Insert(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Add");
        }

        public LedgerCategorySaveResponse Update(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Change");
        }

        public LedgerCategorySaveResponse Restore(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Restore");
        }

        private LedgerCategorySaveResponse ExecuteSave(LedgerCategoryRequest request, int userId, string act)
        {
            if (userId <= 0) throw new ArgumentException("用户身份无效");
            if (act is not ("Add" or "Change" or "Delete" or "Restore")) throw new ArgumentException("不支持的分类操作");
            // A null name counts as empty. Delete never uses the name, and Restore replaces it
            // with the stored name.
            var trimmedName = (request.Name ?? string.Empty).Trim();
            using var connection = new SqliteConnection(_mDataHelper20251029._connectionString);
            connection.Open();
            using var transaction = connection.BeginTransaction();
            using var command = connection.CreateCommand();
            command.Transaction = transaction;
            command.Parameters.AddWithValue("@user", userId);
            command.Parameters.AddWithValue("@id", request.Id);
            command.Parameters.AddWithValue("@name", trimmedName);
            command.Parameters.AddWithValue("@parent", request.ParentId);
            var effectiveParentId = request.ParentId;

            // 编辑和恢复都使用数据库里的当前父级推导查重范围，客户端传来的歧义父级标识不能改变写入范围。
            if (act != "Add")
            {
                // Requiring ec_user_id to equal a positive user id means system rows are never
                // found here, so they cannot be changed or deleted. The reader is disposed at the
                // end of this block, before the command runs its next query.
                command.CommandText = "SELECT ec_parent_id,ec_name,ec_is_deleted FROM ExpenseCategory WHERE ec_id=@id AND ec_user_id=@user";
                using var current = command.ExecuteReader();
                if (!current.Read())
                    throw new ArgumentException("分类不存在或不属于你；系统分类不可修改、删除");
                // The stored parent replaces the client's ParentId, so a change or restore cannot
                // move the row into another sibling group.
                effectiveParentId = current.GetInt32(0);
                if (act == "Restore") trimmedName = current.GetString(1);
                if (act == "Change" && current.GetInt32(2) != 0)
                    throw new ArgumentException("请先恢复已删除的分类");
            }

            command.Parameters["@parent"].Value = effectiveParentId;
            command.Parameters["@name"].Value = trimmedName;
            // A second-level category needs an undeleted top-level parent owned by the system or
            // by this user. For example, restoring a child whose parent is deleted throws. Rows
            // with parent 0 are top-level and skip this check.
            if (act != "Delete" && effectiveParentId != 0)
            {
                command.CommandText = "SELECT COUNT(*) FROM ExpenseCategory WHERE ec_id=@parent " +
                                      "AND ec_parent_id=0 AND ec_user_id IN (0,@user) AND ec_is_deleted=0";
                if (Convert.ToInt32(command.ExecuteScalar()) != 1)
                    throw new ArgumentException("一级分类不存在或已删除，请先恢复一级分类");
            }

            // 删除二级分类不重定位已有账单；让语义明确的“无二级分类”账单继续保留自身分类。
            if (act == "Delete")
            {
                // Delete is refused while any undeleted child exists. Otherwise it only sets the
                // deleted flag and skips the name checks below.
                command.CommandText = "SELECT COUNT(*) FROM ExpenseCategory WHERE ec_parent_id=@id AND ec_is_deleted=0";
                if (Convert.ToInt32(command.ExecuteScalar()) > 0)
                    throw new ArgumentException("此一级分类还有有效二级分类，请先处理二级分类");
                command.CommandText = "UPDATE ExpenseCategory SET ec_is_deleted=1,ec_update_time=datetime('now','localtime') " +
                                      "WHERE ec_id=@id AND ec_user_id=@user";
                command.ExecuteNonQuery();
                transaction.Commit();
                return new LedgerCategorySaveResponse { Id = request.Id };
            }

            if (trimmedName.Length == 0 || trimmedName.Length > 50 || trimmedName.Any(char.IsControl))
                throw new ArgumentException("分类名称须为1至50个字符，不能包含换行或控制字符");
            // Deleted rows are included in this search. Ordering by ec_user_id puts a system match
            // (owner 0) first, and only the first row read decides the conflict.
            command.CommandText = "SELECT ec_id,ec_user_id,ec_is_deleted FROM ExpenseCategory " +
                                  "WHERE ec_parent_id=@parent AND ec_name=@name AND ec_user_id IN (0,@user) ORDER BY ec_user_id";
            var conflictId = 0;
            var conflictOwner = -1;
            var conflictDeleted = 0;
            using (var reader = command.ExecuteReader())
            {
                if (reader.Read())
                {
                    conflictId = reader.GetInt32(0);
                    conflictOwner = reader.GetInt32(1);
                    conflictDeleted = reader.GetInt32(2);
                }
            }
            // 只允许编辑自己原记录为原名；重名的他人记录、系统记录或已停用记录都会干扰当前账本契约。
            if (conflictId > 0 && conflictOwner == 0)
                throw new ArgumentException("已有同名系统分类，请直接使用系统分类");
            // A match on the row itself passes. Renaming id 7 to its current name finds id 7 and
            // continues, while a name already held by id 9 throws.
            if (conflictId > 0 && conflictId != request.Id && act != "Add")
                throw new ArgumentException("已有同名分类，请使用其他名称；已删除的同名分类请先恢复");
            // Adding a name already used by one of the user's deleted categories becomes a
            // restore. Without ConfirmRestore, the deleted row's id is returned with
            // RestoreRequired. With ConfirmRestore, @id is pointed at that row so the undelete
            // statement runs.
            if (act == "Add" && conflictId > 0)
            {
                // 这是停用用户妥协范围内的唯一同名类型：已停用的个人分类要求通过客户端确认后恢复并返回 ID。
                if (conflictDeleted == 0)
                    throw new ArgumentException("你已添加同名分类");
                if (!request.ConfirmRestore)
                    return new LedgerCategorySaveResponse { Id = conflictId, RestoreRequired = true };
                command.Parameters["@id"].Value = conflictId;
            }
            else if (act == "Restore" && !request.ConfirmRestore)
            {
                // The first Restore call only asks for confirmation. Nothing is written, and the
                // transaction is disposed without commit.
                return new LedgerCategorySaveResponse { Id = request.Id, RestoreRequired = true };
            }

            // The insert copies the parent's icon key, or '' when no parent row matches, and
            // places the new row after its siblings: sort values 10 and 20 give 30, and a first
            // child gets 10. The default branch undeletes, both for Restore and for an add that
            // found a deleted match.
            command.CommandText = (act switch
            {
                "Add" when conflictId == 0 =>
                    "INSERT INTO ExpenseCategory(ec_user_id,ec_parent_id,ec_code,ec_name,ec_icon_key,ec_sort) " +
                    "VALUES(@user,@parent,@code,@name,COALESCE((SELECT ec_icon_key FROM ExpenseCategory WHERE ec_id=@parent),''),COALESCE((SELECT MAX(ec_sort)+10 FROM ExpenseCategory WHERE ec_parent_id=@parent),10)) RETURNING ec_id",
                "Change" =>
                    "UPDATE ExpenseCategory SET ec_name=@name,ec_update_time=datetime('now','localtime') WHERE ec_id=@id AND ec_user_id=@user RETURNING ec_id",
                _ =>
                    "UPDATE ExpenseCategory SET ec_is_deleted=0,ec_update_time=datetime('now','localtime') WHERE ec_id=@id AND ec_user_id=@user RETURNING ec_id"
            });
            // This parameter is added after the SQL is chosen and is used only by INSERT. It gives
            // each new row a random code of 32 hex digits.
            command.Parameters.AddWithValue("@code", "custom_" + Guid.NewGuid().ToString("N"));
            try
            {
                // When RETURNING yields no row, the result is 0, which throws and leaves the
                // transaction uncommitted.
                var saved = Convert.ToInt32(command.ExecuteScalar() ?? 0);
                if (saved <= 0) throw new ArgumentException("分类已变化，请刷新重试");
                transaction.Commit();
                return new LedgerCategorySaveResponse { Id = saved };
            }
            catch (SqliteException ex) when (ex.SqliteExtendedErrorCode == 2067)
            {
                // 2067 is SQLite's unique-constraint failure code, which is reported to the caller
                // as a name clash.
                throw new ArgumentException("已有同名分类，请刷新后重试");
            }
        }

        public LedgerCategorySaveResponse Delete(LedgerCategoryRequest request, int userId)
        {
            return ExecuteSave(request, userId, "Delete");
        }

        /// <summary>
        /// With the default user 0, only system rows are returned. Deleted rows are included along
        /// with their flag, and results are ordered by parent, then by sort value, then by id.
        /// </summary>
        public List<ExpenseCategoryModel> GetList(int userId = 0)
        {
            string sql = "SELECT * FROM ExpenseCategory WHERE ec_user_id IN (0,@user) ORDER BY ec_parent_id,ec_sort,ec_id";
            var values = new Dictionary<string, object> { ["user"] = userId };
            var dt = _mDataHelper20251029.QueryRecords(sql, values);
            var list = new List<ExpenseCategoryModel>();
            foreach (DataRow row in dt.Rows)
            {
                list.Add(new ExpenseCategoryModel
                {
                    ec_id = row["ec_id"].ToString() ?? "",
                    ec_parent_id = Convert.ToInt32(row["ec_parent_id"]),
                    ec_user_id = Convert.ToInt32(row["ec_user_id"]),
                    ec_is_deleted = Convert.ToInt32(row["ec_is_deleted"]),
                    ec_code = row["ec_code"].ToString() ?? "",
                    ec_name = row["ec_name"].ToString() ?? "",
                    ec_icon_key = row["ec_icon_key"].ToString() ?? "",
                    ec_sort = Convert.ToInt32(row["ec_sort"]),
                    ec_create_time = row["ec_create_time"].ToString() ?? "",
                    ec_update_time = row["ec_update_time"].ToString() ?? ""
                });
            }
            return list;    
        }

        /// <summary>
        /// Exactly one row must match. The category's parent must be top-level, and both must be
        /// visible to the user. A deleted category or parent is allowed only when id equals
        /// previousId. For example, editing a record already on deleted leaf 12 with previousId 12
        /// passes, while a new record with previousId 0 fails.
        /// </summary>
        public bool CanUse(int id, int userId, int previousId=0)
        {
            // 写入只能绑定当前可见且父级有效的叶子分类；历史编辑可例外使用自己的旧叶子。
            return _mDataHelper20251029.QueryRecords("SELECT C.ec_id FROM ExpenseCategory C INNER JOIN ExpenseCategory P ON P.ec_id=C.ec_parent_id WHERE C.ec_id=@id AND C.ec_user_id IN (0,@user) AND P.ec_user_id IN (0,@user) AND P.ec_parent_id=0 AND (C.ec_id=@previous OR (C.ec_is_deleted=0 AND P.ec_is_deleted=0))",
                new Dictionary<string, object> { ["id"] = id, ["user"] = userId,["previous"]=previousId }).Rows.Count == 1;
        }
    }
}
