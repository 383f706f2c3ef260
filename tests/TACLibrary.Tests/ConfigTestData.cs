using System;
using System.IO;
using System.Text;
using TACLibrary.Config;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Inputs for the configuration tests. Tests that change ConfigService's process-wide settings (LibraryPath, Proxy)
	/// join the collection <see cref="Collection"/>, so that they never run at the same time.
	/// </summary>
	public static class ConfigTestData
	{
		public const string Collection = "ConfigService";

		/// <summary>
		/// CodeBase points at the build output's own folder even when the test assembly is
		/// shadow-copied, which keeps the Data folder reachable.
		/// </summary>
		public static readonly string DataDirectory = Path.Combine(Path.GetDirectoryName(new Uri(typeof(ConfigTestData).Assembly.CodeBase).LocalPath), "Data");

		/// <summary>
		/// A new library folder holding a copy of Data/Library, made ConfigService's LibraryPath.
		/// </summary>
		public static string NewLibrary()
		{
			// A fresh folder per call keeps files written by one test out of another's library.
			string lib = TestEnvironment.NewFolder();
			foreach (var file in Directory.GetFiles(Path.Combine(DataDirectory, "Library")))
				File.Copy(file, Path.Combine(lib, Path.GetFileName(file)));
			// This changes process-wide state, so callers must belong to the Collection above.
			ConfigService.Instance.LibraryPath = lib;
			return lib;
		}

		public static string Write(string dir, string fileName, string text)
		{
			string path = Path.Combine(dir, fileName);
			File.WriteAllText(path, text);
			return path;
		}

		public static MemoryStream Stream(string text)
		{
			// GetBytes writes no byte-order mark.
			return new MemoryStream(Encoding.UTF8.GetBytes(text));
		}
	}
}
