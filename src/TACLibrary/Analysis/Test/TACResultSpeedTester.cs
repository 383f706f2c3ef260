/*
 * Two standalone helpers around a TACResult package. TestTable opens an existing result and logs a
 * message before and after reading every table and column, so the log brackets each load.
 * TextFileAnalysis.Create turns a tab-separated matrix of rows by samples into a new result. It
 * reads the whole file into memory first, then writes an attribute table, a sample table, a
 * tc_table and a binary sample blob, and finally saves and disposes the result.
 */
using System;
using System.Collections.Generic;
using System.IO;

using TACLibrary;
using System.IO.Packaging;
using TACLibrary.Table;
using TACLibrary.Config;
using TACLibrary.SampleData;

namespace TACLibrary.Analysis.Test
{
	public class TACResultSpeedTester
	{
		public static void TestTable(string tacResultFilePath)
		{
			using (TACResult tacResult = new TACResult(tacResultFilePath))
			{
				// Each message is logged twice, before and after its step, so consecutive
				// identical entries mark that step's start and end.
				PerformanceLogger.Instance.WriteLog("Test Reading All Tables");
				
				foreach (TableInfo tableInfo in tacResult.TableManager.Tables)
				{
					PerformanceLogger.Instance.WriteLog("Reading table: " + tableInfo.TableName);
					
					ITableAccessor tableAccessor = tacResult.TableManager.GetTableAccessor(tableInfo);
					
					foreach (var colInfo in tableAccessor.Columns)
					{
						PerformanceLogger.Instance.WriteLog("Reading column: " + colInfo.ColumnID);
						// The returned column is discarded; only the read itself matters here.
						tableAccessor.GetColumn(colInfo.ColumnID, false);
						PerformanceLogger.Instance.WriteLog("Reading column: " + colInfo.ColumnID);
					}

					PerformanceLogger.Instance.WriteLog("Reading table: " + tableInfo.TableName);
				}

				PerformanceLogger.Instance.WriteLog("Test Reading All Tables");
			}
		}
	}
	
	public static class TextFileAnalysis
	{
		public static void Create(string outputFilePath, string inputFilePath)
		{
			List<string> samples;
			List<float[]> values;
			List<string> rowKeys;
			
			using (StreamReader reader = new StreamReader(inputFilePath))
			{
				// The header's first cell labels the key column and the rest are sample names. An
				// empty file gives a null header, so Split throws before the checks below.
				string header = reader.ReadLine();
				string[] headerTokens = header.Split('\t');
				samples = new List<string>(headerTokens.Length-1);
				
				//skip sample 0
				for (int i = 1; i < headerTokens.Length; i++)
					samples.Add(headerTokens[i]);
				
				//float[gene][sample]
				values = new List<float[]>();
				rowKeys = new List<string>();
				
				while (!reader.EndOfStream)
				{
					string line = reader.ReadLine();
					// Blank lines are skipped. Any other line needs a key plus one value per
					// sample: fewer cells make tokens[i+1] throw, and extra cells are ignored.
					if (!string.IsNullOrEmpty(line))
					{
						string[] tokens = line.Split('\t');
						
						rowKeys.Add(tokens[0]);
						
						float[] rowValues = new float[samples.Count];			
						// Parsing with the en-US culture reads "1.5" the same on any machine; a
						// non-numeric cell throws FormatException.
						for (int i = 0; i < rowValues.Length; i++)
							rowValues[i] = float.Parse(tokens[i+1], Utils.EnglishCulture);
						values.Add(rowValues);
					}
				}
			}

			// Catches a header with no sample columns, and a header with no data lines.
			if (samples.Count == 0)
				throw new Exception("No samples detected");
			if (values.Count == 0)
				throw new Exception("No rows detected");
			
			TACAttributeTable attributeTable = new TACAttributeTable(samples.Count);
			
			// Each sample gets one attribute row whose four name arguments are all the sample name
			// itself.
			for (int i = 0; i < samples.Count; i++)
				attributeTable.Rows[i] = new TACAttributeRow(i, samples[i], samples[i], samples[i], samples[i], null, attributeTable.ColumnDict);
			
			TACResult tacResult = TACResult.Create(outputFilePath, Path.GetFileNameWithoutExtension(outputFilePath), AnalysisType.TextFile, "TextFile", attributeTable, new TACArrayConfigVersion(), ConfigService.Instance.LibraryPath, new TACAlgorithmSetting(), false);
			attributeTable.Serialize(tacResult.GetNewDestinationStream("attribute_table.xml", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed));
			WriteSampleTable(tacResult, attributeTable);
			
			// Row count is values.Count, which equals rowKeys.Count because both lists grow
			// together in the read loop.
			ITableAccessor tableAccessor = tacResult.TableManager.CreateNewTable("tc_table", "TranscriptClusterID", values.Count);
			ITableColumn<string> tcColumn = (ITableColumn<string>) tableAccessor.AddColumn(new ColumnIdentifier(TACLibrary.ColumnKeys_Annotation.TranscriptClusterID.Key), TACLibrary.ColumnKeys_Annotation.TranscriptClusterID.ColumnName, TableColumnType.Normal, TableValueType.String);
			for (int rowIndex = 0; rowIndex < rowKeys.Count; rowIndex++)
				tcColumn.SetValue(rowIndex, rowKeys[rowIndex]);
			tcColumn.Save();
			
			for (int sampleIndex = 0; sampleIndex < samples.Count; sampleIndex++)
			{
				// One float column per sample, with the sample name as both ID and header; cells
				// come from values[row][sample].
				ITableColumn<float> currentCol = (ITableColumn<float>)tableAccessor.AddColumn(new ColumnIdentifier(samples[sampleIndex]), samples[sampleIndex], TableColumnType.Normal, TableValueType.Float);
				for (int rowIndex = 0; rowIndex < values.Count; rowIndex++)
					currentCol.SetValue(rowIndex, values[rowIndex][sampleIndex]);
				currentCol.Save();
			}
			
			using (Stream blobStream = tacResult.GetNewDestinationStream("sample_data_blob.bin", FileMode.Create, FileAccess.ReadWrite, CompressionOption.NotCompressed))
			using (BinaryWriter binWriter = new BinaryWriter(blobStream))
			{
				// Blob header: magic number, probe count, a zero, sample count, another zero, then
				// an 8-byte placeholder for the data offset.
				binWriter.Write(SampleDataReader.MAGIC_NUMBER); //ID
				binWriter.Write(values.Count); //numProbes
				binWriter.Write(0); //index of names
				
				binWriter.Write(samples.Count);
				binWriter.Write(0); //index of values
				binWriter.Flush();
				
				// Position is read after Flush so it counts every byte written; the offset
				// placeholder starts here and is patched at the end.
				long position = binWriter.BaseStream.Position;
				binWriter.Write(0L);
				
				// BinaryWriter length-prefixes each name, so the data offset is only known after
				// the names are written.
				foreach (string sampleName in samples)
					binWriter.Write(sampleName);
				binWriter.Flush();
				long dataStartOffset = binWriter.BaseStream.Position;
				
				// Floats go row by row. For 3 rows and 2 samples the order is row0-sample0,
				// row0-sample1, row1-sample0 and so on, 6 floats in all.
				for (int rowIndex = 0; rowIndex < values.Count; rowIndex++)
				{
					foreach (float val in values[rowIndex])
						binWriter.Write(val);
				}
				
				binWriter.Flush();
				// Returns to the placeholder and overwrites it with the real offset; Seek takes an
				// int, hence the cast.
				binWriter.Seek((int)position, SeekOrigin.Begin);
				binWriter.Write(dataStartOffset);
			}
			
			// The blob stream is already disposed here, so the blob is complete before the package
			// is saved.
			tacResult.Save();
			tacResult.Dispose();
		}
		
