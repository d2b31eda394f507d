/*
 * Captures one saved valuation run for an assessment: per-source and unique listing counts, the
 * selected radius, the estimated value with its bounds and price statistics, and the comparables
 * and warnings behind it. Id and CreatedAt are set when the object is created. The constructor
 * gives both lists empty instances, though their public setters allow replacing them.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Core
{
    public sealed class ValuationResultSnapshot
    {
        public string Id { get; set; } = Guid.NewGuid().ToString("N");
        public string AssessmentId { get; set; }
        public string UserId { get; set; }
        public DateTime CreatedAt { get; set; } = DateTime.Now;
        public string SearchParametersSummary { get; set; }
        public int AvitoCount { get; set; }
        public int CianCount { get; set; }
        public int UniqueCount { get; set; }
        public int RecommendedCount { get; set; }
        public double SelectedRadiusKm { get; set; }
        public long MarketValue { get; set; }
        public long LowerBound { get; set; }
        public long UpperBound { get; set; }
        public long PricePerSquareMeter { get; set; }
        public int ConfidenceScore { get; set; }
        public int MarketCount { get; set; }
        public long MedianPrice { get; set; }
        public long MedianPricePerSquareMeter { get; set; }
        public long Percentile25 { get; set; }
        public long Percentile75 { get; set; }
        public List<ComparableSnapshot> Comparables { get; set; }
        public List<string> Warnings { get; set; }

        public ValuationResultSnapshot()
        {
            Comparables = new List<ComparableSnapshot>();
            Warnings = new List<string>();
        }
    }
}
