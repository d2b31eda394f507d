/*
 * Ranks market listings as comparables for an assessed subject. Match drops null and unpriced
 * listings, scores the rest in parallel, sorts hard-filter-accepted listings first and then by
 * similarity, and shares percentage weights among the first twenty accepted. Score builds a
 * per-criterion breakdown on a 0–100 scale and blends it with type-specific weights. It then
 * applies the hard filter and copies the duplicate metadata that DuplicateDetector stored in
 * ExtraProperties. Missing data usually scores a neutral 55 rather than zero. Subject rooms,
 * floor, year, condition, infrastructure and features are read from Characteristics by string key.
 */
using System.Globalization;
using System.Threading;
using Braverio.Core;

namespace Braverio.Matching;

/// <summary>
/// Подбирает аналоги: расстояние, тип, площадь, земля, состояние, коммуникации и инфраструктура получают собственный вес.
/// Жёсткие фильтры отмечают сопоставимые объекты; веса распределяются между первыми двадцатью из них, объявления без цены не рассматриваются.
/// </summary>
public sealed class MatchingEngine
{
    /// <summary>
    /// Each weight row sums to 1, so the blended score stays on the 0–100 scale of the breakdown.
    /// </summary>
    private sealed class Weights
    {
        public double Geography, PropertyType, Area, LandArea, Rooms, Building, Condition, Utilities, Infrastructure, AdditionalFeatures;
        public static Weights For(string type)
        {
            var t = TypeKey(type);
            // Land ignores built area, rooms and building, and puts the most weight on plot size
            // and location.
            if (t == "land") return New(.25, .15, 0, .30, 0, 0, .02, .15, .08, .05);
            if (t is "house" or "cottage" or "townhouse") return New(.20, .15, .15, .15, .05, .08, .07, .10, .03, .02);
            if (t is "apartment" or "room") return New(.25, .15, .20, 0, .10, .10, .08, .04, .05, .03);
            // Garage, office, warehouse, commercial and any unrecognised type share this default
            // row.
            return New(.22, .18, .22, .08, .04, .08, .07, .05, .04, .02);
        }
        /// <summary>
        /// Arguments are positional in field order: geography, type, area, land, rooms, building,
        /// condition, utilities, infrastructure, features.
        /// </summary>
        static Weights New(double g,double t,double a,double l,double r,double b,double c,double u,double i,double f)=>new(){Geography=g,PropertyType=t,Area=a,LandArea=l,Rooms=r,Building=b,Condition=c,Utilities=u,Infrastructure=i,AdditionalFeatures=f};
    }
    public IList<ComparableProperty> Match(Assessment subject, IEnumerable<MarketProperty> candidates) => Match(subject, candidates, CancellationToken.None);
    public IList<ComparableProperty> Match(Assessment subject, IEnumerable<MarketProperty> candidates, CancellationToken cancellationToken)
    {
        if (subject is null) throw new ArgumentNullException(nameof(subject));
        // Scoring runs in parallel, so Score and its helpers touch only their arguments; a
        // cancelled token makes PLINQ throw OperationCanceledException.
        var scored = (candidates ?? Enumerable.Empty<MarketProperty>()).AsParallel().WithCancellation(cancellationToken)
            .Where(x => x is not null && x.OfferPrice > 0).Select(x => Score(subject, x))
            .OrderByDescending(x => x.HardFilterAccepted).ThenByDescending(x => x.SimilarityScore).ToList();
        // Rejected listings stay in the result but keep their default Weight.
        var top = scored.Where(x => x.HardFilterAccepted).Take(20).ToList();
        // Each score is floored at 1, so an accepted listing that scores 0 still gets a share; sim
        // is 0 only when top is empty. Example: 80, 60 and 0 sum to 141 and give weights 56.74,
        // 42.55 and 0.71.
        var sim = top.Sum(x => Math.Max(1, x.SimilarityScore));
        foreach (var item in top) item.Weight = sim <= 0 ? 0 : Math.Round(Math.Max(1, item.SimilarityScore) * 100 / sim, 2);
        // Returns every priced listing, including rejected ones, not only the weighted twenty.
        return scored;
    }
    private static ComparableProperty Score(Assessment subject, MarketProperty market)
    {
        // Missing coordinates yield 20 km, which GeographyScore maps to 42 and which still passes
        // the hard filter.
        var distance = DistanceKm(subject.Latitude, subject.Longitude, market.Latitude, market.Longitude);
        var breakdown = new SimilarityBreakdown {
            Geography = GeographyScore(distance), PropertyType = TypeScore(subject.PropertyType, market.PropertyType),
            Area = RatioScore(subject.TotalArea ?? 0, market.Area), LandArea = RatioScore(subject.Land?.AreaSotka ?? 0, market.LandAreaSotka),
            Rooms = RoomsScore(subject, market), Building = BuildingScore(subject, market), Condition = TextScore(Value(subject,"Condition"), market.Condition),
            Utilities = UtilitiesScore(subject, market), Infrastructure = KeywordScore(Value(subject,"Infrastructure"), market.Description + " " + market.Utilities),
            AdditionalFeatures = KeywordScore(Value(subject,"AdditionalFeatures"), market.Description + " " + market.Utilities)
        };
        var w = Weights.For(subject.PropertyType);
        // Example for an apartment: geography 100, type 100, area 80 and 55 elsewhere give
        // 25+15+16+0.40·55 = 78.
        var score = breakdown.Geography*w.Geography + breakdown.PropertyType*w.PropertyType + breakdown.Area*w.Area + breakdown.LandArea*w.LandArea
            + breakdown.Rooms*w.Rooms + breakdown.Building*w.Building + breakdown.Condition*w.Condition + breakdown.Utilities*w.Utilities + breakdown.Infrastructure*w.Infrastructure + breakdown.AdditionalFeatures*w.AdditionalFeatures;
        var accepted = HardFilter(subject, market, distance);
        // Included starts equal to the hard-filter result; the score is clamped to 0–100 and
        // rounded to one decimal.
        var result = new ComparableProperty { Property = market, SimilarityScore = Math.Round(Math.Max(0, Math.Min(100, score)),1), Breakdown = breakdown, DistanceKm = Math.Round(distance,2), Included = accepted, HardFilterAccepted = accepted, Comment = Explanation(breakdown, accepted) };
        if (!string.IsNullOrWhiteSpace(market.Url)) result.OriginalUrls.Add(market.Url);
        // Parsed with the invariant culture, matching how DuplicateDetector writes the value.
        if (market.ExtraProperties.TryGetValue("DuplicateConfidence", out var confidence) && double.TryParse(confidence, NumberStyles.Any, CultureInfo.InvariantCulture, out var parsed)) result.DuplicateConfidence = parsed;
        // The listing's own URL comes first, followed by merged URLs not already present.
        if (market.ExtraProperties.TryGetValue("OriginalUrls", out var urls)) foreach (var url in urls.Split('\n', StringSplitOptions.RemoveEmptyEntries)) if (!result.OriginalUrls.Contains(url)) result.OriginalUrls.Add(url);
        return result;
    }
    private static bool HardFilter(Assessment subject, MarketProperty market, double distance)
    {
        // TypeScore yields 100, 78, 72 or 15, so only the same type or the same house or
        // commercial family passes.
        if (TypeScore(subject.PropertyType, market.PropertyType) < 50) return false;
        var area = subject.TotalArea ?? 0;
        // Example: a 100 m² subject accepts 55–165 m²; the check is skipped when either area is
        // unknown.
        if (area > 0 && market.Area > 0 && (market.Area < area * .55 || market.Area > area * 1.65)) return false;
        var land = subject.Land?.AreaSotka ?? 0;
        if (land > 0 && market.LandAreaSotka > 0 && (market.LandAreaSotka < land * .50 || market.LandAreaSotka > land * 1.80)) return false;
        // Applied only when the subject has coordinates, and a listing exactly 20 km away still
        // passes.
        if (subject.Latitude.HasValue && subject.Longitude.HasValue && distance > 20d) return false;
        return true;
    }
    private static string Explanation(SimilarityBreakdown b, bool accepted) {
        var prefix = accepted ? "Подходит по жёстким критериям. " : "Исключён из рекомендуемых жёстким фильтром. ";
        // Scores are rounded to whole numbers and formatted with the current culture.
        return string.Format(CultureInfo.CurrentCulture, prefix + "География {0:0}; площадь {1:0}; участок {2:0}; тип {3:0}; коммуникации {4:0}; состояние {5:0}.", b.Geography,b.Area,b.LandArea,b.PropertyType,b.Utilities,b.Condition);
    }
    private static double GeographyScore(double distance) => distance <= 1 ? 100 : distance <= 3 ? 94 : distance <= 5 ? 86 : distance <= 10 ? 68 : distance <= 20 ? 42 : 12;
    private static double TypeScore(string subject, string market) { var a = TypeKey(subject); var b = TypeKey(market); if (a == b) return 100; if (a is "house" or "cottage" or "townhouse" && b is "house" or "cottage" or "townhouse") return 78; if (a is "commercial" or "office" or "warehouse" && b is "commercial" or "office" or "warehouse") return 72; return 15; }
    /// <summary>
    /// Order matters: "кварт" is checked before "комнат" and "дом", and "коттедж"/"дач" before
    /// "дом". An unrecognised value is returned lowercased, so two identical unknown types still
    /// score 100.
    /// </summary>
    private static string TypeKey(string value) { var v=(value ?? "").ToLowerInvariant().Replace('ё','е'); if (v.Contains("кварт") || v.Contains("apartment")) return "apartment"; if (v.Contains("комнат") && !v.Contains("кварт")) return "room"; if (v.Contains("таун")) return "townhouse"; if (v.Contains("коттедж") || v.Contains("дач")) return "cottage"; if (v.Contains("дом")) return "house"; if (v.Contains("участ") || v.Contains("земл")) return "land"; if (v.Contains("гараж") || v.Contains("машиномест")) return "garage"; if (v.Contains("офис")) return "office"; if (v.Contains("склад")) return "warehouse"; if (v.Contains("коммер") || v.Contains("псн") || v.Contains("торгов")) return "commercial"; return v; }
    /// <summary>
    /// Example: 60 vs 75 gives 100·(1 − 15/75) = 80.
    /// </summary>
    private static double RatioScore(double subject, double market) => subject <= 0 || market <= 0 ? 55 : Math.Max(0, 100 * (1 - Math.Abs(subject - market) / Math.Max(subject, market)));
    private static double RoomsScore(Assessment subject, MarketProperty market) { var rooms = IntValue(subject,"Rooms"); return rooms <= 0 || market.Rooms is null or <= 0 ? 55 : Math.Abs(rooms - market.Rooms.Value) switch { 0 => 100, 1 => 72, 2 => 42, _ => 10 }; }
    /// <summary>
    /// Each year of difference costs 2.5 points and each floor 15, floored at 10. Example: 1990 vs
    /// 2000 gives 75 and floor 3 vs 5 gives 70, for an average of 72.5.
    /// </summary>
    private static double BuildingScore(Assessment subject, MarketProperty market) { var year = IntValue(subject,"BuildingYear"); var yearScore = year > 0 && market.BuildingYear.HasValue ? Math.Max(0, 100 - Math.Abs(year - market.BuildingYear.Value) * 2.5) : 55; var floor = IntValue(subject,"Floor"); var floorScore = floor > 0 && market.Floor.HasValue ? Math.Max(10, 100 - Math.Abs(floor - market.Floor.Value) * 15) : 55; return (yearScore + floorScore)/2; }
    /// <summary>
    /// Only utilities known on both sides count, 100 for a match and 10 for a mismatch; none known
    /// gives 55.
    /// </summary>
    private static double UtilitiesScore(Assessment subject, MarketProperty market) { var values = new List<double>(); CompareUtility(subject.Land?.Gas ?? TriState.Unknown, market.Gas, values); CompareUtility(subject.Land?.Electricity ?? TriState.Unknown, market.Electricity, values); CompareUtility(subject.Land?.Water ?? TriState.Unknown, market.Water, values); CompareUtility(subject.Land?.Sewerage ?? TriState.Unknown, market.Sewerage, values); return values.Count == 0 ? 55 : values.Average(); }
    private static void CompareUtility(TriState subject, TriState market, ICollection<double> values) { if (subject == TriState.Unknown || market == TriState.Unknown) return; values.Add(subject == market ? 100 : 10); }
    /// <summary>
    /// Substring containment in either direction counts as a full match, so "ремонт" matches "евро
    /// ремонт".
    /// </summary>
    private static double TextScore(string subject, string market) { if (string.IsNullOrWhiteSpace(subject) || string.IsNullOrWhiteSpace(market)) return 55; var a=subject.ToLowerInvariant(); var b=market.ToLowerInvariant(); return a==b||a.Contains(b)||b.Contains(a)?100:45; }
    /// <summary>
    /// Scores the share of subject keywords found as substrings: "газ, свет" against text
    /// containing only "газ" gives 50.
    /// </summary>
    private static double KeywordScore(string subject, string market) { if (string.IsNullOrWhiteSpace(subject)) return 55; var keys=subject.ToLowerInvariant().Split(new[]{',',';','/',' '},StringSplitOptions.RemoveEmptyEntries); if(keys.Length==0) return 55; var m=(market ?? "").ToLowerInvariant(); return Math.Round(keys.Count(m.Contains)*100.0/keys.Length,1); }
    private static string Value(Assessment subject, string key) => subject.Characteristics.TryGetValue(key, out var value) ? value : "";
    /// <summary>
    /// Parsed with the current culture; an absent or non-numeric value becomes 0, which the callers
    /// treat as unknown.
    /// </summary>
    private static int IntValue(Assessment subject, string key) => int.TryParse(Value(subject,key), NumberStyles.Integer, CultureInfo.CurrentCulture, out var value) ? value : 0;
    /// <summary>
    /// Haversine distance, where 12742 is Earth's mean diameter in km; missing coordinates return
    /// 20.
    /// </summary>
    private static double DistanceKm(double? lat1, double? lon1, double lat2, double lon2) { if(!lat1.HasValue||!lon1.HasValue||Math.Abs(lat2)<.0001||Math.Abs(lon2)<.0001) return 20; var dLat=(lat2-lat1.Value)*Math.PI/180; var dLon=(lon2-lon1.Value)*Math.PI/180; var a=Math.Sin(dLat/2)*Math.Sin(dLat/2)+Math.Cos(lat1.Value*Math.PI/180)*Math.Cos(lat2*Math.PI/180)*Math.Sin(dLon/2)*Math.Sin(dLon/2); return 12742*Math.Atan2(Math.Sqrt(a),Math.Sqrt(1-a)); }
}
