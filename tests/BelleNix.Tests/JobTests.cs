/*
 * Drives the BelleNix mod end to end through SCore, which loads it from its manifest and raises
 * its events, so each test plays one job the way a running host would. Every test starts from
 * NewSave, because Game1 and the loaded mod are shared by the whole process. Each test then raises
 * the host events in turn and reads the results back from the farm's buildings, the tanks' modData
 * keys and the pixels drawn. Tank interactions take two steps. A button press only queues the
 * action, and an UpdateTicked tick must follow for the tank's lock to arrive and the action to
 * apply.
 */
using System.Reflection;
using HarmonyLib;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Locations;
using StardewValley.Objects;
using xTile;
using Xunit;
using static BelleNix.Tests.Host;
using SObject = StardewValley.Object;

namespace BelleNix.Tests;

/// <summary>One test a job, through the mod as the host loads it and raises its events.</summary>
public sealed class JobTests {
    /// <summary>
    /// Key suffixes that Host.Get appends to the mod's modData prefix, in the order the expected
    /// arrays below use. Index 3 is LastGate, so ["698","3","3","2",…] reads fish 698, count 3,
    /// capacity 3 and last gate 2.
    /// </summary>
    private static readonly string[] PondKeys = ["Fish", "Count", "Capacity", "LastGate", "Days", "GoldenCracker", "Request", "RequestCount"];

    /// <summary>
    /// NewSave touches Host.Mod, so the manifest load and Entry have already run before these
    /// checks. Each of the eight event fields must carry a handler.
    /// </summary>
    [Fact]
    public void Load_CreatesTheModFromItsManifestRegistersItsHandlersAndPatches() {
        NewSave();
        Assert.IsType<ModEntry>(Host.Mod);
        ModEvents events = Host.Mod.Helper.Events;
        Assert.All(new Delegate?[] { events.Content.AssetRequested, events.GameLoop.SaveLoaded, events.GameLoop.DayStarted, events.GameLoop.UpdateTicked,
            events.GameLoop.ReturnedToTitle, events.Player.Warped, events.Input.ButtonPressed, events.Display.RenderedWorld }, Assert.NotNull);
        // Harmony.GetPatchInfo gives null for a method with no patches, so an unpatched method
        // fails with a NullReferenceException on .Owners rather than at Contains.
        foreach (MethodBase method in new[] { AccessTools.Method(typeof(Furniture), "canBeRemoved"),
                     AccessTools.Method(typeof(FishTankFurniture), "UpdateDecorAndFish"), AccessTools.Method(typeof(FishTankFurniture), "checkForAction") })
            Assert.Contains("garnovex.BelleNix", Harmony.GetPatchInfo(method)!.Owners);
        Assert.IsAssignableFrom<IBelleNixApi>(Host.Mod.GetApi());
    }

    /// <summary>
    /// Loading Data/Buildings again runs every mod's AssetRequested edits over the base data, so
    /// the dictionary checked here is the edited one.
    /// </summary>
    [Fact]
    public void Content_RetiresTheFishPondAndRegistersTheAquariumWithItsAssets() {
        NewSave();
        var data = Game1.content.Load<Dictionary<string, BuildingData>>("Data/Buildings");
        BuildingData pond = data["Fish Pond"], shed = data["Shed"], aquarium = data[AquariumManager.BuildingId];
        Assert.Equal("FALSE", pond.BuildCondition);
        Assert.Equal((new Point(11, 6), new Point(5, 5), "Robin", 5000, 2), (aquarium.Size, aquarium.HumanDoor, aquarium.Builder, aquarium.BuildCost, aquarium.BuildDays));
        // The aquarium must cost the same materials as the pond by id and amount, yet its first
        // material entry must not be found in the pond's list under xUnit's default equality.
        Assert.Equal(pond.BuildMaterials!.Select(item => (item.ItemId, item.Amount)), aquarium.BuildMaterials!.Select(item => (item.ItemId, item.Amount)));
        Assert.DoesNotContain(aquarium.BuildMaterials[0], pond.BuildMaterials);
        Assert.Equal(("Mods/garnovex.HomesteadFarmhands/OutdoorAquarium", "Mods/garnovex.HomesteadFarmhands/AquariumInterior", "StardewValley.Locations.DecoratableLocation"),
            (aquarium.Texture, aquarium.IndoorMap, aquarium.IndoorMapType));
        Assert.Equal(("true", "Storage"), (aquarium.CustomFields!["garnovex.HomesteadFarmhands/Aquarium"], aquarium.CustomFields["Shed/Kind"]));
        Assert.Equal(("Shed", new Point(7, 3), 1, 1), (shed.Name, shed.Size, shed.Skins.Count, shed.CustomFields!.Count));
        // The indoor map must resolve both with and without the Maps/ prefix, and each result must
        // have exactly the layers Back, Buildings and Front, in that order.
        foreach (string name in new[] { "Maps/" + aquarium.IndoorMap, aquarium.IndoorMap! })
            Assert.Equal(["Back", "Buildings", "Front"], Game1.content.Load<Map>(name).Layers.Select(layer => layer.Id));
        Texture2D texture = Game1.content.Load<Texture2D>(aquarium.Texture!);
        Assert.Equal((112, 112), (texture.Width, texture.Height));
    }

