/*
 * Reads and writes one version of an array configuration as XML: an ArrayConfigVersion element
 * holding probeset summarize method groups, an optional probeset filter, annotation files, plots
 * and thresholds. The internal navigator constructors parse each section and drop entries whose
 * required attributes are blank. SaveToStream writes the same element layout back, so Load can
 * rebuild it. Top-level group parameters are copied into every method at load time but are written
 * only once per group on save. Clone relies on that round trip, so anything SaveToStream does not
 * write is lost in a copy.
 */
using System;
using System.IO;
using System.Xml.XPath;
using System.Collections.Generic;
using System.Linq;

namespace TACLibrary.Config
{
	/// <summary>
	/// One configuration version. The public constructor gives an empty version with empty lists, a
	/// null ProbesetFilter and a default TimestampUTC.
	/// </summary>
	public class TACArrayConfigVersion
	{
		public string Version { get; private set; }
		public ProbesetSummarizeConfig ProbesetSummarize { get; private set; }
		public List<TACAnnotationFile> Annotations { get; private set; }
		public List<TACPlot> Plots { get; private set; }
		public List<TACThreshold> Thresholds { get; private set; }
		public TACProbesetFilter ProbesetFilter { get; private set; }
		public string Description { get; private set; }
		public DateTime TimestampUTC { get; private set; }

		public TACArrayConfigVersion()
		{
			Version = string.Empty;
			ProbesetSummarize = new ProbesetSummarizeConfig();
			Annotations = new List<TACAnnotationFile>();
			Plots = new List<TACPlot>();
			Thresholds = new List<TACThreshold>();
			Description = string.Empty;
		}

		/// <summary>
		/// Expects a navigator positioned on an ArrayConfigVersion element. Only ProbesetSummarize
		/// is mandatory: its absence throws, while missing Annotations, Plots or Thresholds
		/// sections just leave the lists empty.
		/// </summary>
		internal TACArrayConfigVersion(XPathNavigator versionNav)
		{
			Version = versionNav.GetAttribute("version", string.Empty);
			Description = versionNav.GetAttribute("description", string.Empty);

			// A missing or unparseable timestamp leaves TimestampUTC at default(DateTime).
			// SaveToStream treats that default as "no timestamp" and omits the attribute. The
			// accepted format is the same one SaveToStream writes.
			var timestamp = versionNav.GetAttribute("timestamp", string.Empty);
			DateTime dt;
			if (!string.IsNullOrWhiteSpace(timestamp) &&
				DateTime.TryParseExact(timestamp, "yyyy-MM-ddTHH:mm:ssZ", null, System.Globalization.DateTimeStyles.None, out dt))
			{
				TimestampUTC = dt;
			}

			var probesetSummarizeNav = versionNav.SelectSingleNode("ProbesetSummarize");
			if (probesetSummarizeNav == null)
				throw new Exception("Missing ProbesetSummarize");

			ProbesetSummarize = new ProbesetSummarizeConfig(probesetSummarizeNav);

			// The optional ProbesetFilter node is handed to TACProbesetFilter.Load as found;
			// SelectSingleNode gives null when the node is absent.
			this.ProbesetFilter = TACProbesetFilter.Load(versionNav.SelectSingleNode("ProbesetFilter"));

			Annotations = new List<TACAnnotationFile>();
			// Annotations lacking either a file type or a file name are skipped without error.
			foreach (XPathNavigator annotationNav in versionNav.Select("Annotations/Annotation"))
			{
				var annotation = new TACAnnotationFile(annotationNav.GetAttribute("fileType", string.Empty), annotationNav.GetAttribute("fileName", string.Empty));
				if (!(string.IsNullOrWhiteSpace(annotation.FileType) || string.IsNullOrWhiteSpace(annotation.FileName)))
				{
					Annotations.Add(annotation);
				}
			}

			Plots = new List<TACPlot>();
			foreach (XPathNavigator plotNav in versionNav.Select("Plots/Plot"))
			{
				var plot = new TACPlot(plotNav.GetAttribute("graphType", string.Empty), plotNav.GetAttribute("name", string.Empty), plotNav.GetAttribute("data", string.Empty));
				// Plots need a name and a graph type. The display attributes are optional and stay
				// null when absent or unparseable, so SaveToStream writes back only the ones that
				// were present.
				if (!(string.IsNullOrWhiteSpace(plot.Name) || string.IsNullOrWhiteSpace(plot.GraphType)))
				{
					plot.RangeX = plotNav.GetAttribute("rangeX", string.Empty);
					plot.RangeY = plotNav.GetAttribute("rangeY", string.Empty);
					plot.Transpose = GetBool(plotNav, "transpose");
					plot.LabelSize = GetInt(plotNav, "labelSize");
					plot.NumOfTicksX = GetInt(plotNav, "numOfTicksX");
					plot.NumOfTicksY = GetInt(plotNav, "numOfTicksY");
					plot.ShowGridX = GetBool(plotNav, "showGridX");
					plot.ShowGridY = GetBool(plotNav, "showGridY");
					plot.AutoScale = GetBool(plotNav, "autoScale");
					plot.ShowFilteredOnly = GetBool(plotNav, "showFilteredOnly");
					plot.ShowLegend = GetBool(plotNav, "showLegend");
					Plots.Add(plot);
				}
			}

			Thresholds = new List<TACThreshold>();
			foreach (XPathNavigator thresholdNav in versionNav.Select("Thresholds/Threshold"))
			{
				// ReadThreshold may return null, in which case the entry is dropped.
				var threshold = TACThreshold.ReadThreshold(thresholdNav);
				if (threshold != null)
				{
					Thresholds.Add(threshold);
				}
			}
		}

