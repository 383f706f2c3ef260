// Replacement of HDF5DotNet (the HDF Group's .NET wrapper, not served) over Debian's HDF5 1.10 C library
// (libhdf5_serial.so.103, package libhdf5-103-1). Only the types and members TACLibrary calls
// (TACLibrary.H5.GenericH5Reader and FloatDataSetRowReader), with the names those callers use; each member
// hands on to the C function of the same meaning (H5F.open -> H5Fopen, H5D.read -> H5Dread, ...).
// A negative return from the C library throws H5Exception (see H5Native.cs). The enums whose values come
// back from the library (H5GType, H5T.H5TClass) name every value the C enum has, since the callers print them.
using System;
using System.Runtime.InteropServices;

namespace HDF5DotNet
{
	public sealed class H5FileId
	{
		internal H5FileId(long id)
		{
			Id = id;
		}

		internal long Id { get; private set; }
	}

	public sealed class H5GroupId
	{
		internal H5GroupId(long id)
		{
			Id = id;
		}

		internal long Id { get; private set; }
	}

	public sealed class H5DataSetId
	{
		internal H5DataSetId(long id)
		{
			Id = id;
		}

		internal long Id { get; private set; }
	}

	public sealed class H5DataSpaceId
	{
		internal H5DataSpaceId(long id)
		{
			Id = id;
		}

		internal long Id { get; private set; }
	}

	public sealed class H5DataTypeId
	{
		internal H5DataTypeId(long id)
		{
			Id = id;
		}

		/// <summary>One of the library's predefined types (not to be closed).</summary>
		public H5DataTypeId(H5T.H5Type type)
		{
			switch (type)
			{
				case H5T.H5Type.NATIVE_FLOAT:
					Id = H5Native.NativeFloat;
					break;
				case H5T.H5Type.NATIVE_INT:
					Id = H5Native.NativeInt;
					break;
				default:
					throw new ArgumentOutOfRangeException("type", type, "Unknown H5T.H5Type.");
			}
		}

		internal long Id { get; private set; }
	}

	public sealed class H5PropertyListId
	{
		/// <summary>A new property list of the template's class, with default settings (H5Pcreate).</summary>
		public H5PropertyListId(H5P.Template template)
		{
			long classId;
			switch (template)
			{
				case H5P.Template.DATASET_XFER:
					classId = H5Native.DatasetXferClass;
					break;
				default:
					throw new ArgumentOutOfRangeException("template", template, "Unknown H5P.Template.");
			}
			Id = H5Native.Check(H5Native.H5Pcreate(classId), "H5Pcreate", template.ToString());
		}

		internal long Id { get; private set; }
	}

	/// <summary>A managed array (of any rank) handed to the library as the buffer of a read.</summary>
	public class H5Array<T>
	{
		public H5Array(Array data)
		{
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			Data = data;
		}

		internal Array Data { get; private set; }
	}

	/// <summary>The object types of H5G_obj_t.</summary>
	public enum H5GType
	{
		UNKNOWN = -1,
		GROUP = 0,
		DATASET = 1,
		TYPE = 2,
		LINK = 3,
		UDLINK = 4
	}

	public class ObjectInfo
	{
		public readonly H5GType objectType;

		internal ObjectInfo(H5GType objectType)
		{
			this.objectType = objectType;
		}
	}

	public static class H5F
	{
		public enum OpenMode : uint
		{
			ACC_RDONLY = 0
		}

		public static H5FileId open(string filename, OpenMode mode)
		{
			H5Native.Open();
			long id = H5Native.H5Fopen(H5Native.ToNative(filename), (uint)mode, H5Native.Default);
			return new H5FileId(H5Native.Check(id, "H5Fopen", filename));
		}

