/*
 * Declares the calls offered by the object that the mod hands to the host through GetApi, which
 * casts it to this interface. The calls cover checks and setup for Aquarium buildings, access to
 * their tank objects and a text description of them, and a Service pass over a farm that takes a
 * supply chest and a harvest chest and returns counts keyed by string. The rest are test suites
 * named by ID, whose calls return string maps.
 */
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;

namespace BelleNix;

/// <summary>The Aquarium API that companion mods request from SMAPI by this mod's UniqueID.</summary>
public interface IBelleNixApi {
    bool IsAquarium(Building building);
    void EnsureInterior(Building aquarium);
    void EnsureAllInteriors();
    void MigrateOutdoorPonds();
    IReadOnlyList<StardewValley.Object> GetTanks(Building aquarium);
    void ConfigureFixtureTank(StardewValley.Object tank, string fishId, int population, int lastUnlockedGate, bool goldenCracker = false);
    string DescribeTanks(Building aquarium);
    bool AllTanksStocked(Building aquarium);
    string GetRequestCountKey();
    IDictionary<string, int> Service(Farm farm, Chest supply, Chest harvest);
    IReadOnlyList<string> GetTestSuiteIds();
    IReadOnlyList<string> GetTestDependencies(string suiteId);
    IDictionary<string, string> Preflight(string suiteId);
    IDictionary<string, string> Setup(string suiteId);
    IDictionary<string, string> Update(string suiteId);
    IDictionary<string, string> Verify(string suiteId);
    void Cleanup(string suiteId);
}
