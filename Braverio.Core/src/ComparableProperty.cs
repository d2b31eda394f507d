/*
 * Models a market listing used as a comparable for a valuation. The listing itself sits in
 * Property, alongside a per-factor similarity breakdown, a weight and a list of named percentage
 * adjustments. AdjustedPrice applies TotalAdjustmentPercent to the listing's offer price each time
 * it is read; it does not sum the Adjustments list.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Core
{
    public sealed class SimilarityBreakdown
    {
        public double Geography { get; set; }
        public double PropertyType { get; set; }
        public double Area { get; set; }
        public double LandArea { get; set; }
        public double Rooms { get; set; }
        public double Building { get; set; }
        public double Condition { get; set; }
        public double Utilities { get; set; }
        public double Infrastructure { get; set; }
        public double AdditionalFeatures { get; set; }
    }

    public sealed class ValuationAdjustment
    {
        public string Name { get; set; }
        public double Percent { get; set; }
        public string Explanation { get; set; }
    }

    public sealed class ComparableProperty
    {
        /// <summary>
        /// Starts true, unlike Included, which starts false.
        /// </summary>
        public bool HardFilterAccepted { get; set; } = true;
        public MarketProperty Property { get; set; }
        public double SimilarityScore { get; set; }
        public SimilarityBreakdown Breakdown { get; set; }
        public double DistanceKm { get; set; }
        public bool Included { get; set; }
        public double DuplicateConfidence { get; set; }
        public List<string> OriginalUrls { get; private set; } = new List<string>();
        public double Weight { get; set; }
        public double TotalAdjustmentPercent { get; set; }
        public List<ValuationAdjustment> Adjustments { get; private set; } = new List<ValuationAdjustment>();
        public string Comment { get; set; }
        /// <summary>
        /// Example: OfferPrice 6,000,000 with TotalAdjustmentPercent -7.5 gives 6,000,000 × 0.925 =
        /// 5,550,000. Math.Round without a mode rounds a .5 to the nearest even number. With no
        /// Property the result is 0.
        /// </summary>
        public long AdjustedPrice
        {
            get
            {
                if (Property == null)
                {
                    return 0;
                }

                return (long)Math.Round(Property.OfferPrice * (1.0 + TotalAdjustmentPercent / 100.0));
            }
        }
    }
}
