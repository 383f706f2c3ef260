/*
 * Tests the shared ConfigService: settings stored by key and optional category in tac_config.xml
 * under the HOME TACX folder, and how access to that file copes with other threads, an abandoned
 * lock and a half-written file. It also covers library file lookup and annotation-file typing, the
 * recent-results list, and a web client that authenticates to a configured proxy. The tests share
 * one singleton and one settings file, so keys carry GUIDs and proxy settings are reset at the
 * end. The xUnit collection keeps these tests from running in parallel with the others in the same
 * collection.
 */
using System;
using System.IO;
using System.Linq;
using System.Net;
using System.Text;
using System.Threading;
using System.Xml.Linq;
using TACLibrary.Config;
using Xunit;

namespace TACLibrary.Tests
{
	[Collection(ConfigTestData.Collection)]
	public class UserSettingsTests
	{
		/// <summary>
		/// A singleton, so values written here stay visible to every other test using the service.
		/// </summary>
		private readonly ConfigService _config = ConfigService.Instance;

		[Fact]
		public void SettingsRoundTripThroughTacConfigXml()
		{
			// GUID suffixes keep these keys and this category apart from anything else in the
			// shared file.
			string key = "Key" + Guid.NewGuid().ToString("N"), cat = "Cat" + Guid.NewGuid().ToString("N");
			_config.SetConfigValue(key, "plain");
			// The same key inside a category is separate from the uncategorized key, so both
			// values remain.
			_config.SetConfigValue(key, "in category", cat);
			_config.SetConfigValue(key + "B", true, cat);
			_config.SetConfigValue(key + "X", "not a bool", cat);

			Assert.Equal("plain", _config.GetConfigValue(key));
			Assert.Equal("in category", _config.GetConfigValue(key, cat));
			Assert.True(_config.GetConfigValueBool(key + "B", cat));
			Assert.True(_config.TryGetConfigValueBool(key + "B", out bool b, cat) && b);
			// A value that is not a bool makes the Try call return false and leaves b false.
			Assert.False(_config.TryGetConfigValueBool(key + "X", out b, cat) || b);
			// In that case the given default, true, is returned.
			Assert.True(_config.GetConfigValueBool(key + "X", cat, true));
			Assert.Equal("default", _config.GetConfigValue("missing", cat, "default"));
			Assert.False(_config.TryGetConfigValue("missing", out string value, cat));
			// Sorted here because the test does not rely on the service's ordering.
			Assert.Equal(new[] { key, key + "B", key + "X" }, _config.GetCategoryValues(cat).Select(p => p.Key).OrderBy(k => k, StringComparer.Ordinal));
			Assert.Empty(_config.GetCategoryValues(cat + "none"));

			// The file holds them; a change made to it by another program is read back.
			string file = Path.Combine(TestEnvironment.Home, "TACX", "Config", "tac_config.xml");
			// Each setting is a P element with attributes c (category), k (key) and v (value); a
			// bool is stored as "True".
			var doc = XDocument.Load(file);
			Assert.Contains(doc.Root.Elements("P"), p => (string)p.Attribute("c") == cat && (string)p.Attribute("k") == key + "B" && (string)p.Attribute("v") == "True");
			doc.Root.Add(new XElement("P", new XAttribute("c", cat), new XAttribute("k", "edited"), new XAttribute("v", "outside")));
			doc.Save(file);
			// The edited file is read again, so a value added outside the service is found.
			Assert.Equal("outside", _config.GetConfigValue("edited", cat));

			// another thread gets the file's lock too: it neither waits it out nor logs that
			Func<int> timeouts = () => File.Exists(_config.LogFilePath) ? File.ReadAllLines(_config.LogFilePath).Count(l => l.Contains("max retry count")) : 0;
			int before = timeouts();
			// Join waits for the write to finish, so the read below sees it.
			var writer = new Thread(() => _config.SetConfigValue(key + "T", "from another thread", cat));
			writer.Start();
			writer.Join();
			Assert.Equal("from another thread", _config.GetConfigValue(key + "T", cat));
			Assert.Equal(before, timeouts());

			// a thread that ended holding the lock: the next access takes it over and gives it back
			var holder = new Thread(() => new Mutex(false, "TAC_PARAM_CONFIG_FILE_MUTEX").WaitOne());
			holder.Start();
			holder.Join();
			_config.SetConfigValue(key + "A", "after an abandoned lock", cat);
			writer = new Thread(() => _config.SetConfigValue(key + "T", "again", cat));
			writer.Start();
			writer.Join();
			// No lock timeouts were logged after the abandoned mutex.
			Assert.Equal(before, timeouts());

			// a file found half written: the settings read before are kept by the next save
			string whole = File.ReadAllText(file);
			// Truncates the file to half its length to simulate a partial write.
			File.WriteAllText(file, whole.Substring(0, whole.Length / 2));
			_config.SetConfigValue(key + "H", "after a half-written file", cat);
			// The earlier uncategorized value survives the save that followed the truncated file.
			Assert.Equal("plain", _config.GetConfigValue(key));

			// null removes the key of its category only
			_config.SetConfigValue(key, null, cat);
			Assert.False(_config.TryGetConfigValue(key, out value, cat));
			// Clearing the key in the category leaves the uncategorized value untouched.
			Assert.Equal("plain", _config.GetConfigValue(key));
		}