		/// <summary>
		/// Returns null for a missing attribute or one that bool.TryParse rejects. bool.TryParse
		/// ignores case, so the "True" that SaveToStream writes reads back as true.
		/// </summary>
		private bool? GetBool(XPathNavigator nav, string attributeName)
		{
			var str = nav.GetAttribute(attributeName, string.Empty);
			bool result;
			if (!string.IsNullOrEmpty(str) && bool.TryParse(str, out result))
			{
				return result;
			}
			return null;
		}

		public bool HasPosNegAUCThreshold()
		{
			return GetPosNegAUCThreshold() != null;
		}

		/// <summary>
		/// Finds the first threshold whose name matches this fixed label, ignoring case. Returns
		/// null when none matches or the list is null.
		/// </summary>
		public TACThreshold GetPosNegAUCThreshold()
		{
			if (Thresholds == null)
				return null;
			return Thresholds.FirstOrDefault(t => "Pos vs Neg AUC Threshold".Equals(t.Name, StringComparison.OrdinalIgnoreCase));
		}

		/// <summary>
		/// Parsing is delegated to Utils.ParseInt_EN, and its nullable result is passed straight
		/// through.
		/// </summary>
		private int? GetInt(XPathNavigator nav, string attributeName)
		{
			return TACLibrary.Utils.ParseInt_EN(nav.GetAttribute(attributeName, string.Empty));
		}

		/// <summary>
		/// Returns the file name of the first annotation whose type matches, ignoring case, or null
		/// when there is none.
		/// </summary>
		public string GetAnnotationFileName(string annotationFileType)
		{
			var annotation = Annotations.FirstOrDefault(a => annotationFileType.Equals(a.FileType, StringComparison.OrdinalIgnoreCase));
			if (annotation != null)
				return annotation.FileName;
			return null;
		}

