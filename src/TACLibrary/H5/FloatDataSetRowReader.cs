/*
 * Enumerates the rows of a two-dimensional float HDF5 dataset while keeping only a block of rows
 * in memory. The constructor opens the group, dataset, dataspace and type handles and rejects data
 * that is not float or not 2-D. Reset then sizes the row buffer. MoveNext serves rows from the
 * buffer and reads the next block through a hyperslab selection when a row falls outside it. The
 * H5FileId passed in must stay open until the caller calls Dispose.
 */
using System;
using HDF5DotNet;
using System.Collections;
using System.Collections.Generic;

namespace TACLibrary.H5
{
    public class FloatDataSetRowReader : IEnumerator<float[]>
    {
        /// <summary>
        /// Byte budget for one block; each float takes 4 bytes.
        /// </summary>
        private const int ONE_HUNDRED_MB = 100 * 1024 * 1024;

        private readonly string _filePath;
        private H5GroupId _dataGroupId;
        private H5DataSetId _dataSetId;
        private H5DataSpaceId _spaceId;
        private H5DataTypeId _typeId;
        private H5DataTypeId _dataTypeId;
        private H5DataSpaceId _bufferSpaceId;
        private H5PropertyListId _propertyList;
        private float[] _current;
        private long[] _offset;
        private long[] _count;
        private long[] _stride;
        private long[] _block;
        private float[,] _buffer;

        /// <summary>
        /// Rows per block and the first row held in _buffer; together they define the window
        /// MoveNext can serve without reading.
        /// </summary>
        private int _rowBufferCount;
        private int _currentBufferStartIndex;

        public int RowCount
        {
            get;
            private set;
        }

        public int ColCount
        {
            get;
            private set;
        }

        public int CurrentOffset
        {
            get;
            private set;
        }

        public FloatDataSetRowReader(H5FileId fileID, string filePath, string dataGroupName, string dataSetName)
        {
            _filePath = filePath;
            _dataGroupId = H5G.open(fileID, dataGroupName);
            _dataSetId = H5D.open(_dataGroupId, dataSetName);
            _spaceId = H5D.getSpace(_dataSetId);
            _typeId = H5D.getType(_dataSetId);

            H5T.H5TClass h5tclass = H5T.getClass(_typeId);

            if (h5tclass != H5T.H5TClass.FLOAT)
            {
                // Closes the handles opened so far before throwing, since the caller never
                // receives an instance to dispose.
                Dispose();
                throw new Exception("Expecting Float as H5Tclass but found " + h5tclass);
            }

            long[] dims = H5S.getSimpleExtentDims(_spaceId);
            if (dims.Length != 2)
            {
                Dispose();
                throw new Exception(string.Format(
                    "Expecting dimension's length to be equal to 2. DataGroup={0} DataSet={1}",
                    dataGroupName, dataSetName));
            }

            RowCount = (int)dims[0];
            ColCount = (int)dims[1];

            _dataTypeId = new H5DataTypeId(H5T.H5Type.NATIVE_FLOAT);
            _propertyList = new H5PropertyListId(H5P.Template.DATASET_XFER);
            _stride = new long[2] { 1, 1 };
            _block = new long[2] { 1, 1 };
            
            Reset();
        }

        public void Dispose()
        {
            if (_bufferSpaceId != null) { H5S.close(_bufferSpaceId); }
            if (_typeId != null) { H5T.close(_typeId); }
            if (_spaceId != null) { H5S.close(_spaceId); }
            if (_dataSetId != null) { H5D.close(_dataSetId); }
            if (_dataGroupId != null) { H5G.close(_dataGroupId); }
        }

        /// <summary>
        /// The same array is overwritten on each MoveNext, so callers that keep a row must copy it.
        /// </summary>
        public float[] Current
        {
            get
            {
                return _current;
            }
        }

        object IEnumerator.Current
        {
            get { return Current; }
        }

        private void SetCurrentRowFromBuffer()
        {
            int bufferRow = CurrentOffset - _currentBufferStartIndex;
            for (int col = 0; col < ColCount; col++)
            {
                _current[col] = _buffer[bufferRow, col];
            }
        }
  
        public bool MoveNext()
        {
            CurrentOffset++;
            if (CurrentOffset < RowCount && CurrentOffset >= 0)
            {
                if (CurrentOffset >= _currentBufferStartIndex
                    && CurrentOffset < (_currentBufferStartIndex + _rowBufferCount))
                {
                    SetCurrentRowFromBuffer();
                }
                else
                {
                    _currentBufferStartIndex = CurrentOffset;
                    _offset[0] = _currentBufferStartIndex;

                    // The last block may be shorter. With RowCount 1000 and 300 rows per block,
                    // blocks start at 0, 300, 600 and 900, and the last one reads 100 rows. The
                    // buffer and memory dataspace are rebuilt at that size so they match the file
                    // selection.
                    if ((_currentBufferStartIndex + _rowBufferCount - 1) >= RowCount)
                    {
                        _count[0] = RowCount - _currentBufferStartIndex;
                        _buffer = new float[_count[0], ColCount];
                        H5S.close(_bufferSpaceId);
                        _bufferSpaceId = H5S.create_simple(2, new long[] { _count[0], ColCount });
                    }

                    H5S.selectStridedHyperslab(_spaceId, H5S.SelectOperator.SET,
                        _offset, _stride, _count, _block);
                    H5D.read<float>(_dataSetId, _dataTypeId, _bufferSpaceId, _spaceId,
                        _propertyList, new H5Array<float>(_buffer));

                    SetCurrentRowFromBuffer();
                }
            }
            else
            {
                // Past the end, Current becomes a fresh zero-filled row and MoveNext returns
                // false.
                _current = new float[ColCount];
            }

            return CurrentOffset < RowCount;
        }

        public void Reset()
        {
            _current = new float[ColCount];
            _offset = new long[2] { 0, 0 };
            // Rows that fit in 100 MB, at least one and at most RowCount. For example, ColCount 10
            // gives 104857600 / 40 = 2621440 rows, then clamped to RowCount.
            _rowBufferCount = Math.Max(1, ONE_HUNDRED_MB / (4 * ColCount));
            if (_rowBufferCount > RowCount)
            {
                _rowBufferCount = RowCount;
            }
            
            _buffer = new float[_rowBufferCount, ColCount];
            if (_bufferSpaceId != null) { H5S.close(_bufferSpaceId); }
            _bufferSpaceId = H5S.create_simple(2, new long[] { _rowBufferCount, ColCount });
            _count = new long[2] { _rowBufferCount, ColCount };
            _currentBufferStartIndex = RowCount + 1; // so we force the read at MoveNext()
            // Starting at -1 makes the first MoveNext land on row 0.
            CurrentOffset = -1;
        }
    }
}
