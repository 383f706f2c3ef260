/*
 * Writes key/value attributes into an ARR sample file that accompanies a CHP or CEL file.
 * SaveAttributes first tries to parse an existing ARR file and rewrite its user attributes. If
 * there is no file, or it fails to parse, a new ArraySetData is built. Its one physical array is
 * filled from header parameters, which are collected by walking the CHP or CEL data header and
 * every parent header into one dictionary. GetDefaultARRFilePath derives an ARR path from a CHP or
 * CEL path.
 */
using System.Collections.Generic;
using System.IO;

using Affymetrix.Calvin.ArraySetIO;
using Affymetrix.Data.Calvin;


namespace TACLibrary.ARR
{
	public static class SampleFileUtilities
	{
		/// <summary>
		/// Missing keys give string.Empty, so an absent header parameter reaches the ARR fields as
		/// empty text instead of throwing.
		/// </summary>
		static string GetSafeParam(Dictionary<string,string> parameters, string name)
		{
			string result;
			if( !(parameters.TryGetValue(name,out result)) )
			{
				result = string.Empty;
			}
			return result;
		}

		static void GetIntensityParameters(Affymetrix.Data.Calvin.DataHeader dh, ref Dictionary<string,string> parameters)
		{
			// puts all parameters in a Dictionary
			foreach( Affymetrix.Data.Calvin.IParameter p in dh.Parameters )
			{
				// The first value seen for a name wins. A header's own parameters are added before
				// its parents are visited, so a child header overrides the same name in any
				// parent.
				if( !(parameters.ContainsKey(p.Name)) )
				{
					parameters[p.Name] = p.ValueString;
				}
			}

			// grab all parameters in any parent headers
			foreach( Affymetrix.Data.Calvin.DataHeader parentDh in dh.ParentDataHeaders )
			{
				GetIntensityParameters(parentDh,ref parameters);
			}

		}

		static Dictionary<string,string> GetIntensityParameters(string fileName)
		{
			// opens a CHP or CEL file as a CalvinData object and gets the file parameters
			// returns a Dictionary of all parameters in the file.
			Dictionary<string,string> parameters = new Dictionary<string,string>();

			// Any failure opening or parsing the file is caught, and whatever was gathered so far
			// (possibly nothing) is returned.
			try
			{
				Affymetrix.Data.Calvin.CalvinData data;
				using(FileStream fs = new FileStream(fileName,FileMode.Open,FileAccess.Read,FileShare.Read))
				{
					Affymetrix.Data.Calvin.CalvinProcessor.OpenCalvinData(fs,out data);
					GetIntensityParameters(data.DataHeader,ref parameters);
				}
			}
			catch
			{
			}
			return parameters;
		}

		#region public methods

		/// <summary>
		/// A .CEL path, in any case, keeps its name and gets an ARR extension: dir/s1.CEL becomes
		/// dir/s1.ARR. Any other path loses up to two extensions: dir/s1.rma.chp and dir/s1.chp
		/// both become dir/s1.ARR.
		/// </summary>
		public static string GetDefaultARRFilePath(string chpOrCelFilePath)
		{
			if( chpOrCelFilePath.EndsWith(".CEL",System.StringComparison.OrdinalIgnoreCase) )
			{
				return Path.ChangeExtension(chpOrCelFilePath,"ARR");
			}
			else
			{
				string dir = Path.GetDirectoryName(chpOrCelFilePath);
				string file = Path.GetFileNameWithoutExtension(Path.GetFileNameWithoutExtension(chpOrCelFilePath)) + ".ARR";
				return Path.Combine(dir,file);
			}
		}

		/// <summary>
		/// Only a missing or unparseable ARR file leads to creating a new one, and only when there
		/// is at least one attribute to write.
		/// </summary>
		public static void SaveAttributes(string chpFileName,
		                                  string attributeFileName,
		                                  IDictionary<string,string> attributes)
		{
			if( File.Exists(attributeFileName) )
			{
				// With an empty attribute set this still rewrites an existing file, clearing its
				// user attributes.
				if( UpdateSampleFile(attributeFileName,attributes) )
				{
					return;
				}
			}

			if( attributes.Count > 0 )
			{
				CreateNewSampleFile(chpFileName,attributeFileName,attributes);
			}
		}

		#endregion public methods

		#region create a new sample (ARR) file

