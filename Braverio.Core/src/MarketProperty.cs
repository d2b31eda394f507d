/*
 * Represents one listing collected from a market source, with price, location, areas, building
 * details and source metadata. Several properties are aliases that share one backing value: Price
 * with OfferPrice, TotalArea with Area, LandArea with LandAreaSotka, and RawData with RawPayload,
 * so setting either name changes both. Validate checks the numeric fields and returns Russian
 * messages instead of throwing, and PricePerSquareMeter is computed on each read.
 */
using System;
using System.Collections.Generic;

namespace Braverio.Core
{
    public sealed class MarketProperty
    {
        public string Source { get; set; }
        public string SourceId { get; set; }
        public string Url { get; set; }
        public string Title { get; set; }
        public string PropertyType { get; set; }
        public long Price { get { return OfferPrice; } set { OfferPrice = value; } }
        public string Currency { get; set; } = "RUB";
        public string Region { get; set; }
        public string City { get; set; }
        public string District { get; set; }
        public string Address { get; set; }
        public string Metro { get; set; }
        public double Latitude { get; set; }
        public double Longitude { get; set; }
        public double TotalArea { get { return Area; } set { Area = value; } }
        public double Area { get; set; }
        public double LandArea { get { return LandAreaSotka; } set { LandAreaSotka = value; } }
        public double LandAreaSotka { get; set; }
        public int? Rooms { get; set; }
        public int? Floor { get; set; }
        public int? FloorsTotal { get; set; }
        public int? BuildingYear { get; set; }
        public double? KitchenAreaSqm { get; set; }
        public double? LivingAreaSqm { get; set; }
        public List<Building> Buildings { get; private set; } = new List<Building>();
        public long OfferPrice { get; set; }
        public DateTime PublishedAt { get; set; }
        public TriState Gas { get; set; }
        public TriState Electricity { get; set; }
        public TriState Water { get; set; }
        public TriState Sewerage { get; set; }
        public string Condition { get; set; }
        public string SellerName { get; set; }
        public string SellerType { get; set; }
        public string Description { get; set; }
        public string Utilities { get; set; }
        public List<string> Photos { get; private set; } = new List<string>();
        /// <summary>
        /// Keys match case-insensitively with ordinal rules.
        /// </summary>
        public Dictionary<string, string> ExtraProperties { get; private set; } = new Dictionary<string, string>(StringComparer.OrdinalIgnoreCase);
        public string ThumbnailUrl { get; set; }
        public string RawPayload { get; set; }
        public string RawData { get { return RawPayload; } set { RawPayload = value; } }
        public double ExtractionConfidence { get; set; }
        /// <summary>
        /// Each of these timestamps takes its own local clock reading when the object is created.
        /// </summary>
        public DateTime FirstSeenAt { get; set; } = DateTime.Now;
        public DateTime LastSeenAt { get; set; } = DateTime.Now;
        public DateTime LastChecked { get; set; } = DateTime.Now;
        public string ContentHash { get; set; }
        public DateTime CollectedAt { get; set; } = DateTime.Now;
        /// <summary>
        /// Example: OfferPrice 5,000,000 over Area 42.5 gives 117,647.06, which the cast truncates
        /// to 117,647. Writing !(Area &gt; 0) rather than Area &lt;= 0 also returns 0 when Area is
        /// NaN, so zero, negative and NaN areas never reach the division.
        /// </summary>
        public long PricePerSquareMeter { get { return !(Area > 0) ? 0 : (long)(OfferPrice / Area); } }

        /// <summary>
        /// Returns user-facing validation errors. Empty means the object can be
        /// accepted by importing code.
        /// </summary>
        public System.Collections.Generic.IList<string> Validate()
        {
            // Every check runs, so each failing rule adds one message instead of validation
            // stopping at the first failure.
            var errors = new System.Collections.Generic.List<string>();

            // Both bounds are exclusive: 0 and 10,000 fail, while 9,999.9 passes.
            if (Area <= 0 || Area >= 10000)
            {
                errors.Add("Площадь должна быть больше 0 и меньше 10 000 м².");
            }

            if (OfferPrice <= 0)
            {
                errors.Add("Цена должна быть больше 0.");
            }

            // Null Rooms, Floor and FloorsTotal are skipped; only values that are present are
            // range-tested. For example, 0 rooms passes and 21 fails.
            if (Rooms.HasValue && (Rooms.Value < 0 || Rooms.Value > 20))
            {
                errors.Add("Количество комнат должно быть от 0 до 20.");
            }

            // Down to three basement levels are allowed, so -3 passes and -4 fails.
            if (Floor.HasValue && Floor.Value < -3)
            {
                errors.Add("Этаж не может быть ниже -3.");
            }

            // Runs only when both values exist: Floor 5 of FloorsTotal 5 passes, Floor 6 fails.
            if (Floor.HasValue && FloorsTotal.HasValue && Floor.Value > FloorsTotal.Value)
            {
                errors.Add("Этаж не может быть выше этажности дома.");
            }

            // A coordinate of exactly 0 is treated as not set and skips the range check, so only
            // non-zero values outside ±90 (or ±180 for longitude) fail.
            if (Latitude != 0 && (Latitude < -90 || Latitude > 90))
            {
                errors.Add("Широта должна быть от -90 до 90.");
            }

            if (Longitude != 0 && (Longitude < -180 || Longitude > 180))
            {
                errors.Add("Долгота должна быть от -180 до 180.");
            }

            return errors;
        }
    }
}