		[Fact]
		public void LibraryLookupFindsFilesInTheLibraryThenBesideTheAssembly()
		{
			string lib = ConfigTestData.NewLibrary();
			Assert.Equal(lib, _config.LibraryPath);
			Assert.Equal(Path.Combine(lib, "TestArray.tac_array_config"), _config.GetLibraryFilePath("TestArray.tac_array_config"));
			// A file missing from the library is looked up beside the assembly.
			Assert.Equal(Path.Combine(Utils.GetAssemblyDirectory(), "organism.tac_mapping_configuration"), _config.GetLibraryFilePath("organism.tac_mapping_configuration"));
			// With false, a file found nowhere gives "" instead of FileNotFoundException.
			Assert.Equal("", _config.GetLibraryFilePath("missing.csv", false));
			Assert.Throws<FileNotFoundException>(() => _config.GetLibraryFilePath("missing.csv"));

			Assert.Equal(AnnotationFileType.Transcript, _config.GetAnnotationFileType(Path.Combine(lib, "TestArray.r1.transcript.csv")));
			// Type detection ignores case in the file-name suffix and works on bare names as well
			// as full paths.
			Assert.Equal(AnnotationFileType.Probeset, _config.GetAnnotationFileType("TestArray.r1.PROBESET.CSV"));
			Assert.Equal(AnnotationFileType.Annot, _config.GetAnnotationFileType("HG-U133.na36.annot.csv"));
			Assert.Equal(AnnotationFileType.miRNA, _config.GetAnnotationFileType(Path.Combine(lib, "miRNA-4_0.annotations.20160922.csv")));
			Assert.Equal(AnnotationFileType.Unknown, _config.GetAnnotationFileType("TestArray.r1.csv"));
		}

		[Fact]
		public void RecentAnalysisResultsAreAddedListedAndRemoved()
		{
			string dir = TestEnvironment.NewFolder(), a = Path.Combine(dir, "a.tacx"), b = Path.Combine(dir, "b.tacx");
			var created = new DateTime(2020, 5, 6, 7, 8, 9);
			_config.AddToRecentAnalysisResults(a, created, "TestArray", "GeneExp", "Tissue");
			_config.AddToRecentAnalysisResults(b, created, "TestArray", "GeneExonExp", "Tissue,Sex");
			// Adding a again leaves a single entry for it, and b is still listed first.
			_config.AddToRecentAnalysisResults(a, created, "TestArray", "GeneExp", "Tissue");
			// A whitespace path is never listed, as checked below.
			_config.AddToRecentAnalysisResults(" ", created, "TestArray", "GeneExp", "Tissue");

			// Filtered by folder because the shared list also holds other tests' entries.
			var mine = _config.GetListOfRecentAnalysisResults().Where(r => r.FilePath.StartsWith(dir)).ToList();
			Assert.Equal(new[] { b, a }, mine.Select(r => r.FilePath));
			Assert.Equal(new[] { "GeneExonExp", "GeneExp" }, mine.Select(r => r.AnalysisType));
			Assert.Equal("Tissue,Sex", mine[0].FactorNames);
			Assert.Equal("TestArray", mine[0].ArrayType);
			Assert.Equal(created, mine[1].Created);
			// LastOpened is set when the entry is added, not taken from the created time.
			Assert.InRange(mine[1].LastOpened, DateTime.Now.AddMinutes(-1), DateTime.Now);
			Assert.DoesNotContain(_config.GetListOfRecentAnalysisResults(), r => string.IsNullOrWhiteSpace(r.FilePath));

			_config.RemoveFromRecentAnalysisResults(a);
			Assert.Equal(new[] { b }, _config.GetListOfRecentAnalysisResults().Where(r => r.FilePath.StartsWith(dir)).Select(r => r.FilePath));
		}

