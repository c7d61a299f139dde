/*
 * Switches SQLitePCL to the sqlite3mc native provider once per process; the lock and flag make
 * repeat or concurrent calls return without setting it again.
 */
using SQLitePCL;

namespace CalteTra.DAL;

/// <summary>
/// CalteTra\.DAL\SqliteProviderInitializer
/// 初始化SQLite提供程序以调用sqlite3mc（SQLite3 Multiple Ciphers）引擎以访问加密数据库文件。
/// </summary>
public static class SqliteProviderInitializer
{
    static readonly object LockObject=new();
    static bool initialized;

    /// <summary>
    /// 应在访问加密数据库文件之前执行一次。
    /// </summary>
    public static void Initialize()
    {
        lock(LockObject)
        {
            if(initialized)return;
            raw.SetProvider(new SQLite3Provider_sqlite3mc());
            Batteries.Init();
            initialized=true;
        }
    }
}
