/*
 * Tests LibraryDownloader against a local LibraryFileServer that serves files from a temporary
 * folder. The constructor fills that folder and stamps every file with one fixed UTC time. It then
 * starts the server, writes the listing URL into the URL file beside the library assembly, and
 * points ConfigService at a fresh library folder and credentials. Dispose stops the server and
 * deletes that URL file. Tests cover file-info queries, downloading and unzipping with progress
 * events, the files an array config needs, replacing a config only with a newer one, and
 * web-client time-outs.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Threading;
using LibraryServer;
using TACLibrary.Config;
using TACLibrary.Downloader;
using Xunit;

namespace TACLibrary.Tests
{
	/// <summary>
	/// Library-file downloads against the stand-in server (stubs/LibraryServer), which the file
	/// NetAffxAnnotationListingUrl beside TACLibrary.dll points at while a test runs.
	/// </summary>
	[Collection("LibraryPath")]
	public class LibraryDownloaderTests : IDisposable
	{
		/// <summary>
		/// Every served file gets this UTC time, which is what local config file times are compared
		/// against.
		/// </summary>
		private static readonly DateTime ServerDate = new DateTime(2024, 1, 2, 3, 4, 5, DateTimeKind.Utc);
		private readonly string _served = TestEnvironment.NewFolder();
		private readonly string _lib = TestEnvironment.NewFolder();
		private readonly string _urlFile = Path.Combine(Path.GetDirectoryName(typeof(LibraryDownloader).Assembly.Location), "NetAffxAnnotationListingUrl");
		/// <summary>
		/// Disposed in Dispose, and also earlier inside the file-info test to make queries fail.
		/// </summary>
		private readonly LibraryFileServer _server;

		public LibraryDownloaderTests()
		{
			Write(_served, "TestArray.tac_array_config", Config("TestArray", "r2"));
			Write(_served, "Other.tac_array_config", Config("Other", "r1"));
			Write(_served, "TestArray.r1.pgf", "pgf of TestArray");
			Write(_served, "hg19.cytoband.txt", "chr1\t0\t100\tp36\n");
			Directory.CreateDirectory(Path.Combine(_served, "TestArray.r1.bundle"));
			Write(_served, "TestArray.r1.bundle/TestArray.r1.mps", "mps");
			Write(_served, "TestArray.r1.bundle/TestArray.r1.qcc", "qcc");
			// Every served file is stamped, including those inside the bundle folder, so the dates
			// the server reports are fixed.
			foreach (string f in Directory.GetFiles(_served, "*", SearchOption.AllDirectories))
				File.SetLastWriteTimeUtc(f, ServerDate);
			_server = new LibraryFileServer(_served);
			File.WriteAllText(_urlFile, _server.ListingUrl);	// read whole, so no line break
			ConfigService.Instance.LibraryPath = _lib;
			ConfigService.Instance.SetConfigValue("NetAffxUser", "tac user", "NetAffx");
			// The password is stored encrypted; the server nonetheless receives it decrypted, as
			// the file-info test checks.
			ConfigService.Instance.SetConfigValue("NetAffxPassword", Encryption.Encrypt("p&ss"), "NetAffx");
		}

		public void Dispose()
		{
			_server.Dispose();
			// Removes the URL file that the constructor wrote beside the assembly.
			File.Delete(_urlFile);
		}

		[Fact]
		public void FileInfosComeFromTheServer()
		{
			var downloader = new LibraryDownloader(CancellationToken.None);
			LibraryInfoJSON pgf = downloader.GetFileInfo("TestArray", "TestArray.r1.pgf");
			// 16 is the byte length of the text "pgf of TestArray".
			Assert.Equal(16, pgf.size_actual);
			// The date string is the server file time in yyyyMMdd-HH:mm:ss form.
			Assert.Equal("20240102-03:04:05", pgf.date);
			Assert.Equal("pgf", pgf.type);
			Assert.StartsWith(_server.BaseUrl, pgf.path);
			// The server records the credentials of its last request, which should be the
			// configured user name and the decrypted password.
			Assert.Equal(new[] { "tac user", "p&ss" }, new[] { _server.LastUser, _server.LastPassword });

			// hg19.cytoband.txt is not of array type TestArray: found by the second query, without the array type
			var infos = downloader.GetFileInfosByNames("TestArray", "hg19.cytoband.txt", "TestArray.r1.bundle", "nope.txt");
			// "nope.txt" is dropped without an error. The results come back bundle first, not in
			// request order.
			Assert.Equal(new[] { "TestArray.r1.bundle", "hg19.cytoband.txt" }, infos.Select(i => i.name));
			// A type query returns configs of every array type.
			Assert.Equal(new[] { "Other.tac_array_config", "TestArray.tac_array_config" },
				downloader.GetFileInfosByTypes("tac_array_config").Select(i => i.name));
			Assert.Null(downloader.GetFileInfo("TestArray", "nope.txt"));

			// Once the server is stopped, the next query throws a plain Exception with this
			// message.
			_server.Dispose();
			var ex = Assert.Throws<Exception>(() => downloader.GetFileInfosByTypes("pgf"));
			Assert.StartsWith("Unable to retrieve library files information from NetAffx.", ex.Message);
		}

		[Fact]
		public void DownloadUnzipsIntoTheLibraryFolder()
		{
			var downloader = new LibraryDownloader(CancellationToken.None);
			var seen = new List<string>();
			// The handler may run off the test thread. The list is locked on every write, and the
			// checks below take the same lock.
			downloader.StatusChanged += (s, st) => { lock (seen) seen.Add(st.StatusMessage + "|" + st.BytesDownloaded + "/" + st.TotalBytes + "|" + st.OverallProgress); };
			downloader.Download("TestArray", "TestArray.r1.pgf", "TestArray.r1.bundle");

			Assert.Equal("pgf of TestArray", File.ReadAllText(Path.Combine(_lib, "TestArray.r1.pgf")));
			Assert.Equal("mps", File.ReadAllText(Path.Combine(_lib, "TestArray.r1.mps")));
			Assert.Equal("qcc", File.ReadAllText(Path.Combine(_lib, "TestArray.r1.qcc")));
			// The bundle's contents are unpacked flat into the library folder, and no other file,
			// such as a leftover zip, remains there.
			Assert.Equal(new[] { "TestArray.r1.mps", "TestArray.r1.pgf", "TestArray.r1.qcc" }, Directory.GetFiles(_lib).Select(Path.GetFileName).OrderBy(n => n));
			var infos = downloader.GetFileInfosByNames("TestArray", "TestArray.r1.pgf", "TestArray.r1.bundle");
			// Byte counts in the status events are based on compressed sizes.
			long total = infos.Sum(i => i.size_compressed), first = infos[0].size_compressed;
			lock (seen)
			{
				// -1 marks an unknown byte count, and OverallProgress runs from 0 to 1.
				Assert.Equal("Retrieving information from NetAffx|-1/-1|0", seen[0]);
				Assert.Contains("Connected to NetAffx. Begin downloading library files|-1/" + total + "|0", seen);
				// The bundle is fetched first, so after it BytesDownloaded equals its compressed
				// size.
				Assert.Contains(seen, s => s.StartsWith("Downloading TestArray.r1.bundle (1 out of 2)|" + first + "/" + total + "|"));
				Assert.Contains(seen, s => s.StartsWith("Unzipping TestArray.r1.pgf (2 out of 2)|" + total + "/" + total + "|"));
				Assert.Contains("Finished downloading file(s) from NetAffx|-1/-1|1", seen);
			}

			string other = Path.Combine(TestEnvironment.NewFolder(), "copy.txt");
			// DownloadTo writes to the path given, and here it is called with an empty array type.
			downloader.DownloadTo(downloader.GetFileInfo("", "hg19.cytoband.txt"), other);
			Assert.Equal("chr1\t0\t100\tp36\n", File.ReadAllText(other));
			// No intermediate ".zip" is left next to the target file.
			Assert.False(File.Exists(other + ".zip"));
		}

		[Fact]
		public void MissingFilesAreThoseTheConfigVersionNamesAndTheFolderLacks()
		{
			// The local config names version r1 and only its pgf exists locally, while the server
			// offers r2.
			Write(_lib, "TestArray.tac_array_config", Config("TestArray", "r1"));
			Write(_lib, "TestArray.r1.pgf", "pgf");
			TACArrayConfigVersion version = ConfigService.Instance.GetArrayConfig("TestArray", true).Versions[0];
			ProbesetSummarizeMethod gene = version.ProbesetSummarize.Methods.Single(m => m.Name == "Gene");

			// For the Gene method, the missing files are its mps plus both annotation files. The
			// pgf named by the method group is present.
			string[] expected = { "TestArray.r1.mps", "TestArray.na36.transcript.csv", "hg19.cytoband.txt" };
			Assert.Equal(expected.OrderBy(n => n), LibraryDownloader.CheckForMissingFiles(version, gene, _lib).OrderBy(n => n));
			// Passing true also reports TestArray.r1.ps, a file that only the Exon method names.
			Assert.Equal(expected.Concat(new[] { "TestArray.r1.ps" }).OrderBy(n => n),
				LibraryDownloader.CheckForMissingFiles(version, gene, _lib, true).OrderBy(n => n));
			// With no method, only the annotation files are reported, and this unsorted comparison
			// shows they come back in config order.
			Assert.Equal(new[] { "TestArray.na36.transcript.csv", "hg19.cytoband.txt" }, LibraryDownloader.CheckForMissingFiles(version, null, _lib));
		}

		[Fact]
		public void ArrayConfigIsReplacedOnlyByANewerOne()
		{
			string local = Path.Combine(_lib, "TestArray.tac_array_config");
			// With no local config present, the server's r2 file is downloaded.
			LibraryDownloader.DownloadOrUpdateConfigurationFile("TestArray");
			Assert.Contains("version=\"r2\"", File.ReadAllText(local));

			Write(_lib, "TestArray.tac_array_config", Config("TestArray", "r1"));
			// The r1 file was just written, so its time is later than the server's and it is kept.
			LibraryDownloader.DownloadOrUpdateConfigurationFile("TestArray");
			Assert.Contains("version=\"r1\"", File.ReadAllText(local));	// written now: newer than the server's

			// One second older than the server's time makes the server copy count as newer, so it
			// replaces the local file.
			File.SetLastWriteTimeUtc(local, ServerDate.AddSeconds(-1));
			LibraryDownloader.DownloadOrUpdateConfigurationFile("TestArray");
			Assert.Equal("r2", ConfigService.Instance.GetArrayConfig("TestArray", true).Versions[0].Version);

			var info = new LibraryDownloader(CancellationToken.None).GetFileInfo("TestArray", "TestArray.tac_array_config");
			// An equal time does not count as an update.
			Assert.False(LibraryDownloader.HasUpdates(ServerDate, info));
			// A date string not in the server's format gives false, even against
			// DateTime.MinValue.
			Assert.False(LibraryDownloader.HasUpdates(DateTime.MinValue, new LibraryInfoJSON { date = "2024-01-02" }));

			// An array type the server lacks writes no file and raises no exception.
			LibraryDownloader.DownloadOrUpdateConfigurationFile("Nope");
			Assert.False(File.Exists(Path.Combine(_lib, "Nope.tac_array_config")));
		}

		[Fact]
		public void CustomWebClientGetsTheListingWithinItsTimeout()
		{
			// ListingUrl is a format string whose first two slots take the user name and password.
			string url = string.Format(_server.ListingUrl, "u", "p") + "&file_type=tac_array_config";
			using (WebClient client = ConfigService.Instance.GetWebClient(5000))
			{
				Assert.IsType<CustomWebClient>(client);
				Assert.Equal(2, LibraryInfoJSON.Parse(client.DownloadString(url)).Length);
				Assert.Equal(2, LibraryInfoJSON.Parse(CustomWebClient.DownloadString(client, new Uri(url), 5000)).Length);
				// a file the server lacks: its answer, not a time-out
				var missing = Assert.Throws<WebException>(() => CustomWebClient.DownloadString(client, new Uri(_server.BaseUrl + "files/nope.zip"), 5000));
				// A missing file comes back as a WebException that carries the server's 404
				// response, rather than as a time-out.
				Assert.Equal(HttpStatusCode.NotFound, ((HttpWebResponse)missing.Response).StatusCode);
			}

			// a server that takes the connection and never answers
			var silent = new TcpListener(IPAddress.Loopback, 0);
			silent.Start();
			try
			{
				var uri = new Uri("http://127.0.0.1:" + ((IPEndPoint)silent.LocalEndpoint).Port + "/");
				using (WebClient client = ConfigService.Instance.GetWebClient(500))
					Assert.Equal(WebExceptionStatus.Timeout, Assert.Throws<WebException>(() => client.DownloadString(uri)).Status);
				using (WebClient client = ConfigService.Instance.GetWebClient(60000))
					Assert.Equal("web request timed out", Assert.Throws<Exception>(() => CustomWebClient.DownloadString(client, uri, 500)).Message);
			}
			finally
			{
				// The listener is stopped even when an assertion above fails.
				silent.Stop();
			}
		}

		private static void Write(string dir, string name, string text)
		{
			File.WriteAllText(Path.Combine(dir, name), text);
		}

		/// <summary>A .tac_array_config (src/TACLibrary/Config/TACArrayConfig.cs, src/TACLibrary/Config/TACArrayConfigVersion.cs).</summary>
		private static string Config(string arrayType, string version)
		{
			// The version argument sets ArrayConfigVersion's version, while the outer version
			// stays fixed. The method group names the pgf, Gene names the mps and Exon names the
			// ps, and there are two annotation files.
			return "<ArrayConfig arrayType=\"" + arrayType + "\" version=\"1.0\"><ArrayConfigVersion version=\"" + version + "\">"
				+ "<ProbesetSummarize><MethodGroup exeName=\"apt-probeset-summarize\"><Parameter name=\"-p\" value=\"TestArray.r1.pgf\" type=\"file\"/>"
				+ "<Method name=\"Gene\" chpFileSuffix=\".gene.chp\"><Parameter name=\"-m\" value=\"TestArray.r1.mps\" type=\"file\"/><Parameter name=\"-a\" value=\"rma\"/></Method>"
				+ "<Method name=\"Exon\" chpFileSuffix=\".exon.chp\"><Parameter name=\"-s\" value=\"TestArray.r1.ps\" type=\"file\"/></Method></MethodGroup></ProbesetSummarize>"
				+ "<Annotations><Annotation fileType=\"TranscriptAnnotation\" fileName=\"TestArray.na36.transcript.csv\"/><Annotation fileType=\"Cytobands\" fileName=\"hg19.cytoband.txt\"/></Annotations>"
				+ "</ArrayConfigVersion></ArrayConfig>";
		}
	}
}