		[Fact]
		public void WebClientGoesThroughTheProxyWithTheDecryptedPassword()
		{
			// Binding to port 0 gets a free port, which is released for the HttpListener.
			var listener = new System.Net.Sockets.TcpListener(IPAddress.Loopback, 0);
			listener.Start();
			int port = ((IPEndPoint)listener.LocalEndpoint).Port;
			listener.Stop();
			string url = null, auth = null;
			try
			{
				_config.SetConfigValue(ConfigKeys.Key_ProxyEnable, true, ConfigKeys.Category_Proxy);
				_config.SetConfigValue(ConfigKeys.Key_ProxyAddress, "localhost", ConfigKeys.Category_Proxy);
				_config.SetConfigValue(ConfigKeys.Key_ProxyPort, port.ToString(), ConfigKeys.Category_Proxy);
				_config.SetConfigValue(ConfigKeys.Key_ProxyUser, "tac-user", ConfigKeys.Category_Proxy);
				_config.SetConfigValue(ConfigKeys.Key_ProxyPassword, Encryption.Encrypt("s3cret pw"), ConfigKeys.Category_Proxy);
				using (var proxy = new HttpListener())
				{
					// "+" matches any host, so requests for the remote URL sent through the proxy
					// port are accepted.
					proxy.Prefixes.Add(string.Format("http://+:{0}/", port));
					proxy.Start();
					var server = new Thread(() =>
					{
						// The first request gets 407 with a Basic challenge, so the client must
						// retry with credentials.
						var first = proxy.GetContext();
						first.Response.StatusCode = 407;
						first.Response.AddHeader("Proxy-Authenticate", "Basic realm=\"proxy\"");
						first.Response.Close();
						var second = proxy.GetContext();
						// Requests through a proxy carry the full URL, so RawUrl is the remote
						// address.
						url = second.Request.RawUrl;
						auth = second.Request.Headers["Proxy-Authorization"];
						second.Response.Close(Encoding.UTF8.GetBytes("listing"), false);
					});
					server.Start();
					using (var client = _config.GetWebClient(10000))
					{
						Assert.IsType<CustomWebClient>(client);
						Assert.Equal("listing", client.DownloadString("http://library.test/files"));
					}
					// The timed join fails the test instead of hanging if the second request never
					// arrives.
					Assert.True(server.Join(10000));
				}
				Assert.Equal("http://library.test/files", url);
				// The header is Basic Base64 of "user:password" with the decrypted password, so
				// the stored encrypted value must have been decrypted.
				Assert.Equal("Basic " + Convert.ToBase64String(Encoding.UTF8.GetBytes("tac-user:s3cret pw")), auth);

				// no credentials without a password; no proxy of ours when it is turned off
				_config.SetConfigValue(ConfigKeys.Key_ProxyPassword, null, ConfigKeys.Category_Proxy);
				// Without a password the proxy gets no credentials.
				Assert.Null(_config.GetWebClient().Proxy.Credentials);
				_config.SetConfigValue(ConfigKeys.Key_ProxyEnable, false, ConfigKeys.Category_Proxy);
				var off = _config.GetWebClient().Proxy as WebProxy;
				// With the proxy turned off, the client's proxy, if any, does not point at the
				// test port.
				Assert.NotEqual(port, off?.Address?.Port);
			}
			finally
			{
				// Turns the proxy off even on failure, so later users of the shared settings do
				// not try the closed port.
				_config.SetConfigValue(ConfigKeys.Key_ProxyEnable, false, ConfigKeys.Category_Proxy);
			}
		}
	}
}
