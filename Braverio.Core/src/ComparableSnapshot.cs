/*
 * Stores a flat, persistable record of one comparable inside a ValuationResultSnapshot. It holds
 * the listing's key fields next to its scoring values, with the adjustments kept as one summary
 * string rather than a list.
 */
namespace Braverio.Core
{
    public sealed class ComparableSnapshot
    {
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Url { get; set; }
        public string Address { get; set; }
        public long Price { get; set; }
        public double Area { get; set; }
        public double LandAreaSotka { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double SimilarityScore { get; set; }
        public double DistanceKm { get; set; }
        public bool Included { get; set; }
        public double Weight { get; set; }
        public double TotalAdjustmentPercent { get; set; }
        public string Explanation { get; set; }
        public SimilarityBreakdown Breakdown { get; set; }
        public string AdjustmentsSummary { get; set; }
    }
}
