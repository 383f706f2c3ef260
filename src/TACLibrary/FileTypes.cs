/*
 * Lists transcript sources and the roles an attribute column can play, with None for a column that
 * has no role.
 */
namespace TACLibrary
{
    public enum TranscriptSource
    {
        RefSeq,
        Ensembl,
        Other
    }

    public enum TACAttributeColumnType
    {
        Factor,
        BatchEffect,
        NormalizationGroup,
        RepeatedMeasure,
        NonqueryRandom,
        RealCovariate,
        None
    }
}
