/*
 * Defines the data passed between geo features and pluggable services: a map marker carrying a
 * property's price, area, distance and similarity to the subject, a geocoding result tagged with
 * its provider, and interfaces that a map display and an address lookup service implement.
 */
namespace Braverio.Geo;

public sealed record MapPropertyMarker(
    Guid PropertyId,
    string Source,
    string Title,
    string Address,
    GeoPoint Point,
    long Price,
    double Area,
    double LandAreaSotka,
    double DistanceKm,
    double SimilarityScore,
    bool IsSelectedComparable);

public sealed record GeocodingResult(
    GeoPoint Point,
    string DisplayAddress,
    string Provider);

public interface IMapProvider
{
    string Name { get; }
    Task InitializeAsync();
    Task ShowSubjectAsync(GeoPoint point);
    Task ShowComparablesAsync(IReadOnlyCollection<MapPropertyMarker> markers);
    Task SetSearchRadiusAsync(GeoPoint center, double radiusKm);
    Task SelectMarkerAsync(Guid propertyId);
}

public interface IGeocodingProvider
{
    /// <summary>
    /// The nullable result lets an implementation report no match, so callers must handle null
    /// rather than assume a point.
    /// </summary>
    Task<GeocodingResult?> GeocodeAsync(string address, CancellationToken cancellationToken);
    Task<string?> ReverseGeocodeAsync(GeoPoint point, CancellationToken cancellationToken);
}
