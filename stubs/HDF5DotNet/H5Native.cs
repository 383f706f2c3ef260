// Replacement of HDF5DotNet (the HDF Group's .NET wrapper, not served) over Debian's HDF5 1.10 C library
// (package libhdf5-103-1, file libhdf5_serial.so.103). This file is the native side: the P/Invoke
// declarations, the start of the library (H5open, its global ids read with dlsym), and the turning of a
// failed call into an H5Exception. Types follow HDF5 1.10 on LP64 Linux (x86-64 and arm64 alike):
// hid_t = long, herr_t/htri_t = int, hsize_t = ulong, size_t/ssize_t = UIntPtr/IntPtr.
// The library is found by its soname through the system loader (ld.so.cache), no dllmap needed.
using System;
using System.Collections.Generic;
using System.Runtime.InteropServices;
using System.Text;

namespace HDF5DotNet
{
	/// <summary>A failed call into the HDF5 C library (a negative return value).</summary>
	public class H5Exception : Exception
	{
		public H5Exception(string message)
			: base(message)
		{
		}
	}

	internal static class H5Native
	{
		internal const string Library = "libhdf5_serial.so.103";

		// H5E_DEFAULT, H5P_DEFAULT and H5S_ALL are all (hid_t)0.
		internal const long Default = 0;

		private const string LibDl = "libdl.so.2";
		private const int RTLD_NOW = 2;

		private static readonly object _openLock = new object();
		private static volatile bool _opened;
		private static long _nativeFloat;
		private static long _nativeInt;
		private static long _datasetXferClass;

		[StructLayout(LayoutKind.Sequential)]
		internal struct H5GInfo
		{
			public int StorageType;
			public ulong NLinks;
			public long MaxCorder;
			public int Mounted;
		}

		[StructLayout(LayoutKind.Sequential)]
		internal struct H5GStat
		{
			public ulong FileNo0;
			public ulong FileNo1;
			public ulong ObjNo0;
			public ulong ObjNo1;
			public uint NLink;
			public int Type;
			public long MTime;
			public UIntPtr LinkLen;
			public ulong OhdrSize;
			public ulong OhdrFree;
			public uint OhdrNMesgs;
			public uint OhdrNChunks;
		}

		[StructLayout(LayoutKind.Sequential)]
		private struct H5EError2
		{
			public long ClassId;
			public long MajorId;
			public long MinorId;
			public uint Line;
			public IntPtr FuncName;
			public IntPtr FileName;
			public IntPtr Desc;
		}

		[UnmanagedFunctionPointer(CallingConvention.Cdecl)]
		private delegate int H5EWalk2(uint n, IntPtr errorDescription, IntPtr clientData);

		[DllImport(LibDl)]
		private static extern IntPtr dlopen(string fileName, int flags);

		[DllImport(LibDl)]
		private static extern IntPtr dlsym(IntPtr handle, string symbol);

		[DllImport(LibDl)]
		private static extern IntPtr dlerror();

		[DllImport(Library)]
		private static extern int H5open();

		[DllImport(Library)]
		private static extern int H5Eset_auto2(long estackId, IntPtr func, IntPtr clientData);

		[DllImport(Library)]
		private static extern int H5Ewalk2(long estackId, int direction, H5EWalk2 func, IntPtr clientData);

		[DllImport(Library)]
		private static extern int H5Eclear2(long estackId);

		[DllImport(Library)]
		internal static extern long H5Fopen(byte[] fileName, uint flags, long faplId);

		[DllImport(Library)]
		internal static extern int H5Fclose(long fileId);

		[DllImport(Library)]
		internal static extern long H5Gopen2(long locId, byte[] name, long gaplId);

		[DllImport(Library)]
		internal static extern int H5Gclose(long groupId);

		[DllImport(Library)]
		internal static extern int H5Gget_info(long locId, out H5GInfo info);

		[DllImport(Library)]
		internal static extern int H5Gget_objinfo(long locId, byte[] name, [MarshalAs(UnmanagedType.U1)] bool followLink, out H5GStat stat);

		[DllImport(Library)]
		internal static extern IntPtr H5Lget_name_by_idx(long locId, byte[] groupName, int indexType, int order, ulong n, byte[] name, UIntPtr size, long laplId);

		[DllImport(Library)]
		internal static extern long H5Dopen2(long locId, byte[] name, long daplId);

		[DllImport(Library)]
		internal static extern int H5Dclose(long datasetId);

		[DllImport(Library)]
		internal static extern long H5Dget_space(long datasetId);

		[DllImport(Library)]
		internal static extern long H5Dget_type(long datasetId);

		[DllImport(Library)]
		internal static extern int H5Dread(long datasetId, long memTypeId, long memSpaceId, long fileSpaceId, long xferPlistId, IntPtr buffer);

		[DllImport(Library)]
		internal static extern long H5Screate_simple(int rank, ulong[] dims, ulong[] maxDims);

		[DllImport(Library)]
		internal static extern int H5Sclose(long spaceId);

		[DllImport(Library)]
		internal static extern int H5Sget_simple_extent_ndims(long spaceId);

		[DllImport(Library)]
		internal static extern int H5Sget_simple_extent_dims(long spaceId, ulong[] dims, ulong[] maxDims);

		[DllImport(Library)]
		internal static extern long H5Sget_simple_extent_npoints(long spaceId);