    /// <summary>
    /// Two ponds at tile x 10 and 20 (y 4, set by AddPond) become one building. The first pond
    /// carries every tracked field, including an output of 812 ×7, and the second carries only
    /// fish, count and capacity.
    /// </summary>
    [Fact]
    public void SaveLoaded_ConvertsThePondsIntoAnAquariumWhoseTanksCarryTheirState() {
        Farm farm = NewSave();
        FishPond first = farm.AddPond(10, "698", 3, 3, "(O)390", 1, ItemRegistry.Create("(O)812", 7));
        first.lastUnlockedPopulationGate.Value = 2;
        first.daysSinceSpawn.Value = 1;
        first.goldenAnimalCracker.Value = true;
        farm.AddPond(20, "800", 2, 4);
        Building? aquarium = null;
        Assert.Contains("Converted 2 outdoor fish ponds on Farm into 1 compact Aquarium building.", CaptureLog(() => aquarium = LoadSave(farm)));
        // The aquarium is the only building left and takes the first pond's tile, (10, 4).
        Assert.Equal((aquarium, 10, 4), (Assert.Single(farm.buildings), aquarium!.tileX.Value, aquarium.tileY.Value));
        IReadOnlyList<SObject> tanks = Api.GetTanks(aquarium);
        Assert.Equal(["698", "3", "3", "2", "1", "true", "(O)390", "1"], PondKeys.Select(tanks[0].Get));
        Assert.Equal(("(O)812", 7, true), (tanks[0].heldObject.Value!.QualifiedItemId, tanks[0].heldObject.Value.Stack, tanks[0].readyForHarvest.Value));
        Assert.Equal(["800", "2", "4"], PondKeys.Take(3).Select(tanks[1].Get));
        // Eight tanks exist even for two ponds, laid out in two rows at y 3 and y 8, five tiles
        // apart from x 2 to x 17. The ponds fill them in order, first pond into tanks[0].
        Assert.Equal([(2, 3), (7, 3), (12, 3), (17, 3), (2, 8), (7, 8), (12, 8), (17, 8)], tanks.Select(tank => ((int)tank.TileLocation.X, (int)tank.TileLocation.Y)));
        Assert.All(tanks.Cast<FishTankFurniture>(), tank => Assert.False(tank.AllowLocalRemoval));
        DecoratableLocation interior = Assert.IsType<DecoratableLocation>(aquarium.GetIndoors());
        // Both applied wallpapers must be 106 and both floors 65. Concat puts the wallpaper values
        // first.
        Assert.Equal(["106", "106", "65", "65"], interior.appliedWallpaper.Values.Concat(interior.appliedFloor.Values));
    }

    /// <summary>
    /// The cracker press is left pending with no tick, so DayStarted must cancel it, and after the
    /// next tick GoldenCracker is still false. The pond day grows the count from 1 to 2, resets
    /// gate and days to 0, and sets a request of 3 × (O)388 and an output of (O)812. The pond added
    /// at x 30 becomes a second Aquarium.
    /// </summary>
    [Fact]
    public void DayStarted_CancelsInteractionsMigratesNewPondsAndRunsAPondDayInEachTank() {
        SObject tank = EnterTank("145", 1, 2);
        Press(tank, ItemRegistry.Create("(O)GoldenAnimalCracker"));
        Game1.getFarm().AddPond(30, "800", 1, 4);
        SCore.Raise(events => events.GameLoop.DayStarted, EventArgs.Empty);
        Tick();
        Assert.Equal(["145", "2", "2", "0", "0", "false", "(O)388", "3"], PondKeys.Select(tank.Get));
        Assert.Equal("(O)812", tank.heldObject.Value?.QualifiedItemId);
        Assert.Equal(2, Game1.getFarm().buildings.Count(Api.IsAquarium));
    }

