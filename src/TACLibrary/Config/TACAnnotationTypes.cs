/*
 * Holds string constants that name annotation file kinds, so callers share one spelling for each.
 */
namespace TACLibrary.Config
{
    public static class TACAnnotationTypes
    {
        public const string TranscriptAnnotation = "TranscriptAnnotation";
        public const string ProbesetAnnotation = "ProbesetAnnotation";
        public const string MapFile = "MapFile";
        /// <summary>
        /// The value is "Cytobands", without the "File" suffix the constant's name carries.
        /// </summary>
        public const string CytobandsFile = "Cytobands";
        public const string EventFile = "EventFile";

    }
}
