/*
 * Checks the rules under the BelleNix jobs one at a time. These cover the content edit when base
 * data lacks an entry, how ponds are grouped and interiors repaired or upgraded, and how
 * servicing, stocking, requests, crackers and the fishing rod change a tank's stored state. They
 * also cover which button presses the mod claims and when pending interactions are dropped. Most
 * tests build a fresh save through Host with one pond turned into an Aquarium, then call the mod's
 * API or press and tick as a player would. The last two call DeferredRequestScope and
 * InventoryReplication directly. Tank state is read through the keys Host.Get looks up, so
 * expected values are strings, with null for an absent key.
 */
using DalroVel.Multiplayer;
using Microsoft.Xna.Framework;
using Netcode;
using StardewModdingAPI;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.Locations;
using StardewValley.Menus;
using StardewValley.Objects;
using Xunit;
using static BelleNix.Tests.Host;
using SObject = StardewValley.Object;

namespace BelleNix.Tests;

/// <summary>The rules, branches and error paths that the jobs rest on.</summary>
public sealed class RuleTests {
    /// <summary>
    /// Swaps the base Data/Buildings loader for one that drops a single entry, and restores it in
    /// finally because Game1.content is shared by every test. Without the Fish Pond, the aquarium
    /// is still added with Robin, cost 5000, 2 days and no materials. Without the Shed, it is not
    /// added at all. Each case logs the error line checked below.
    /// </summary>
    [Theory]
    [InlineData("Fish Pond", "no Fish Pond entry", true)]
    [InlineData("Shed", "no Shed entry", false)]
    public void Content_WithoutABaseEntry_LogsAnErrorAndRegistersOnlyFromTheShed(string missing, string error, bool registered) {
        NewSave();
        Func<object> baseBuildings = Game1.content.BaseAssets["Data/Buildings"];
        // Calls the saved loader on each Load and removes the entry from what it returns.
        Game1.content.BaseAssets["Data/Buildings"] = () => {
            var data = (Dictionary<string, BuildingData>)baseBuildings();
            data.Remove(missing);
            return data;
        };
        try {
            Dictionary<string, BuildingData> data = [];
            Assert.Contains("ERROR Data/Buildings has " + error, CaptureLog(() => data = Game1.content.Load<Dictionary<string, BuildingData>>("Data/Buildings")));
            Assert.Equal(registered, data.TryGetValue(AquariumManager.BuildingId, out BuildingData? aquarium));
            if (registered) Assert.Equal(("Robin", 5000, 2, 0), (aquarium!.Builder, aquarium.BuildCost, aquarium.BuildDays, aquarium.BuildMaterials!.Count));
        } finally {
            Game1.content.BaseAssets["Data/Buildings"] = baseBuildings;
        }
    }

    /// <summary>
    /// Ten ponds at x 0, 6, … 54 with counts 1 to 10 make two buildings. The first sits at the
    /// first pond's x of 0, the second at the ninth pond's x of 48 (8 × 6). The second building's
    /// tanks hold ponds 9 and 10 (counts 9 and 10), and its third tank is empty.
    /// </summary>
    [Fact]
    public void Migration_GroupsEightPondsABuilding() {
        Farm farm = NewSave();
        for (int pond = 0; pond < 10; pond++) farm.AddPond(pond * 6, "698", pond + 1, 10);
        Assert.Contains("Converted 10 outdoor fish ponds on Farm into 2 compact Aquarium buildings.", CaptureLog(() => LoadSave(farm)));
        Assert.Equal([0, 48], farm.buildings.Select(aquarium => aquarium.tileX.Value));
        Assert.Equal(["9", "10", null], Api.GetTanks(farm.buildings[1]).Take(3).Select(tank => tank.Get("Count")));
    }

