/*
 * Carries the lightweight list-row form of an Assessment returned by the repository listing
 * methods: the headline fields, with the building and factor lists reduced to their counts.
 */
using System;

namespace Braverio.Core
{
    public sealed class AssessmentSummary
    {
        public string Id { get; set; }
        public string OwnerUserId { get; set; }
        public string Number { get; set; }
        public DateTime ValuationDate { get; set; }
        public string Status { get; set; }
        public string PropertyType { get; set; }
        public string Address { get; set; }
        public double? TotalArea { get; set; }
        public int BuildingCount { get; set; }
        public int FactorCount { get; set; }
        public DateTime ModifiedAt { get; set; }
    }
}
