/*
 * Holds the contrast definitions of an analysis. A ContrastMatrix copies one ContrastCombination
 * per design-matrix column and keeps a list of Contrast objects whose Values arrays are indexed in
 * that same combination order. GetFormattedString prints that grid as tab-separated text, and
 * Serialize/Deserialize store or restore the whole object graph with BinaryFormatter, which needs
 * every class here marked Serializable. A Contrast derives its ContrastType from two flags. For
 * interaction contrasts, its group sample counts come from its two sub-contrasts rather than from
 * its own Groups.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;


namespace TACLibrary.Analysis
{
	[Serializable]
	public class ContrastMatrix
	{
		public List<ContrastCombination> Combinations { get; set; }
		public List<Contrast> Contrasts { get; set; }
		
		public ContrastMatrix(DesignMatrix designMatrix)
		{
			// Combinations follow designMatrix.Columns in order, so Combinations[i] lines up with
			// column i; each copy shares the column's Components array rather than cloning it.
			this.Combinations = new List<ContrastCombination>(designMatrix.Columns.Count);
			foreach (var s in designMatrix.Columns)
				this.Combinations.Add( new ContrastCombination(s.ID, s.ColumnName, s.Components) );
				
			this.Contrasts = new List<Contrast>();
		}
		
		/// <summary>
		/// Leaves both lists null, so Combinations and Contrasts must be assigned before
		/// GetFormattedString is called.
		/// </summary>
		public ContrastMatrix() { }
		
		
		public string GetFormattedString()
		{
			StringBuilder sb = new StringBuilder();
			sb.AppendLine( string.Join("\t", this.Contrasts.Select(c => c.ContrastName) ) );
			
			// Row i pairs combination i with Values[i] of every contrast, so each contrast's
			// Values must hold at least Combinations.Count entries or the indexer throws.
			for (int i = 0; i < this.Combinations.Count; i++)
				sb.AppendLine(this.Combinations[i].CombinationName + "\t" + string.Join("\t", this.Contrasts.Select(c => c.Values[i])));
				
			return sb.ToString();
		}
		
		public void Serialize(System.IO.Stream stream)
		{
			// The using block disposes the stream passed in, so the caller cannot keep using it
			// afterwards.
			using (stream)
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				formatter.Serialize(stream, this);
			}
		}

		public static ContrastMatrix Deserialize(System.IO.Stream stream)
		{
			// As in Serialize, the caller's stream is disposed once the object is read; the cast
			// throws if the stream holds a different type.
			using (stream)
			{
				System.Runtime.Serialization.Formatters.Binary.BinaryFormatter formatter = new System.Runtime.Serialization.Formatters.Binary.BinaryFormatter();
				return (ContrastMatrix)formatter.Deserialize(stream);
			}
		}
	}
	
	[Serializable]
	public class ContrastCombination
	{
		public string CombinationName {get; set;}
		public string ID {get; set;}
		public FactorLevelPair[] Components {get; set;}
		
		public ContrastCombination(string id, string combinationName, FactorLevelPair[] components)
		{
			this.ID = id;
			this.CombinationName = combinationName;
			this.Components = components;
		}
		
		public ContrastCombination() { }
	}
	
	/// <summary>
	/// 1x -> 0xx (2 * 2 * 2)
	/// </summary>
	[Serializable]
	public class Contrast
	{
		/// <summary>
		/// Same order as Combinations in ContrastMatrix
		/// </summary>
		public int[] Values{get; set;}
		public string ContrastName {get; set;}
		public string InverseName { get; set; }
		
		/// <summary>
		/// Backing field for IsInteraction; as a field it is still serialized, and IsOldInteraction
		/// exposes it read-only.
		/// </summary>
		private bool _isInteractionOld = false;
		/// <summary>
		/// Passing true makes any use of IsInteraction a compile error, so code reads
		/// IsOldInteraction or sets IsNewInteraction instead.
		/// </summary>
		[Obsolete("IsInteraction is deprecated.", true)]
		public bool IsInteraction
		{
			get { return this._isInteractionOld; }
			set { this._isInteractionOld = value; }
		}
		public bool IsOldInteraction
		{
			get { return this._isInteractionOld; }
		}
		public bool IsNewInteraction { get; set; }
		public int ContrastLevel {get; set;}
		public int ContrastIndex { get; set; } //define within the group
		
		public string ID {get; set;}
		public string[] GroupNames {get; set;}
		public int[][] Groups {get; set;}
		
		public string Desc {get; set;}
		public string InverseDesc { get; set; }
		
		/// <summary>
		/// Used to generate Contrast Desc/InverseDesc
		/// Group1 = pair[0].Level + "|" + pair[1].Level + ...
		/// </summary>
		public List<FactorLevelPair[]>[] GroupPairs {get; set;}
		public bool IsFactorContrast { get; set; }
		
		public ContrastType ContrastType
		{
			get
			{
				// IsFactorContrast is tested first, so a contrast with both flags set reports
				// AllFactors; IsOldInteraction plays no part in the type.
				if (this.IsFactorContrast)
					return ContrastType.AllFactors;
				if (this.IsNewInteraction)
					return ContrastType.Interaction;
				
				return ContrastType.Normal;
			}
		}
		
		public FactorLevelPair[] Components { get; set; }
		public AnalysisSubgroup Subgroup { get; set; }

		/// <summary>
		/// Only if contrast type is Interaction
		/// </summary>
		public Contrast SubContrast1 { get; set; }
		/// <summary>
		/// Only if contrast type is Interaction
		/// </summary>
		public Contrast SubContrast2 { get; set; }
		/// <summary>
		/// Only if contrast type is Interaction
		/// </summary>
		public bool InternalSubContrast { get; set; }
		/// <summary>
		/// For AGEnT v1
		/// </summary>
		public int? ContrastIndexReference { get; set; }
		
		/// <summary>
		/// Values starts as combinationCount zeros and GroupNames as the two given names; Groups,
		/// Components, the descriptions and the sub-contrasts stay null until assigned.
		/// </summary>
		public Contrast(int combinationCount, string group1Name, string group2Name, string contrastName, string inverseName, int contrastLevel)
		{
			this.Values = new int[combinationCount];
			
			this.ContrastName = contrastName;
			this.InverseName = inverseName;
			this.ContrastLevel = contrastLevel;
			
			this.GroupNames = new string[] { group1Name, group2Name };
		}
		
		public int GetGroup1SampleCount()
		{
			// An interaction contrast counts both groups of SubContrast1, e.g. groups of 3 and 4
			// samples give 7, so SubContrast1 must be set for that type; other types take
			// Groups[0].
			if (this.ContrastType == ContrastType.Interaction)
				return this.SubContrast1.Groups[0].Length + this.SubContrast1.Groups[1].Length;

			return this.Groups[0].Length;
		}
		public int GetGroup2SampleCount()
		{
			// Mirrors GetGroup1SampleCount, using SubContrast2 for interactions and Groups[1]
			// otherwise.
			if (this.ContrastType == ContrastType.Interaction)
				return this.SubContrast2.Groups[0].Length + this.SubContrast2.Groups[1].Length;

			return this.Groups[1].Length;
		}
		
		public Contrast() { }
		
		
		/// <summary>
		/// Sum should not exceed 2*Combinations.Count
		/// </summary>
		public int Sum
		{
			// Example: Values {1, 0, 2} gives 3. Enumerable.Sum over int is checked and throws on
			// overflow, and it throws when Values is null, as after the parameterless constructor.
			get { return this.Values.Sum(); }
		}
	}
}
