using BelleNix;
using Microsoft.Xna.Framework;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using Xunit;
using SObject = StardewValley.Object;

// Game1, the graphics device and the loaded mod are process-wide.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace BelleNix.Tests;

/// <summary>The host's part, as the example plays it: the mod folder loaded once, a fresh save a test.</summary>
internal static class Host {
    private static Game1? game;
    private static Mod? mod;
    private static IBelleNixApi? api;

    /// <summary>The test output is a mod folder: BelleNix.dll, manifest.json and assets/.</summary>
    public static Mod Mod => mod ??= SCore.LoadMod(AppContext.BaseDirectory);
    /// <summary>Asked for once and kept, as SMAPI does for the mods that request it.</summary>
    public static IBelleNixApi Api => api ??= (IBelleNixApi)Mod.GetApi()!;

    /// <summary>A new save: the main farm, the host player on it, day 1; the mod told of a return to title first.</summary>
    public static Farm NewSave() {
        game ??= new Game1();
        _ = Mod;
        SCore.Raise(events => events.GameLoop.ReturnedToTitle, EventArgs.Empty);
        Game1.locations.Clear();
        Game1.hudMessages.Clear();
        Game1.activeClickableMenu = null;
        Game1.stats.DaysPlayed = 1;
        Farm farm = new(null, "Farm");
        Game1.locations.Add(farm);
        Game1.player = Game1.MasterPlayer = new Farmer { UniqueMultiplayerID = 1, currentLocation = farm };
        Game1.currentLocation = farm;
        Context.IsWorldReady = true;
        return farm;
    }

    public static FishPond AddPond(this GameLocation farm, int x, string? fish = null, int count = 0, int capacity = 0, string? request = null,
        int requestCount = 0, Item? output = null) {
        FishPond pond = new(new Vector2(x, 4));
        pond.fishType.Value = fish;
        pond.currentOccupants.Value = count;
        pond.maxOccupants.Value = capacity;
        pond.neededItem.Value = request is null ? null : ItemRegistry.Create(request);
        pond.neededItemCount.Value = requestCount;
        pond.output.Value = output;
        farm.buildings.Add(pond);
        return pond;
    }

    /// <summary>Raises SaveLoaded and returns the first Aquarium.</summary>
    public static Building LoadSave(Farm farm) {
        SCore.Raise(events => events.GameLoop.SaveLoaded, EventArgs.Empty);
        return farm.buildings.First(Api.IsAquarium);
    }

    /// <summary>Loads a save of one pond with the given state and warps into its Aquarium; returns the first tank.</summary>
    public static SObject EnterTank(string? fish = null, int count = 0, int capacity = 0, string? request = null, int requestCount = 0, Item? output = null) {
        Farm farm = NewSave();
        farm.AddPond(10, fish, count, capacity, request, requestCount, output);
        Building aquarium = LoadSave(farm);
        SCore.Warp(aquarium.GetIndoors()!);
        return Api.GetTanks(aquarium)[0];
    }

    public static string? Get(this SObject tank, string key) => tank.modData.GetValueOrDefault("garnovex.HomesteadFarmhands/Aquarium/" + key);

    /// <summary>Stands the player in front of the tank holding the item and presses the button; tells whether it was suppressed.</summary>
    public static bool Press(SObject tank, Item? held, SButton button = SButton.MouseRight) {
        Game1.player.Items[0] = held;
        Game1.player.Position = tank.TileLocation * 64;
        return SCore.PressButton(button, tank.TileLocation);
    }

    public static void Tick(int times = 1) {
        for (int tick = 0; tick < times; tick++) SCore.Raise(events => events.GameLoop.UpdateTicked, EventArgs.Empty);
    }

    /// <summary>Presses the action button on the tank holding the item and ticks once so its lock arrives.</summary>
    public static void Interact(SObject tank, Item? held) {
        Press(tank, held);
        Tick();
    }

    public static string CaptureLog(Action action) {
        StringWriter log = new();
        TextWriter console = Console.Out;
        Console.SetOut(log);
        try { action(); } finally { Console.SetOut(console); }
        return log.ToString();
    }
}
