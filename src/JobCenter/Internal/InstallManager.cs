/*
 * Reads, clears and bulk-writes rows of the install_tasks table, and defines the record type each
 * row maps to. Every operation passes a delegate to ModuleInterface.ExecuteDbFunctionResult, which
 * supplies the database connection and hands the delegate's result back to the caller. SelectAll
 * maps the nine columns by position and keeps only records whose IsVaild holds. InsertMulti writes
 * one row per record and skips any record lacking a package name, app source or display name.
 */
using System;
using System.Collections.Generic;
using System.Text;
using System.Data.SQLite;
using System.Windows.Threading;

using Elvidor.Persistent;
using log4net;
using Elvidor.JobCenter;
using System.Data.Common;

namespace Elvidor.JobCenter.Internal
{
	/// <summary>
	/// Install task data access interface.
	/// </summary>
	internal class InstallTaskDbAccess
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public InstallTaskDbAccess()
		{
			// Each method logs the message of a caught database exception here; SelectAll and
			// DeleteAll then report failure through their return value, while InsertMulti only
			// logs and continues.
			_logger = LogManager.GetLogger("InstallTaskDbAccess");
		}

		/// <summary>
		/// Select all valid tasks.
		/// </summary>
		/// <returns>InstallTaskRecords.</returns>
		public List<InstallTaskRecord> SelectAll()
		{
			// Returns a new list on each call: empty when no valid rows exist, and null when the
			// query throws, so callers must tell these two cases apart.
			return ModuleInterface.ExecuteDbFunctionResult<List<InstallTaskRecord>>(commonDb =>
				{
					List<InstallTaskRecord> records = new List<InstallTaskRecord>();
					using (DbCommand selectCmd = commonDb.CreateCommand())
					{
						// The columns are listed explicitly so the reader indexes 0 to 8 below
						// follow this order; adding or reordering a column means changing both
						// places.
						selectCmd.CommandText = "select [package_name], [app_source], [display_name], [version_code], [file_url], [file_path], [file_size], [icon_data], [icon_url] from install_tasks";
						try
						{
							using (DbDataReader reader = selectCmd.ExecuteReader())
							{
								while (reader.Read())
								{
									InstallTaskRecord r = new InstallTaskRecord();
									if (!reader.IsDBNull(0))
										r.PackageName = reader[0].ToString();

									if (!reader.IsDBNull(1))
										r.AppSource = reader[1].ToString();

									if (!reader.IsDBNull(2))
										r.DisplayName = reader[2].ToString();

									// Convert.ToInt32 throws when the stored value cannot become
									// an int, for example a number above 2147483647; the catch
									// below then makes the whole call return null.
									if (!reader.IsDBNull(3))
										r.VersionCode = Convert.ToInt32(reader[3]);

									if (!reader.IsDBNull(4))
										r.FileUrl = reader[4].ToString();

									if (!reader.IsDBNull(5))
										r.FilePath = reader[5].ToString();

									if (!reader.IsDBNull(6))
										r.FileSize = Convert.ToInt32(reader[6]);

									if (!reader.IsDBNull(7))
										r.IconData = (byte[])reader[7];

                                    if (!reader.IsDBNull(8))
                                        r.IconUrl = reader[8].ToString();


									// Rows with a NULL or non-positive version code are read but
									// dropped without a log entry; for example, a row with
									// version_code 0 never reaches the result.
									if (r.IsVaild)
									{
										records.Add(r);
									}
								}
							}
						}
						catch (Exception ex)
						{
							_logger.Error("InstallTaskDbAccess.SelectAll(Select) faled. " + ex.Message);
							return null;
						}
					}

					return records;
				});
		}

