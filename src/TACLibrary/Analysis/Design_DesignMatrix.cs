/*
 * Describes the experimental design as a matrix. Each DesignMatrixCol is one combination of factor
 * levels, each DesignMatrixRow is one sample file with one integer per column, and
 * GetFormattedString prints the grid as tab-separated text. FactorLevelPairDictionary hands out a
 * single FactorLevelPair per factor and level, each with a running ID. DesignMatrixCol joins those
 * IDs and levels into its ID and ColumnName. The matrix can be written to or read from a stream
 * with BinaryFormatter.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace TACLibrary.Analysis
{
	[Serializable]
	public class DesignMatrix
	{
		public List<DesignMatrixCol> Columns { get; set; }
		public List<DesignMatrixRow> Rows { get; set; }
		
		/// <summary>
		/// rowCount only reserves capacity; both Rows and Columns start empty.
		/// </summary>
		public DesignMatrix(int rowCount)
		{
			this.Columns = new List<DesignMatrixCol>();
			this.Rows = new List<DesignMatrixRow>(rowCount);
		}
		
		public DesignMatrix() { }
		
		
		public string GetFormattedString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine( string.Join("\t", this.Columns.Select(c => c.ColumnName) ) );
			
			// Each line is the row's file name, a tab, then its Values joined by tabs.
			foreach (var row in this.Rows)
				sb.AppendLine(row.FileName + "\t" + string.Join("\t", row.Values));
				
			return sb.ToString();
		}
		
		public void Serialize(System.IO.Stream stream)
		{
			// Disposes the caller's stream when done, as Deserialize also does.
			using (stream)
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				formatter.Serialize(stream, this);
			}
		}

		public static DesignMatrix Deserialize(System.IO.Stream stream)
		{
			using (stream)
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				return (DesignMatrix)formatter.Deserialize(stream);
			}
		}
	}
	
	/// <summary>
	/// #Col = DesignMatrixRows[0].Values.Count = DesignMatrix.Columns.Count = GroupData.Count = GroupConfig.Components.Length
	/// DesignMatrixRows[0].Values.Count is determined by DesignMatrix.Columns.Count.
	/// DesignMatrix.Columns.Count is determined from AlgorithmSetting.
	/// </summary>
	[Serializable]
	public class DesignMatrixRow
	{
		public string FileName { get; set; }
		public List<int> Values { get; set; }
		public int RowIndex { get; set; }
		
		/// <summary>
		/// Values starts as colCount zeros, e.g. colCount 3 gives {0, 0, 0}, so every cell already
		/// exists and can be set by index.
		/// </summary>
		public DesignMatrixRow(int rowIndex, string fileName, int colCount)
		{
			this.RowIndex = rowIndex;
			this.FileName = fileName;
			
			this.Values = new List<int>(colCount);
			for (int i = 0; i < colCount; i++)
				this.Values.Add(0);
		}
		
		public DesignMatrixRow() { }
	}

	/// <summary>
	/// One AnalysisGroup
	/// </summary>
	[Serializable]
	public class DesignMatrixCol
	{
		public string ColumnName { get; set; }
		/// <summary>
		/// 1.1.2
		/// </summary>
		public string ID { get; set; }
		public FactorLevelPair[] Components { get; set; }
		
		public DesignMatrixCol(FactorLevelPair[] components)
		{
			this.Components = components;

			// With components (0, Time, Day1) and (3, Dose, High) this gives ColumnName
			// "Day1|High" and ID "FactorLevel_0.3"; components must not be null.
			this.ColumnName = string.Join("|", components.Select(c => c.Level));
			this.ID = "FactorLevel_" + string.Join(".", components.Select(c => c.ID));
		}
		
		public DesignMatrixCol() { }
	}

	/// <summary>
	/// LastYear,Good -> 2014,Good
	/// </summary>
	[Serializable]
	public class FactorLevelPair
	{
		/// <summary>
		/// College
		/// </summary>
		public string Factor { get; set; }
		/// <summary>
		/// CMU
		/// </summary>
		public string Level { get; set; }
		public int ID { get; set; }

		public FactorLevelPair(int id, string factor, string level)
		{
			this.ID = id;
			this.Factor = factor;
			this.Level = level;
		}
		
		public FactorLevelPair() { }
	}
	public class FactorLevelPairDictionary
	{
		/// <summary>
		/// Next ID to hand out; one counter serves all factors, so IDs are unique across the whole
		/// dictionary rather than per factor.
		/// </summary>
		private int _currentID = 0;
		
		/// <summary>
		/// Returns the stored pair for factorName and level, creating it on first request. Example:
		/// (Time, Day1) gets ID 0 and then (Dose, High) gets 1. Asking for (Time, Day1) again
		/// returns the same object with ID 0. Lookups use the default case-sensitive string
		/// comparison.
		/// </summary>
		public FactorLevelPair GetFactorLevelPair(string factorName, string level)
		{
			Dictionary<string, FactorLevelPair> internalDict;
			if (!this._dict.TryGetValue(factorName, out internalDict))
			{
				internalDict = new Dictionary<string, FactorLevelPair>();
				this._dict[factorName] = internalDict;
			}
			
			FactorLevelPair resultPair;
			if (!internalDict.TryGetValue(level, out resultPair))
			{
				resultPair = new FactorLevelPair(_currentID++, factorName, level);
				internalDict[level] = resultPair;
			}
			
			return resultPair;
		}
		/// <summary>
		/// Outer key is the factor name and inner key the level; the field initializer runs when
		/// the object is created, although the field is declared after the method.
		/// </summary>
		private Dictionary<string,Dictionary<string,FactorLevelPair>> _dict = new Dictionary<string, Dictionary<string, FactorLevelPair>>();
	}
}
