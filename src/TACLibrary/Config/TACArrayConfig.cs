/*
 * Loads one array type's configuration file and builds its effective algorithm setting in layers.
 * The constructor reads the root ArrayConfig element, checks the arrayType and the optional
 * version, and collects the ArrayConfigVersion entries. It then starts from a clone of the
 * installed setting, merges in the file's own TACAlgorithmSetting block, and finally merges any
 * saved user setting for this array type. Every failure is rethrown with the file name in front of
 * the message.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Xml.XPath;
using System.IO;

namespace TACLibrary.Config
{
    public class TACArrayConfig
    {
        /// <summary>
        /// Files whose version has a higher major number than this are rejected; minor differences
        /// are accepted.
        /// </summary>
        public static readonly Version CURRENT_VERSION = new Version(1, 0);
    
        public string ArrayType { get; private set; }
        public string Description { get; private set; }
        public List<TACArrayConfigVersion> Versions { get; private set; }
        public DateTime LastWriteTimeUtc { get; private set; }
        public string FilePath { get; private set; }
        /// <summary>
        /// Null when the file has no version attribute.
        /// </summary>
        public Version ConfigVersion { get; private set; }
        public TACAlgorithmSetting AlgorithmSetting { get; private set; }

        public TACArrayConfig(string filePath)
        {
            this.FilePath = filePath;
            try
            {
                System.IO.FileInfo fileInfo = new System.IO.FileInfo(filePath);
                // Recorded before the file is opened and parsed.
                this.LastWriteTimeUtc = fileInfo.LastWriteTimeUtc;

                this.Versions = new List<TACArrayConfigVersion>();

                using (Stream stream = File.OpenRead(filePath))
                {
                    XPathDocument doc = new XPathDocument(stream);
                    XPathNavigator arrayConfigNav = doc.CreateNavigator().SelectSingleNode("ArrayConfig");
                    this.ArrayType = arrayConfigNav.GetAttribute("arrayType", string.Empty);
                    if (string.IsNullOrEmpty(this.ArrayType))
                        throw new Exception("Missing arrayType");
                    this.Description = arrayConfigNav.GetAttribute("description", string.Empty);
                    string _arrayConfigVersion = arrayConfigNav.GetAttribute("version", string.Empty);
                    if (string.IsNullOrEmpty(_arrayConfigVersion))
                    {
                        this.ConfigVersion = null;
                    }
                    else
                    {
                        Version v;
                        if (!Version.TryParse(_arrayConfigVersion, out v))
                            throw new Exception("Invalid file version");
                        // For example "1.7" passes and "2.0" is rejected, since only the major
                        // parts are compared.
                        if (v.Major > CURRENT_VERSION.Major)
                            throw new Exception("The current version of TAC does not support this array type. Upgrade to the latest version of TAC to use this array type.");
                        this.ConfigVersion = v;
                    }
                    foreach (XPathNavigator nav in arrayConfigNav.Select("ArrayConfigVersion"))
                    {
                        this.Versions.Add(new TACArrayConfigVersion(nav));
                    }

                    // Works on a clone, so the merges below do not alter the shared
                    // InstalledSetting.
                    this.AlgorithmSetting = TACAlgorithmSetting.InstalledSetting.Clone();

                    XPathNavigator algorithmSettingNav = arrayConfigNav.SelectSingleNode("TACAlgorithmSetting");
                    if (algorithmSettingNav != null)
                    {
                        var arrayConfigSetting = TACAlgorithmSetting.Load(algorithmSettingNav);
                        // With overrideDefault true, the file's defaults replace the installed
                        // ones along with its current values.
                        this.AlgorithmSetting = TACAlgorithmSetting.Merge(arrayConfigSetting, this.AlgorithmSetting, true);
                    }

                    // User settings are read from ConfigService.Instance.LibraryPath as
                    // <arrayType>.user.algorithm_setting. They are merged with overrideDefault
                    // false, so they change current values but keep the array's defaults. Any
                    // error while reading this file is ignored, and the setting built so far is
                    // kept.
                    string userSettingBakPath = Path.Combine(ConfigService.Instance.LibraryPath, this.ArrayType + ".user.algorithm_setting");
                    try
                    {
                        if (File.Exists(userSettingBakPath))
                        {
                            var userSetting = TACAlgorithmSetting.Load(File.OpenRead(userSettingBakPath));
                            this.AlgorithmSetting = TACAlgorithmSetting.Merge(userSetting, this.AlgorithmSetting, false);
                        }
                    }
                    catch
                    {
                    }
                    // Fills current values still empty after merging with their defaults and
                    // refreshes the typed properties.
                    this.AlgorithmSetting.UpdateCurrentValues();
                }

                // Checked after the stream is closed; the exception is still caught and wrapped
                // below.
                if (this.Versions.Count == 0)
                    throw new Exception("Missing ArrayConfigVersion");
            }
            catch (Exception ex)
            {
                // Prefixes the file name, giving for example "foo.config: Missing arrayType", and
                // keeps the original exception as the inner exception.
                throw new Exception(String.Format("{0}: {1}", Path.GetFileName(filePath), ex.Message), ex);
            }
        }
    }
}
