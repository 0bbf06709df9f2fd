/*
 * Reads, inserts and deletes rows of the backup_apps table, running each operation as a lambda
 * passed to ModuleInterface.ExecuteDbFunctionResult, which supplies the object that creates the
 * commands and returns the lambda's result. SelectAll maps each row into a BackupAppRecord and
 * keeps only records whose file exists on disk. It then deletes the other rows from the table by
 * package name and version code, after the reader has been disposed. InsertOne and DeleteOne bind
 * the text values through AddParameter, while the integer version code is formatted straight into
 * the SQL text.
 */
using log4net;
using System;
using System.Collections.Generic;
using System.Data;
using System.Data.Common;
using System.Linq;
using System.Text;
using Elvidor.Persistent;

namespace Elvidor.Local.Internal
{
    class BackupAppDbAccess
    {
        #region 成员变量定义

        /// <summary>
        /// Logger named "BackupAppDbAccess"; every method writes its caught exceptions here instead
        /// of rethrowing them.
        /// </summary>
        private ILog _logger;
        
        #endregion

        #region 构造方法

        public BackupAppDbAccess()
        {
            _logger = LogManager.GetLogger("BackupAppDbAccess");
        }

        #endregion

        #region 公开接口

        public List<BackupAppRecord> SelectAll()
        {
            // The value returned by the lambda becomes SelectAll's result: null if the query
            // throws, otherwise a list of existing-file records, which may be empty.
            return ModuleInterface.ExecuteDbFunctionResult(
                (commonDb) =>
                {
                    List<BackupAppRecord> allRecords = new List<BackupAppRecord>();

                    // Rows whose file is missing are gathered here and purged from the table once
                    // reading is finished.
                    List<BackupAppRecord> invalidRecords = new List<BackupAppRecord>();

                    using (var command = commonDb.CreateCommand())
                    {
                        command.CommandText = "select * from backup_apps";

                        try
                        {
                            using (var reader = command.ExecuteReader())
                            {
                                while (reader.Read())
                                {
                                    BackupAppRecord newRecord = new BackupAppRecord();

                                    // Columns are read by position (0 package name, 1 version
                                    // code, 2 file path), so the table's column order must match;
                                    // a NULL column leaves the property at its default of null or
                                    // 0.
                                    if (!reader.IsDBNull(0))
                                    {
                                        newRecord.PackageName = reader[0].ToString();
                                    }

                                    if (!reader.IsDBNull(1))
                                    {
                                        newRecord.AppVersionVode = Convert.ToInt32(reader[1]);
                                    }

                                    if (!reader.IsDBNull(2))
                                    {
                                        newRecord.FilePath = reader[2].ToString();
                                    }

                                    // IsFileReady checks the disk on each call, so a row whose
                                    // file was removed since it was stored is treated as invalid
                                    // and deleted below.
                                    if (newRecord.IsFileReady)
                                    {
                                        allRecords.Add(newRecord);
                                    }
                                    else
                                    {
                                        invalidRecords.Add(newRecord);
                                    }
                                }
                            }
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("BackupAppDbAccess.SelectAll faled. " + ex.Message);
                            // Returning here skips the cleanup, so no rows are deleted when
                            // reading throws, even for records already classed as invalid.
                            return null;
                        }

                        // Deletion starts only after the reader's using block has closed it.
                        if (invalidRecords.Count > 0)
                        {
                            foreach (BackupAppRecord backupRecord in invalidRecords)
                            {
                                using (var deleteCommand = commonDb.CreateCommand())
                                {
                                    // The delete matches both package name and version code, so
                                    // every row sharing that pair is removed.
                                    deleteCommand.CommandText = string.Format(
                                        "delete from backup_apps where package_name=@package_name and app_version_code={0};",
                                        backupRecord.AppVersionVode);
                                    AddParameter(deleteCommand, "@package_name", backupRecord.PackageName);

                                    try
                                    {
                                        deleteCommand.ExecuteNonQuery();
                                    }
                                    catch (Exception ex)
                                    {
                                        // A failed delete is only logged; the loop goes on with
                                        // the next record and the valid list is still returned.
                                        _logger.Error("InstallTaskDbAccess.SelectAll delete invalid faled. " + ex.Message);
                                    }
                                }
                            }
                        }

                        return allRecords;
                    }
                }
            );
        }