    /// <summary>
    /// Moving the first tank off its slot to (3, 3) makes EnsureInterior replace it. The list again
    /// has eight tanks with one at (2, 3), the moved object is gone, and its fish, count and 2-item
    /// output carry over to the new one.
    /// </summary>
    [Fact]
    public void EnsureInterior_RebuildsMisplacedTanksWithTheirState() {
        SObject moved = EnterTank("698", 3, 3, output: ItemRegistry.Create("(O)812", 2));
        Building aquarium = Game1.currentLocation!.ParentBuilding!;
        moved.TileLocation = new Vector2(3, 3);
        Api.EnsureInterior(aquarium);
        IReadOnlyList<SObject> tanks = Api.GetTanks(aquarium);
        Assert.Equal((8, new Vector2(2, 3)), (tanks.Count, tanks[0].TileLocation));
        Assert.DoesNotContain(moved, tanks);
        Assert.Equal(("698", "3", 2), (tanks[0].Get("Fish"), tanks[0].Get("Count"), tanks[0].heldObject.Value!.Stack));
    }

    /// <summary>
    /// With all furniture removed, a legacy big-craftable tank left in interior.Objects is taken
    /// out. Its fish, count and held 812 ×3 end up in the first rebuilt tank.
    /// </summary>
    [Fact]
    public void EnsureInterior_MovesLegacyTankObjectsIntoFurnitureTanks() {
        EnterTank();
        GameLocation interior = Game1.currentLocation!;
        interior.furniture.Clear();
        SObject legacy = ItemRegistry.Create<SObject>("(BC)" + AquariumManager.LegacyTankItemId);
        legacy.modData["garnovex.HomesteadFarmhands/Aquarium/Fish"] = "800";
        legacy.modData["garnovex.HomesteadFarmhands/Aquarium/Count"] = "2";
        legacy.heldObject.Value = ItemRegistry.Create<SObject>("(O)812", 3);
        interior.Objects[new Vector2(5, 5)] = legacy;
        Api.EnsureInterior(interior.ParentBuilding!);
        Assert.Empty(interior.Objects);
        SObject tank = Api.GetTanks(interior.ParentBuilding!)[0];
        Assert.Equal(("800", "2", 3), (tank.Get("Fish"), tank.Get("Count"), tank.heldObject.Value!.Stack));

        // Beside the eight tanks already in place, a legacy tank's state goes into the first empty one.
        SObject second = ItemRegistry.Create<SObject>("(BC)" + AquariumManager.LegacyTankItemId);
        second.modData["garnovex.HomesteadFarmhands/Aquarium/Fish"] = "698";
        interior.Objects[new Vector2(5, 5)] = second;
        Api.EnsureInterior(interior.ParentBuilding!);
        Assert.Empty(interior.Objects);
        Assert.Equal(["800", "698", null], Api.GetTanks(interior.ParentBuilding!).Take(3).Select(furniture => furniture.Get("Fish")));
    }

    /// <summary>
    /// After EnsureAllInteriors, a wallpaper set to 12 stays, so decor is applied only once. With
    /// the DecorV4 marker removed and DecorV3 set, EnsureInterior runs the upgrade. The values set
    /// here as old defaults, 83 on WallWest and 0 on FloorWest, become 106 and 65, while 12 and 7
    /// stay.
    /// </summary>
    [Fact]
    public void Decor_AppliesOnce_AndOnADecorV3BuildingReplacesOnlyTheOldDefaults() {
        EnterTank();
        DecoratableLocation interior = (DecoratableLocation)Game1.currentLocation!;
        Building aquarium = interior.ParentBuilding!;
        interior.SetWallpaper("12", "WallEast");
        Api.EnsureAllInteriors();
        Assert.Equal("12", interior.appliedWallpaper["WallEast"]);
        aquarium.modData.Remove("garnovex.HomesteadFarmhands/Aquarium/DecorV4");
        aquarium.modData["garnovex.HomesteadFarmhands/Aquarium/DecorV3"] = "true";
        interior.SetWallpaper("83", "WallWest");
        interior.SetFloor("0", "FloorWest");
        interior.SetFloor("7", "FloorEast");
        Api.EnsureInterior(aquarium);
        Assert.Equal(["106", "12", "65", "7"], new[] { interior.appliedWallpaper["WallWest"], interior.appliedWallpaper["WallEast"],
            interior.appliedFloor["FloorWest"], interior.appliedFloor["FloorEast"] });
    }

