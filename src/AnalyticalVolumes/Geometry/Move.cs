/*
 * Defines a three-valued signed step whose members map to -1, 0 and 1.
 */
namespace AnalyticalVolumes.Geometry
{
    public enum Move : int { B = -1, S = 0, F = 1 };
}
