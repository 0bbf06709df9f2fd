/*
 * Reads and writes recommended-app rows in the recommend_packages table through SQLite. Each
 * method hands a lambda to ModuleInterface.ExecuteDbFunctionResult, builds one statement on the
 * supplied connection, and logs failures, returning null or false instead of throwing. Text and
 * numbers are written into the statement text, but icon bytes travel as the @icon SQLite
 * parameter, which is added only when the text contains that placeholder. Rows are identified by
 * package_name, and UpdateOne copies accepted values back onto the caller's record.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.Data.SQLite;
using log4net;
using Elvidor.Persistent;

namespace Elvidor.Local.Internal
{
    class RecommendDbAccess
    {
        private ILog _logger;

        public RecommendDbAccess()
        {
            _logger = Elvidor.Log.ModuleInterface.GetLogger("RecommendDbAccess");
        }

        /// <summary>
        /// Rows without an app URL are always left out of the result; deleteInvailid decides
        /// whether they are also removed from the table.
        /// </summary>
        public List<RecommendAppDbRecord> SelectAll(bool deleteInvailid)
        {
            return ModuleInterface.ExecuteDbFunctionResult<List<RecommendAppDbRecord>>(commonDb =>
            {
                List<RecommendAppDbRecord> rv = new List<RecommendAppDbRecord>();
                List<RecommendAppDbRecord> invalid = new List<RecommendAppDbRecord>();
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    // Columns are read by ordinals 0 to 7 in table order: package name, display
                    // name, version code, size, icon bytes, app URL, display order and install
                    // count.
                    cmd.CommandText = "select * from recommend_packages";
                    try
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                RecommendAppDbRecord newItem = new RecommendAppDbRecord();
                                if (!reader.IsDBNull(0))
                                {
                                    newItem.PackageName = reader[0].ToString();
                                }
                                if (!reader.IsDBNull(1))
                                {
                                    newItem.DisplayName = reader[1].ToString();
                                }
                                if (!reader.IsDBNull(2))
                                {
                                    newItem.VersionCode = Convert.ToInt32(reader[2]);
                                }
                                if (!reader.IsDBNull(3))
                                {
                                    newItem.FileSize = Convert.ToInt32(reader[3]);
                                }
                                if (!reader.IsDBNull(4))
                                {
                                    // The icon column is cast directly to byte[]; a value of
                                    // another type throws, and the whole read then returns null.
                                    newItem.IconData = (byte[])reader[4];
                                }
                                if (!reader.IsDBNull(5))
                                {
                                    newItem.AppUrl = reader[5].ToString();
                                }
                                if (!reader.IsDBNull(6))
                                {
                                    newItem.DisplayOrder = Convert.ToInt32(reader[6]);
                                }
                                else
                                {
                                    // A NULL display order becomes 1000, not the constructor's -1.
                                    newItem.DisplayOrder = 1000;
                                }
                                if (!reader.IsDBNull(7))
                                {
                                    newItem.InstallCount = Convert.ToInt32(reader[7]);
                                }
                                // A record is kept only if it has an app URL; a missing package
                                // name or display name does not exclude it.
                                bool isError = String.IsNullOrEmpty(newItem.AppUrl);
                                if (isError)
                                {
                                    invalid.Add(newItem);
                                }
                                else
                                {
                                    rv.Add(newItem);
                                }
                            }
                        }
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("RecommendDbAccess.SelectAll faled. " + ex.Message);
                        // A failure while reading returns null, and no invalid rows are deleted.
                        return null;
                    }
                    // Deletes run only after the reader is disposed, with one command per invalid
                    // record keyed by package name; each failure is logged and skipped.
                    if (deleteInvailid)
                    {
                        
                        foreach (var one in invalid)
                        {
                            using (DbCommand cmd1 = commonDb.CreateCommand())
                            {
                                cmd1.CommandText = String.Format("delete from recommend_packages where package_name={0}", ModuleInterface.FormatFieldValue(one.PackageName));
                                try
                                {
                                    cmd1.ExecuteNonQuery();
                                }
                                catch (Exception ex)
                                {
                                    this._logger.Error("RecommendDbAccess.SelectAll delete invalid faled. " + ex.Message);
                                    //ignore, do not return
                                }
                            }
                        }
                    }
                    return rv;
                }
            });
        }

        /// <summary>
        /// PackageName, DisplayName and AppUrl are required and checked in that order; a missing
        /// one returns false before any command is built. IconUrl has no column in this list, so it
        /// is not stored.
        /// </summary>
        public bool InsertOne(RecommendAppDbRecord record)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                sqlText.Append("insert into recommend_packages (package_name, display_name, version_code, size_in_byte, logo_icon, app_url, dispaly_order, install_count) values (");
                if (String.IsNullOrEmpty(record.PackageName))
                {
                    return false;
                }
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(record.PackageName));

                if (String.IsNullOrEmpty(record.DisplayName))
                {
                    return false;
                }
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(record.DisplayName));

                // VersionCode, FileSize, DisplayOrder and InstallCount are written as plain
                // numbers, including any -1 defaults.
                sqlText.AppendFormat("{0}, ", record.VersionCode);

                sqlText.AppendFormat("{0}, ", record.FileSize);

                // Icon bytes never go into the text: the @icon placeholder is bound below, and a
                // null icon stores NULL.
                if (record.IconData != null)
                {
                    sqlText.AppendFormat("{0}, ", "@icon");
                }
                else
                {
                    sqlText.AppendFormat("{0}, ", "null");
                }

                if (String.IsNullOrEmpty(record.AppUrl))
                {
                    return false;
                }
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(record.AppUrl));

                sqlText.AppendFormat("{0}, ", record.DisplayOrder);

                sqlText.AppendFormat("{0}", record.InstallCount);

                sqlText.AppendFormat(");");
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText.ToString();
                    // The parameter is added under the same condition that wrote @icon, so the
                    // placeholder and its parameter always appear together; its size is the icon's
                    // byte count.
                    if (record.IconData != null)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@icon",
                            System.Data.DbType.Binary,
                            record.IconData.Length,
                            System.Data.ParameterDirection.Input,
                            false, 0, 0, null, System.Data.DataRowVersion.Current, record.IconData);
                        cmd.Parameters.Add(parameter);
                    }
                    try
                    {
                        // True only when exactly one row was inserted.
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("RecommmendDbAccess.InsertOne faled. " + ex.Message);
                        return false;
                    }
                }
            });
        }

        internal bool DeleteOne(string packageName)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                string sqlText = String.Format("delete from recommend_packages where package_name={0};", ModuleInterface.FormatFieldValue(packageName));
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText;
                    try
                    {
                        // True only when exactly one row matched the package name and was removed.
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("RecommmendDbAccess.DeleteOne faled. " + ex.Message);
                        return false;
                    }
                }
            });
        }

        /// <summary>
        /// Writes the fields of newValue that count as set to the row named by origin.PackageName:
        /// a non-empty DisplayName, VersionCode, FileSize and InstallCount above zero, non-null
        /// IconData and AppUrl, and a DisplayOrder of zero or more. The package name itself is
        /// never changed.
        /// </summary>
        public bool UpdateOne(RecommendAppDbRecord origin, RecommendAppDbRecord newValue)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                sqlText.Append("update recommend_packages set ");
                if (!String.IsNullOrEmpty(newValue.DisplayName))
                {
                    sqlText.AppendFormat("display_name={0},", ModuleInterface.FormatFieldValue(newValue.DisplayName));
                }
                if (newValue.VersionCode > 0)
                {
                    sqlText.AppendFormat(" version_code={0},", newValue.VersionCode);
                }
                if (newValue.FileSize > 0)
                {
                    sqlText.AppendFormat(" size_in_byte={0},", newValue.FileSize);
                }
                if (newValue.IconData != null)
                {
                    sqlText.Append(" logo_icon=@icon,");
                }
                if (newValue.AppUrl != null)
                {
                    sqlText.AppendFormat(" app_url={0},", ModuleInterface.FormatFieldValue(newValue.AppUrl));
                }
                // DisplayOrder is tested with >= 0, so 0 is a valid order while the -1 default is
                // skipped.
                if (newValue.DisplayOrder >= 0)
                {
                    sqlText.AppendFormat(" dispaly_order={0},", newValue.DisplayOrder);
                }
                // With the constructor's 100000 default, install_count is written unless the
                // caller sets it to zero or less.
                if (newValue.InstallCount > 0)
                {
                    sqlText.AppendFormat(" install_count={0},", newValue.InstallCount);
                }

                // Each assignment ends with a comma. If none was added, the text ends in the space
                // after "set" and the method returns false without running anything. Example: with
                // only FileSize=2048 the text is "update recommend_packages set
                // size_in_byte=2048,", and that comma is trimmed before the where clause.
                int pos = sqlText.Length;
                if (sqlText[pos - 1] != ',')
                {
                    return false;
                }
                sqlText.Remove(pos - 1, 1);
                sqlText.AppendFormat(" where package_name={0};", ModuleInterface.FormatFieldValue(origin.PackageName));

                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText.ToString();
                    // @icon is bound under the same condition that put logo_icon=@icon into the
                    // text.
                    if (newValue.IconData != null)
                    {
                        SQLiteParameter parameter = new SQLiteParameter("@icon",
                            System.Data.DbType.Binary,
                            newValue.IconData.Length,
                            System.Data.ParameterDirection.Input,
                            false, 0, 0, null, System.Data.DataRowVersion.Current, newValue.IconData);
                        cmd.Parameters.Add(parameter);
                    }
                    try
                    {
                        // origin is updated only after exactly one row changed. IconUrl is copied
                        // here too, although the statement has no column for it, so it changes
                        // only in memory.
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            if (newValue.DisplayName != null)
                            {
                                origin.DisplayName = newValue.DisplayName;
                            }
                            if (newValue.VersionCode > 0)
                            {
                                origin.VersionCode = newValue.VersionCode;
                            }
                            if (newValue.FileSize > 0)
                            {
                                origin.FileSize = newValue.FileSize;
                            }
                            if (newValue.AppUrl != null)
                            {
                                origin.AppUrl = newValue.AppUrl;
                            }
                            if (newValue.IconData != null)
                            {
                                origin.IconData = newValue.IconData;
                            }
                            if (newValue.InstallCount > 0)
                            {
                                origin.InstallCount = newValue.InstallCount;
                            }
                            if (newValue.DisplayOrder >= 0)
                            {
                                origin.DisplayOrder = newValue.DisplayOrder;
                            }
                            if (!String.IsNullOrEmpty(newValue.IconUrl))
                            {
                                origin.IconUrl = newValue.IconUrl;
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                    catch (Exception ex)
                    {
                        this._logger.Error("BenefitDbAccess.UpdateOne faled. " + ex.Message);
                        return false;
                    }
                }
            });
        }
    }
}
