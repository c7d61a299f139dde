/*
 * Reads and changes one user's settlement accounts, and every statement is scoped to the given
 * user id. GetList skips soft-deleted rows. Save inserts, renames or soft-deletes on its own
 * connection, opened from the helper's connection string.
 */
using Microsoft.Data.Sqlite;
using CalteTra.Model;
namespace CalteTra.DAL;

public class SettlementAccountDAL(DataHelper20251029 dataHelper)
{
    readonly DataHelper20251029 helper=dataHelper;
    public List<SettlementAccountModel> GetList(int userId)
    {
        var t=helper.QueryRecords("SELECT * FROM SettlementAccount WHERE sa_user_id=@user AND sa_deleted=0 ORDER BY sa_id",new(){["user"]=userId});
        return t.Rows.Cast<System.Data.DataRow>().Select(Map).ToList();
    }
    /// <summary>
    /// Unlike GetList it does not filter sa_deleted, so a soft-deleted account is still returned,
    /// with Deleted set true.
    /// </summary>
    public SettlementAccountModel? Get(int id,int userId)
    {
        var t=helper.QueryRecords("SELECT * FROM SettlementAccount WHERE sa_id=@id AND sa_user_id=@user",new(){["id"]=id,["user"]=userId});
        return t.Rows.Count==0?null:Map(t.Rows[0]);
    }
    /// <summary>
    /// Returns the affected sa_id, or 0 when Change or Delete matched no live row of this user,
    /// since RETURNING then yields nothing and ExecuteScalar returns null. An unknown act throws
    /// before the command runs.
    /// </summary>
    public int Save(string act,int id,int userId,string name)
    {
        using var connection=new SqliteConnection(helper._connectionString);connection.Open();using var command=connection.CreateCommand();
        command.CommandText=act switch
        {
            "Add"=>"INSERT INTO SettlementAccount(sa_user_id,sa_name) VALUES(@user,@name) RETURNING sa_id",
            "Change"=>"UPDATE SettlementAccount SET sa_name=@name,sa_update_time=datetime('now','localtime') WHERE sa_id=@id AND sa_user_id=@user AND sa_deleted=0 RETURNING sa_id",
            "Delete"=>"UPDATE SettlementAccount SET sa_deleted=1,sa_update_time=datetime('now','localtime') WHERE sa_id=@id AND sa_user_id=@user AND sa_deleted=0 RETURNING sa_id",
            _=>throw new ArgumentException("不支持的账户操作")
        };
        command.Parameters.AddWithValue("@user",userId);command.Parameters.AddWithValue("@id",id);command.Parameters.AddWithValue("@name",name);
        // SQLite extended code 2067 is a UNIQUE constraint failure, reported here as a duplicate
        // account name; other SQLite errors pass through unchanged.
        try{return Convert.ToInt32(command.ExecuteScalar()??0);}catch(SqliteException ex) when(ex.SqliteExtendedErrorCode==2067){throw new ArgumentException("你已添加同名账户，请使用其他名称");}
    }
    static SettlementAccountModel Map(System.Data.DataRow row)=>new(){Id=Convert.ToInt32(row["sa_id"]),UserId=Convert.ToInt32(row["sa_user_id"]),Name=row["sa_name"].ToString()??"",Deleted=Convert.ToInt32(row["sa_deleted"])!=0,CreatedAt=row["sa_create_time"].ToString()??""};
}
