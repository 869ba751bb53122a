using System;
using StardewValley;

namespace BelleNix;

/// <summary>Default wallpaper and flooring for the aquarium, and the defaults they replace.</summary>
internal static class AquariumDecorDefaults
{
    internal const string Wallpaper = "106";
    internal const string Flooring = "65";
    internal const string PreviousWallpaper = "83";
    internal const string PreviousFlooring = "0";

    /// <summary>
    /// Exact ordinal match only: a floor or wall set to anything but the old default is kept.
    /// </summary>
    internal static bool ShouldReplaceExisting(string current, string previousDefault)
    {
        return string.Equals(current, previousDefault, StringComparison.Ordinal);
    }
}
