using System;
using System.IO;
using TACLibrary.Config;

namespace TACLibrary
{
	/// <summary>
	/// Appends messages to the library's exception log (ConfigService.LogFilePath).
	/// </summary>
	public static class Logger
	{
		private static readonly object _lock = new object();

		public static void Log(string message)
		{
			try
			{
				lock (_lock)
				{
					File.AppendAllText(ConfigService.Instance.LogFilePath, string.Format("[{0}] {1}{2}", DateTime.Now.ToString(Utils.EnglishCulture), message, Environment.NewLine));
				}
			}
			catch
			{
				// logging never fails the caller
			}
		}

		public static void LogException(Exception ex)
		{
			Log(ex.ToString());
		}
	}
}
