/*
 * Converts a distance from the subject into a 0–100 geography score, with bands scaled by a
 * preferred radius that DefaultRadius picks from keywords in the property type text.
 */
namespace Braverio.Geo;

public static class GeographyScoring
{
    public static double Score(double distanceKm, string propertyType)
    {
        var preferred = DefaultRadius(propertyType);
        if (distanceKm <= preferred * 0.2) return 100;
        if (distanceKm <= preferred * 0.6) return 90;
        if (distanceKm <= preferred) return 75;
        if (distanceKm <= preferred * 2) return 50;
        // Beyond twice the radius the score drops from 50 to 35 and falls by 2 per km; for radius
        // 3, 8 km gives 35 − (8 − 6) × 2 = 31, reaching 0 at 23.5 km.
        return Math.Max(0, 35 - ((distanceKm - preferred * 2) * 2));
    }

    public static double DefaultRadius(string propertyType)
    {
        var normalized = (propertyType ?? string.Empty).ToLowerInvariant().Replace('ё', 'е');
        // Checks run in order and the first match wins, so text containing both "дом" and "участ"
        // yields 10.
        if (normalized.Contains("кварт") || normalized.Contains("комнат")) return 3;
        if (normalized.Contains("дом") || normalized.Contains("коттедж") || normalized.Contains("дач")) return 10;
        if (normalized.Contains("участ") || normalized.Contains("земл")) return 20;
        return 5;
    }
}
