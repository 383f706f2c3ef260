/*
 * Checks that the process-wide ConfigService has built its TACX folder tree under the test home
 * directory. It also checks that the log file path and each new temporary folder lie inside that
 * tree.
 */
using System.IO;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	public class ConfigServiceTests
	{
		private readonly ConfigService _config;

		public ConfigServiceTests()
		{
			Assert.NotNull(TestEnvironment.Home);
			_config = ConfigService.Instance;
		}

		[Fact]
		public void StartCreatesTheTACXFolderTreeUnderHome()
		{
			string root = Path.Combine(TestEnvironment.Home, "TACX");
			foreach (var dir in new[] { "Config", "Pathways", "Log", "Temp", "AnalysisResults", "ProbeLists" })
				Assert.True(Directory.Exists(Path.Combine(root, dir)), dir);
			Assert.Equal(Path.Combine(root, "Log", "TACException.log"), _config.LogFilePath);
			Assert.StartsWith(Path.Combine(root, "Temp"), _config.GetNewTempDir());
		}
	}
}
