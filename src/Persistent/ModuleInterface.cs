/*
 * Creates a local SQLite database on a background thread, then runs callers' database work one
 * call at a time. Initialize starts the setup, which places the file in the program's app-data
 * folder, updates its schema and then stores the shared CommonDbAccess. ExecuteDbFunctionResult
 * waits until that setup ends, then runs a caller's function under a lock on the shared object.
 * FormatFieldValue quotes text for SQL.
 */
using System;
using System.Data.Common;
using System.Data.SQLite;
using System.IO;
using Elvidor.Persistent.Internal;

namespace Elvidor.Persistent
{
    static class ModuleInterface
    {
        //创建数据库连接
        private static DbProviderFactory _sqliteDbProvider = null;        
        //初始化顶层对象
        private static CommonDbAccess _commonDbAccess = null;

        private static IAsyncResult _async = null;
        private static Action _delegate = null;

        public static void Initialize()
        {
            _delegate = new Action(InnerInitialize);
            // EndInvoke in the completion callback rethrows any exception that escaped
            // InnerInitialize.
            _async = _delegate.BeginInvoke(ar =>
            {
                _delegate.EndInvoke(ar);
            }, null);
        }

        /// <summary>
        /// 初始化
        /// </summary>
        private static void InnerInitialize()
        {
            try
            {
                //建立链接
                string localDir = Directory.ModuleInterface.DirectoryService.GetProgramAppDataPath();
                string filePath = Path.Combine(localDir, "assistantlocaldata.db");
                _sqliteDbProvider = DbProviderFactories.GetFactory("System.Data.SQLite");

                DbSchema dbSchema = new DbSchema(_sqliteDbProvider, filePath);
                if (!dbSchema.UpdateIfNecessary())
                {
                    // This is caught below, so _commonDbAccess stays null.
                    throw new InvalidOperationException("DbSchema update database failed.");
                }
                dbSchema.Dispose();

                _commonDbAccess = new CommonDbAccess(_sqliteDbProvider, filePath);
            }
            catch (Exception ex)
            {
                if (!DispatchedException.RethrowInGui(ex, null))
                {
                    // Only reached when RethrowInGui returns false.
                    throw;
                }
            }
        }

        public static void Setup()
        {
        }

        private static CommonDbAccess CommonDbAccess
        {
            get 
            {
                // Initialize must have run first, or _async is null; the handle is also signalled
                // when setup failed.
                _async.AsyncWaitHandle.WaitOne();
                return _commonDbAccess;
            }
        }
        
        /// <summary>
        /// 格式化字段
        /// </summary>
        /// <param name="value">文本</param>
        /// <returns></returns>
        public static string FormatFieldValue(string value)
        {
            if (value == null)
            {
                return "null";
            }
            // Doubles embedded quotes: O'Brien becomes 'O''Brien'.
            return "\'" + value.Replace("\'", "\'\'") + "\'";
        }

        public static T ExecuteDbFunctionResult<T>(System.Func<CommonDbAccess, T> @delegate)
        {
            CommonDbAccess cda = CommonDbAccess;
            if (cda == null || @delegate == null)
            {
                // Also covers failed setup, yielding default(T).
                return default(T);
            }
            // Calls from different threads run one after another.
            lock (cda)
            {
                return @delegate(cda);
            }
        }
    }
}
