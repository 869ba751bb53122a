/*
 * A self-testing fixture for the Aquarium conversion, run as Preflight, Setup, Update, Verify,
 * Cleanup. Setup adds a tagged Fish Pond to the host's Homestead and migrates it into an Aquarium.
 * It then runs Service once with a full HARVEST chest and once with an empty one, storing the
 * outcomes in flags. Verify reads those flags together with the live world state, and Cleanup
 * removes every tagged building and clears the flags. Verify depends on the fields that Setup
 * fills in.
 */
using System.Linq;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using Object = StardewValley.Object;

namespace BelleNix;

/// <summary>Disposable fixture and assertions for the Aquarium suite.</summary>
internal sealed class AquariumValidationSuite {
    private readonly AquariumManager manager;
    /// <summary>
    /// Every building the suite creates carries this modData tag, so Cleanup and the Main Farm
    /// check can find it.
    /// </summary>
    private const string FixtureKey = "garnovex.BelleNix/ValidationFixture";
    /// <summary>
    /// A Homestead is a Farm whose modData has this key set to "true" (case-insensitive) and
    /// OwnerKey set to the host's multiplayer id.
    /// </summary>
    private const string HomesteadKey = "dortatro.QuantumFarm/IsHomestead";
    private const string OwnerKey = "dortatro.QuantumFarm/OwnerId";
    /// <summary>
    /// These fields are set by Setup, read by Verify and reset by Cleanup.
    /// </summary>
    private Building? aquarium;
    private Chest? supply, harvest;
    private bool blockedOutputPreserved, serviceCompleted, requestIndicatorReady;

    public AquariumValidationSuite(AquariumManager manager) => this.manager = manager;

    public IDictionary<string, string> Preflight() {
        bool ready = Context.IsWorldReady && Context.IsMainPlayer;
        Farm? farm = ready ? GetHostHomestead() : null;
        // This is evaluated only when ready. Any Fish Pond on any Farm fails preflight, so
        // migration sees only the fixture pond.
        bool hasPonds = ready && Game1.locations.OfType<Farm>().SelectMany(value => value.buildings).OfType<FishPond>().Any();
        return Result(ready && farm is not null && !hasPonds ? "READY" : "FAILED",
            !ready ? "A host-loaded save is required."
            : farm is null ? "The host must have an assigned Homestead for the Aquarium building fixture."
            : hasPonds ? "Remove existing Fish Ponds or use a clean disposable save; the migration fixture will not touch player ponds."
            : "Aquarium fixture can be created on the host's Homestead.");
    }

    public IDictionary<string, string> Setup() {
        Farm farm = GetHostHomestead() ?? throw new InvalidOperationException("The host doesn't have an assigned Homestead for the Aquarium fixture.");
        var pond = new FishPond(new Vector2(4, 4));
        pond.parentLocationName.Value = farm.NameOrUniqueName;
        pond.owner.Value = Game1.player.UniqueMultiplayerID;
        // The pond is full (3 of 3) with a one-item request and a 7-stack output, so the migrated
        // tank has both a request and an output to check.
        pond.fishType.Value = "698";
        pond.currentOccupants.Value = 3;
        pond.maxOccupants.Value = 3;
        // The supply chest later receives this same item, so the request can be met.
        pond.neededItem.Value = ItemRegistry.Create("(O)390");
        pond.neededItemCount.Value = 1;
        pond.output.Value = ItemRegistry.Create<Object>("(O)812", 7);
        pond.modData[FixtureKey] = "pond";
        farm.buildings.Add(pond);
        manager.MigrateOutdoorPonds();

        // The migrated Aquarium is the one closest to the pond's tile (4,4) by squared distance;
        // OrderBy keeps list order for ties.
        aquarium = farm.buildings.Where(AquariumManager.IsAquarium)
            .OrderBy(candidate => Vector2.DistanceSquared(new(candidate.tileX.Value, candidate.tileY.Value), new(4, 4)))
            .FirstOrDefault() ?? throw new InvalidOperationException("Fish Pond migration didn't create an Aquarium.");
        aquarium.modData[FixtureKey] = "aquarium";
        manager.EnsureInterior(aquarium);
        var tanks = AquariumManager.GetTanks(aquarium);
        if (tanks.Count != 8)
            throw new InvalidOperationException($"Aquarium created {tanks.Count} tanks instead of eight.");
        // This is sampled before any Service call, while the migrated request is still pending.
        requestIndicatorReady = AquariumManager.HasPendingRequest(tanks[0]);
        // Verify later reads this tank's golden-cracker modData.
        AquariumManager.ConfigureFixtureTank(tanks[1], "800", 7, 7, goldenCracker: true);

        supply = new(true, "130") { Name = "BelleNix validation SUPPLIES" };
        supply.Items.Add(ItemRegistry.Create("(O)390"));
        harvest = new(true, "130") { Name = "BelleNix validation HARVEST" };
        // Every slot gets a 999 stack of an item other than the output, so the 7-stack of (O)812
        // has nowhere to go.
        for (int count = 0; count < harvest.GetActualCapacity(); count++)
            harvest.Items.Add(ItemRegistry.Create($"(O){(count % 2 == 0 ? 388 : 390)}", 999));
        var blocked = manager.Service(farm, supply, harvest);
        // A blocked run must report HarvestBlocked above zero and leave all 7 output items in the
        // first tank.
        blockedOutputPreserved = blocked.TryGetValue("HarvestBlocked", out int limited) && limited > 0
            && tanks[0].heldObject.Value?.Stack == 7;
        harvest.Items.Clear();
        var serviced = manager.Service(farm, supply, harvest);
        // The request may be advanced in either run, but the second run must deliver exactly 7
        // outputs. The && pairs bind before the ||.
        serviceCompleted = (blocked.TryGetValue("Requests", out int startedRequests) && startedRequests > 0
            || serviced.TryGetValue("Requests", out int advancedRequests) && advancedRequests > 0)
            && serviced.TryGetValue("Outputs", out int outputs) && outputs == 7;

        // This returns RUNNING whatever the flags hold; failures only appear in Verify.
        return Result("RUNNING", "Aquarium migration and service fixtures were exercised.");
    }

