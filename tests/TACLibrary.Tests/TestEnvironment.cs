using System;
using System.IO;

namespace TACLibrary.Tests
{
	/// <summary>
	/// The tests run with HOME in a temporary folder (test.runsettings), where the library puts its TACX folder.
	/// </summary>
	public static class TestEnvironment
	{
		public static readonly string Home = Environment.GetFolderPath(Environment.SpecialFolder.Personal);

		/// <summary>
		/// A new empty folder under the temporary HOME.
		/// </summary>
		public static string NewFolder()
		{
			// A Guid per folder keeps tests that share the one HOME from meeting each other's
			// files.
			string dir = Path.Combine(Home, "work", Guid.NewGuid().ToString("N"));
			Directory.CreateDirectory(dir);
			return dir;
		}
	}
}