		public static void close(H5FileId id)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Fclose(IdOf(id)), "H5Fclose", null);
		}

		internal static long IdOf(H5FileId id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			return id.Id;
		}
	}

	public static class H5G
	{
		private const int H5_INDEX_NAME = 0;
		private const int H5_ITER_INC = 0;

		public static H5GroupId open(H5FileId fileId, string groupName)
		{
			H5Native.Open();
			long id = H5Native.H5Gopen2(H5F.IdOf(fileId), H5Native.ToNative(groupName), H5Native.Default);
			return new H5GroupId(H5Native.Check(id, "H5Gopen2", groupName));
		}

		public static void close(H5GroupId id)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Gclose(IdOf(id)), "H5Gclose", null);
		}

		/// <summary>The number of links in the group (H5Gget_info's nlinks).</summary>
		public static long getNumObjects(H5GroupId groupId)
		{
			H5Native.Open();
			H5Native.H5GInfo info;
			H5Native.Check(H5Native.H5Gget_info(IdOf(groupId), out info), "H5Gget_info", null);
			return (long)info.NLinks;
		}

		/// <summary>The type of the object at objectName (relative to the group, or absolute), through H5Gget_objinfo.</summary>
		public static ObjectInfo getObjectInfo(H5GroupId groupId, string objectName, bool followLink)
		{
			H5Native.Open();
			H5Native.H5GStat stat;
			H5Native.Check(H5Native.H5Gget_objinfo(IdOf(groupId), H5Native.ToNative(objectName), followLink, out stat),
				"H5Gget_objinfo", objectName);
			return new ObjectInfo((H5GType)stat.Type);
		}

		/// <summary>The name of the index-th link of the group, in increasing name order.</summary>
		public static string getObjectNameByIndex(H5GroupId groupId, ulong index)
		{
			H5Native.Open();
			long group = IdOf(groupId);
			byte[] here = H5Native.ToNative(".");
			long length = (long)H5Native.H5Lget_name_by_idx(group, here, H5_INDEX_NAME, H5_ITER_INC, index,
				null, UIntPtr.Zero, H5Native.Default);
			H5Native.Check(length, "H5Lget_name_by_idx", "index " + index);
			byte[] name = new byte[length + 1];
			length = (long)H5Native.H5Lget_name_by_idx(group, here, H5_INDEX_NAME, H5_ITER_INC, index,
				name, new UIntPtr((ulong)name.Length), H5Native.Default);
			H5Native.Check(length, "H5Lget_name_by_idx", "index " + index);
			return System.Text.Encoding.UTF8.GetString(name, 0, (int)Math.Min(length, name.Length - 1));
		}

		internal static long IdOf(H5GroupId id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			return id.Id;
		}
	}

	public static class H5D
	{
		public static H5DataSetId open(H5GroupId groupId, string dataSetName)
		{
			H5Native.Open();
			long id = H5Native.H5Dopen2(H5G.IdOf(groupId), H5Native.ToNative(dataSetName), H5Native.Default);
			return new H5DataSetId(H5Native.Check(id, "H5Dopen2", dataSetName));
		}

		public static void close(H5DataSetId id)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Dclose(IdOf(id)), "H5Dclose", null);
		}

		public static H5DataSpaceId getSpace(H5DataSetId id)
		{
			H5Native.Open();
			return new H5DataSpaceId(H5Native.Check(H5Native.H5Dget_space(IdOf(id)), "H5Dget_space", null));
		}

		public static H5DataTypeId getType(H5DataSetId id)
		{
			H5Native.Open();
			return new H5DataTypeId(H5Native.Check(H5Native.H5Dget_type(IdOf(id)), "H5Dget_type", null));
		}

		/// <summary>Reads the whole dataset into data (memory and file space H5S_ALL, default transfer).</summary>
		public static void read<T>(H5DataSetId dataSetId, H5DataTypeId memTypeId, H5Array<T> data)
		{
			read(dataSetId, memTypeId, null, null, null, data);
		}

		/// <summary>H5Dread; a null space stands for H5S_ALL and a null property list for H5P_DEFAULT.</summary>
		public static void read<T>(H5DataSetId dataSetId, H5DataTypeId memTypeId, H5DataSpaceId memSpaceId,
			H5DataSpaceId fileSpaceId, H5PropertyListId xferPropListId, H5Array<T> data)
		{
			H5Native.Open();
			long dataSet = IdOf(dataSetId);
			if (memTypeId == null)
			{
				throw new ArgumentNullException("memTypeId");
			}
			if (data == null)
			{
				throw new ArgumentNullException("data");
			}
			long memSpace = memSpaceId == null ? H5Native.Default : memSpaceId.Id;
			long fileSpace = fileSpaceId == null ? H5Native.Default : fileSpaceId.Id;
			long xfer = xferPropListId == null ? H5Native.Default : xferPropListId.Id;

			CheckBufferSize(dataSet, memTypeId.Id, memSpace, fileSpace, data.Data);

			GCHandle pin = GCHandle.Alloc(data.Data, GCHandleType.Pinned);
			try
			{
				H5Native.Check(H5Native.H5Dread(dataSet, memTypeId.Id, memSpace, fileSpace, xfer, pin.AddrOfPinnedObject()),
					"H5Dread", null);
			}
			finally
			{
				pin.Free();
			}
		}

		/// <summary>
		/// The buffer must hold the memory space's extent (H5S_ALL: the file space's, or the dataset's) of
		/// elements of the memory type; a smaller one would be overwritten past its end, so it throws instead.
		/// </summary>
		private static void CheckBufferSize(long dataSet, long memType, long memSpace, long fileSpace, Array buffer)
		{
			long space = memSpace != H5Native.Default ? memSpace : fileSpace;
			long ownSpace = H5Native.Default;
			try
			{
				if (space == H5Native.Default)
				{
					ownSpace = H5Native.Check(H5Native.H5Dget_space(dataSet), "H5Dget_space", null);
					space = ownSpace;
				}
				long points = H5Native.Check(H5Native.H5Sget_simple_extent_npoints(space), "H5Sget_simple_extent_npoints", null);
				long elementSize = (long)(ulong)H5Native.H5Tget_size(memType);
				if (elementSize == 0)
				{
					throw H5Native.Failure("H5Tget_size", null);
				}
				long needed = points * elementSize;
				long available = (long)Buffer.ByteLength(buffer);
				if (available < needed)
				{
					throw new H5Exception(string.Format(
						"H5Dread: the buffer holds {0} bytes but the selection needs {1} ({2} elements of {3} bytes).",
						available, needed, points, elementSize));
				}
			}
			finally
			{
				if (ownSpace != H5Native.Default)
				{
					H5Native.H5Sclose(ownSpace);
				}
			}
		}

		private static long IdOf(H5DataSetId id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			return id.Id;
		}
	}

	public static class H5S
	{
		public enum SelectOperator
		{
			SET = 0
		}

		public static H5DataSpaceId create_simple(int rank, long[] dims)
		{
			H5Native.Open();
			if (dims == null)
			{
				throw new ArgumentNullException("dims");
			}
			if (rank < 0 || dims.Length < rank)
			{
				throw new ArgumentException("rank " + rank + " does not fit " + dims.Length + " dimensions.", "rank");
			}
			long id = H5Native.H5Screate_simple(rank, H5Native.ToNative(dims, "dims"), null);
			return new H5DataSpaceId(H5Native.Check(id, "H5Screate_simple", null));
		}

		public static void close(H5DataSpaceId id)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Sclose(IdOf(id)), "H5Sclose", null);
		}

		public static long[] getSimpleExtentDims(H5DataSpaceId id)
		{
			H5Native.Open();
			long space = IdOf(id);
			int rank = H5Native.Check(H5Native.H5Sget_simple_extent_ndims(space), "H5Sget_simple_extent_ndims", null);
			ulong[] dims = new ulong[Math.Max(rank, 1)];
			H5Native.Check(H5Native.H5Sget_simple_extent_dims(space, dims, null), "H5Sget_simple_extent_dims", null);
			long[] result = new long[rank];
			for (int i = 0; i < rank; i++)
			{
				result[i] = (long)dims[i];
			}
			return result;
		}

		public static void selectStridedHyperslab(H5DataSpaceId id, SelectOperator op, long[] start, long[] stride,
			long[] count, long[] block)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Sselect_hyperslab(IdOf(id), (int)op, H5Native.ToNative(start, "start"),
				H5Native.ToNative(stride, "stride"), H5Native.ToNative(count, "count"), H5Native.ToNative(block, "block")),
				"H5Sselect_hyperslab", null);
		}

		private static long IdOf(H5DataSpaceId id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			return id.Id;
		}
	}

	public static class H5T
	{
		/// <summary>The classes of H5T_class_t.</summary>
		public enum H5TClass
		{
			NO_CLASS = -1,
			INTEGER = 0,
			FLOAT = 1,
			TIME = 2,
			STRING = 3,
			BITFIELD = 4,
			OPAQUE = 5,
			COMPOUND = 6,
			REFERENCE = 7,
			ENUM = 8,
			VLEN = 9,
			ARRAY = 10
		}

		public enum H5Type
		{
			NATIVE_INT,
			NATIVE_FLOAT
		}

		public enum CharSet
		{
			ASCII = 0,
			UTF8 = 1
		}

		public static void close(H5DataTypeId id)
		{
			H5Native.Open();
			H5Native.Check(H5Native.H5Tclose(IdOf(id)), "H5Tclose", null);
		}

		public static H5TClass getClass(H5DataTypeId id)
		{
			H5Native.Open();
			return (H5TClass)H5Native.Check(H5Native.H5Tget_class(IdOf(id)), "H5Tget_class", null);
		}

		public static int getSize(H5DataTypeId id)
		{
			H5Native.Open();
			ulong size = (ulong)H5Native.H5Tget_size(IdOf(id));
			if (size == 0)
			{
				throw H5Native.Failure("H5Tget_size", null);
			}
			return checked((int)size);
		}

		public static bool isVariableString(H5DataTypeId id)
		{
			H5Native.Open();
			return H5Native.Check(H5Native.H5Tis_variable_str(IdOf(id)), "H5Tis_variable_str", null) > 0;
		}

		public static CharSet get_cset(H5DataTypeId id)
		{
			H5Native.Open();
			return (CharSet)H5Native.Check(H5Native.H5Tget_cset(IdOf(id)), "H5Tget_cset", null);
		}

		private static long IdOf(H5DataTypeId id)
		{
			if (id == null)
			{
				throw new ArgumentNullException("id");
			}
			return id.Id;
		}
	}

	public static class H5P
	{
		public enum Template
		{
			DATASET_XFER
		}
	}
}
