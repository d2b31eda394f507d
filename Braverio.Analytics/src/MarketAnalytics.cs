/*
 * Builds a market snapshot from listings, skipping null entries and those with a non-positive
 * offer price. It counts the listings, takes medians of price and of price per square meter
 * (positive-area listings only), counts listings below a reference, and tallies listings by
 * source. Median needs sorted input, which Calculate provides.
 */
using System.Collections.Generic;
using System.Linq;
using Braverio.Core;

namespace Braverio.Analytics;

/// <summary>Market metrics derived from supplied listings.</summary>
public sealed class MarketAnalyticsSnapshot
{
    public int ListingCount { get; set; }
    public IDictionary<string, int> ListingsBySource { get; set; } = new Dictionary<string, int>();
    public long MedianPrice { get; set; }
    public long MedianPricePerSquareMeter { get; set; }
    public int ProfitableCount { get; set; }
}

public sealed class MarketAnalyticsService
{
    public MarketAnalyticsSnapshot Calculate(IEnumerable<MarketProperty>? source, long referencePricePerSquareMeter = 0)
    {
        // A null source counts as empty, so every metric comes out zero.
        var items = (source ?? Enumerable.Empty<MarketProperty>()).Where(item => item is not null && item.OfferPrice > 0).ToList();
        var prices = items.Select(item => item.OfferPrice).OrderBy(value => value).ToList();
        var metricPrices = items.Where(item => item.Area > 0).Select(item => item.PricePerSquareMeter).OrderBy(value => value).ToList();
        // A listing counts as profitable at or below 95% of the reference, so 100000 gives a 95000
        // cutoff; a reference of zero or less yields 0. Sources group case-insensitively, and
        // blank ones share one fixed label.
        return new MarketAnalyticsSnapshot
        {
            ListingCount = items.Count,
            MedianPrice = Median(prices),
            MedianPricePerSquareMeter = Median(metricPrices),
            ProfitableCount = referencePricePerSquareMeter <= 0 ? 0 : metricPrices.Count(value => value <= referencePricePerSquareMeter * 0.95d),
            ListingsBySource = items.GroupBy(item => string.IsNullOrWhiteSpace(item.Source) ? "Не указан" : item.Source, StringComparer.OrdinalIgnoreCase).ToDictionary(group => group.Key, group => group.Count(), StringComparer.OrdinalIgnoreCase)
        };
    }

    private static long Median(IList<long> sorted)
    {
        if (sorted.Count == 0) return 0;
        var middle = sorted.Count / 2;
        // Even counts average the two middle values and round to the nearest whole number, so 10
        // and 13 give 11.5, which becomes 12.
        return sorted.Count % 2 == 1 ? sorted[middle] : (long)Math.Round((sorted[middle - 1] + sorted[middle]) / 2d);
    }
}