		/// <summary>
		/// Delete all
		/// </summary>
		/// <returns>result</returns>
		public bool DeleteAll()
		{
			return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
					{
						using (DbCommand deleteCmd = commonDb.CreateCommand())
						{
							deleteCmd.CommandText = "delete from install_tasks";
							try
							{
								deleteCmd.ExecuteNonQuery();
							}
							catch (Exception ex)
							{
								_logger.Error("InstallTaskDbAccess.SelectAll(Delete) faled. " + ex.Message);
								return false;
							}
						}

						return true;
					});
		}

		/// <summary>
		/// Insert multi records
		/// </summary>
		/// <param name="records">records</param>
		/// <returns>result</returns>
		public bool InsertMulti(List<InstallTaskRecord> records)
		{
			// Each record gets its own insert command, and the delegate returns true once the loop
			// ends, so the result does not say which records were stored.
			return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
				{
					records.ForEach(record =>
						{
							StringBuilder insertCmdSql = new StringBuilder();
							insertCmdSql.Append("insert into install_tasks ([package_name], [app_source], [display_name], [version_code], [file_url], [file_path], [file_size], [icon_data], [icon_url]) values (");

							if (!string.IsNullOrEmpty(record.PackageName))
							{
								insertCmdSql.Append("@package_name, ");
							}
							else
							{
								// Returning from the lambda ends only this record's iteration, so
								// ForEach moves on to the next record and nothing is logged for
								// the skipped one.
								return;
							}

							if (!string.IsNullOrEmpty(record.AppSource))
							{
								insertCmdSql.Append("@app_source, ");
							}
							else
							{
								return;
							}

							if (!string.IsNullOrEmpty(record.DisplayName))
							{
								insertCmdSql.Append("@display_name, ");
							}
							else
							{
								return;
							}

							// The version code goes into the SQL text as a number rather than a
							// parameter; VersionCode 12 appends "12, ".
							insertCmdSql.AppendFormat("{0}, ", record.VersionCode);

							if (!string.IsNullOrEmpty(record.FileUrl))
							{
								insertCmdSql.Append("@file_url, ");
							}
							else
							{
								insertCmdSql.Append("null, ");
							}

							if (!string.IsNullOrEmpty(record.FilePath))
							{
								insertCmdSql.Append("@file_path, ");
							}
							else
							{
								insertCmdSql.Append("null, ");
							}

							insertCmdSql.AppendFormat("{0}, ", record.FileSize);

							if (null != record.IconData)
							{
								insertCmdSql.Append("@icon, ");
							}
							else
							{
								insertCmdSql.Append("null, ");
							}

                            // The icon URL is always a parameter and closes the values list. For
                            // example, a record with version 3, a file path, no URL, size 100 and
                            // no icon yields values (@package_name, @app_source, @display_name, 3,
                            // null, @file_path, 100, null, @icon_url).
                            insertCmdSql.Append("@icon_url)");

							using (DbCommand insertCmd = commonDb.CreateCommand())
							{
								insertCmd.CommandText = insertCmdSql.ToString();
								insertCmd.Parameters.Add(new SQLiteParameter("@package_name", record.PackageName));
								insertCmd.Parameters.Add(new SQLiteParameter("@app_source", record.AppSource));
								insertCmd.Parameters.Add(new SQLiteParameter("@display_name", record.DisplayName));
								// The optional parameters are added under the same conditions that
								// put their names into the SQL, so every placeholder in the text
								// has a matching parameter.
								if (!string.IsNullOrEmpty(record.FileUrl))
								{
									insertCmd.Parameters.Add(new SQLiteParameter("@file_url", record.FileUrl));
								}
								if (!string.IsNullOrEmpty(record.FilePath))
								{
									insertCmd.Parameters.Add(new SQLiteParameter("@file_path", record.FilePath));
								}
								insertCmd.Parameters.Add(new SQLiteParameter("@icon_url", (object)record.IconUrl ?? DBNull.Value));
								if (null != record.IconData)
								{
									SQLiteParameter ip = new SQLiteParameter("@icon",
											System.Data.DbType.Binary, record.IconData.Length,
											System.Data.ParameterDirection.Input, false, (byte)0,
											(byte)0, null, System.Data.DataRowVersion.Current,
											record.IconData);
									insertCmd.Parameters.Add(ip);
								}
								try
								{
									insertCmd.ExecuteNonQuery();
								}
								catch (Exception ex)
								{
									// A failed insert is logged and the loop continues with the
									// next record; rows inserted earlier stay in the table.
									_logger.Error("InstallTaskDbAccess.InsertMulti faled. " + ex.Message);
								}
							}
						});

					return true;
				});
		}


		/// <summary>
		/// Logger
		/// </summary>
		private ILog _logger;
	}

	/// <summary>
	/// Install task record data.
	/// </summary>
	public class InstallTaskRecord
	{
		/// <summary>
		/// Record package name.
		/// </summary>
		public string PackageName { get; set; }

		/// <summary>
		/// Record app source.
		/// </summary>
		public string AppSource { get; set; }

		/// <summary>
		/// Recod app display name.
		/// </summary>
		public string DisplayName { get; set; }

		/// <summary>
		/// Record version code.
		/// </summary>
		public int VersionCode { get; set; }

		/// <summary>
		/// Record file url.
		/// </summary>
		public string FileUrl { get; set; }

		/// <summary>
		/// Record file path.
		/// </summary>
		public string FilePath { get; set; }

		/// <summary>
		/// Record file size.
		/// </summary>
		public int FileSize { get; set; }

		/// <summary>
		/// Record icon data.
		/// </summary>
		public byte[] IconData { get; set; }

        /// <summary>
        /// Record icon url.
        /// </summary>
        public string IconUrl { get; set; }

		/// <summary>
		/// Record integrality flag. 
		/// </summary>
		public bool IsVaild
		{
			get
			{
				// Only the version code decides validity. A record with VersionCode 1 and empty
				// names counts as valid, while 0 or a negative value makes SelectAll drop it.
				return VersionCode > 0;
			}
		}

	}
}