    /// <summary>
    /// Removing the eighth tank and raising Warped for farmer 2, who is not the local player, must
    /// still restore eight tanks. The tankFish rebuild is checked only after the local player
    /// becomes farmer 2 and warps in.
    /// </summary>
    [Fact]
    public void Warped_EnsuresInteriorsAndRebuildsTheLocalPlayersVisibleFish() {
        FishTankFurniture tank = (FishTankFurniture)EnterTank("698", 3, 3);
        GameLocation interior = Game1.currentLocation!;
        interior.furniture.RemoveAt(7);
        SCore.Raise(events => events.Player.Warped, new WarpedEventArgs(new Farmer { UniqueMultiplayerID = 2 }, interior));
        Assert.Equal(8, interior.furniture.OfType<FishTankFurniture>().Count());
        // The tank is read back from index 0 of the interior after the restore. Its cleared fish
        // list must come back with one fish per occupant, here 3.
        tank = (FishTankFurniture)interior.furniture[0];
        tank.tankFish.Clear();
        Game1.player = new Farmer { UniqueMultiplayerID = 2 };
        SCore.Warp(interior);
        Assert.Equal(3, tank.tankFish.Count);
    }

    /// <summary>
    /// Press returns true (suppressed) but leaves Fish unset. Only the tick that delivers the
    /// tank's mutex lock stocks 145 with count 1 and capacity 2, empties the held slot and releases
    /// the lock.
    /// </summary>
    [Fact]
    public void ActionButton_StocksTheHeldFishOnceTheTanksLockArrives() {
        FishTankFurniture tank = (FishTankFurniture)EnterTank();
        Assert.True(Press(tank, ItemRegistry.Create("(O)145")));
        Assert.Null(tank.Get("Fish"));
        Tick();
        Assert.Equal(["145", "1", "2"], PondKeys.Take(3).Select(tank.Get));
        Assert.Null(Game1.player.Items[0]);
        Assert.False(tank.mutex.IsLocked());
    }

    /// <summary>
    /// The plain Furniture 1226 is the control case, so the canBeRemoved patch must refuse only the
    /// tank.
    /// </summary>
    [Fact]
    public void Patches_KeepTanksInPlaceShowTheirFishAndRouteTheGamesInteraction() {
        FishTankFurniture tank = (FishTankFurniture)EnterTank("698", 3, 3);
        Assert.False(tank.canBeRemoved(Game1.player));
        Assert.True(new Furniture("1226", Vector2.Zero).canBeRemoved(Game1.player));
        tank.tankFish.Clear();
        tank.UpdateDecorAndFish();
        Assert.Equal(3, tank.tankFish.Count);
        Game1.player.Items[0] = ItemRegistry.Create("(O)GoldenAnimalCracker");
        // With justCheckingForActivity, the patched checkForAction reports activity but must not
        // act, so after the tick the cracker is still not applied. The plain call that follows
        // applies it.
        Assert.True(tank.checkForAction(Game1.player, justCheckingForActivity: true));
        Tick();
        Assert.Equal("false", tank.Get("GoldenCracker"));
        Assert.True(tank.checkForAction(Game1.player));
        Tick();
        Assert.Equal("true", tank.Get("GoldenCracker"));
    }

