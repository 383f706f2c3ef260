/*
 * Holds the header of a stored gene list: its name, array type, annotation, row count and sort
 * position.
 */
namespace TACLibrary.GeneList
{
    public class TACGeneListInfo
    {
        public string Name { get; set; }
        public string ArrayType { get; set; }
        public string Annotation { get; set; }

        public int Count { get; set; }
        public int OrderIndex { get; set; }
    }
}