    /// <summary>
    /// Tank 1 is locked by farmer 2: the player is switched to id 2, the lock requested and updated
    /// on the farm, and the host restored. The harvest chest is filled to capacity with 999-stacks,
    /// so no output fits, giving HarvestBlocked 2 and SupplyBlocked 1. Tank 0's request of 5 takes
    /// both stones from supply, leaving 3.
    /// </summary>
    [Fact]
    public void Service_KeepsOutputsThatDontFitWhole_FillsRequestsInPart_AndCountsLockedTanks() {
        Farm farm = NewSave();
        farm.AddPond(10, "698", 3, 3, "(O)390", 5, ItemRegistry.Create("(O)812", 7));
        farm.AddPond(20, "800", 2, 4, output: ItemRegistry.Create("(O)812"));
        IReadOnlyList<SObject> tanks = Api.GetTanks(LoadSave(farm));
        Game1.player = new Farmer { UniqueMultiplayerID = 2 };
        ((FishTankFurniture)tanks[1]).mutex.RequestLock();
        ((FishTankFurniture)tanks[1]).mutex.Update(farm);
        Game1.player = Game1.MasterPlayer!;
        Chest supply = new(true, "130"), harvest = new(true, "130");
        supply.Items.Add(ItemRegistry.Create("(O)390", 2));
        for (int slot = 0; slot < harvest.GetActualCapacity(); slot++) harvest.Items.Add(ItemRegistry.Create("(O)388", 999));
        IDictionary<string, int> full = Api.Service(farm, supply, harvest);
        Assert.Equal((0, 0, 2, 1), (full["Outputs"], full["Requests"], full["HarvestBlocked"], full["SupplyBlocked"]));
        Assert.Equal((7, "3"), (tanks[0].heldObject.Value!.Stack, tanks[0].Get("RequestCount")));
        Assert.Empty(supply.Items);
        // One freed slot takes tank 0's whole output of 7. Tank 1 still holds its 1, and
        // HarvestBlocked falls to 1.
        harvest.Items.RemoveAt(0);
        IDictionary<string, int> freed = Api.Service(farm, supply, harvest);
        Assert.Equal((7, 1), (freed["Outputs"], freed["HarvestBlocked"]));
        Assert.Null(tanks[0].heldObject.Value);
        Assert.Equal(1, tanks[1].heldObject.Value!.Stack);
    }

    /// <summary>
    /// DescribeTanks lists index:name count/capacity for each tank, and with only the first tank
    /// stocked, AllTanksStocked is false. ConfigureFixtureTank throws for 390, which has no pond
    /// data. For 800 with 9 and 4, it stores count 8, capacity 8, last gate 4 and days 2, with the
    /// cracker set.
    /// </summary>
    [Fact]
    public void Api_DescribesAndConfiguresTanks_RefusingFishWithoutPondData() {
        EnterTank("698", 3, 3);
        Building aquarium = Game1.currentLocation!.ParentBuilding!;
        Assert.StartsWith("1:Sturgeon 3/3, 2:empty 0/0, 3:empty 0/0", Api.DescribeTanks(aquarium));
        Assert.False(Api.AllTanksStocked(aquarium));
        Assert.Throws<InvalidOperationException>(() => Api.ConfigureFixtureTank(Api.GetTanks(aquarium)[1], "390", 2, 0));
        foreach (SObject tank in Api.GetTanks(aquarium).Skip(1)) Api.ConfigureFixtureTank(tank, "800", 9, 4, goldenCracker: true);
        Assert.True(Api.AllTanksStocked(aquarium));
        Assert.Equal(["800", "8", "8", "4", "2", "true"], new[] { "Fish", "Count", "Capacity", "LastGate", "Days", "GoldenCracker" }.Select(Api.GetTanks(aquarium)[1].Get));
        Assert.Equal("garnovex.HomesteadFarmhands/Aquarium/RequestCount", Api.GetRequestCountKey());
    }