		/// <summary>
		/// Disposes destStream when done, so callers cannot reuse it. The whole element is built in
		/// MyXmlWriter and copied to the stream only at the end.
		/// </summary>
		public void SaveToStream(System.IO.Stream destStream)
		{
			using (destStream)
			{
				var writer = new MyXmlWriter();

				writer.WriteStartElement("ArrayConfigVersion");
				writer.WriteAttributeString("version", Version);
				if (!string.IsNullOrEmpty(Description))
					writer.WriteAttributeString("description", Description);
				// A default timestamp means none was loaded or set, so the attribute is left out
				// and reloading keeps it at default.
				if (TimestampUTC != default(DateTime))
					writer.WriteAttributeString("timestamp", TimestampUTC.ToString("yyyy-MM-ddTHH:mm:ssZ", TACLibrary.Utils.EnglishCulture));

				// Probeset summarize
				writer.WriteStartElement("ProbesetSummarize");
				foreach (var group in ProbesetSummarize.MethodGroups)
				{
					writer.WriteStartElement("MethodGroup");
					writer.WriteAttributeString("exeName", group.ExeName);

					// Top-level parameters are written once under the group; on reload the group
					// constructor copies them into each method again.
					foreach (var parameter in group.TopLevelParameters)
					{
						writer.WriteStartElement("Parameter");
						writer.WriteAttributeString("name", parameter.Name);
						writer.WriteAttributeString("value", parameter.Value);
						writer.WriteAttributeString("type", parameter.Type);
						writer.WriteEndElement();	// Parameter
					}

					foreach (var method in group.Methods)
					{
						writer.WriteStartElement("Method");
						writer.WriteAttributeString("name", method.Name);
						writer.WriteAttributeString("chpFileSuffix", method.ChpFileSuffix);
						foreach (var parameter in method.Parameters.Values)
						{
							// Skips the top-level entries that each method received at load, so
							// they are not repeated per method. A method parameter with the same
							// name as a top-level one replaced the shared entry with a
							// TopLevel=false copy, so it is written here while the group copy is
							// still written above. Example: group -a x and method -a y save as
							// both, and after reload the method sees y.
							if (!parameter.TopLevel)
							{
								writer.WriteStartElement("Parameter");
								writer.WriteAttributeString("name", parameter.Name);
								writer.WriteAttributeString("value", parameter.Value);
								writer.WriteAttributeString("type", parameter.Type);
								writer.WriteEndElement();	// Parameter
							}
						}
						writer.WriteEndElement();	// Method
					}
					writer.WriteEndElement();	// MethodGroup
				}
				writer.WriteEndElement();	// ProbesetSummarize

				// ProbeSet filter
				if (this.ProbesetFilter != null)
				{
					ProbesetFilter.Write(writer);
				}

				// Annotations
				writer.WriteStartElement("Annotations");
				foreach (var annotation in Annotations)
				{
					writer.WriteStartElement("Annotation");
					writer.WriteAttributeString("fileType", annotation.FileType);
					writer.WriteAttributeString("fileName", annotation.FileName);
					writer.WriteEndElement();	// Annotation
				}
				writer.WriteEndElement();	// Annotations

				// Plots
				writer.WriteStartElement("Plots");
				foreach (var plot in Plots)
				{
					writer.WriteStartElement("Plot");
					writer.WriteAttributeString("graphType", plot.GraphType);
					writer.WriteAttributeString("name", plot.Name);
					writer.WriteAttributeString("data", plot.Data);

					// Optional plot attributes are written only when set, mirroring the nullable
					// parsing in the constructor. Booleans print as True/False, which GetBool
					// reads back.
					if (plot.LabelSize != null)
						writer.WriteAttributeString("labelSize", plot.LabelSize.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (!string.IsNullOrEmpty(plot.RangeX))
						writer.WriteAttributeString("rangeX", plot.RangeX);
					if (!string.IsNullOrEmpty(plot.RangeY))
						writer.WriteAttributeString("rangeY", plot.RangeY);
					if (plot.Transpose != null)
						writer.WriteAttributeString("transpose", plot.Transpose.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.NumOfTicksX != null)
						writer.WriteAttributeString("numOfTicksX", plot.NumOfTicksX.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.NumOfTicksY != null)
						writer.WriteAttributeString("numOfTicksY", plot.NumOfTicksY.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.ShowGridX != null)
						writer.WriteAttributeString("showGridX", plot.ShowGridX.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.ShowGridY != null)
						writer.WriteAttributeString("showGridY", plot.ShowGridY.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.AutoScale != null)
						writer.WriteAttributeString("autoScale", plot.AutoScale.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.ShowFilteredOnly != null)
						writer.WriteAttributeString("showFilteredOnly", plot.ShowFilteredOnly.Value.ToString(TACLibrary.Utils.EnglishCulture));
					if (plot.ShowLegend != null)
						writer.WriteAttributeString("showLegend", plot.ShowLegend.Value.ToString(TACLibrary.Utils.EnglishCulture));

					writer.WriteEndElement();	// Plot
				}
				writer.WriteEndElement();	// Plots

				// Thresholds
				writer.WriteStartElement("Thresholds");
				foreach (var threshold in Thresholds)
				{
					threshold.Write(writer);
				}
				writer.WriteEndElement();	// Thresholds

				writer.WriteEndElement();	// ArrayConfigVersion
				// Finish is called before the buffered XML is copied to destStream, the same order
				// ProbesetSummarizeMethod.SaveToStream uses.
				writer.Finish();
				writer.SaveToStream(destStream);
			}
		}

		/// <summary>
		/// Parses the whole stream and then disposes it. Expects ArrayConfigVersion as the
		/// document's root element.
		/// </summary>
		public static TACArrayConfigVersion Load(Stream stream)
		{
			using (stream)
			{
				var doc = new XPathDocument(stream);
				var nav = doc.CreateNavigator();
				var versionNav = nav.SelectSingleNode("ArrayConfigVersion");
				return new TACArrayConfigVersion(versionNav);
			}
		}

		/// <summary>
		/// Copies by serializing to memory and parsing back, so the clone holds fresh objects but
		/// only what SaveToStream writes. SaveToStream closes the MemoryStream, and ToArray still
		/// returns its contents after that.
		/// </summary>
		public TACArrayConfigVersion Clone()
		{
			byte[] buf;
			using (var stream = new MemoryStream())
			{
				SaveToStream(stream);
				buf = stream.ToArray();
			}
			return Load(new MemoryStream(buf));
		}
	}

