/*
 * Exposes the module name as a compile-time constant, which referencing code embeds when built.
 */
namespace Braverio.Geo;

public static class ModuleMarker
{
    public const string Name = "Geo";
}
