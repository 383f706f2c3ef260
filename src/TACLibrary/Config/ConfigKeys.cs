/*
 * String constants naming settings categories and keys for ConfigService. The Category_ values
 * group related keys: ConfigService reads the proxy keys under Proxy and LibraryPath under
 * Library. Keys used without a category are stored as uncategorized entries. Keys and categories
 * are matched as exact strings in the settings file, so renaming a value here would make entries
 * already saved under the old name unreadable.
 */
namespace TACLibrary.Config
{
    public class ConfigKeys
    {
        public const string Category_ColorScheme = "ColorScheme";

        public const string Category_Proxy = "Proxy";

        public const string Category_Library = "Library";

        public const string Category_NetAffx = "NetAffx";

        public const string Category_ProbeListManagement = "ProbeListManagement";

        public const string Category_LastAnalysisVersion = "LastAnalysisVersion";

        public const string Key_ProxyEnable = "ProxyEnable";

        public const string Key_ProxyAddress = "ProxyAddress";

        public const string Key_ProxyPort = "ProxyPort";

        public const string Key_ProxyUser = "ProxyUser";

        /// <summary>
        /// GetWebClient passes the stored value through Utils.Decrypt before using it, so it is
        /// expected to be stored encrypted.
        /// </summary>
        public const string Key_ProxyPassword = "ProxyPassword";

        public const string Key_ClusterPalette = "ClusterPalette";

        public const string Key_LibraryPath = "LibraryPath";

        public const string Key_NetAffxUser = "NetAffxUser";

        public const string Key_NetAffxPassword = "NetAffxPassword";

        public const string Key_NetAffxAutomaticDownload = "NetAffxAutomaticDownload";

        public const string Key_GraphUpRegulatedColor = "GraphUpRegulatedColor";

        public const string Key_GraphDownRegulatedColor = "GraphDownRegulatedColor";

        public const string Key_ProbeListAnnotationFile = "ProbeListAnnotationFile";

        /// <summary>
        /// The stored value is read without a category. An absent or blank value falls back to the
        /// ProbeLists folder under the root.
        /// </summary>
        public const string Key_ProbeListsDir = "ProbeListsDir";

        /// <summary>
        /// The stored value is read without a category. An absent or blank value falls back to the
        /// AnalysisResults folder under the root.
        /// </summary>
        public const string Key_AnalysisResultDir = "AnalysisResultDir";

        /// <summary>
        /// Read without a category from the config file under the default root, when ConfigService
        /// is constructed.
        /// </summary>
        public const string Key_RootPathOverride = "RootPathOverride";

        public const string Key_ForceEnglishCulture = "ForceEnglishCulture";

        public const string Key_InteractionUseValidatedContents = "InteractionUseValidatedContents";

        public const string Key_ReanalyzeData = "ReanalyzeData";

        public const string Key_IncludeAllProbesets = "IncludeAllProbesets";

        public const string Key_ShowAdvancePCAOptions = "ShowAdvancePCAOptions";

        public const string Key_ShowAllDecimalsInTable = "ShowAllDecimalsInTable";

        public const string Key_KeepAllTempFiles = "KeepAllTempFiles";
    }
}
