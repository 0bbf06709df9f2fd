using System;
using System.Collections.Generic;
using System.Data.Common;
using System.IO;
using System.Text;
using log4net;
using Elvidor.Persistent;

namespace Elvidor.Local.Internal
{
    /// <summary>
    /// app_packages表的访问：package_name, app_name, version_code, size_in_byte, logo_icon, file_path, app_url
    /// </summary>
    class AppPackageDbAccess
    {
        private ILog _logger;

        public AppPackageDbAccess()
        {
            _logger = LogManager.GetLogger("AppPackageDbAccess");
        }

        /// <summary>
        /// 读取全部记录；deleteInvalid为true时删除既没有本地文件也没有下载地址的记录
        /// </summary>
        public List<AppRecord> SelectAll(bool deleteInvalid)
        {
            return ModuleInterface.ExecuteDbFunctionResult<List<AppRecord>>(commonDb =>
            {
                List<AppRecord> rv = new List<AppRecord>();
                List<AppRecord> invalid = new List<AppRecord>();
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = "select package_name, app_name, version_code, size_in_byte, logo_icon, file_path, app_url from app_packages";
                    try
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                AppRecord record = new AppRecord();
                                if (!reader.IsDBNull(0))
                                {
                                    record.PackageName = reader[0].ToString();
                                }
                                if (!reader.IsDBNull(1))
                                {
                                    record.AppName = reader[1].ToString();
                                }
                                if (!reader.IsDBNull(2))
                                {
                                    record.VersionCode = Convert.ToInt32(reader[2]);
                                }
                                if (!reader.IsDBNull(3))
                                {
                                    record.FileSize = Convert.ToInt32(reader[3]);
                                }
                                if (!reader.IsDBNull(4))
                                {
                                    record.LogoIcon = (byte[])reader[4];
                                }
                                if (!reader.IsDBNull(5))
                                {
                                    record.FilePath = reader[5].ToString();
                                }
                                if (!reader.IsDBNull(6))
                                {
                                    record.AppUrl = reader[6].ToString();
                                }

                                bool fileReady = !String.IsNullOrEmpty(record.FilePath) && File.Exists(record.FilePath);
                                if (!fileReady && String.IsNullOrEmpty(record.AppUrl))
                                {
                                    invalid.Add(record);
                                }
                                else
                                {
                                    rv.Add(record);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("AppPackageDbAccess.SelectAll failed. " + ex.Message);
                        return null;
                    }
                }
                if (deleteInvalid)
                {
                    foreach (AppRecord one in invalid)
                    {
                        using (DbCommand cmd = commonDb.CreateCommand())
                        {
                            cmd.CommandText = "delete from app_packages where package_name=@package_name";
                            AddParameter(cmd, "@package_name", one.PackageName);
                            try
                            {
                                cmd.ExecuteNonQuery();
                            }
                            catch (Exception ex)
                            {
                                _logger.Error("AppPackageDbAccess.SelectAll delete invalid failed. " + ex.Message);
                            }
                        }
                    }
                }
                return rv;
            });
        }

        public bool InsertOne(AppRecord record)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                if (String.IsNullOrEmpty(record.PackageName))
                {
                    return false;
                }
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = "insert into app_packages (package_name, app_name, version_code, size_in_byte, logo_icon, file_path, app_url) "
                                    + "values (@package_name, @app_name, @version_code, @size_in_byte, @logo_icon, @file_path, @app_url);";
                    AddParameter(cmd, "@package_name", record.PackageName);
                    AddParameter(cmd, "@app_name", record.AppName);
                    AddParameter(cmd, "@version_code", record.VersionCode);
                    AddParameter(cmd, "@size_in_byte", record.FileSize);
                    AddParameter(cmd, "@logo_icon", record.LogoIcon);
                    AddParameter(cmd, "@file_path", record.FilePath);
                    AddParameter(cmd, "@app_url", record.AppUrl);
                    try
                    {
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("AppPackageDbAccess.InsertOne failed. " + ex.Message);
                        return false;
                    }
                }
            });
        }

        /// <summary>
        /// 只写入newValue中非空（数值大于0）的字段，成功后把这些字段复制到origin
        /// </summary>
        public bool UpdateOne(AppRecord origin, AppRecord newValue)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    StringBuilder sqlText = new StringBuilder();
                    sqlText.Append("update app_packages set ");
                    if (newValue.AppName != null)
                    {
                        sqlText.Append("app_name=@app_name,");
                        AddParameter(cmd, "@app_name", newValue.AppName);
                    }
                    if (newValue.VersionCode > 0)
                    {
                        sqlText.Append(" version_code=@version_code,");
                        AddParameter(cmd, "@version_code", newValue.VersionCode);
                    }
                    if (newValue.FileSize > 0)
                    {
                        sqlText.Append(" size_in_byte=@size_in_byte,");
                        AddParameter(cmd, "@size_in_byte", newValue.FileSize);
                    }
                    if (newValue.LogoIcon != null)
                    {
                        sqlText.Append(" logo_icon=@logo_icon,");
                        AddParameter(cmd, "@logo_icon", newValue.LogoIcon);
                    }
                    if (newValue.FilePath != null)
                    {
                        sqlText.Append(" file_path=@file_path,");
                        AddParameter(cmd, "@file_path", newValue.FilePath);
                    }
                    if (newValue.AppUrl != null)
                    {
                        sqlText.Append(" app_url=@app_url,");
                        AddParameter(cmd, "@app_url", newValue.AppUrl);
                    }

                    int pos = sqlText.Length;
                    if (sqlText[pos - 1] != ',')
                    {
                        return false;
                    }
                    sqlText.Remove(pos - 1, 1);
                    sqlText.Append(" where package_name=@package_name;");
                    AddParameter(cmd, "@package_name", origin.PackageName);
                    cmd.CommandText = sqlText.ToString();

                    try
                    {
                        if (1 != cmd.ExecuteNonQuery())
                        {
                            return false;
                        }
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("AppPackageDbAccess.UpdateOne failed. " + ex.Message);
                        return false;
                    }

                    if (newValue.AppName != null)
                    {
                        origin.AppName = newValue.AppName;
                    }
                    if (newValue.VersionCode > 0)
                    {
                        origin.VersionCode = newValue.VersionCode;
                    }
                    if (newValue.FileSize > 0)
                    {
                        origin.FileSize = newValue.FileSize;
                    }
                    if (newValue.LogoIcon != null)
                    {
                        origin.LogoIcon = newValue.LogoIcon;
                    }
                    if (newValue.FilePath != null)
                    {
                        origin.FilePath = newValue.FilePath;
                    }
                    if (newValue.AppUrl != null)
                    {
                        origin.AppUrl = newValue.AppUrl;
                    }
                    return true;
                }
            });
        }

        public bool DeleteOne(string packageName)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = "delete from app_packages where package_name=@package_name;";
                    AddParameter(cmd, "@package_name", packageName);
                    try
                    {
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        _logger.Error("AppPackageDbAccess.DeleteOne failed. " + ex.Message);
                        return false;
                    }
                }
            });
        }

        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }
}
