/*
 * Serves the aquarium's interior map and outdoor texture from the mod's own files, and edits
 * Data/Buildings to retire the Fish Pond from construction and register an Aquarium entry cloned
 * from the Shed. OnAssetRequested has to receive the asset-requested events for any of this to
 * happen. The building entry points at InteriorMap and OutdoorTextureAsset, so those names must
 * keep resolving through this same handler.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley.GameData.Buildings;

namespace BelleNix;

internal sealed class AquariumContentManager
{
    private readonly IMonitor monitor;
    public const string InteriorMap = "Mods/garnovex.HomesteadFarmhands/AquariumInterior";
    public const string InteriorAsset = "Maps/Mods/garnovex.HomesteadFarmhands/AquariumInterior";
    public const string OutdoorTextureAsset = "Mods/garnovex.HomesteadFarmhands/OutdoorAquarium";

    public AquariumContentManager(IMonitor monitor) => this.monitor = monitor;

    public void OnAssetRequested(AssetRequestedEventArgs e)
    {
        // The Maps/-prefixed and unprefixed interior names both load the same .tmx, so the
        // building's IndoorMap, which is the unprefixed name, resolves either way.
        if (e.NameWithoutLocale.IsEquivalentTo(AquariumContentManager.InteriorAsset)
            || e.NameWithoutLocale.IsEquivalentTo(AquariumContentManager.InteriorMap))
            e.LoadFromModFile<xTile.Map>("assets/aquarium-interior.tmx", AssetLoadPriority.Exclusive);
        else if (e.NameWithoutLocale.IsEquivalentTo(AquariumContentManager.OutdoorTextureAsset))
            e.LoadFromModFile<Texture2D>("assets/outdoor-aquarium-v4.png", AssetLoadPriority.Exclusive);
        else if (e.NameWithoutLocale.IsEquivalentTo("Data/Buildings"))
            e.Edit(asset =>
            {
                IDictionary<string, BuildingData> data = asset.AsDictionary<string, BuildingData>().Data;
                // If Fish Pond is missing, the code only logs the problem; the Aquarium is still
                // registered, and the fallback builder, cost and days below are used.
                data.TryGetValue("Fish Pond", out BuildingData? fishPond);
                if (fishPond is not null)
                    fishPond.BuildCondition = "FALSE";
                else
                    this.monitor.Log("Data/Buildings has no Fish Pond entry; its carpenter entry couldn't be retired.", LogLevel.Error);
                // The Shed entry is the template for the Aquarium, so without it nothing is added.
                if (!data.TryGetValue("Shed", out BuildingData? shed))
                {
                    this.monitor.Log("Data/Buildings has no Shed entry; the Aquarium couldn't be registered.", LogLevel.Error);
                    return;
                }
                // The clone is shallow, so Skins, DrawLayers, BuildMaterials and CustomFields get
                // new instances below rather than being edited, which leaves the Shed's entry
                // unchanged.
                BuildingData entry = PublicMemberCloner.ShallowClone(shed);
                data.TryGetValue("Slime Hutch", out BuildingData? slimeHutch);
                entry.Name = "Aquarium";
                entry.NameForGeneralType = "Aquarium";
                entry.Description = "A compact building containing eight independent fish tanks with full fish-pond functionality.";
                entry.Texture = AquariumContentManager.OutdoorTextureAsset;
                entry.SourceRect = new Microsoft.Xna.Framework.Rectangle(0, 0, 112, 112);
                entry.DrawShadow = false;
                // The footprint and door come from the Slime Hutch when it exists; otherwise the
                // footprint is 7x4 with the door at (3,3).
                entry.Size = slimeHutch?.Size ?? new(7, 4);
                entry.HumanDoor = slimeHutch?.HumanDoor ?? new(3, 3);
                entry.IndoorMap = AquariumContentManager.InteriorMap;
                entry.IndoorMapType = "StardewValley.Locations.DecoratableLocation";
                entry.CollisionMap = null;
                entry.SeasonOffset = Microsoft.Xna.Framework.Point.Zero;
                entry.DrawOffset = Microsoft.Xna.Framework.Vector2.Zero;
                entry.Skins = new();
                entry.DrawLayers = new();
                entry.Builder = fishPond?.Builder ?? "Robin";
                entry.BuildCost = fishPond?.BuildCost ?? 5000;
                entry.BuildDays = fishPond?.BuildDays ?? 2;
                // Each material is cloned, so no object is shared with the Fish Pond entry; if
                // there is no Fish Pond or no materials list, the result is an empty list.
                entry.BuildMaterials = fishPond?.BuildMaterials?.Select(PublicMemberCloner.ShallowClone<BuildingMaterial>).ToList() ?? new();
                entry.BuildingToUpgrade = null;
                // Cleared so the Shed's build condition is not inherited.
                entry.BuildCondition = null;
                // Copies any inherited fields into a dictionary with ordinal keys, then adds the
                // marker flag.
                entry.CustomFields = new Dictionary<string, string>(entry.CustomFields ?? new Dictionary<string, string>(), StringComparer.Ordinal)
                {
                    ["garnovex.HomesteadFarmhands/Aquarium"] = "true"
                };
                // This overwrites any existing entry stored under the same id.
                data[AquariumManager.BuildingId] = entry;
            });
    }
}