		/// <summary>
		/// Header parameters that could not be read become empty strings. For example, an unread
		/// array type gives MasterFileName ".MASTER".
		/// </summary>
		static void CreateNewSampleFile(string chpFileName,
		                                string attributeFileName,
		                                IDictionary<string,string> attributes)
		{

			Dictionary<string,string> iparams = GetIntensityParameters(chpFileName);

			string arrayId = GetSafeParam(iparams,"affymetrix-array-id");
			string pegPos = GetSafeParam(iparams,"affymetrix-plate-peg-wellposition");
			string arrayType = GetSafeParam(iparams,"affymetrix-array-type");

			// A non-empty plate peg well position marks a plate or strip array; otherwise the
			// array is written as a cartridge.
			bool isPlate = !string.IsNullOrEmpty(pegPos);

			string dateStr = (System.DateTime.Now.ToShortDateString() + " " + System.DateTime.Now.ToLongTimeString());

			ArraySetData data = new ArraySetData();

			PhysicalArray pa = new PhysicalArray();
			pa.AffyBarcode = GetSafeParam(iparams,"affymetrix-array-barcode");

			// The ARR file name becomes the array name only when Utils.IsASCIIString accepts it;
			// otherwise the header's array id is used.
			if( Utils.IsASCIIString(attributeFileName) )
			{
				pa.ArrayName = Path.GetFileNameWithoutExtension(attributeFileName);
			}
			else
			{
				pa.ArrayName = arrayId;
			}

			pa.CreatedBy = System.Environment.UserName;
			pa.CreatedDateTime = dateStr;
			pa.CreatedStep = "Other";
			pa.GUID = arrayId;
			pa.PATAssignmentMethod = "None";

			pa.LibraryPackageName = GetSafeParam(iparams,"affymetrix-library-package");
			if( string.IsNullOrEmpty(pa.LibraryPackageName) )
			{
				pa.LibraryPackageName = "Unknown";
			}

			// With array type T these become T_MASTER, T.MASTER, T_MEDIA and T.MEDIA.
			pa.MasterFileGUID = arrayType + "_MASTER";
			pa.MasterFileName = arrayType + ".MASTER";
			pa.MediaFileGUID  = arrayType + "_MEDIA";
			pa.MediaFileName  = arrayType + ".MEDIA";
			pa.MediaRow = -1;
			pa.MediaCol = -1;

			pa.AddArrayAttribute(new ArrayAttribute("SCAN","True"));

			if( !(isPlate) )
			{
				pa.MediaType = "Cartridge";
			}
			else
			{
				// set peg attributes
				pa.MediaType = "PlateOrStrip";
				pa.AddArrayAttribute(new ArrayAttribute("ArrayPlateGUID",GetSafeParam(iparams,"affymetrix-ArrayPlateGUID")));
			}

			data.AddPhysicalArray(pa);

			data.CreatedBy = System.Environment.UserName;
			data.CreatedDateTime = dateStr;
			data.CreatedStep = "Other";
			data.FilePath = attributeFileName;
			data.GUID = System.Guid.NewGuid().ToString();

			// add custom attributes
			foreach( string key in attributes.Keys )
			{
				string v = attributes[key];
				UserAttribute ua = new UserAttribute(key,"String");
				ua.AddUserAttributeValue(v);
				data.AddUserAttribute(ua);
			}

			ArraySetWriter.Write(attributeFileName,data);
		}

		#endregion create a new sample (ARR) file

		#region update an existing ARR file

		/// <summary>
		/// Returns false without writing when parsing throws, so SaveAttributes falls back to
		/// creating a file. Returns true after the rewrite.
		/// </summary>
		static bool UpdateSampleFile(string attributeFileName,
		                             IDictionary<string,string> attributes)
		{
			// this function updates an existing ARR file

			ArraySetData asdata;
			try
			{
				asdata = new ArraySetData();
				ArraySetParser.Parse(attributeFileName,asdata);
			}
			catch
			{
				return false;
			}

			// clear all the user attributes
			for( int i = 0; i < asdata.UserAttrCount; i++ )
			{
				// Removing at i and then decrementing leaves i at 0 after the increment, so index
				// 0 is removed until UserAttrCount reaches zero. With 3 attributes, index 0 is
				// removed three times.
				asdata.RemoveUserAttribute(i--);
			}

			foreach( KeyValuePair<string,string> kvp in attributes )
			{
				string name = kvp.Key;
				string value = kvp.Value;
				// Null or empty values are not written back, so after the clear above they
				// disappear from the file.
				if( string.IsNullOrEmpty(value) )
				{
					continue;
				}

				UserAttribute attr = null;
				asdata.FindUserAttribute(name,ref attr);

				if( attr != null )
				{
					attr.RemoveAllAttrValues();
					attr.Type = "String";
					attr.AddUserAttributeValue(value);
				}
				else
				{
					attr = new UserAttribute(name,"String");
					attr.AddUserAttributeValue(value);
					asdata.AddUserAttribute(attr);
				}
			}

			ArraySetWriter.Write(attributeFileName,asdata);
			return true;
		}

		#endregion update an existing ARR file
	}
}