	/// <summary>
	/// Flattens every method group into Methods, in group order and then method order, so HasDABG
	/// and GetPGFFileName can scan all methods without walking the groups. MethodGroups keeps the
	/// structure used for saving.
	/// </summary>
	public class ProbesetSummarizeConfig
	{
		public List<ProbesetSummarizeMethod> Methods { get; private set; }
		public List<ProbesetSummarizeMethodGroup> MethodGroups { get; private set; }

		public ProbesetSummarizeConfig()
		{
			Methods = new List<ProbesetSummarizeMethod>();
			MethodGroups = new List<ProbesetSummarizeMethodGroup>();
		}

		internal ProbesetSummarizeConfig(XPathNavigator probesetSummarizeNav)
		{
			Methods = new List<ProbesetSummarizeMethod>();
			MethodGroups = new List<ProbesetSummarizeMethodGroup>();
			foreach (XPathNavigator methodGroupNav in probesetSummarizeNav.Select("MethodGroup"))
			{
				var exeName = methodGroupNav.GetAttribute("exeName", string.Empty);
				// Groups without an exeName are dropped along with all their methods.
				if (!string.IsNullOrEmpty(exeName))
				{
					var methodGroup = new ProbesetSummarizeMethodGroup(methodGroupNav, exeName);
					MethodGroups.Add(methodGroup);
					foreach (var method in methodGroup.Methods)
						Methods.Add(method);
				}
			}
		}

		/// <summary>
		/// Returns true as soon as any method has a parameter named -a (ignoring case) whose
		/// non-empty value satisfies the predicate Utils builds from this pattern. Returns false
		/// otherwise, including when there are no methods.
		/// </summary>
		public bool HasDABG()
		{
			var doesMatch = TACLibrary.Utils.GetStringPredicate("*-a *dabg*");
			foreach (var method in Methods)
			{
				foreach (var parameter in method.Parameters.Values)
				{
					if (!string.IsNullOrEmpty(parameter.Value))
					{
						if ("-a".Equals(parameter.Name, StringComparison.OrdinalIgnoreCase) && doesMatch(parameter.Value))
							return true;
					}
				}
			}
			return false;
		}

		/// <summary>
		/// Returns the value of the first file-typed parameter named -p or --pgf-file in any
		/// method, or null if there is none. Because top-level parameters are copied into every
		/// method, a group-level PGF file is found through that group's methods.
		/// </summary>
		public string GetPGFFileName()
		{
			foreach (var method in Methods)
			{
				foreach (var parameter in method.Parameters.Values)
				{
					if (parameter.IsFile)
					{
						if ("-p".Equals(parameter.Name, StringComparison.OrdinalIgnoreCase)
							|| "--pgf-file".Equals(parameter.Name, StringComparison.OrdinalIgnoreCase))
						{
							return parameter.Value;
						}
					}
				}
			}
			return null;
		}

	}