        public bool InsertOne(BackupAppRecord newRecord)
        {
            return ModuleInterface.ExecuteDbFunctionResult(
                (commonDb) =>
                {
                    // Values are appended in the column order package_name, app_version_code,
                    // file_path.
                    StringBuilder sqlTextBuilder = new StringBuilder();

                    sqlTextBuilder.Append("insert into backup_apps (package_name, app_version_code, file_path) values (");

                    // A null or empty package name returns false before any command is created, so
                    // nothing reaches the database.
                    if (string.IsNullOrEmpty(newRecord.PackageName))
                    {
                        return false;
                    }
                    sqlTextBuilder.Append("@package_name, ");

                    // A negative version code is stored as 0; for example, -5 produces "0, " in
                    // the SQL text.
                    if (newRecord.AppVersionVode >= 0)
                    {
                        sqlTextBuilder.AppendFormat("{0}, ", newRecord.AppVersionVode);
                    }
                    else
                    {
                        sqlTextBuilder.AppendFormat("{0}, ", 0);
                    }

                    // The path is only required to be non-empty here; it is not checked on disk,
                    // so a row pointing at a missing file is kept until the next SelectAll purges
                    // it.
                    if (string.IsNullOrEmpty(newRecord.FilePath))
                    {
                        return false;
                    }
                    sqlTextBuilder.Append("@file_path);");

                    using (var command = commonDb.CreateCommand())
                    {
                        command.CommandText = sqlTextBuilder.ToString();
                        AddParameter(command, "@package_name", newRecord.PackageName);
                        AddParameter(command, "@file_path", newRecord.FilePath);
                        try
                        {
                            // True only when exactly one row was inserted; an exception from the
                            // insert is logged and gives false.
                            return (command.ExecuteNonQuery() == 1);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("BackupAppDbAccess.InsertOne faled." + ex.Message);
                            return false;
                        }
                    }
                }
            );
        }

        public bool DeleteOne(BackupAppRecord backupRecord)
        {
            return ModuleInterface.ExecuteDbFunctionResult(
                (commonDb) =>
                {
                    // Rows are matched on package name plus version code; the method reports
                    // success only when exactly one row was affected, so a pair with no rows or
                    // with duplicate rows returns false.
                    string sqlText = string.Format("delete from backup_apps where package_name=@package_name and app_version_code={0};",
                        backupRecord.AppVersionVode);

                    using (var command = commonDb.CreateCommand())
                    {
                        command.CommandText = sqlText;
                        AddParameter(command, "@package_name", backupRecord.PackageName);
                        try
                        {
                            return (command.ExecuteNonQuery() == 1);
                        }
                        catch (Exception ex)
                        {
                            _logger.Error("BackupAppDbAccess.InsertOne faled." + ex.Message);
                            return false;
                        }
                    }
                }
            );
        }
        #endregion

        /// <summary>
        /// The parameter is created through the command so it is of the provider's own type; a null
        /// value is replaced with DBNull.Value so it is sent as SQL NULL.
        /// </summary>
        private static void AddParameter(DbCommand command, string name, object value)
        {
            DbParameter parameter = command.CreateParameter();
            parameter.ParameterName = name;
            parameter.Value = value ?? DBNull.Value;
            command.Parameters.Add(parameter);
        }
    }

    class BackupAppRecord
    {
        public string PackageName
        {
            get;
            set;
        }

        public int AppVersionVode
        {
            get;
            set;
        }

        public string FilePath
        {
            get;
            set;
        }

        public bool IsFileReady
        {
            get
            {
                // True only for a non-null, non-empty path naming an existing file; File.Exists
                // also returns false for a directory or an inaccessible path.
                return (FilePath != null && FilePath != "" && System.IO.File.Exists(FilePath));
            }
        }
    }
}