    public IDictionary<string, string> Update() => Result("READY", "Aquarium suite is ready to verify.");

    /// <summary>
    /// Each failed check adds a message. There are thirteen checks, matching the fixed Assertions
    /// count.
    /// </summary>
    public IDictionary<string, string> Verify() {
        List<string> failures = [];
        if (aquarium is null || !AquariumManager.IsAquarium(aquarium)) failures.Add("migrated Aquarium is missing");
        // If no Homestead exists now, null never equals the parent farm, so this check fails.
        if (aquarium is not null && GetParentFarm(aquarium) != GetHostHomestead())
            failures.Add("Aquarium fixture was not created on the host's Homestead");
        if (Game1.getFarm().buildings.Any(building => building.modData.ContainsKey(FixtureKey)))
            failures.Add("Aquarium fixture altered the Main Farm");
        var tanks = aquarium is null ? Array.Empty<Object>() : AquariumManager.GetTanks(aquarium);
        if (tanks.Count != 8) failures.Add("Aquarium does not contain eight tanks");
        GameLocation? interior = aquarium?.GetIndoors();
        // Tanks share a location name, so their pond tiles are distinct only if their tile
        // positions differ; a duplicate would mean two tanks share simulation state.
        if (interior is not null && tanks.Select(tank => AquariumSimulationIdentity.GetPondTile(
            interior.NameOrUniqueName, (int)tank.TileLocation.X, (int)tank.TileLocation.Y)).Distinct().Count() != tanks.Count)
            failures.Add("Aquarium tanks do not have independent simulation identities");
        // This runs only for decoratable interiors. Both maps must be non-empty, and every
        // wallpaper and floor value must equal the defaults.
        if (interior is DecoratableLocation stylableInterior)
            if (!stylableInterior.appliedWallpaper.Keys.Any() || !stylableInterior.appliedFloor.Keys.Any()
                || stylableInterior.appliedWallpaper.Values.Any(value => value != AquariumDecorDefaults.Wallpaper)
                || stylableInterior.appliedFloor.Values.Any(value => value != AquariumDecorDefaults.Flooring))
                failures.Add("Aquarium did not initialize with the requested Catalogue wallpaper and flooring");
        if (!blockedOutputPreserved) failures.Add("full HARVEST did not preserve pending output");
        if (!requestIndicatorReady) failures.Add("pending population request did not qualify for an in-world indicator");
        if (!serviceCompleted) failures.Add("output/request service did not complete");
        if (tanks.FirstOrDefault()?.heldObject.Value is not null) failures.Add("collected output remained in the tank");
        // With no tanks, the null lookup differs from "0" and is counted as a failure.
        if (tanks.FirstOrDefault()?.modData.GetValueOrDefault(AquariumManager.RequestCountKey) != "0") failures.Add("population request remained incomplete");
        // Null slots are skipped by the Where. A missing chest gives null, which doesn't equal 7.
        if (harvest?.Items.Where(item => item?.QualifiedItemId == "(O)812").Sum(item => item.Stack) != 7)
            failures.Add("HARVEST did not receive the complete Aquarium output stack");
        if (tanks.Count > 1 && tanks[1].modData.GetValueOrDefault("garnovex.HomesteadFarmhands/Aquarium/GoldenCracker") != "true")
            failures.Add("Golden Animal Cracker state was not preserved");
        // On failure, Failures and Message both carry the joined list.
        return new Dictionary<string, string>(StringComparer.Ordinal) {
            ["State"] = failures.Count == 0 ? "PASSED" : "FAILED",
            ["Assertions"] = "13",
            ["Failures"] = string.Join("; ", failures),
            ["Message"] = failures.Count == 0 ? "Aquarium migration, tanks, requests, output, and safety passed." : string.Join("; ", failures)
        };
    }

    public void Cleanup() {
        if (Context.IsWorldReady)
            foreach (var farm in Game1.locations.OfType<Farm>())
                foreach (var building in farm.buildings.Where(item => item.modData.ContainsKey(FixtureKey)).ToArray())
                    farm.buildings.Remove(building);
        aquarium = null; supply = null; harvest = null; blockedOutputPreserved = serviceCompleted = requestIndicatorReady = false;
    }

    private static IDictionary<string, string> Result(string state, string message) => new Dictionary<string, string>(StringComparer.Ordinal) {
        ["State"] = state, ["Message"] = message
    };
    private static Farm? GetHostHomestead() {
        // With no master player the id is empty, and only a farm whose owner key is empty would
        // match.
        string ownerId = Game1.MasterPlayer?.UniqueMultiplayerID.ToString() ?? "";
        return Game1.locations.OfType<Farm>()
            .FirstOrDefault(farm => string.Equals(farm.modData.GetValueOrDefault(HomesteadKey), "true", StringComparison.OrdinalIgnoreCase)
                && string.Equals(farm.modData.GetValueOrDefault(OwnerKey), ownerId, StringComparison.Ordinal));
    }
    private static Farm? GetParentFarm(Building building) => Game1.locations.OfType<Farm>()
        .FirstOrDefault(farm => farm.buildings.Contains(building));
}
