using System;
using System.Collections.Generic;
using System.IO;
using System.IO.Packaging;
using System.Linq;

namespace TACLibrary
{
	/// <summary>
	/// The part store of a .tacx result: an existing package opened read/write, its parts named without the leading '/'.
	/// </summary>
	public class PackageManager : IDisposable
	{
		private Package _package;

		/// <summary>
		/// Throws IOException when another process holds the file.
		/// </summary>
		public PackageManager(string filePath)
		{
			_package = Package.Open(filePath, FileMode.Open, FileAccess.ReadWrite, FileShare.None);
		}

		private static Uri GetPartUri(string partName)
		{
			return PackUriHelper.CreatePartUri(new Uri(partName, UriKind.Relative));
		}

		public List<string> FindParts(string extension)
		{
			return _package.GetParts().Select(p => p.Uri.OriginalString.TrimStart('/'))
				.Where(n => n.EndsWith(extension, StringComparison.OrdinalIgnoreCase)).ToList();
		}

		/// <summary>
		/// A stream to a new part, which replaces the part of that name if there is one.
		/// </summary>
		public Stream GetNewDestinationStream(string partName, string contentType, FileMode fileMode, FileAccess fileAccess, CompressionOption compression)
		{
			DeletePart(partName);
			return _package.CreatePart(GetPartUri(partName), contentType, compression).GetStream(fileMode, fileAccess);
		}

		public Stream GetStreamByName(string partName, FileMode fileMode, FileAccess fileAccess)
		{
			return _package.GetPart(GetPartUri(partName)).GetStream(fileMode, fileAccess);
		}

		public bool PartExists(string partName)
		{
			return _package.PartExists(GetPartUri(partName));
		}

		public void DeletePart(string partName)
		{
			if (PartExists(partName))
				_package.DeletePart(GetPartUri(partName));
		}

		public void Flush()
		{
			_package.Flush();
		}

		public void Dispose()
		{
			if (_package != null)
			{
				_package.Close();
				_package = null;
			}
		}
	}
}
