using System;
using System.Data.Common;
using log4net;

namespace Elvidor.Persistent.Internal
{
    /// <summary>
    /// 本地数据库的表结构：打开（不存在时创建）数据库文件，版本低于当前版本时建表。
    /// 列的顺序与各DbAccess按序号读取的顺序一致。
    /// </summary>
    class DbSchema : IDisposable
    {
        private const int CurrentVersion = 1;

        private static readonly string[] CreateTables =
        {
            "create table if not exists app_packages (package_name text primary key, app_name text, version_code integer, size_in_byte integer, logo_icon blob, file_path text, app_url text)",
            "create table if not exists app_icons (package_name text primary key, logo_icon blob)",
            "create table if not exists backup_apps (package_name text, app_version_code integer, file_path text, primary key (package_name, app_version_code))",
            "create table if not exists phone_data (imei text primary key, auto_backup_file_path text)",
            "create table if not exists recommend_packages (package_name text primary key, display_name text, version_code integer, size_in_byte integer, logo_icon blob, app_url text, dispaly_order integer, install_count integer)",
            "create table if not exists ota_patchs (patch_name text primary key, down_url text, patch_size integer, patch_md5 text, local_path text)",
            "create table if not exists install_tasks (package_name text, app_source text, display_name text, version_code integer, file_url text, file_path text, file_size integer, icon_data blob, icon_url text)",
        };

        private ILog _logger = LogManager.GetLogger("Database");
        private DbConnection _connection;

        public DbSchema(DbProviderFactory factory, string filePath)
        {
            _connection = CommonDbAccess.OpenConnection(factory, filePath);
        }

        /// <summary>
        /// 数据库版本(user_version)低于当前版本时建表并写入新版本号
        /// </summary>
        public bool UpdateIfNecessary()
        {
            try
            {
                int version;
                using (DbCommand cmd = _connection.CreateCommand())
                {
                    cmd.CommandText = "pragma user_version";
                    version = Convert.ToInt32(cmd.ExecuteScalar());
                }
                if (version >= CurrentVersion)
                {
                    return true;
                }

                using (DbTransaction transaction = _connection.BeginTransaction())
                {
                    foreach (string sql in CreateTables)
                    {
                        using (DbCommand cmd = _connection.CreateCommand())
                        {
                            cmd.Transaction = transaction;
                            cmd.CommandText = sql;
                            cmd.ExecuteNonQuery();
                        }
                    }
                    using (DbCommand cmd = _connection.CreateCommand())
                    {
                        cmd.Transaction = transaction;
                        cmd.CommandText = "pragma user_version=" + CurrentVersion;
                        cmd.ExecuteNonQuery();
                    }
                    transaction.Commit();
                }
                _logger.InfoFormat("Database schema updated from version {0} to {1}.", version, CurrentVersion);
                return true;
            }
            catch (Exception ex)
            {
                _logger.Error("DbSchema.UpdateIfNecessary failed. " + ex.Message);
                return false;
            }
        }

        public void Dispose()
        {
            if (_connection != null)
            {
                _connection.Dispose();
                _connection = null;
            }
        }
    }
}