    /// <summary>
    /// With no Homestead, Preflight fails with the message below. Here the homestead flag is TRUE
    /// in capitals, yet Preflight moves on to the pond check, so the flag is read without regard to
    /// case. Verify before Setup fails because the aquarium is missing.
    /// </summary>
    [Fact]
    public void ValidationSuite_FailsWithoutAHomesteadOrWithPondsOrBeforeSetup() {
        NewSave();
        Assert.Equal(("FAILED", "The host must have an assigned Homestead for the Aquarium building fixture."),
            (Api.Preflight("aquarium")["State"], Api.Preflight("aquarium")["Message"]));
        Farm homestead = new(null, "Homestead") { modData = { ["dortatro.QuantumFarm/IsHomestead"] = "TRUE", ["dortatro.QuantumFarm/OwnerId"] = "1" } };
        Game1.locations.Add(homestead);
        homestead.AddPond(4);
        Assert.StartsWith("Remove existing Fish Ponds", Api.Preflight("aquarium")["Message"]);
        IDictionary<string, string> verify = Api.Verify("aquarium");
        Assert.Equal("FAILED", verify["State"]);
        Assert.StartsWith("migrated Aquarium is missing; Aquarium does not contain eight tanks", verify["Message"]);
    }

    /// <summary>
    /// Slots 1 to the last are filled with stones and a stone is held in slot 0, so the 812 ×7
    /// output has no slot and stays whole in the tank. Once slot 5 is emptied, all 7 go there, and
    /// the tank is no longer ready for harvest.
    /// </summary>
    [Fact]
    public void Output_IsTakenOnlyAsAWholeStack() {
        SObject tank = EnterTank("698", 3, 3, output: ItemRegistry.Create("(O)812", 7));
        for (int slot = 1; slot < Farmer.MaxItems; slot++) Game1.player.Items[slot] = ItemRegistry.Create("(O)390");
        Interact(tank, ItemRegistry.Create("(O)390"));
        Assert.Equal(7, tank.heldObject.Value!.Stack);
        Game1.player.Items[5] = null;
        Interact(tank, Game1.player.Items[0]);
        Assert.Equal((null, false, 7), (tank.heldObject.Value, tank.readyForHarvest.Value, Game1.player.Items[5]!.Stack));
    }

    /// <summary>
    /// An empty tank refuses the cracker with a HUD message. A stocked tank takes one from a stack
    /// of 2, and a second try is refused with the stack left at 1.
    /// </summary>
    [Fact]
    public void GoldenCracker_NeedsAStockedTankAndGoesInOnce() {
        Interact(EnterTank(), ItemRegistry.Create("(O)GoldenAnimalCracker"));
        Assert.Equal("Stock this tank before adding a Golden Animal Cracker.", Assert.Single(Game1.hudMessages));
        SObject tank = EnterTank("698", 3, 3);
        Item crackers = ItemRegistry.Create("(O)GoldenAnimalCracker", 2);
        Interact(tank, crackers);
        Assert.Equal(("true", 1), (tank.Get("GoldenCracker"), crackers.Stack));
        Interact(tank, crackers);
        Assert.Equal(("This tank already has a Golden Animal Cracker.", 1), (Assert.Single(Game1.hudMessages), crackers.Stack));
    }