		[DllImport(Library)]
		internal static extern int H5Sselect_hyperslab(long spaceId, int op, ulong[] start, ulong[] stride, ulong[] count, ulong[] block);

		[DllImport(Library)]
		internal static extern int H5Tclose(long typeId);

		[DllImport(Library)]
		internal static extern int H5Tget_class(long typeId);

		[DllImport(Library)]
		internal static extern UIntPtr H5Tget_size(long typeId);

		[DllImport(Library)]
		internal static extern int H5Tis_variable_str(long typeId);

		[DllImport(Library)]
		internal static extern int H5Tget_cset(long typeId);

		[DllImport(Library)]
		internal static extern long H5Pcreate(long classId);

		internal static long NativeFloat
		{
			get
			{
				Open();
				return _nativeFloat;
			}
		}

		internal static long NativeInt
		{
			get
			{
				Open();
				return _nativeInt;
			}
		}

		internal static long DatasetXferClass
		{
			get
			{
				Open();
				return _datasetXferClass;
			}
		}

		/// <summary>
		/// Starts the library once: H5open, no printing of the error stack to stderr (failures become
		/// exceptions instead), and the global ids behind H5T_NATIVE_FLOAT etc., which are library variables
		/// that only hold their values after H5open.
		/// </summary>
		internal static void Open()
		{
			if (_opened)
			{
				return;
			}
			lock (_openLock)
			{
				if (_opened)
				{
					return;
				}
				if (H5open() < 0)
				{
					throw new H5Exception("H5open failed: the HDF5 library could not be started.");
				}
				H5Eset_auto2(Default, IntPtr.Zero, IntPtr.Zero);

				IntPtr handle = dlopen(Library, RTLD_NOW);
				if (handle == IntPtr.Zero)
				{
					throw new H5Exception("dlopen(" + Library + ") failed: " + DlError());
				}
				_nativeFloat = ReadGlobalId(handle, "H5T_NATIVE_FLOAT_g");
				_nativeInt = ReadGlobalId(handle, "H5T_NATIVE_INT_g");
				_datasetXferClass = ReadGlobalId(handle, "H5P_CLS_DATASET_XFER_ID_g");
				_opened = true;
			}
		}

		private static long ReadGlobalId(IntPtr handle, string symbol)
		{
			IntPtr address = dlsym(handle, symbol);
			if (address == IntPtr.Zero)
			{
				throw new H5Exception("dlsym(" + symbol + ") failed: " + DlError());
			}
			return Marshal.ReadInt64(address);
		}

		private static string DlError()
		{
			IntPtr message = dlerror();
			return message == IntPtr.Zero ? "unknown error" : Marshal.PtrToStringAnsi(message);
		}

		/// <summary>NUL-terminated UTF-8, the encoding HDF5 stores names in.</summary>
		internal static byte[] ToNative(string text)
		{
			if (text == null)
			{
				throw new ArgumentNullException("text");
			}
			byte[] bytes = new byte[Encoding.UTF8.GetByteCount(text) + 1];
			Encoding.UTF8.GetBytes(text, 0, text.Length, bytes, 0);
			return bytes;
		}

		internal static ulong[] ToNative(long[] values, string name)
		{
			if (values == null)
			{
				return null;
			}
			ulong[] result = new ulong[values.Length];
			for (int i = 0; i < values.Length; i++)
			{
				if (values[i] < 0)
				{
					throw new ArgumentOutOfRangeException(name, "Negative value " + values[i] + " at index " + i + ".");
				}
				result[i] = (ulong)values[i];
			}
			return result;
		}

		internal static long Check(long result, string function, string subject)
		{
			if (result < 0)
			{
				throw Failure(function, subject);
			}
			return result;
		}

		internal static int Check(int result, string function, string subject)
		{
			if (result < 0)
			{
				throw Failure(function, subject);
			}
			return result;
		}

		/// <summary>An exception naming the failed call and the outermost and innermost entries of HDF5's error stack.</summary>
		internal static H5Exception Failure(string function, string subject)
		{
			List<string> descriptions = new List<string>();
			H5EWalk2 walker = delegate(uint n, IntPtr errorDescription, IntPtr clientData)
			{
				H5EError2 error = (H5EError2)Marshal.PtrToStructure(errorDescription, typeof(H5EError2));
				string funcName = error.FuncName == IntPtr.Zero ? "?" : Marshal.PtrToStringAnsi(error.FuncName);
				string desc = error.Desc == IntPtr.Zero ? string.Empty : Marshal.PtrToStringAnsi(error.Desc);
				descriptions.Add(funcName + "(): " + desc);
				return 0;
			};
			H5Ewalk2(Default, 1, walker, IntPtr.Zero);
			GC.KeepAlive(walker);
			H5Eclear2(Default);

			StringBuilder message = new StringBuilder(function).Append(" failed");
			if (!string.IsNullOrEmpty(subject))
			{
				message.Append(" (").Append(subject).Append(')');
			}
			if (descriptions.Count > 0)
			{
				message.Append(": ").Append(descriptions[0]);
				if (descriptions.Count > 1)
				{
					message.Append(" <- ").Append(descriptions[descriptions.Count - 1]);
				}
			}
			return new H5Exception(message.ToString());
		}
	}
}
