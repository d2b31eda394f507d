/*
 * Caches geocoding results under a normalized address in a concurrent dictionary, so addresses
 * differing only in case, outer spaces or ё versus е share one entry. Store overwrites any earlier
 * entry for the same key.
 */
using System.Collections.Concurrent;
namespace Braverio.Geo;

public sealed class GeocodingCache
{
    private readonly ConcurrentDictionary<string, CacheEntry> values =
        new(StringComparer.OrdinalIgnoreCase);

    public bool TryGet(string address, out GeocodingResult? result)
    {
        // A null address normalizes to an empty key, which Store never writes, so this returns
        // false instead of throwing.
        if (values.TryGetValue(Normalize(address), out var entry))
        {
            result = entry.Result;
            return true;
        }

        result = null;
        return false;
    }

    public void Store(string address, GeocodingResult result)
    {
        if (string.IsNullOrWhiteSpace(address) || result is null) return;
        values[Normalize(address)] = new CacheEntry(result, DateTimeOffset.UtcNow);
    }

    /// <summary>
    /// Example: "  Ёлкино " becomes "елкино".
    /// </summary>
    private static string Normalize(string value)
        => (value ?? string.Empty).Trim().ToLowerInvariant().Replace('ё', 'е');

    private sealed record CacheEntry(GeocodingResult Result, DateTimeOffset CreatedAt);
}
