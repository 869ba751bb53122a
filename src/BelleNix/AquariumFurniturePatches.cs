/*
 * Harmony patches that make the game's furniture code treat Aquarium tanks differently. Tanks
 * can't be removed, their displayed fish are rebuilt by AquariumManager after vanilla's decor
 * update, and interacting with a tank goes to AquariumManager.HandleTank. Each patch first checks
 * AquariumManager.IsTank and leaves any other furniture to the original method.
 */
using HarmonyLib;
using StardewValley;
using StardewValley.Objects;

namespace BelleNix;

internal static class AquariumFurniturePatches {
    public static void Apply(Harmony harmony) {
        harmony.Patch(AccessTools.Method(typeof(Furniture), nameof(Furniture.canBeRemoved)),
            new(typeof(AquariumFurniturePatches), nameof(BeforeCanBeRemoved)));
        harmony.Patch(AccessTools.Method(typeof(FishTankFurniture), nameof(FishTankFurniture.UpdateDecorAndFish)),
            postfix: new(typeof(AquariumFurniturePatches), nameof(AfterUpdateDecorAndFish)));
        // The (Farmer, bool) parameter list picks out one checkForAction overload to patch.
        harmony.Patch(AccessTools.Method(typeof(FishTankFurniture), nameof(FishTankFurniture.checkForAction), new[] { typeof(Farmer), typeof(bool) }),
            new(typeof(AquariumFurniturePatches), nameof(BeforeCheckForAction)));
    }

    /// <summary>
    /// Prefix: for a tank, it skips the original by returning false and forces the result to false,
    /// so the tank can't be picked up.
    /// </summary>
    private static bool BeforeCanBeRemoved(Furniture __instance, ref bool __result) {
        if (!AquariumManager.IsTank(__instance)) return true;
        __result = false;
        return false;
    }

    private static void AfterUpdateDecorAndFish(FishTankFurniture __instance) {
        if (!AquariumManager.IsTank(__instance)) return;
        AquariumManager.RebuildVisibleFish(__instance);
        // Clearing fishDirty after the rebuild leaves the tank's fish marked as current.
        __instance.fishDirty = false;
    }

    private static bool BeforeCheckForAction(FishTankFurniture __instance, Farmer who, bool justCheckingForActivity, ref bool __result) {
        if (!AquariumManager.IsTank(__instance)) return true;
        // A probe with justCheckingForActivity reports the tank as interactable without acting. If
        // the tank has no Location, the player's current location is used.
        __result = justCheckingForActivity || AquariumManager.HandleTank(__instance, __instance.Location ?? who.currentLocation, who);
        return false;
    }
}
