using System;
using System.IO;

namespace Elvidor.JobCenter.Internal
{
	/// <summary>
	/// Job module utils.
	/// </summary>
	internal static class JobUtil
	{
		/// <summary>
		/// Check the path string if exticts.
		/// </summary>
		/// <param name="filePath">File path string.</param>
		/// <returns>If the file path is exists.</returns>
		public static bool CheckFileExists(string filePath)
		{
			// A null or empty path returns false without touching the file system.
			return !string.IsNullOrEmpty(filePath) && File.Exists(filePath);
		}

		/// <summary>
		/// Check the url string is available or not.
		/// </summary>
		/// <param name="fileUrl">File url string.</param>
		/// <returns>Check url passed or not.</returns>
		public static bool CheckUrl(string fileUrl)
		{
			return !string.IsNullOrEmpty(fileUrl) && fileUrl.StartsWith("http://");
		}
	}
}