    /// <summary>
    /// A request for 2 stones takes one per interaction from a stack of 2, so the first leaves
    /// RequestCount 1 and stack 1. The second completes it: Request is cleared, LastGate becomes 3,
    /// Capacity rises from 3 to 6, and the used-up stack leaves slot 0 empty.
    /// </summary>
    [Fact]
    public void RequestedItem_IsDeliveredOneAtATimeAndCompletesTheRequestAtZero() {
        SObject tank = EnterTank("698", 3, 3, "(O)390", 2);
        Item stones = ItemRegistry.Create("(O)390", 2);
        Interact(tank, stones);
        Assert.Equal(("(O)390", "1", 1), (tank.Get("Request"), tank.Get("RequestCount"), stones.Stack));
        Interact(tank, stones);
        Assert.Equal((null, "0", "3", "6"), (tank.Get("Request"), tank.Get("RequestCount"), tank.Get("LastGate"), tank.Get("Capacity")));
        Assert.Null(Game1.player.Items[0]);
    }

    /// <summary>
    /// Each refusal shows one HUD message and leaves the count at 3 and the offered item in slot 0.
    /// The three cases are a non-fish stone, a fish unlike the tank's 698, and 698 itself at 3 of
    /// 3.
    /// </summary>
    [Theory]
    [InlineData("(O)390", "That item can't live in an aquarium tank.")]
    [InlineData("(O)800", "This tank already contains a different kind of fish.")]
    [InlineData("(O)698", "This tank is at its current population limit.")]
    public void Stocking_RefusesWhatTheTankCantTake(string offered, string refusal) {
        SObject tank = EnterTank("698", 3, 3);
        Interact(tank, ItemRegistry.Create(offered));
        Assert.Equal((refusal, "3"), (Assert.Single(Game1.hudMessages), tank.Get("Count")));
        Assert.NotNull(Game1.player.Items[0]);
    }

    /// <summary>
    /// The rod is used with MouseLeft, the use-tool button. An empty tank gives the message. A tank
    /// with its last fish puts (O)698 into slot 1, beside the rod in slot 0, clears fish and
    /// request, and sets count, request count and capacity to 0.
    /// </summary>
    [Fact]
    public void FishingRod_CatchesAFishAndTheLastOneResetsTheTank() {
        Item rod = ItemRegistry.Create("(T)FishingRod");
        Press(EnterTank(), rod, SButton.MouseLeft);
        Tick();
        Assert.Equal("This aquarium tank has no fish to catch.", Assert.Single(Game1.hudMessages));
        SObject tank = EnterTank("698", 1, 3, "(O)390", 1);
        Press(tank, rod, SButton.MouseLeft);
        Tick();
        Assert.Equal("(O)698", Game1.player.Items[1]?.QualifiedItemId);
        Assert.Equal([null, "0", null, "0", "0"], new[] { "Fish", "Count", "Request", "RequestCount", "Capacity" }.Select(tank.Get));
    }

    /// <summary>
    /// Empty hands open a DialogueBox giving the fish name, count/capacity and the pending request.
    /// </summary>
    [Fact]
    public void EmptyHands_ShowTheTanksStatus() {
        Interact(EnterTank("698", 3, 3, "(O)390", 1), null);
        Assert.Equal("Sturgeon: 3/3 fish. Request: 1 × Stone.", Assert.IsType<DialogueBox>(Game1.activeClickableMenu).Dialogue);
    }

    /// <summary>
    /// None of these presses is suppressed: an open menu, a world not ready, the use-tool button
    /// with a fish, and an action on tile (5, 10), where no tank stands, with the player still at
    /// the tank. Aiming two tiles above the tank is claimed as its glass, and the tick then stocks
    /// the fish.
    /// </summary>
    [Fact]
    public void ButtonPress_IsLeftToTheGameUnlessATankOrItsGlassHandlesIt() {
        SObject tank = EnterTank();
        Item fish = ItemRegistry.Create("(O)145");
        Game1.activeClickableMenu = new DialogueBox("open");
        Assert.False(Press(tank, fish));
        Game1.activeClickableMenu = null;
        Context.IsWorldReady = false;
        Assert.False(Press(tank, fish));
        Context.IsWorldReady = true;
        Assert.False(Press(tank, fish, SButton.MouseLeft));
        Assert.False(SCore.PressButton(SButton.MouseRight, new Vector2(5, 10)));
        Assert.True(SCore.PressButton(SButton.MouseRight, tank.TileLocation - new Vector2(0, 2)));
        Tick();
        Assert.Equal("145", tank.Get("Fish"));
    }

