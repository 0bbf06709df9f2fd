/*
 * Stores, for each phone IMEI, the path of its automatic backup file in the phone_data table. Each
 * method passes a lambda to ModuleInterface.ExecuteDbFunctionResult, runs one statement on the
 * supplied connection, and logs errors instead of throwing them. SelectAll also cleans up: rows
 * whose backup file is no longer on disk are left out of the result and deleted from the table.
 * UpdateOne writes only the backup path and, on success, copies it onto the caller's record so the
 * object stays in step with the row.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using log4net;
using Elvidor.Persistent;
using System.Data.Common;
using System.IO;

namespace Elvidor.Local.Internal
{
    class PhoneDataDbAccess
    {
        private ILog _logger = null;
        public PhoneDataDbAccess()
        {
            this._logger = LogManager.GetLogger("PhoneDataDbAccess");
        }

        public List<PhoneDataRecord> SelectAll()
        {
            return ModuleInterface.ExecuteDbFunctionResult<List<PhoneDataRecord>>(commonDb =>
            {
                List<PhoneDataRecord> rv = new List<PhoneDataRecord>();
                List<PhoneDataRecord> invalid = new List<PhoneDataRecord>();
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    // "select *" relies on the table's column order: ordinal 0 is read as the IMEI
                    // and ordinal 1 as the backup path.
                    cmd.CommandText = "select * from phone_data";
                    try
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                PhoneDataRecord newItem = new PhoneDataRecord();
                                
                                if (!reader.IsDBNull(0))
                                {
                                    newItem.Imei = reader[0].ToString();
                                }
                                if (!reader.IsDBNull(1))
                                {
                                    newItem.AutoBackupFilePath = reader[1].ToString();
                                }

                                // IsFileReady checks the disk, so a record whose path is missing,
                                // empty or names no existing file goes into the invalid list.
                                if (newItem.IsFileReady)
                                {
                                    rv.Add(newItem);
                                }
                                else
                                {
                                    invalid.Add(newItem);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("PhoneDataDbAccess.SelectAll faled. " + ex.Message);
                        // A read failure returns null and skips the cleanup below, so nothing is
                        // deleted in that case.
                        return null;
                    }
                    // Deletions run only after the reader is disposed, with one command per
                    // invalid record keyed by IMEI. A failing delete is logged and the loop
                    // continues, so the valid list is still returned.
                    if (invalid.Count > 0)
                    {
                        foreach (PhoneDataRecord one in invalid)
                        {
                            using (DbCommand cmd1 = commonDb.CreateCommand())
                            {
                                cmd1.CommandText = String.Format("delete from phone_data where imei={0};", ModuleInterface.FormatFieldValue(one.Imei));
                                try
                                {
                                    cmd1.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    this._logger.Error("PhoneDataDbAccess.SelectAll delete invalid faled. " + ex.Message);
                                    //ignore, do not return
                                }
                            }
                        }
                    }
                    return rv;
                }
            });
        }

        public bool InsertOne(PhoneDataRecord newRecord)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                sqlText.Append("insert into phone_data (imei, auto_backup_file_path) values (");

                // Both the IMEI and the path must be non-empty; if either is missing, the method
                // returns false before any command is created.
                if (String.IsNullOrEmpty(newRecord.Imei))
                {
                    return false;
                }
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(newRecord.Imei));

                if (String.IsNullOrEmpty(newRecord.AutoBackupFilePath))
                {
                    return false;
                }
                sqlText.AppendFormat("{0});", ModuleInterface.FormatFieldValue(newRecord.AutoBackupFilePath));

                using(DbCommand cm = commonDb.CreateCommand())
                {
                    cm.CommandText = sqlText.ToString();
                    try
                    {
                        // True only when exactly one row was inserted; a duplicate key or any
                        // other database error is logged and gives false.
                        return 1 == cm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("PhoneDataDbAccess.InsertOne faled." + ex.Message);
                        return false;
                    }
                }
            });
        }

        public bool DeleteOne(PhoneDataRecord phoneDataRecord)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                // The row is matched by the record's IMEI only; the stored path is not compared.
                string sqlText = String.Format("delete from phone_data where imei={0};", ModuleInterface.FormatFieldValue(phoneDataRecord.Imei));
                using (DbCommand cm = commonDb.CreateCommand())
                {
                    cm.CommandText = sqlText;
                    try
                    {
                        return 1 == cm.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("PhoneDataDbAccess.InsertOne faled." + ex.Message);
                        return false;
                    }
                }
            });
        }

        public bool UpdateOne(PhoneDataRecord recordOrigin, PhoneDataRecord newValue)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                sqlText.Append("update phone_data set ");
                // Only the backup path can change, and a null path means no change.
                if (newValue.AutoBackupFilePath != null)
                {
                    sqlText.AppendFormat("auto_backup_file_path={0},", ModuleInterface.FormatFieldValue(newValue.AutoBackupFilePath));
                }

                // With a null path the text ends in the space after "set" instead of a comma, and
                // the method returns false without running anything. A non-null path adds one
                // assignment ending in a comma, which is trimmed before the where clause is
                // appended.
                int pos = sqlText.Length;
                if (sqlText[pos - 1] != ',')
                {
                    return false;
                }
                sqlText.Remove(pos - 1, 1);
                sqlText.AppendFormat(" where imei={0};", ModuleInterface.FormatFieldValue(recordOrigin.Imei));

                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText.ToString();
                    try
                    {
                        // recordOrigin changes only when exactly one row was updated.
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            if (newValue.AutoBackupFilePath != null)
                            {
                                recordOrigin.AutoBackupFilePath = newValue.AutoBackupFilePath;
                            }
                            return true;
                        }
                        return false;
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("PhoneDataDbAccess.UpdateOne failed. " + ex.Message);
                        return false;
                    }
                }
            });
        }
    }

    class PhoneDataRecord
    {
        public string Imei
        {
            get;
            set;
        }

        public string AutoBackupFilePath
        {
            get;
            set;
        }

        public bool IsFileReady
        {
            get
            {
                // This checks the file system on every access, so the result can change between
                // calls as files are created or removed.
                return AutoBackupFilePath != null && AutoBackupFilePath != "" && File.Exists(AutoBackupFilePath);
            }
        }
    }
}
