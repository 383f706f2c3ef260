// Stand-in for the maker's library-file server (the NetAffx listing and download service), which cannot be had here.
// Written from its only caller, LibraryDownloader (src/TACLibrary/Downloader/LibraryDownloader.cs), and the JSON that
// LibraryInfoJSON.Parse (src/TACLibrary/Downloader/LibraryInfoJSON.cs) reads. It serves the files of one folder:
// - GET <ListingUrl>&files=a,b[&array_type=T] or <ListingUrl>&file_type=X: a JSON array of the matching entries
//   {size_actual, pkg_name, name, path, compression_type, date "yyyyMMdd-HH:mm:ss" (UTC), type, file_checksum,
//   zip_checksum, size_compressed}; no filter given lists everything. The user and password in the URL are kept
//   (LastUser, LastPassword) but not checked: no sign-in service is rebuilt.
// - GET /files/<name>.zip: the entry zipped. A file gives a single-entry zip; a sub-folder is a bundle and gives a
//   zip with one entry per file in it.
// What each entry says comes from the file itself: size, last write time, MD5 checksums of the file and of its zip.
// Names follow the code: "<T>.tac_array_config" is the array config of array type T (as the downloader asks for
// arrayType + ".tac_array_config"); any other name belongs to the array type before its first '.'. The type is the
// name's extension without the dot (so file_type=tac_array_config lists the array configs).
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Net;
using System.Net.Sockets;
using System.Security.Cryptography;
using System.Text;
using System.Threading;
using System.Web.Script.Serialization;

namespace LibraryServer
{
	/// <summary>
	/// Serves a folder on 127.0.0.1 at a free port from construction until Dispose.
	/// </summary>
	public sealed class LibraryFileServer : IDisposable
	{
		private const string ArrayConfigExt = ".tac_array_config";
		private readonly HttpListener _listener;
		private readonly string _folder;

		/// <summary>"http://127.0.0.1:port/"</summary>
		public string BaseUrl { get; private set; }

		/// <summary>The listing URL with {0} for the user and {1} for the password, as the downloader formats it.</summary>
		public string ListingUrl
		{
			get { return BaseUrl + "api/file?license=AFFX&user={0}&password={1}"; }
		}

		public string LastUser { get; private set; }
		public string LastPassword { get; private set; }

		public LibraryFileServer(string folder)
		{
			_folder = folder;
			for (int attempt = 0; ; attempt++)
			{
				var probe = new TcpListener(IPAddress.Loopback, 0);
				probe.Start();
				int port = ((IPEndPoint)probe.LocalEndpoint).Port;
				probe.Stop();
				BaseUrl = "http://127.0.0.1:" + port.ToString(CultureInfo.InvariantCulture) + "/";
				_listener = new HttpListener();
				_listener.Prefixes.Add(BaseUrl);
				try
				{
					_listener.Start();
					break;
				}
				catch (HttpListenerException)
				{
					_listener.Close();
					if (attempt == 5)
					{
						throw;
					}
				}
			}
			new Thread(Listen) { IsBackground = true, Name = "LibraryFileServer" }.Start();
		}

		public void Dispose()
		{
			if (_listener.IsListening)
			{
				_listener.Stop();
			}
			_listener.Close();
		}

		private void Listen()
		{
			while (_listener.IsListening)
			{
				HttpListenerContext context;
				try
				{
					context = _listener.GetContext();
				}
				catch (Exception)
				{
					return;
				}
				ThreadPool.QueueUserWorkItem(_ => Answer(context));
			}
		}

		private void Answer(HttpListenerContext context)
		{
			HttpListenerResponse response = context.Response;
			try
			{
				string path = context.Request.Url.AbsolutePath;
				byte[] body = null;
				if (path == "/api/file")
				{
					body = Encoding.UTF8.GetBytes(Listing(context.Request.QueryString));
					response.ContentType = "application/json";
				}
				else if (path.StartsWith("/files/", StringComparison.Ordinal) && path.EndsWith(".zip", StringComparison.Ordinal))
				{
					string name = Uri.UnescapeDataString(path.Substring(7, path.Length - 11));
					if (Entries().Contains(name, StringComparer.OrdinalIgnoreCase))
					{
						body = Zip(name);
						response.ContentType = "application/zip";
					}
				}
				if (body == null)
				{
					response.StatusCode = 404;
					body = Encoding.UTF8.GetBytes("Not found");
				}
				response.ContentLength64 = body.Length;
				response.OutputStream.Write(body, 0, body.Length);
			}
			catch (Exception ex)
			{
				try
				{
					response.StatusCode = 500;
					byte[] message = Encoding.UTF8.GetBytes(ex.Message);
					response.OutputStream.Write(message, 0, message.Length);
				}
				catch (Exception)
				{
				}
			}
			finally
			{
				try
				{
					response.Close();
				}
				catch (Exception)
				{
				}
			}
		}

