/*
 * Opens an HDF5 file read-only and, at construction, walks it to build a tree of H5DataGroupInfo
 * nodes for every group and its members. Typed readers then load a whole dataset as floats, ints
 * or fixed-length strings. Each reader opens its group, dataset, dataspace and type handles,
 * closes them in finally, and wraps any error with the file name. The 2-D float path goes through
 * FloatDataSetRowReader, which shares this reader's file handle, so such enumerators must be
 * disposed before this reader.
 */
using HDF5DotNet;
using System;
using System.IO;
using System.Linq;

namespace TACLibrary.H5
{
    public class GenericH5Reader : IDisposable
    {
        /// <summary>
        /// Dispose sets this to null, so a second call does nothing.
        /// </summary>
        private H5FileId _fileID;
        private H5DataGroupInfo _rootGroup;
        private readonly string _filePath;

        public H5DataGroupInfo RootGroup
        {
            get { return _rootGroup; }
        }

        public GenericH5Reader(string filePath)
        {
            _filePath = filePath;
            _fileID = H5F.open(filePath, H5F.OpenMode.ACC_RDONLY);
            _rootGroup = new H5DataGroupInfo();
            // If the tree walk fails, the file handle is closed before the exception propagates,
            // since no instance reaches the caller.
            try
            {
                GetGroupInfo("/", _rootGroup);
            }
            catch
            {
                Dispose();
                throw;
            }
        }

        /// <summary>
        /// The enumerator borrows _fileID. The caller owns it and must dispose it while this reader
        /// is still open.
        /// </summary>
        public FloatDataSetRowReader GetFloatDataSetRowEnumerator(string dataGroupName, string dataSetName)
        {
            return new FloatDataSetRowReader(_fileID, _filePath, dataGroupName, dataSetName);
        }

        /// <summary>
        /// Produces, for example, "An error occurred while reading s1.h5: &lt;inner message&gt;"
        /// and keeps the original as InnerException.
        /// </summary>
        private Exception WrapException(Exception ex)
        {
            return new Exception(string.Format(
                    "An error occurred while reading {0}: {1}",
                    Path.GetFileName(_filePath), ex.Message), ex);
        }

        /// <summary>
        /// Fills parent from the object at path parentGroup and adds a child node for each member
        /// by index. It recurses only into members that are groups, so datasets and other objects
        /// become leaves. A failure at any depth is rethrown through WrapException at each
        /// enclosing level.
        /// </summary>
        private void GetGroupInfo(string parentGroup, H5DataGroupInfo parent)
        {
            H5GroupId rootID = null;
            try
            {
                rootID = H5G.open(_fileID, parentGroup); // "/" for root
                ObjectInfo info = H5G.getObjectInfo(rootID, parentGroup, true);
                parent.Name = GetNameFromGroupString(parentGroup);
                parent.Location = parentGroup;
                parent.TypeInString = info.objectType.ToString();
                long nMembers = H5G.getNumObjects(rootID);
                if (nMembers > 0) // has children
                {
                    for (long i = 0; i < nMembers; i++)
                    {
                        H5DataGroupInfo child = new H5DataGroupInfo();
                        child.Name = H5G.getObjectNameByIndex(rootID, (ulong)i);
                        // Joins with "/" unless the parent path already ends in one: "/" and Data
                        // give /Data, while /Data and Signal give /Data/Signal.
                        if ("/" != parentGroup.Substring(parentGroup.Length - 1, 1))
                        {
                            child.Location = parentGroup + "/" + child.Name;
                        }
                        else
                        {
                            child.Location = parentGroup + child.Name;
                        }
                        ObjectInfo objInfo = H5G.getObjectInfo(rootID, child.Name, true);
                        // Stored as the enum's name; HasDataSet compares it to "Dataset" ignoring
                        // case.
                        child.TypeInString = objInfo.objectType.ToString();
                        parent.Children.Add(child);
                        if (objInfo.objectType == H5GType.GROUP)
                        {
                            GetGroupInfo(child.Location, child);
                        }
                    }
                }
            }
            catch (Exception ex)
            {
                throw WrapException(ex);
            }
            finally
            {
                // The group handle is closed whether the walk succeeded or threw.
                if (rootID != null)
                {
                    H5G.close(rootID);
                }
            }
        }

        /// <summary>
        /// Returns the text after the last '/', so /Data/Signal gives Signal. When '/' is the last
        /// character, as for the root "/", the input comes back unchanged.
        /// </summary>
        private string GetNameFromGroupString(string parentGroup)
        {
            int index = parentGroup.LastIndexOf('/');
            if (index >= 0 && index < parentGroup.Length - 1)
            {
                return parentGroup.Substring(index + 1);
            }
            return parentGroup;
        }

