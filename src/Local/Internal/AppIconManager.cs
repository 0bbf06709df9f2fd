/*
 * Stores and reads per-package icon blobs in the app_icons table. Each method passes a delegate to
 * ModuleInterface.ExecuteDbFunctionResult, which supplies the database connection and returns the
 * delegate's result. InsertOne and DeleteOne report success only when exactly one row changes. All
 * three methods log and swallow database exceptions, signalling failure with null or false.
 */
using System;
using System.Collections.Generic;
using System.Text;
using Elvidor.Persistent;
using log4net;
using System.Data.SQLite;
using System.Data.Common;

namespace Elvidor.Local.Internal
{
	/// <summary>
	/// App icon data access class.
	/// </summary>
	internal class AppIconDbAccess
	{
		/// <summary>
		/// Constructor.
		/// </summary>
		public AppIconDbAccess()
		{
			_logger = LogManager.GetLogger("InstallTaskDbAccess");
		}

		/// <summary>
		/// Select all icon records.
		/// </summary>
		/// <returns>AppIconRecord.</returns>
		public List<AppIconRecord> SelectAll()
		{
			return ModuleInterface.ExecuteDbFunctionResult<List<AppIconRecord>>(commonDb =>
			{
				List<AppIconRecord> records = new List<AppIconRecord>();
				using (DbCommand selectCmd = commonDb.CreateCommand())
				{
					// select * is read by position, so the table must keep the package name as its
					// first column and the icon as its second.
					selectCmd.CommandText = "select * from app_icons";
					try
					{
						using (DbDataReader reader = selectCmd.ExecuteReader())
						{
							while (reader.Read())
							{
								AppIconRecord r = new AppIconRecord();
								if (!reader.IsDBNull(0))
									r.PackageName = reader[0].ToString();

								if (!reader.IsDBNull(1))
									r.LogoIcon = (byte[])reader[1];

								// Every row is kept, including rows whose package name or icon is
								// NULL; those properties are simply left unset.
								records.Add(r);
							}
						}
					}
					catch (Exception ex)
					{
						_logger.Error("InstallTaskDbAccess.SelectAll faled. " + ex.Message);
						// Any read error returns null instead of a partial list.
						return null;
					}

					return records;
				}
			});
		}



		/// <summary>
		/// Insert one record.
		/// </summary>
		/// <param name="record">record to insert.</param>
		/// <returns>result</returns>
		public bool InsertOne(AppIconRecord record)
		{
			return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
			{
				StringBuilder insertCmdSql = new StringBuilder();
				insertCmdSql.Append("insert into app_icons (package_name, logo_icon) values (");

				// An empty package name is rejected before any command is built or run.
				if (string.IsNullOrEmpty(record.PackageName))
				{
					return false;
				}
				else
				{
					insertCmdSql.Append("@package_name, ");
				}

				if (null != record.LogoIcon)
				{
					insertCmdSql.AppendFormat("{0}); ", "@icon");
				}
				else
				{
					// A missing icon is written as a SQL null literal, and no @icon parameter is
					// bound.
					insertCmdSql.AppendFormat("{0}); ", "null");
				}

				using (DbCommand insertCmd = commonDb.CreateCommand())
				{
					insertCmd.CommandText = insertCmdSql.ToString();
					insertCmd.Parameters.Add(new SQLiteParameter("@package_name", record.PackageName));
					if (null != record.LogoIcon)
					{
						SQLiteParameter ip = new SQLiteParameter("@icon",
								System.Data.DbType.Binary, record.LogoIcon.Length,
								System.Data.ParameterDirection.Input, false, (byte)0,
								(byte)0, null, System.Data.DataRowVersion.Current,
								record.LogoIcon);
						insertCmd.Parameters.Add(ip);
					}
					try
					{
						// Any affected-row count other than 1 is reported as false, as is any
						// exception.
						if (1 == insertCmd.ExecuteNonQuery())
							return true;
						else
							return false;
					}
					catch (Exception ex)
					{
						_logger.Error("InstallTaskDbAccess.InsertOne faled. " + ex.Message);
						return false;
					}
				}
			});
		}



		internal bool DeleteOne(AppIconRecord record)
		{
			return ModuleInterface.ExecuteDbFunctionResult<bool>(commonDb =>
				{
					string deleteCmdSql = "delete from app_icons where package_name=@package_name;";
					using (DbCommand deleteCmd = commonDb.CreateCommand())
					{
						deleteCmd.CommandText = deleteCmdSql;
						// A null package name is bound as DBNull. In SQL, package_name = NULL
						// matches no row, so the call then returns false.
						deleteCmd.Parameters.Add(new SQLiteParameter("@package_name", (object)record.PackageName ?? DBNull.Value));
						try
						{
							// Returns false when no row matched, and also when more than one row
							// for the package was deleted, even though those rows are gone.
							if (1 == deleteCmd.ExecuteNonQuery())
								return true;
							else
								return false;
						}
						catch (Exception ex)
						{
							_logger.Error("InstallTaskDbAccess.DeleteOne faled. " + ex.Message);
							return false;
						}
					}
				});
		}

		/// <summary>
		/// Logger
		/// </summary>
		private ILog _logger;
	}

	/// <summary>
	/// Record data.
	/// </summary>
	internal class AppIconRecord
	{
		/// <summary>
		/// Record package name.
		/// </summary>
		public string PackageName { get; set; }

		/// <summary>
		/// Record app icon data.
		/// </summary>
		public byte[] LogoIcon { get; set; }

		/// <summary>
		/// Set icon data.
		/// </summary>
		/// <param name="logoIcon">icon data</param>
		public void SetData(byte[] logoIcon)
		{
			LogoIcon = logoIcon;
		}
	}
}
