/*
 * Turns an assessment card into comparable-search criteria by copying its address, coordinates and
 * property type and widening its building and land areas into min/max ranges. Callers get a
 * request from FromAssessment and can then adjust it; MaximumPrice is left unset.
 */
using System;

namespace Braverio.Core
{
    /// <summary>
    /// Search criteria for comparables; a null bound means no limit on that side.
    /// </summary>
    public sealed class PropertySearchRequest
    {
        public string AssessmentId { get; set; }
        public string Location { get; set; }
        public string Region { get; set; }
        public string DealType { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        /// <summary>
        /// Not nullable, so unlike the bounds it has no null "no limit" state; FromAssessment sets
        /// it to 3.
        /// </summary>
        public double RadiusKm { get; set; }
        public string PropertyType { get; set; }
        public double? MinimumArea { get; set; }
        public double? MaximumArea { get; set; }
        public double? MinimumLandArea { get; set; }
        public double? MaximumLandArea { get; set; }
        /// <summary>
        /// Starts as an empty list, so items can be added without a null check; FromAssessment
        /// leaves both feature lists empty.
        /// </summary>
        public System.Collections.Generic.IList<string> RequiredFeatures { get; set; } = new System.Collections.Generic.List<string>();
        public System.Collections.Generic.IList<string> PreferredFeatures { get; set; } = new System.Collections.Generic.List<string>();
        public TriState GasPreference { get; set; }
        public long? MaximumPrice { get; set; }

        /// <summary>
        /// Builds a search request from a card without querying the network.
        /// </summary>
        public static PropertySearchRequest FromAssessment(Assessment assessment)
        {
            if (assessment == null) throw new ArgumentNullException("assessment");

            // A missing or zero area leaves both area bounds null, so the search does not filter
            // on area.
            double area = assessment.TotalArea ?? 0;
            // A missing Land object or a missing AreaSotka both give 0, which leaves both land
            // bounds null.
            double landArea = assessment.Land == null ? 0 : assessment.Land.AreaSotka ?? 0;

            // Area bounds are fixed fractions: a total area of 80 gives 60 to 100, and 10 sotka of
            // land gives 6.5 to 14. Without Land, GasPreference is Unknown.
            return new PropertySearchRequest
            {
                AssessmentId = assessment.Id,
                Location = assessment.Address,
                Latitude = assessment.Latitude,
                Longitude = assessment.Longitude,
                RadiusKm = 3,
                PropertyType = assessment.PropertyType,
                DealType = string.IsNullOrWhiteSpace(assessment.DealType) ? "Продажа" : assessment.DealType,
                MinimumArea = area > 0 ? area * 0.75 : null,
                MaximumArea = area > 0 ? area * 1.25 : null,
                MinimumLandArea = landArea > 0 ? landArea * 0.65 : null,
                MaximumLandArea = landArea > 0 ? landArea * 1.40 : null,
                GasPreference = assessment.Land == null ? TriState.Unknown : assessment.Land.Gas
            };
        }
    }
}
