/*
 * Keeps a single process-wide BackupModel: Initialize creates it once, Setup hooks application
 * exit, and the exit handler unsubscribes itself, then disposes and clears the model.
 */
using System;

namespace Elvidor.Backup
{
	static class ModuleInterface
	{
		static BackupModel s_backupModel = null;

		static public void Initialize()
		{
			if (s_backupModel == null)
			{
				s_backupModel = new BackupModel();
			}
		}

		static public void Setup()
		{
			Program.Instance.WpfApplicationExit += OnWpfApplicationExit;
		}

		static void OnWpfApplicationExit(object sender, EventArgs e)
		{
			Program.Instance.WpfApplicationExit -= OnWpfApplicationExit;
			if (s_backupModel != null)
			{
				s_backupModel.Dispose();
				s_backupModel = null;
			}
		}

		static public BackupModel BackupModel_Subject
		{
			get { return s_backupModel; }
		}
	}
}