	/// <summary>
	/// Parses one MethodGroup element; the caller has already checked that exeName is non-empty.
	/// </summary>
	public class ProbesetSummarizeMethodGroup
	{
		public string ExeName { get; private set; }
		public List<ProbesetSummarizeMethod> Methods { get; private set; }
		public List<ProbesetSummarizeParameter> TopLevelParameters { get; private set; }

		internal ProbesetSummarizeMethodGroup(XPathNavigator methodGroupNav, string exeName)
		{
			ExeName = exeName;
			Methods = new List<ProbesetSummarizeMethod>();
			Dictionary<string, ProbesetSummarizeParameter> parameters = new Dictionary<string, ProbesetSummarizeParameter>();
			TopLevelParameters = new List<ProbesetSummarizeParameter>();

			// Parameters with an empty name are skipped. A repeated name overwrites the dictionary
			// entry, but both stay in TopLevelParameters. Example: two -p entries give every
			// method only the second, while saving writes both.
			foreach (XPathNavigator parameterNav in methodGroupNav.Select("Parameter"))
			{
				var name = parameterNav.GetAttribute("name", string.Empty);
				var value = parameterNav.GetAttribute("value", string.Empty);
				if (!string.IsNullOrEmpty(name))
				{
					var parameter = new ProbesetSummarizeParameter(name, value, parameterNav.GetAttribute("type", string.Empty), true);
					parameters[name] = parameter;
					TopLevelParameters.Add(parameter);
				}
			}

			// Methods within the group
			foreach (XPathNavigator methodNav in methodGroupNav.Select("Method"))
			{
				var name = methodNav.GetAttribute("name", string.Empty);
				if (!string.IsNullOrEmpty(name))
				{
					var chpFileSuffix = methodNav.GetAttribute("chpFileSuffix", string.Empty);
					// A method without a chpFileSuffix is dropped.
					if (!string.IsNullOrEmpty(chpFileSuffix))
					{
						var method = new ProbesetSummarizeMethod(name, chpFileSuffix, ExeName);
						// Every method gets the same top-level parameter instances, not copies.
						// Its own Parameter elements then replace any entry of the same name.
						foreach (var p in parameters)
							method.Parameters.Add(p.Key, p.Value);
						foreach (XPathNavigator parameterNav in methodNav.Select("Parameter"))
						{
							var parameterName = parameterNav.GetAttribute("name", string.Empty);
							var value = parameterNav.GetAttribute("value", string.Empty);
							if (!string.IsNullOrEmpty(parameterName))
							{
								method.Parameters[parameterName] = new ProbesetSummarizeParameter(parameterName, value, parameterNav.GetAttribute("type", string.Empty), false);
							}
						}
						Methods.Add(method);
					}
				}
			}
		}
	}

	/// <summary>
	/// One summarization method with its merged parameter set, keyed by parameter name.
	/// </summary>
	public class ProbesetSummarizeMethod
	{
		public string Name { get; private set; }
		public string ChpFileSuffix { get; private set; }
		public Dictionary<string, ProbesetSummarizeParameter> Parameters { get; private set; }
		public string ExeName { get; private set; }

		public ProbesetSummarizeMethod(string name, string chpFileSuffix, string exeName)
		{
			Name = name;
			ChpFileSuffix = chpFileSuffix;
			ExeName = exeName;
			Parameters = new Dictionary<string, ProbesetSummarizeParameter>();
		}

