/*
 * Decides whether a tank's request marker is drawn and how far it bobs; the offset stays within
 * ±3.
 */
namespace BelleNix;

internal static class AquariumRequestIndicator {
    internal static bool ShouldDraw(string? qualifiedItemId, int remaining) =>
        !string.IsNullOrWhiteSpace(qualifiedItemId) && remaining > 0;

    internal static float GetBobOffset(double totalSeconds, int tileX, int tileY) =>
        (float)System.Math.Sin(totalSeconds * 3.0 + tileX * 0.37 + tileY * 0.19) * 3f;
}