        /// <summary>
        /// Returns the dataset's HDF5 type class name, such as FLOAT or STRING, without reading any
        /// data.
        /// </summary>
        public string GetDatasetType(string dataGroupName, string dataSetName)
        {
            H5GroupId groupID = null;
            H5DataSetId dataSetID = null;
            H5DataSpaceId spaceID = null;
            H5DataTypeId typeID = null;

            try
            {
                groupID = H5G.open(_fileID, dataGroupName);
                dataSetID = H5D.open(groupID, dataSetName);
                spaceID = H5D.getSpace(dataSetID);
                typeID = H5D.getType(dataSetID);

                H5T.H5TClass h5tclass = H5T.getClass(typeID);

                return h5tclass.ToString();
            }
            catch (Exception ex)
            {
                throw WrapException(ex);
            }
            finally
            {
                if (typeID != null) { H5T.close(typeID); }
                if (spaceID != null) { H5S.close(spaceID); }
                if (dataSetID != null) { H5D.close(dataSetID); }
                if (groupID != null) { H5G.close(groupID); }
            }
        }

        /// <summary>
        /// Copies each row from the enumerator's reused Current array into a RowCount × ColCount
        /// result. Datasets that are not float or not 2-D make the enumerator's constructor throw,
        /// and that exception is not wrapped.
        /// </summary>
        public float[,] ReadDataset_Float_2D(string dataGroupName, string dataSetName)
        {
            using (FloatDataSetRowReader rowReader = GetFloatDataSetRowEnumerator(dataGroupName, dataSetName))
            {
                float[,] dataValues = new float[rowReader.RowCount, rowReader.ColCount];
                int row = 0;
                while (rowReader.MoveNext())
                {
                    for (int col = 0; col < rowReader.Current.Length; col++)
                    {
                        dataValues[row, col] = rowReader.Current[col];
                    }
                    row++;
                }
                return dataValues;
            }
        }

        public float[] ReadDataset_Float(string dataGroupName, string dataSetName)
        {
            H5GroupId groupID = null;
            H5DataSetId dataSetID = null;
            H5DataSpaceId spaceID = null;
            H5DataTypeId typeID = null;

            try
            {
                groupID = H5G.open(_fileID, dataGroupName);
                dataSetID = H5D.open(groupID, dataSetName);
                spaceID = H5D.getSpace(dataSetID);
                typeID = H5D.getType(dataSetID);

                H5T.H5TClass h5tclass = H5T.getClass(typeID);

                // Any rank of at least one is accepted. The result is flattened, so dims 3 and 4
                // give 12 values, read in a single call.
                if (h5tclass != H5T.H5TClass.FLOAT)
                {
                    throw new Exception("Expecting Float as H5Tclass but found " + h5tclass);
                }

                long[] dims = H5S.getSimpleExtentDims(spaceID);
                // A scalar dataset has rank 0 and is rejected here.
                if (dims.Length < 1)
                {
                    throw new Exception(string.Format(
                        "Expecting dimension's length to be greater than 0. DataGroup={0} DataSet={1}",
                        dataGroupName, dataSetName));
                }

                // With NATIVE_FLOAT as the memory type, HDF5 converts the stored float width to
                // float on read.
                H5DataTypeId dataTypeID = new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT);
                float[] dataValues = new float[dims.Aggregate(1L, (n, d) => n * d)];
                H5D.read(dataSetID, dataTypeID, new H5Array<float>(dataValues));

                return dataValues;
            }
            catch (Exception ex)
            {
                throw WrapException(ex);
            }
            finally
            {
                if (typeID != null) { H5T.close(typeID); }
                if (spaceID != null) { H5S.close(spaceID); }
                if (dataSetID != null) { H5D.close(dataSetID); }
                if (groupID != null) { H5G.close(groupID); }
            }
        }

        /// <summary>
        /// Checks the cached tree only, without touching the file. dataGroupName is matched by
        /// name, ignoring case, against top-level members only, and dataSetName against that
        /// group's direct members that are datasets.
        /// </summary>
        public bool HasDataSet(string dataGroupName, string dataSetName)
        {
            H5DataGroupInfo dataGroup = RootGroup.Children.FirstOrDefault(
                g => dataGroupName.Equals(g.Name, StringComparison.OrdinalIgnoreCase));

            return dataGroup != null
                   && dataGroup.Children.Any(
                       c => dataSetName.Equals(c.Name, StringComparison.OrdinalIgnoreCase)
                            && "Dataset".Equals(c.TypeInString, StringComparison.OrdinalIgnoreCase));
        }