    /// <summary>
    /// The 1408×768 viewport is 22×12 tiles of 64 pixels at origin 0,0, so screen pixels equal
    /// world pixels. Inside, the first tank's pending request draws a panel that includes
    /// DarkOrange. The same-sized area 320 pixels (five tiles) to the right, over the second tank,
    /// which has no request, stays empty.
    /// </summary>
    [Fact]
    public void RenderedWorld_DrawsBubblesOverTheAquariumAndAPanelOverEachPendingRequest() {
        EnterTank("698", 3, 3, "(O)390", 1);
        Game1.viewport = new Rectangle(0, 0, 1408, 768);
        Color[] inside = Render();
        Assert.Contains(Pixels(inside, new(186, 10, 76, 36)), pixel => pixel == Color.DarkOrange);
        Assert.All(Pixels(inside, new(506, 0, 76, 50)), pixel => Assert.Equal(Color.Transparent, pixel));
        SCore.Warp(Game1.getFarm());
        Color[] outside = Render();
        // Outside, every drawn pixel must fall in this 448-pixel square starting at x 640, the
        // aquarium's tile x of 10 × 64. The equal counts show that nothing is drawn elsewhere.
        Rectangle aquarium = new(640, 192, 448, 448);
        Assert.Contains(Pixels(outside, aquarium), pixel => pixel != Color.Transparent);
        Assert.Equal(outside.Count(pixel => pixel != Color.Transparent), Pixels(outside, aquarium).Count(pixel => pixel != Color.Transparent));
    }

    [Fact]
    public void ReturnedToTitle_CancelsThePendingInteraction() {
        // After ReturnedToTitle, two ticks must still not stock the fish. The same fish then
        // stocks on a fresh Interact, so the cancel also left the tank open to new requests.
        SObject tank = EnterTank();
        Press(tank, ItemRegistry.Create("(O)145"));
        SCore.Raise(events => events.GameLoop.ReturnedToTitle, EventArgs.Empty);
        Tick(2);
        Assert.Null(tank.Get("Fish"));
        Interact(tank, Game1.player.Items[0]);
        Assert.Equal("145", tank.Get("Fish"));
    }

    /// <summary>
    /// The homestead's OwnerId of 1 matches the host Farmer that NewSave creates. Preflight, Setup
    /// and Update must report READY, RUNNING and READY. Setup leaves exactly one building on the
    /// homestead, and Cleanup removes it.
    /// </summary>
    [Fact]
    public void ValidationSuite_PassesOnTheHostsHomesteadAndCleansUp() {
        NewSave();
        Farm homestead = new(null, "Homestead") { modData = { ["dortatro.QuantumFarm/IsHomestead"] = "true", ["dortatro.QuantumFarm/OwnerId"] = "1" } };
        Game1.locations.Add(homestead);
        SCore.Raise(events => events.GameLoop.SaveLoaded, EventArgs.Empty);
        string suite = Assert.Single(Api.GetTestSuiteIds());
        Assert.Equal(["world"], Api.GetTestDependencies(suite));
        Assert.Equal(["READY", "RUNNING", "READY"], new[] { Api.Preflight(suite), Api.Setup(suite), Api.Update(suite) }.Select(result => result["State"]));
        IDictionary<string, string> verify = Api.Verify(suite);
        Assert.True(verify["State"] == "PASSED", verify["Message"]);
        Assert.Single(homestead.buildings);
        Api.Cleanup(suite);
        Assert.Empty(homestead.buildings);
    }

    /// <summary>
    /// Draws one RenderedWorld pass into an off-screen target cleared to Transparent, so any other
    /// colour in the result came from a mod. The target is unset before GetData reads it back.
    /// </summary>
    private static Color[] Render() {
        GraphicsDevice device = Game1.graphics.GraphicsDevice;
        using RenderTarget2D target = new(device, Game1.viewport.Width, Game1.viewport.Height);
        using SpriteBatch batch = new(device);
        device.SetRenderTarget(target);
        device.Clear(Color.Transparent);
        batch.Begin();
        SCore.Raise(events => events.Display.RenderedWorld, new RenderedWorldEventArgs(batch));
        batch.End();
        device.SetRenderTarget(null);
        Color[] pixels = new Color[target.Width * target.Height];
        target.GetData(pixels);
        return pixels;
    }

    /// <summary>
    /// Yields the area's pixels row by row from a row-major frame; for example, (186, 10) is index
    /// 10 × 1408 + 186 = 14266. The area must lie inside the viewport, or the index wraps into the
    /// next row or runs past the frame.
    /// </summary>
    private static IEnumerable<Color> Pixels(Color[] frame, Rectangle area) =>
        Enumerable.Range(area.Top, area.Height).SelectMany(y => Enumerable.Range(area.Left, area.Width).Select(x => frame[y * Game1.viewport.Width + x]));
}
