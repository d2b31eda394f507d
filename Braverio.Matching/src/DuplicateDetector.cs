/*
 * Collapses a sequence of market listings into distinct entries by comparing each incoming listing
 * with every entry kept so far and folding it into the closest one when the weighted confidence is
 * high enough. Confidence blends address, coordinate, area, land, price and description scores
 * with weights that sum to 1. A matching source and source id short-circuits the score to 1.
 * Merging changes the kept listing in place: it joins source names, accumulates URLs and the
 * confidence in ExtraProperties, appends photos and keeps the latest LastSeenAt. Matching is
 * greedy, so the first listing of a group becomes the survivor.
 */
using System.Globalization;
using Braverio.Core;

namespace Braverio.Matching;

public sealed class DuplicateDetectionResult
{
    public IList<MarketProperty> UniqueProperties { get; set; } = new List<MarketProperty>();
    /// <summary>
    /// Counts listings folded into others, so the non-null input count equals
    /// UniqueProperties.Count plus DuplicateCount.
    /// </summary>
    public int DuplicateCount { get; set; }
}

/// <summary>
/// Определяет одно и то же объявление с разных сайтов и объединяет информацию без потери источника.
/// Объявления сливаются, если уверенность совпадения не ниже 0,82.
/// </summary>
public sealed class DuplicateDetector
{
    public DuplicateDetectionResult Merge(IEnumerable<MarketProperty> source)
    {
        var unique = new List<MarketProperty>();
        var merges = 0;
        foreach (var property in source ?? Enumerable.Empty<MarketProperty>())
        {
            if (property is null) continue;
            MarketProperty? best = null;
            var bestConfidence = 0.0;
            foreach (var existing in unique)
            {
                // Every listing is compared with every kept entry, so the cost grows quadratically
                // with input size; the strict comparison below keeps the earliest entry on ties.
                var confidence = Confidence(existing, property);
                if (confidence > bestConfidence)
                {
                    bestConfidence = confidence;
                    best = existing;
                }
            }
            // best stays null when nothing is kept yet or every confidence is 0, and then the
            // listing always starts a new entry.
            if (best is null || bestConfidence < 0.82)
            {
                unique.Add(property);
                continue;
            }
            merges++;
            MergeInto(best, property, bestConfidence);
        }
        return new DuplicateDetectionResult { UniqueProperties = unique, DuplicateCount = merges };
    }

    private static double Confidence(MarketProperty a, MarketProperty b)
    {
        if (a is null || b is null) return 0;
        // A merged listing's joined source list starts with its own site, the one its id is from.
        if (string.Equals(a.Source?.Split(" + ")[0], b.Source, StringComparison.OrdinalIgnoreCase)
            && string.Equals(a.SourceId, b.SourceId, StringComparison.OrdinalIgnoreCase)) return 1;
        // An exact normalized match counts only when it is longer than 5 characters; otherwise the
        // Dice overlap of address tokens is used.
        var address = Normalize(a.Address) == Normalize(b.Address) && Normalize(a.Address).Length > 5 ? 1 : TokenSimilarity(a.Address, b.Address);
        var coordinates = CoordinateScore(a, b);
        var area = Ratio(a.Area, b.Area);
        // Missing land on either side gives a neutral 0.6, a little above the 0.45 that Ratio
        // gives for other missing values.
        var land = a.LandAreaSotka <= 0 || b.LandAreaSotka <= 0 ? .6 : Ratio(a.LandAreaSotka, b.LandAreaSotka);
        var price = Ratio(a.OfferPrice, b.OfferPrice);
        var description = TokenSimilarity(a.Description, b.Description);
        // Example: same address 1, no coordinates 0.45, area 50 vs 52 gives 0.962, no land 0.6,
        // price 5.0M vs 5.2M gives 0.962, no shared description tokens 0; the total is about
        // 0.743, so the two listings are not merged.
        return address * .26 + coordinates * .24 + area * .18 + land * .08 + price * .16 + description * .08;
    }