    /// <summary>
    /// Each case changes one thing after the press: a move of 65 pixels, just over one 64-pixel
    /// tile; a new day; or tank modData still replicating. In the last case the lock stays held
    /// through 299 ticks and then the data settles. Since Fish stays null, the 300th tick drops the
    /// request rather than stocking it.
    /// </summary>
    [Theory]
    [InlineData("moved")]
    [InlineData("day changed")]
    [InlineData("timed out")]
    public void StaleInteraction_IsDroppedWithItsLockReleased(string change) {
        FishTankFurniture tank = (FishTankFurniture)EnterTank();
        Press(tank, ItemRegistry.Create("(O)145"));
        if (change == "moved") Game1.player.Position += new Vector2(65, 0);
        if (change == "day changed") Game1.stats.DaysPlayed++;
        if (change == "timed out") {
            tank.modData.NeedsTick = true;
            Tick(299);
            Assert.True(tank.mutex.IsLockHeld());
            tank.modData.NeedsTick = false;
        }
        Tick();
        Assert.Equal((null, false), (tank.Get("Fish"), tank.mutex.IsLocked()));
        Assert.NotNull(Game1.player.Items[0]);
    }

    /// <summary>
    /// Only one ticket may be open, so TryBegin fails while first is open. Invalidate makes first
    /// stale and frees the scope, and Complete on the stale first neither ends second nor lets a
    /// new ticket begin.
    /// </summary>
    [Fact]
    public void RequestScope_RefusesWhileBusy_AndAStaleTicketReleasesNothing() {
        DeferredRequestScope scope = new();
        Assert.True(scope.TryBegin(out long first));
        Assert.False(scope.TryBegin(out _));
        scope.Invalidate();
        Assert.False(scope.IsCurrent(first));
        Assert.True(scope.TryBegin(out long second));
        scope.Complete(first);
        Assert.True(scope.IsCurrent(second));
        Assert.False(scope.TryBegin(out _));
    }

    /// <summary>
    /// A NetBool with a child still ticking is unsettled. While the team's globalInventories and
    /// useSeparateWallets are pending, neither special chest is settled; once those are done, the
    /// bin's own pending separateWalletItems keeps only the bin unsettled. An inventory is
    /// unsettled while any item's NetFields tick, and a null slot does not block it.
    /// </summary>
    [Fact]
    public void Replication_WaitsForFieldsChestsAndItemsStillArriving() {
        NewSave();
        Assert.False(InventoryReplication.IsSettled(new NetBool { ChildNeedsTick = true }));
        FarmerTeam team = Game1.player.team;
        Chest junimo = new(true, "130") { specialChestType = { Value = Chest.SpecialChestTypes.JunimoChest } };
        Chest bin = new(true, "130") { specialChestType = { Value = Chest.SpecialChestTypes.MiniShippingBin } };
        team.globalInventories.NeedsTick = true;
        team.useSeparateWallets.NeedsTick = true;
        Assert.Equal((false, false), (InventoryReplication.IsSettled(junimo), InventoryReplication.IsSettled(bin)));
        team.globalInventories.NeedsTick = false;
        team.useSeparateWallets.NeedsTick = false;
        bin.separateWalletItems.NeedsTick = true;
        Assert.Equal((true, false), (InventoryReplication.IsSettled(junimo), InventoryReplication.IsSettled(bin)));
        Inventory items = [ItemRegistry.Create("(O)390"), null];
        items[0]!.NetFields.NeedsTick = true;
        Assert.False(InventoryReplication.IsSettled(items));
        items[0]!.NetFields.NeedsTick = false;
        Assert.True(InventoryReplication.IsSettled(items));
    }
}
