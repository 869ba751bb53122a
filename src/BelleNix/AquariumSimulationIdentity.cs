/*
 * Gives each tank a pond tile: the 32-bit FNV-1a hash of the location name gives a base, and the
 * tank's own tile is added to it.
 */
namespace BelleNix;

internal static class AquariumSimulationIdentity {
    public static (int X, int Y) GetPondTile(string locationName, int tankX, int tankY) {
        uint hash = 2166136261;
        foreach (char character in locationName ?? "") {
            hash ^= character;
            hash *= 16777619;
        }
        // The low 15 bits and bits 16–30 keep both offsets between 0 and 32767.
        int x = (int)(hash & 0x7fff);
        int y = (int)((hash >> 16) & 0x7fff);
        return (x + tankX, y + tankY);
    }
}
