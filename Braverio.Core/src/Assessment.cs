/*
 * Holds the editable record of one property valuation. An Assessment owns a single LandPlot, a
 * list of Building entries, a list of PricingFactor rows and a free-form characteristics map. Each
 * Building and PricingFactor gets its own hex GUID id when it is constructed. The Assessment
 * constructor creates every collection and the land plot, so a fresh instance never has null
 * there; only Land can later be replaced through its public setter. Status and DealType are
 * Russian text captions rather than enum values, so any comparison with them depends on the exact
 * strings.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Core
{
    public sealed class Assessment
    {
        /// <summary>
        /// Set by its initializer before the constructor body runs; it defaults to the Russian
        /// caption for a sale.
        /// </summary>
        public string DealType { get; set; } = "Продажа";

        public Assessment()
        {
            // Format "N" gives 32 hex digits with no hyphens; Building and PricingFactor ids use
            // the same form.
            Id = Guid.NewGuid().ToString("N");
            // Built from the local clock to the minute: a fixed prefix, then year, month and day,
            // a dash, then hour and minute. It is not derived from Id.
            Number = "ОЦ-" + DateTime.Now.ToString("yyyyMMdd-HHmm");
            ValuationDate = DateTime.Today;
            // Status is plain text and starts at the Russian caption for a draft.
            Status = "Черновик";
            Buildings = new List<Building>();
            Factors = new List<PricingFactor>();
            // Keys compare case-insensitively with ordinal rules, so "Floor" and "floor" address
            // the same entry.
            Characteristics = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
            Land = new LandPlot();
            // CreatedAt and ModifiedAt each read the clock separately, so they can differ by a
            // tick.
            CreatedAt = DateTime.Now;
            ModifiedAt = DateTime.Now;
        }

        public string Id { get; set; }
        public string OwnerUserId { get; set; }
        public string Number { get; set; }
        public DateTime ValuationDate { get; set; }
        public string Status { get; set; }
        public string PropertyType { get; set; }
        public string CommercialSubtype { get; set; }
        public string Address { get; set; }
        public double? Latitude { get; set; }
        public double? Longitude { get; set; }
        public string CadastralNumber { get; set; }
        public string Purpose { get; set; }
        public string Ownership { get; set; }
        public string Encumbrances { get; set; }
        public double? TotalArea { get; set; }
        public string Description { get; set; }
        public string AppraiserComment { get; set; }

        public LandPlot Land { get; set; }
        /// <summary>
        /// The private setters keep these list instances fixed; callers change the contents of the
        /// lists, not the references.
        /// </summary>
        public List<Building> Buildings { get; private set; }
        public List<PricingFactor> Factors { get; private set; }
        public Dictionary<string, string> Characteristics { get; private set; }
        public DateTime CreatedAt { get; set; }
        public DateTime ModifiedAt { get; set; }
    }

    public sealed class LandPlot
    {
        /// <summary>
        /// Land area in sotka, the same unit as MarketProperty.LandAreaSotka; null means not
        /// entered.
        /// </summary>
        public double? AreaSotka { get; set; }
        public string Category { get; set; }
        public string PermittedUse { get; set; }
        public string Shape { get; set; }
        public string Relief { get; set; }
        public string Location { get; set; }
        public string AccessRoad { get; set; }
        public string RoadSurface { get; set; }
        /// <summary>
        /// TriState fields default to Unknown, which is not the same as No.
        /// </summary>
        public TriState FirstLine { get; set; }
        public TriState Electricity { get; set; }
        public double? PowerKw { get; set; }
        public TriState Gas { get; set; }
        public TriState Water { get; set; }
        public TriState Sewerage { get; set; }
        public TriState Internet { get; set; }
        public TriState Fence { get; set; }
        public TriState Security { get; set; }
        public string Amenities { get; set; }
        public TriState Forest { get; set; }
        public TriState WaterBody { get; set; }
        public string ViewFeatures { get; set; }
        public string Infrastructure { get; set; }
        public string TransportAccessibility { get; set; }
        public string UseRestrictions { get; set; }
    }

    public sealed class Building
    {
        public Building() { Id = Guid.NewGuid().ToString("N"); }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Purpose { get; set; }
        public double? Area { get; set; }
        public int? Floors { get; set; }
        public int? ConstructionYear { get; set; }
        public string WallMaterial { get; set; }
        public string FloorsMaterial { get; set; }
        public string Foundation { get; set; }
        public string Roof { get; set; }
        public string Condition { get; set; }
        public string Finishing { get; set; }
        public string Heating { get; set; }
        public TriState Gas { get; set; }
        public TriState Electricity { get; set; }
        public TriState Water { get; set; }
        public TriState Sewerage { get; set; }
        public string ConstructionQuality { get; set; }
    }

    public sealed class PricingFactor
    {
        public PricingFactor() { Id = Guid.NewGuid().ToString("N"); }
        public string Id { get; set; }
        public string Name { get; set; }
        public string Value { get; set; }
        public string Unit { get; set; }
        public string Comment { get; set; }
        public string Direction { get; set; }
        public double? ImpactPercent { get; set; }
    }
}
