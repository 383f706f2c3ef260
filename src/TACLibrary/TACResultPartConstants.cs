/*
 * Names the files and table names that make up a saved TAC result, plus the file extensions that
 * GetSupportedExtensions reports. Most constants are complete file names; COL_EXT and TABLE_EXT
 * are suffixes, and the three table-name constants carry no extension.
 */
using System.Collections.Generic;
using System.IO.Compression;
using System.Runtime.Caching;


using TACLibrary.Table;

namespace TACLibrary
{
    /// <summary>
    /// Contains file names of TAC results.
    /// </summary>
    public static class TACResultPartConstants
    {
        public const string INFO_FILE = "Info.xml";
        public const string ARRAY_CONFIG_VERSION_FILE = "array_config.xml";
        public const string SUMMARIZE_METHOD_FILE = "summarize_method.xml";
        public const string TABLE_INFO_FILE = "table_info.xml";
        public const string SETTING_FILE = "tac_setting.xml";
        public const string ATTRIBUTE_TABLE_FILE = "attribute_table.xml";
        public const string DESIGN_MATRIX_FILE = "design_matrix.xml";
        public const string ORIGINAL_CONTRAST_MATRIX_FILE = "original_contrast_matrix.xml";
        public const string CONTRAST_MATRIX_FILE = "contrast_matrix.xml";
        public const string BLOCKING_MATRIX_FILE = "blocking_matrix.xml";
        public const string SOURCES_OF_VARIATION_BEFORE_FILE = "sources_of_variations_before.txt";
        public const string SOURCES_OF_VARIATION_FILE = "sources_of_variations.txt";
        public const string SAMPLES_DATA_PERCENTILES_FILE = "sample_data_percentiles.bin";
        public const string AlGORITHM_SETTING_XML_FILE = "algorithm_setting.xml";
        public const string EXPRESSION_SUMMARY_FILE = "expression_summary.bin";
        public const string EGA_PARAMETERS_FILE = "ega_parameters.txt";
        public const string SAMPLE_DATA_BLOB_FILE = "sample_data_blob.bin";
        public const string CLUSTER_DISTANCE_MATRIX_FILE = "cluster_distance_matrix.txt";
        public const string CLUSTER_COORD_FILE = "cluster_coord.txt";
        public const string CEL_FILES_LIST_FILE = "cel_files.txt";
        public const string ORIGINAL_ORDERS_FILE = "original_orders.txt";

        /// <summary>
        /// Suffixes rather than whole file names, unlike the constants above; COL_EXT ends in
        /// ".bin" and TABLE_EXT ends in ".xml".
        /// </summary>
        public const string COL_EXT = ".col.bin";
        public const string TABLE_EXT = ".table.xml";

        /// <summary>
        /// Table names without any extension.
        /// </summary>
        public const string TC_TABLE_NAME = "tc_table";
        public const string PJ_TABLE_NAME = "pj_table";
        public const string SAMPLE_TABLE_NAME = "sample_table";

        // shoule be able to be read by csv parser
        public static IEnumerable<string> GetSupportedExtensions()
        {
            yield return ".xml";
            yield return ".txt";
            yield return ".bin";
        }
    }
}