		/// <summary>
		/// Writes the float's bits into _floatBuffer. The result is only reachable through that
		/// static array, and each call overwrites the previous one.
		/// </summary>
		public static void SetFloatToBuffer(float value)
		{
			GetBytes(value);
		}
		
		private static readonly byte[] _floatBuffer = new byte[4];
		private static readonly bool _reverseBytes = !BitConverter.IsLittleEndian;
		
		/// <summary>
		/// Fills the buffer least significant byte first, then reverses it on big-endian hosts, so
		/// it ends in the host's native order. Example: 0x3F800000, the bits of 1.0f, gives {0x00,
		/// 0x00, 0x80, 0x3F} on a little-endian machine.
		/// </summary>
		private static void GetBytes(uint value)
		{
			_floatBuffer[0] = (byte)(value & 0xFF);
			_floatBuffer[1] = (byte)((value >> 8) & 0xFF);
			_floatBuffer[2] = (byte)((value >> 16) & 0xFF);
			_floatBuffer[3] = (byte)((value >> 24) & 0xFF);

			if (_reverseBytes)
				Array.Reverse(_floatBuffer);
		}
		
		/// <summary>
		/// Reinterprets the float's 32 bits as a uint through a pointer, with no numeric
		/// conversion; this needs unsafe code enabled.
		/// </summary>
		private static unsafe void GetBytes(float value)
		{
			GetBytes(*((uint*)&value));
		}


		/// <summary>
		/// Builds sample_table with one row per attribute row. It holds a file-name column first,
		/// then one Attribute-typed string column per attribute column, keyed ATTR_ plus the column
		/// name.
		/// </summary>
		private static void WriteSampleTable(TACResult tacResult, TACAttributeTable attributeTable)
		{
			ITableAccessor tableAccessor = tacResult.TableManager.CreateNewTable("sample_table", "Sample_FileName", attributeTable.RowCount);
	
			ITableColumn<string> fileNameColumn = (ITableColumn<string>) tableAccessor.AddColumn(new ColumnIdentifier(ColumnKeys_SampleTable.FileName.Key), ColumnKeys_SampleTable.FileName.ColumnName, TableColumnType.Normal, TableValueType.String);
			for (int i = 0; i < attributeTable.Rows.Length; i++)
			{
				TACAttributeRow row = attributeTable.Rows[i];
				fileNameColumn.SetValue(i, row.FileName);
			}
			fileNameColumn.Save();
			
			
			
			foreach (TACAttributeColumn column in attributeTable.Columns)
			{
				string key = ColumnKeys_SampleTable.Attribute_Prefix + column.ColumnName;
				string header = column.ColumnName;
				ITableColumn<string> attrColumn = (ITableColumn<string>) tableAccessor.AddColumn(new ColumnIdentifier(key), header, TableColumnType.Attribute, TableValueType.String);
				attrColumn.SetValues(column.Values);
				attrColumn.Save();
			}
		}
	}
}