        public string[] ReadDataset_String(string dataGroupName, string dataSetName)
        {
            H5GroupId groupID = null;
            H5DataSetId dataSetID = null;
            H5DataSpaceId spaceID = null;
            H5DataTypeId typeID = null;

            try
            {
                groupID = H5G.open(_fileID, dataGroupName);
                dataSetID = H5D.open(groupID, dataSetName);
                spaceID = H5D.getSpace(dataSetID);
                typeID = H5D.getType(dataSetID);

                H5T.H5TClass h5tclass = H5T.getClass(typeID);

                if (h5tclass != H5T.H5TClass.STRING)
                {
                    throw new Exception("Expecting STRING as H5Tclass but found " + h5tclass);
                }

                // Only fixed-length strings are handled, where each element takes exactly
                // H5T.getSize bytes.
                if (H5T.isVariableString(typeID))
                {
                    throw new NotSupportedException("Variable length string data set is not supported yet.");
                }

                int stringLength = H5T.getSize(typeID);

                long[] dims = H5S.getSimpleExtentDims(spaceID);
                if (dims.Length != 1)
                {
                    throw new Exception(string.Format(
                        "Expecting dimension's length to be 1 and not {0}. DataGroup={1} DataSet={2}",
                        dims.Length, dataGroupName, dataSetName));
                }

                long rowCount = dims[0];
 
                H5T.CharSet charSet = H5T.get_cset(typeID);

                byte[] buffer = new byte[rowCount*stringLength];
                // Reads raw bytes using the file's own string type, so no conversion happens; each
                // stringLength slice is decoded afterwards.
                H5D.read(dataSetID, typeID, new H5Array<byte>(buffer));

                string[] txtArray = new string[rowCount];

                for (int i = 0; i < rowCount; i++)
                {
                    byte[] stringBuffer = new byte[stringLength];
                    Array.Copy(buffer, i*stringLength, stringBuffer, 0, stringLength);

                    System.Text.Encoding encoding = null;
                    // Only the ASCII and UTF-8 character sets are decoded; any other throws,
                    // wrapped like every error here.
                    switch (charSet)
                    {
                        case H5T.CharSet.ASCII:
                            encoding = new System.Text.ASCIIEncoding();
                            break;
                        case H5T.CharSet.UTF8:
                            encoding = new System.Text.UTF8Encoding();
                            break;
                        default:
                            throw new Exception("Unknown H5T.CharSet - " + charSet);
                    }

                    string txt = encoding.GetString(stringBuffer);

                    // Text ends at the first NUL, so size 8 holding abc and five NULs gives "abc".
                    // Padding with other characters, such as spaces, is kept.
                    int nullIndex = txt.IndexOf('\0');
                    if (nullIndex >= 0)
                    {
                        txt = txt.Substring(0, nullIndex);
                    }

                    txtArray[i] = txt;
                }

                return txtArray;
            }
            catch (Exception ex)
            {
                throw WrapException(ex);
            }
            finally
            {
                if (typeID != null) { H5T.close(typeID); }
                if (spaceID != null) { H5S.close(spaceID); }
                if (dataSetID != null) { H5D.close(dataSetID); }
                if (groupID != null) { H5G.close(groupID); }
            }
        }

        public int[] ReadDataset_Int(string dataGroupName, string dataSetName)
        {
            H5GroupId groupID = null;
            H5DataSetId dataSetID = null;
            H5DataSpaceId spaceID = null;
            H5DataTypeId typeID = null;

            try
            {
                groupID = H5G.open(_fileID, dataGroupName);
                dataSetID = H5D.open(groupID, dataSetName);
                spaceID = H5D.getSpace(dataSetID);
                typeID = H5D.getType(dataSetID);

                H5T.H5TClass h5tclass = H5T.getClass(typeID);

                // Any integer class is accepted; HDF5 converts the stored width and sign to native
                // int on read, and multi-dimensional data is flattened as for floats.
                if (h5tclass != H5T.H5TClass.INTEGER)
                {
                    throw new Exception("Expecting Integer as H5Tclass but found " + h5tclass);
                }

                long[] dims = H5S.getSimpleExtentDims(spaceID);
                if (dims.Length < 1)
                {
                    throw new Exception(string.Format(
                        "Expecting dimension's length to be greater than 0. DataGroup={0} DataSet={1}",
                        dataGroupName, dataSetName));
                }

                H5DataTypeId dataTypeID = new H5DataTypeId(H5T.H5Type.NATIVE_INT);
                int[] dataValues = new int[dims.Aggregate(1L, (n, d) => n * d)];
                H5D.read(dataSetID, dataTypeID, new H5Array<int>(dataValues));

                return dataValues;
            }
            catch (Exception ex)
            {
                throw WrapException(ex);
            }
            finally
            {
                if (typeID != null) { H5T.close(typeID); }
                if (spaceID != null) { H5S.close(spaceID); }
                if (dataSetID != null) { H5D.close(dataSetID); }
                if (groupID != null) { H5G.close(groupID); }
            }
        }

        public void Dispose()
        {
            if (_fileID != null)
            {
                H5F.close(_fileID);
                _fileID = null;
            }
        }
    }
}