		private string Listing(System.Collections.Specialized.NameValueCollection query)
		{
			LastUser = query["user"];
			LastPassword = query["password"];
			IEnumerable<string> names = Entries();
			if (query["files"] != null)
			{
				var wanted = new HashSet<string>(query["files"].Split(new[] { ',' }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
				names = names.Where(wanted.Contains);
			}
			if (!string.IsNullOrEmpty(query["array_type"]))
			{
				names = names.Where(n => ArrayTypeOf(n).Equals(query["array_type"], StringComparison.OrdinalIgnoreCase));
			}
			if (query["file_type"] != null)
			{
				names = names.Where(n => TypeOf(n).Equals(query["file_type"], StringComparison.OrdinalIgnoreCase));
			}
			return new JavaScriptSerializer().Serialize(names.Select(Describe).ToList());
		}

		private Dictionary<string, object> Describe(string name)
		{
			string[] files = Contents(name);
			byte[] zip = Zip(name);
			return new Dictionary<string, object>
			{
				{ "size_actual", files.Sum(f => new FileInfo(f).Length) },
				{ "pkg_name", name + ".zip" },
				{ "name", name },
				{ "path", BaseUrl + "files/" + Uri.EscapeDataString(name) + ".zip" },
				{ "compression_type", "zip" },
				{ "date", files.Max(f => File.GetLastWriteTimeUtc(f)).ToString("yyyyMMdd-HH:mm:ss", CultureInfo.InvariantCulture) },
				{ "type", TypeOf(name) },
				{ "file_checksum", File.Exists(Path.Combine(_folder, name)) ? Md5(File.ReadAllBytes(files[0])) : null },
				{ "zip_checksum", Md5(zip) },
				{ "size_compressed", zip.LongLength },
			};
		}

		/// <summary>The names served: the folder's files and sub-folders (bundles).</summary>
		private List<string> Entries()
		{
			return Directory.GetFileSystemEntries(_folder).Select(Path.GetFileName).OrderBy(n => n, StringComparer.OrdinalIgnoreCase).ToList();
		}

		private string[] Contents(string name)
		{
			string path = Path.Combine(_folder, name);
			return Directory.Exists(path) ? Directory.GetFiles(path).OrderBy(f => f, StringComparer.Ordinal).ToArray() : new[] { path };
		}

		private static string ArrayTypeOf(string name)
		{
			if (name.EndsWith(ArrayConfigExt, StringComparison.OrdinalIgnoreCase))
			{
				return name.Substring(0, name.Length - ArrayConfigExt.Length);
			}
			int dot = name.IndexOf('.');
			return dot < 0 ? name : name.Substring(0, dot);
		}

		private static string TypeOf(string name)
		{
			return Path.GetExtension(name).TrimStart('.');
		}

		/// <summary>The same bytes each time for unchanged files, so that size_compressed matches what is served.</summary>
		private byte[] Zip(string name)
		{
			using (var buffer = new MemoryStream())
			{
				using (var zip = new ZipArchive(buffer, ZipArchiveMode.Create, true))
				{
					foreach (string file in Contents(name))
					{
						ZipArchiveEntry entry = zip.CreateEntry(Path.GetFileName(file));
						entry.LastWriteTime = File.GetLastWriteTime(file);
						using (Stream output = entry.Open())
						using (Stream input = File.OpenRead(file))
						{
							input.CopyTo(output);
						}
					}
				}
				return buffer.ToArray();
			}
		}

		private static string Md5(byte[] bytes)
		{
			using (var md5 = MD5.Create())
			{
				return string.Concat(md5.ComputeHash(bytes).Select(b => b.ToString("x2", CultureInfo.InvariantCulture)));
			}
		}
	}
}
