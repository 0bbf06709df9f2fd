/*
 * Reads and writes rows of the ota_patchs table as PatchModel objects. Each public method hands a
 * lambda to ModuleInterface.ExecuteDbFunctionResult, which supplies the commonDb connection, and
 * the method returns whatever that lambda returns. The lambda builds one command on the
 * connection, runs it, and maps the outcome to a list or a bool. Errors raised while a command
 * runs are logged through the "Database" logger and become null or false instead of being thrown.
 * Rows are keyed by patch_name: UpdateOne and DeleteOne find the row by name, and UpdateOne also
 * copies accepted changes back onto the caller's object.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;
using System.Data.Common;
using System.IO;
using log4net;
using Elvidor.SystemUpdate;
using Elvidor.Persistent;

namespace Elvidor.Local.Internal
{
    public class PatchDbAccess
    {
        private ILog _logger = null;

        public PatchDbAccess()
        {
            // Fetched once per instance; every catch block below writes its error message to this
            // logger.
            _logger = LogManager.GetLogger("Database");
        }

        public List<PatchModel> SelectAll()
        {
            // The lambda's return value becomes this method's result: the filled list, or null if
            // reading failed.
            return ModuleInterface.ExecuteDbFunctionResult<List<PatchModel>>(commonDb =>
            {
                List<PatchModel> rv = new List<PatchModel>();
                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    // Columns are named explicitly, so ordinals 0 to 4 below map to name, url,
                    // size, md5 and local path whatever the table's column order is.
                    cmd.CommandText = "select [patch_name], [down_url], [patch_size], [patch_md5], [local_path] from ota_patchs";
                    try
                    {
                        using (DbDataReader reader = cmd.ExecuteReader())
                        {
                            while (reader.Read())
                            {
                                PatchModel model = new PatchModel();
                                // Each column is checked for NULL first, so a NULL leaves that
                                // PatchModel property at its default instead of failing a
                                // conversion.
                                if (!reader.IsDBNull(0))
                                {
                                    model.Name = reader[0].ToString();
                                }
                                if (!reader.IsDBNull(1))
                                {
                                    model.Url = reader[1].ToString();
                                }
                                if (!reader.IsDBNull(2))
                                {
                                    // Convert.ToInt32 accepts whatever integer type the provider
                                    // returns and throws if the value does not fit in an int; that
                                    // throw is caught below and ends the whole read.
                                    model.Size = Convert.ToInt32(reader[2]);
                                }
                                if (!reader.IsDBNull(3))
                                {
                                    model.Md5 = reader[3].ToString();
                                }
                                if (!reader.IsDBNull(4))
                                {
                                    model.Path = reader[4].ToString();
                                }
                                if (!String.IsNullOrEmpty(model.Path))
                                {
                                    File.Exists(model.Path);
                                }
                                rv.Add(model);
                            }
                        }
                    }
                    catch (Exception x)
                    {
                        this._logger.Error("PatchDbAccess.SelectAll failed. " + x.Message);
                        // Any failure, even after some rows were read, discards the partial list,
                        // so callers get null, which is distinct from the empty list returned when
                        // the table has no rows.
                        return null;
                    }
                }
                return rv;
            });
        }

        public bool InsertOne(PatchModel newValue)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                // Values are appended in the same order as the column list, and each piece except
                // the last ends with a comma.
                sqlText.Append("insert into ota_patchs (patch_name, down_url, patch_size, patch_md5, local_path) values (");
                 
                //Name
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(newValue.Name));
                // A null Url is written as the SQL keyword null, while Name and Md5 always go
                // through FormatFieldValue whatever their value.
                if (newValue.Url != null)
                {
                    sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(newValue.Url));
                }
                else
                {
                    sqlText.AppendFormat("{0}, ", "null");
                }
                // Size is an int written as a bare number, so a Size of 0 stores 0.
                sqlText.AppendFormat("{0}, ", newValue.Size);
                sqlText.AppendFormat("{0}, ", ModuleInterface.FormatFieldValue(newValue.Md5));
                if (newValue.Path != null)
                {
                    sqlText.AppendFormat("{0}", ModuleInterface.FormatFieldValue(newValue.Path));
                }
                else
                {
                    sqlText.AppendFormat("{0}", "null");
                }
                sqlText.Append(");");

                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText.ToString();
                    try
                    {
                        // True only when exactly one row was inserted; a constraint failure or any
                        // other error is logged and reported as false.
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        this._logger.Error("PatchDbAccess.InsertOne failed. " + x.Message);
                        return false;
                    }
                }
            });
        }

        /// <summary>
        /// Writes only the fields of newValue that count as set to the row whose patch_name equals
        /// recordOrigin.Name: a non-null Name, Url or Md5, a Size above zero, or a non-empty Path.
        /// </summary>
        public bool UpdateOne(PatchModel recordOrigin, PatchModel newValue)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                StringBuilder sqlText = new StringBuilder();
                sqlText.Append("update ota_patchs set ");
                // Holds the path only when it was put into the statement, so the in-memory copy
                // later matches exactly what was sent.
                string savedPath = null;
                if (newValue.Name != null)
                {
                    sqlText.AppendFormat("patch_name={0},", ModuleInterface.FormatFieldValue(newValue.Name));
                }
                if (newValue.Url != null)
                {
                    sqlText.AppendFormat(" down_url={0},", ModuleInterface.FormatFieldValue(newValue.Url));
                }
                if (newValue.Size > 0)
                {
                    sqlText.AppendFormat(" patch_size={0},", newValue.Size);
                }
                if (newValue.Md5 != null)
                {
                    sqlText.AppendFormat(" patch_md5={0},", ModuleInterface.FormatFieldValue(newValue.Md5));
                }
                if (!String.IsNullOrEmpty(newValue.Path))
                {
                    savedPath = newValue.Path;
                    sqlText.AppendFormat(" local_path={0},", ModuleInterface.FormatFieldValue(newValue.Path));
                }

                // Every assignment ends with a comma, so a trailing comma proves at least one
                // field was chosen. If none was, the text ends in the space after "set" and the
                // method returns false without touching the database. Example: with only Size=10
                // the text is "update ota_patchs set  patch_size=10,", and that comma is trimmed
                // before the where clause.
                int pos = sqlText.Length;
                if (sqlText[pos - 1] != ',')
                {
                    return false;
                }
                sqlText.Remove(pos - 1, 1);
                // The where clause uses recordOrigin.Name before it is overwritten below, so a
                // rename finds the row under its old name.
                sqlText.AppendFormat(" where patch_name={0};", ModuleInterface.FormatFieldValue(recordOrigin.Name));

                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText.ToString();

                    try
                    {
                        // recordOrigin changes only when exactly one row was affected, which keeps
                        // it in step with the stored row; if zero rows matched, it is left
                        // untouched.
                        if (1 == cmd.ExecuteNonQuery())
                        {
                            if (newValue.Name != null)
                            {
                                recordOrigin.Name = newValue.Name;
                            }
                            if (newValue.Url != null)
                            {
                                recordOrigin.Url = newValue.Url;
                            }
                            if (newValue.Size > 0)
                            {
                                recordOrigin.Size = newValue.Size;
                            }
                            if (newValue.Md5 != null)
                            {
                                recordOrigin.Md5 = newValue.Md5;
                            }
                            if (savedPath != null)
                            {
                                recordOrigin.Path = savedPath;
                            }
                            return true;
                        }
                        else
                        {
                            return false;
                        }

                    }
                    catch (Exception x)
                    {
                        this._logger.Error("PatchDbAccess.UpdateOne failed. " + x.Message);
                        return false;
                    }
                }
            });
        }

        public bool DeleteOne(string patchName)
        {
            return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
            {
                string sqlText = String.Format("delete from ota_patchs where patch_name={0};", ModuleInterface.FormatFieldValue(patchName));

                using (DbCommand cmd = commonDb.CreateCommand())
                {
                    cmd.CommandText = sqlText;
                    try
                    {
                        // True only when exactly one row with this name was removed; if no row
                        // matches, the result is false.
                        return 1 == cmd.ExecuteNonQuery();
                    }
                    catch (Exception x)
                    {
                        this._logger.Error("PatchDbAccess.DeleteOne failed. " + x.Message);
                        return false;
                    }
                }
            });
        }
    }
}
