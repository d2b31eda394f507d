/*
 * Holds a latitude and longitude pair as an immutable value with value equality.
 */
namespace Braverio.Geo;

public readonly record struct GeoPoint(double Latitude, double Longitude);
