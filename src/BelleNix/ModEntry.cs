/*
 * Mod entry point that connects SMAPI events to one AquariumManager: asset edits, save-load setup,
 * daily migration and simulation, warp refreshes, per-tick interaction updates, input handling and
 * world drawing. It also applies the tank furniture patches. GetApi exposes BelleNixApi, which
 * forwards to the manager and to a validation suite with one suite id.
 */
using HarmonyLib;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Objects;
using StardewValley.Tools;

namespace BelleNix;

/// <summary>Shared Aquarium API for future validation and companion mods.</summary>
public sealed class BelleNixApi : IBelleNixApi {
    private readonly AquariumManager manager;
    private readonly AquariumValidationSuite validation;
    /// <summary>
    /// Each API object builds its own validation suite. GetApi returns a new object on every call,
    /// so callers don't share fixture state.
    /// </summary>
    internal BelleNixApi(AquariumManager manager) { this.manager = manager; validation = new(manager); }
    public bool IsAquarium(StardewValley.Buildings.Building building) => AquariumManager.IsAquarium(building);
    public void EnsureInterior(StardewValley.Buildings.Building aquarium) => manager.EnsureInterior(aquarium);
    public void EnsureAllInteriors() => manager.EnsureAllInteriors();
    public void MigrateOutdoorPonds() => manager.MigrateOutdoorPonds();
    public IReadOnlyList<StardewValley.Object> GetTanks(StardewValley.Buildings.Building aquarium) => AquariumManager.GetTanks(aquarium);
    public void ConfigureFixtureTank(StardewValley.Object tank, string fishId, int population, int lastUnlockedGate, bool goldenCracker = false) =>
        AquariumManager.ConfigureFixtureTank(tank, fishId, population, lastUnlockedGate, goldenCracker);
    public string DescribeTanks(StardewValley.Buildings.Building aquarium) => AquariumManager.DescribeTanks(aquarium);
    public bool AllTanksStocked(StardewValley.Buildings.Building aquarium) => AquariumManager.AllTanksStocked(aquarium);
    public string GetRequestCountKey() => AquariumManager.RequestCountKey;
    public IDictionary<string, int> Service(Farm farm, Chest supply, Chest harvest) => manager.Service(farm, supply, harvest);
    /// <summary>
    /// There is only one suite, "aquarium", and it depends on "world"; the suiteId arguments are
    /// ignored.
    /// </summary>
    public IReadOnlyList<string> GetTestSuiteIds() => ["aquarium"];
    public IReadOnlyList<string> GetTestDependencies(string suiteId) => ["world"];
    public IDictionary<string, string> Preflight(string suiteId) => validation.Preflight();
    public IDictionary<string, string> Setup(string suiteId) => validation.Setup();
    public IDictionary<string, string> Update(string suiteId) => validation.Update();
    public IDictionary<string, string> Verify(string suiteId) => validation.Verify();
    public void Cleanup(string suiteId) => validation.Cleanup();
}

public sealed class ModEntry : Mod {
    /// <summary>
    /// This is assigned in Entry. GetApi and the handlers rely on that through the null-forgiving
    /// operator.
    /// </summary>
    private AquariumManager? manager;
    public override void Entry(IModHelper helper) {
        manager = new AquariumManager(Monitor);
        var content = new AquariumContentManager(Monitor);
        helper.Events.Content.AssetRequested += (_, e) => content.OnAssetRequested(e);
        helper.Events.GameLoop.SaveLoaded += (_, _) => InitializeSave();
        helper.Events.GameLoop.DayStarted += (_, _) => {
            // Pending interactions are cancelled first, and ponds are migrated before SimulateDay,
            // so tanks created from ponds take part in that day's simulation.
            AquariumManager.CancelPendingInteractions();
            manager.MigrateOutdoorPonds();
            manager.SimulateDay();
        };
        helper.Events.Player.Warped += (_, e) => {
            // Interiors are ensured on every warp, before the local-player check.
            manager.EnsureAllInteriors();
            if (e.IsLocalPlayer) {
                AquariumManager.CancelPendingInteractions();
                manager.RefreshVisibleFish(e.NewLocation);
            }
        };
        helper.Events.GameLoop.UpdateTicked += (_, _) => AquariumManager.UpdatePendingInteractions();
        // reset also drops state that the in-session cancels keep; it's used here and on
        // save load.
        helper.Events.GameLoop.ReturnedToTitle += (_, _) => AquariumManager.CancelPendingInteractions(reset: true);
        helper.Events.Input.ButtonPressed += OnButtonPressed;
        helper.Events.Display.RenderedWorld += (_, e) => {
            manager.DrawExteriorAnimations(e.SpriteBatch);
            manager.DrawTankRequestIndicators(e.SpriteBatch);
        };
        AquariumFurniturePatches.Apply(new Harmony(ModManifest.UniqueID));
    }

    /// <summary>
    /// SMAPI calls GetApi after Entry, so manager is set by then.
    /// </summary>
    public override object GetApi() => new BelleNixApi(manager!);

    private void InitializeSave() {
        // Migration runs before EnsureAllInteriors, so newly converted Aquariums get interiors.
        AquariumManager.CancelPendingInteractions(reset: true);
        manager!.MigrateOutdoorPonds();
        manager.EnsureAllInteriors();
    }

    private void OnButtonPressed(object? sender, ButtonPressedEventArgs e) {
        // Input is ignored without a loaded world or while a menu is open.
        if (!Context.IsWorldReady || Game1.activeClickableMenu is not null) return;
        if (!e.Button.IsActionButton() && !e.Button.IsUseToolButton()) return;
        // The use-tool button counts only when a fishing rod is held.
        if (e.Button.IsUseToolButton() && Game1.player.CurrentTool is not FishingRod) return;
        if (manager!.TryHandleAction(Game1.currentLocation, e.Cursor.GrabTile, Game1.player))
            Helper.Input.Suppress(e.Button);
    }
}

internal static class PublicMemberCloner {
    /// <summary>
    /// Copies public instance fields that aren't readonly, and public read-write non-indexer
    /// properties, from source into a new T. Reference values end up shared. Members are found from
    /// typeof(T), so members that exist only on a derived runtime type aren't copied.
    /// </summary>
    public static T ShallowClone<T>(T source) where T : new() {
        T copy = new();
        Type type = typeof(T);
        foreach (var field in type.GetFields(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            if (!field.IsInitOnly) field.SetValue(copy, field.GetValue(source));
        foreach (var property in type.GetProperties(System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public))
            if (property.CanRead && property.CanWrite && property.GetIndexParameters().Length == 0) property.SetValue(copy, property.GetValue(source));
        return copy;
    }
}