		/// <summary>
		/// Writes a standalone Method element with exeName and every parameter, top-level ones
		/// included, then disposes destStream. The type attribute is left out when empty.
		/// </summary>
		public void SaveToStream(System.IO.Stream destStream)
		{
			using (destStream)
			{
				var writer = new MyXmlWriter();

				writer.WriteStartElement("Method");
				writer.WriteAttributeString("name", Name);
				writer.WriteAttributeString("chpFileSuffix", ChpFileSuffix);
				writer.WriteAttributeString("exeName", ExeName);

				foreach (var parameter in Parameters.Values)
				{
					writer.WriteStartElement("Parameter");
					writer.WriteAttributeString("name", parameter.Name);
					writer.WriteAttributeString("value", parameter.Value);
					if (!string.IsNullOrEmpty(parameter.Type))
					{
						writer.WriteAttributeString("type", parameter.Type);
					}
					writer.WriteEndElement();	// Parameter
				}

				writer.WriteEndElement();	// Method
				writer.Finish();
				writer.SaveToStream(destStream);
			}
		}

		/// <summary>
		/// Returns null on any exception, such as malformed XML or no Method root, and also when
		/// name or chpFileSuffix is empty. Every parameter read back is marked non-top-level,
		/// because the standalone form keeps no group distinction. The stream is disposed.
		/// </summary>
		public static ProbesetSummarizeMethod ReadFromStream(Stream stream)
		{
			try
			{
				using (stream)
				{
					var doc = new XPathDocument(stream);
					var nav = doc.CreateNavigator();
					var methodNav = nav.SelectSingleNode("Method");

					var name = methodNav.GetAttribute("name", string.Empty);
					var chpFileSuffix = methodNav.GetAttribute("chpFileSuffix", string.Empty);
					if (string.IsNullOrEmpty(name) || string.IsNullOrEmpty(chpFileSuffix))
						return null;

					var exeName = methodNav.GetAttribute("exeName", string.Empty);
					var method = new ProbesetSummarizeMethod(name, chpFileSuffix, exeName);

					foreach (XPathNavigator parameterNav in methodNav.Select("Parameter"))
					{
						var parameterName = parameterNav.GetAttribute("name", string.Empty);
						var value = parameterNav.GetAttribute("value", string.Empty);

						if (!string.IsNullOrEmpty(parameterName))
						{
							method.Parameters[parameterName] = new ProbesetSummarizeParameter(parameterName, value, parameterNav.GetAttribute("type", string.Empty), false);
						}
					}

					return method;
				}
			}
			catch
			{
				return null;
			}
		}
	}

	public class ProbesetSummarizeParameter
	{
		public string Name { get; private set; }
		public string Type { get; private set; }
		public string Value { get; private set; }
		/// <summary>
		/// Marks parameters declared on the group rather than on the method; the version's
		/// SaveToStream uses it so it does not write them once per method.
		/// </summary>
		public bool TopLevel { get; private set; }

		public ProbesetSummarizeParameter(string name, string value, string type, bool topLevel)
		{
			Name = name;
			Value = value;
			Type = type;
			TopLevel = topLevel;
		}

		/// <summary>
		/// True only when Type equals "file" ignoring case; a null Type gives false.
		/// </summary>
		public bool IsFile
		{
			get
			{
				return "file".Equals(Type, StringComparison.OrdinalIgnoreCase);
			}
		}
	}

	public class TACAnnotationFile
	{
		public string FileType { get; private set; }
		public string FileName { get; private set; }

		public TACAnnotationFile(string fileType, string fileName)
		{
			this.FileType = fileType;
			this.FileName = fileName;
		}
	}

	public class TACPlot
	{
		public string GraphType { get; private set; }
		public string Name { get; private set; }
		public string Data { get; private set; }
		public int? LabelSize { get; set; }
		public string RangeX { get; set; }
		public string RangeY { get; set; }
		public bool? Transpose { get; set; }
		public int? NumOfTicksX { get; set; }
		public int? NumOfTicksY { get; set; }
		public bool? ShowGridX { get; set; }
		public bool? ShowGridY { get; set; }
		public bool? AutoScale { get; set; }
		public bool? ShowFilteredOnly { get; set; }
		public bool? ShowLegend { get; set; }

		/// <summary>
		/// A null data string is stored as empty, so the saved data attribute always has a value.
		/// </summary>
		public TACPlot(string graphType, string name, string data)
		{
			GraphType = graphType;
			Name = name;
			if (data == null)
				data = string.Empty;
			Data = data;
		}
	}


}