    private static void MergeInto(MarketProperty target, MarketProperty duplicate, double confidence)
    {
        var sources = new HashSet<string>((target.Source ?? "").Split(new[] { " + " }, StringSplitOptions.RemoveEmptyEntries), StringComparer.OrdinalIgnoreCase);
        // A duplicate with no source is recorded under a placeholder name, so the merge stays
        // visible.
        sources.Add(duplicate.Source ?? "Источник");
        target.Source = string.Join(" + ", sources);
        var urls = new List<string>();
        // URLs from earlier merges are kept newline-separated, so a survivor collects links across
        // many merges.
        if (target.ExtraProperties.TryGetValue("OriginalUrls", out var previous)) urls.AddRange(previous.Split('\n', StringSplitOptions.RemoveEmptyEntries));
        if (!string.IsNullOrWhiteSpace(target.Url)) urls.Add(target.Url);
        if (!string.IsNullOrWhiteSpace(duplicate.Url)) urls.Add(duplicate.Url);
        target.ExtraProperties["OriginalUrls"] = string.Join("\n", urls.Distinct(StringComparer.OrdinalIgnoreCase));
        // Overwritten on each merge, so it holds only the confidence of the most recent merge.
        target.ExtraProperties["DuplicateConfidence"] = confidence.ToString("0.000", CultureInfo.InvariantCulture);
        // Photos are appended only when the target list does not already contain them by default
        // string equality.
        foreach (var photo in duplicate.Photos ?? new List<string>()) if (!target.Photos.Contains(photo)) target.Photos.Add(photo);
        if (duplicate.LastSeenAt > target.LastSeenAt) target.LastSeenAt = duplicate.LastSeenAt;
    }

    private static double CoordinateScore(MarketProperty a, MarketProperty b)
    {
        // A coordinate within 0.0001 of zero is treated as missing, and the neutral 0.45 is
        // returned.
        if (Math.Abs(a.Latitude) < .0001 || Math.Abs(a.Longitude) < .0001 || Math.Abs(b.Latitude) < .0001 || Math.Abs(b.Longitude) < .0001)
            return .45;
        // Flat approximation: 111 km per degree of latitude, with longitude scaled by the cosine
        // of the mean latitude; a latitude gap of 0.001 degrees is about 0.111 km and scores 0.92.
        var dy = (a.Latitude - b.Latitude) * 111;
        var avg = (a.Latitude + b.Latitude) / 2 * Math.PI / 180;
        var dx = (a.Longitude - b.Longitude) * 111 * Math.Cos(avg);
        var km = Math.Sqrt(dx * dx + dy * dy);
        if (km <= .05) return 1;
        if (km <= .15) return .92;
        if (km <= .4) return .65;
        return 0;
    }

    private static double Ratio(double a, double b)
    {
        if (a <= 0 || b <= 0) return .45;
        // Example: 80 vs 100 gives 1 − 20/100 = 0.8; both values are positive here, so the result
        // stays between 0 and 1.
        return Math.Max(0, 1 - Math.Abs(a - b) / Math.Max(a, b));
    }

    private static double TokenSimilarity(string a, string b)
    {
        var left = Tokens(a);
        var right = Tokens(b);
        if (left.Count == 0 || right.Count == 0) return 0;
        var intersection = left.Count(right.Contains);
        // Dice coefficient: {a,b,c} and {b,c,d} share 2 tokens, giving 2·2/6 ≈ 0.667.
        return intersection * 2.0 / (left.Count + right.Count);
    }
    /// <summary>
    /// Tokens of two characters or fewer are dropped, and duplicate words collapse in the set.
    /// </summary>
    private static HashSet<string> Tokens(string value) => new(Normalize(value).Split(' ', StringSplitOptions.RemoveEmptyEntries).Where(x => x.Length > 2), StringComparer.Ordinal);
    /// <summary>
    /// Runs of punctuation can still leave double spaces after the single Replace; Tokens drops the
    /// empty pieces, and both sides of the equality check are normalized the same way.
    /// </summary>
    private static string Normalize(string value) => new string((value ?? "").ToLowerInvariant().Replace('ё', 'е').Select(x => char.IsLetterOrDigit(x) ? x : ' ').ToArray()).Replace("  ", " ").Trim();
}
