/*
 * Runs an aquarium building whose interior holds eight fish tank furnitures, each acting as a
 * small fish pond whose state lives in the tank's modData. EnsureInterior lays out and repairs the
 * tanks, carrying fish, requests and output across as PondSnapshot values. Daily simulation and
 * request completion load that state into a throwaway FishPond, let the game's pond logic run, and
 * write the result back through CopyFromEngine. Service moves tank output into a harvest chest and
 * fills requests from a supply chest. Player clicks go through HandleTank, which waits for the
 * tank's mutex before running HandleLockedTank once, tracked per screen.
 */
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Utilities;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Locations;
using StardewValley.Objects;
using StardewValley.Tools;
using DalroVel.Multiplayer;
using SObject = StardewValley.Object;

namespace BelleNix;

public sealed class AquariumManager
{
  public const string BuildingId = "garnovex.HomesteadFarmhands_Aquarium";
  public const string LegacyTankItemId = "garnovex.HomesteadFarmhands_AquariumTank";
  /// <summary>
  /// Every per-tank modData key below shares this prefix, so all pond state on a tank sits under
  /// one namespace.
  /// </summary>
  private const string Prefix = "garnovex.HomesteadFarmhands/Aquarium/";
  private const string TankKey = Prefix + "Tank";
  private const string FishKey = Prefix + "Fish";
  private const string CountKey = Prefix + "Count";
  private const string CapacityKey = Prefix + "Capacity";
  private const string GateKey = Prefix + "LastGate";
  private const string DaysKey = Prefix + "Days";
  private const string RequestKey = Prefix + "Request";
  public const string RequestCountKey = Prefix + "RequestCount";
  private const string CrackerKey = Prefix + "GoldenCracker";
  /// <summary>
  /// Two decor markers: the older one means earlier defaults were applied, the newer one means the
  /// current defaults were applied; ApplyDefaultDecor uses both to decide how much to overwrite.
  /// </summary>
  private const string PreviousDecorKey = Prefix + "DecorV3";
  private const string DecorKey = Prefix + "DecorV4";
  /// <summary>
  /// Eight tank tiles in two rows of four, five tiles apart. Their order is row-major, the same
  /// Y-then-X order that GetTanks and EnsureInterior sort by, so tank index i belongs at
  /// TankTiles[i].
  /// </summary>
  private static readonly Point[] TankTiles =
  [
    new(2, 3), new(7, 3), new(12, 3), new(17, 3),
    new(2, 8), new(7, 8), new(12, 8), new(17, 8)
  ];
  /// <summary>
  /// Cached furniture item ID from GetTankFurnitureId. It is static, so the first lookup is shared
  /// by every screen and instance.
  /// </summary>
  private static string? tankFurnitureId;
  private readonly IMonitor monitor;
  /// <summary>
  /// An interaction older than this many UpdatePendingInteractions calls is no longer current and
  /// gets abandoned.
  /// </summary>
  private const int InteractionTimeoutTicks = 300;

  public AquariumManager(IMonitor monitor)
  {
    this.monitor = monitor;
  }

  public static bool IsAquarium(Building building)
  {
    return string.Equals(building.buildingType.Value, BuildingId, StringComparison.Ordinal);
  }

  public void EnsureAllInteriors()
  {
    // Only the host changes buildings and furniture; farmhands and a world that isn't loaded are
    // skipped.
    if (!Context.IsMainPlayer || !Context.IsWorldReady)
      return;

    foreach (Building aquarium in Game1.locations.OfType<Farm>().SelectMany(farm => farm.buildings)
               .Where(IsAquarium))
      EnsureInterior(aquarium);
  }

  /// <summary>
  /// Rebuilds the drawn fish of every marked tank in the location from modData, then clears
  /// fishDirty so the tank doesn't treat the freshly built list as stale.
  /// </summary>
  public void RefreshVisibleFish(GameLocation location)
  {
    foreach (FishTankFurniture tank in location.furniture.OfType<FishTankFurniture>().Where(IsTank))
    {
      RebuildVisibleFish(tank);
      tank.fishDirty = false;
    }
  }

  /// <summary>
  /// Brings one aquarium to exactly eight marked tanks at TankTiles without losing pond state. It
  /// returns early, changing nothing, while any tank is locked or its replicated fields aren't
  /// settled, so it never overwrites state that another player is still changing.
  /// </summary>
  public void EnsureInterior(Building aquarium)
  {
    if (!Context.IsMainPlayer || !Context.IsWorldReady)
      return;

    GameLocation? existingInterior = aquarium.GetIndoors();
    if (existingInterior?.furniture.OfType<FishTankFurniture>().Any(tank => tank.mutex.IsLocked() || !IsTankStateSettled(tank)) == true)
      return;

    BuildingData? data = aquarium.GetData();
    if (data is not null)
    {
      // Resets the footprint from building data, so a building whose stored size differs from the
      // data is corrected.
      aquarium.tilesWide.Value = data.Size.X;
      aquarium.tilesHigh.Value = data.Size.Y;
    }

    if (aquarium.GetIndoors() == null)
      aquarium.load();

    GameLocation? interior = aquarium.GetIndoors();
    if (interior == null)
    {
      monitor.LogOnce($"Aquarium at {aquarium.tileX.Value},{aquarium.tileY.Value} has no interior.", LogLevel.Warn);
      return;
    }

    // Same settle check for tanks kept in Objects, which are removed and converted below.
    if (interior.Objects.Values.Any(tank => !IsTankStateSettled(tank)))
      return;

    // Tanks stored as placed objects are captured in row-major order before removal, so their fish
    // and output can be moved into furniture tanks.
    List<PondSnapshot> legacyTanks = interior.Objects.Pairs
      .Where(pair => IsTank(pair.Value))
      .OrderBy(pair => pair.Key.Y)
      .ThenBy(pair => pair.Key.X)
      .Select(pair => PondSnapshot.FromTank(pair.Value))
      .ToList();

    foreach (Vector2 position in interior.Objects.Pairs
               .Where(pair => IsTank(pair.Value))
               .Select(pair => pair.Key)
               .ToArray())
      interior.Objects.Remove(position);

    ApplyDefaultDecor(aquarium, interior);

    List<FishTankFurniture> furnitureTanks = interior.furniture.OfType<FishTankFurniture>()
      .Where(IsTank)
      .OrderBy(tank => tank.TileLocation.Y)
      .ThenBy(tank => tank.TileLocation.X)
      .ToList();
    // The layout counts as mismatched when there aren't eight tanks or when any tank, in sorted
    // order, has the wrong item ID or tile. Example: three furniture tanks and two legacy ones
    // give 3 ≠ 8, so all three are removed, eight new tanks are placed, and snapshots 0–4 (three
    // furniture, then two legacy) go to tanks 0–4.
    string furnitureId = GetTankFurnitureId();
    // Furniture snapshots come first and legacy ones after, so with a correct layout indexes 0–7
    // match the existing tanks and legacy state lands at index 8 onward.
    List<PondSnapshot> snapshots = furnitureTanks.Select(PondSnapshot.FromTank).Concat(legacyTanks).ToList();
    bool furnitureMismatch = furnitureTanks.Count != TankTiles.Length
      || furnitureTanks.Select((tank, index) => tank.ItemId != furnitureId
        || tank.TileLocation != TankTiles[index].ToVector2()).Any(mismatch => mismatch);
    if (furnitureMismatch)
    {
      foreach (FishTankFurniture tank in furnitureTanks)
        interior.furniture.Remove(tank);
      furnitureTanks.Clear();
    }

    // After a rebuild the list is empty and all eight tiles get a new tank; with a correct layout
    // it already holds eight, so nothing is added.
    foreach (Point tile in TankTiles.Skip(furnitureTanks.Count))
    {
      Vector2 position = tile.ToVector2();
      FishTankFurniture tank = new(furnitureId, position)
      {
        AllowLocalRemoval = false
      };
      // The marker key is what IsTank checks, keeping these tanks apart from ordinary fish tanks
      // the player places.
      tank.modData[TankKey] = "true";
      interior.furniture.Add(tank);
      // Runs the furniture's placement hook so the new tank is set up as if it had been placed in
      // the room.
      tank.actionOnPlayerEntryOrPlacement(interior, false);
      furnitureTanks.Add(tank);
    }

    // Re-sorts into row-major order and caps at eight, keeping indexes aligned with TankTiles and
    // the snapshot list.
    furnitureTanks = furnitureTanks.OrderBy(tank => tank.TileLocation.Y).ThenBy(tank => tank.TileLocation.X).Take(TankTiles.Length).ToList();
    for (int index = 0; index < furnitureTanks.Count; index++)
    {
      FishTankFurniture tank = furnitureTanks[index];
      tank.AllowLocalRemoval = false;
      // Snapshots are reapplied by index only after a rebuild.
      if (furnitureMismatch && index < snapshots.Count)
        snapshots[index].Apply(tank);
      else
        SyncVisibleFish(tank);
    }

    // Snapshots beyond the eight tiles (legacy tanks beside eight placed tanks, or extra tanks) go
    // into the tanks holding no fish or output, so their state isn't lost with the removed tanks.
    Queue<PondSnapshot> unplaced = new(snapshots.Skip(furnitureTanks.Count).Where(snapshot => snapshot.HoldsState));
    // The Where clause is checked lazily during the loop, so it stops handing out tanks once the
    // queue runs empty.
    foreach (FishTankFurniture tank in furnitureTanks.Where(tank => unplaced.Count > 0 && !PondSnapshot.FromTank(tank).HoldsState))
      unplaced.Dequeue().Apply(tank);
  }

  /// <summary>
  /// Applies default wallpaper and flooring once per building, marked by the newer decor key. A
  /// building that only has the older marker keeps areas the player redecorated: only areas whose
  /// current ID ShouldReplaceExisting accepts against the previous defaults are changed. A building
  /// with neither marker gets every area set.
  /// </summary>
  private static void ApplyDefaultDecor(Building aquarium, GameLocation interior)
  {
    if (aquarium.modData.ContainsKey(DecorKey) || interior is not DecoratableLocation decor)
      return;

    // Loads the room's wallpaper and floor areas so wallpaperIDs, floorIDs and the applied maps
    // are filled before they are read.
    decor.ReadWallpaperAndFloorTileData();
    if (aquarium.modData.ContainsKey(PreviousDecorKey))
    {
      // ToArray takes a copy of the matching areas before SetWallpaper changes the applied map
      // being filtered.
      foreach (string area in decor.wallpaperIDs.Where(area =>
                 decor.appliedWallpaper.TryGetValue(area, out string? id) && AquariumDecorDefaults.ShouldReplaceExisting(id, AquariumDecorDefaults.PreviousWallpaper)).ToArray())
        decor.SetWallpaper(AquariumDecorDefaults.Wallpaper, area);
      foreach (string area in decor.floorIDs.Where(area =>
                 decor.appliedFloor.TryGetValue(area, out string? id) && AquariumDecorDefaults.ShouldReplaceExisting(id, AquariumDecorDefaults.PreviousFlooring)).ToArray())
        decor.SetFloor(AquariumDecorDefaults.Flooring, area);
    }
    else
    {
      // A null area applies the choice to the whole room.
      decor.SetWallpaper(AquariumDecorDefaults.Wallpaper, null);
      decor.SetFloor(AquariumDecorDefaults.Flooring, null);
    }

    aquarium.modData[DecorKey] = "true";
  }

  /// <summary>
  /// Runs one day of pond logic for every stocked tank on every farm. EnsureAllInteriors runs first
  /// so each aquarium has its eight tanks, with migrated state, before any tank is simulated.
  /// </summary>
  public void SimulateDay()
  {
    if (!Context.IsWorldReady || !Context.IsMainPlayer)
      return;

    EnsureAllInteriors();
    foreach (Building aquarium in Game1.locations.OfType<Farm>().SelectMany(farm => farm.buildings).Where(IsAquarium))
    {
      GameLocation? interior = aquarium.GetIndoors();
      if (interior == null)
        continue;
      foreach (SObject tank in GetTanks(aquarium))
        SimulateTank(tank, interior);
    }
  }

  /// <summary>
  /// Services every aquarium on one farm for the given chests and returns counts under four fixed
  /// keys. A tank that is locked or unsettled counts once in each blocked total and is skipped
  /// entirely. Otherwise output moves to harvest only when all of it fits, and a pending request is
  /// filled from supply. When the host check fails, it returns zero work and one in each blocked
  /// count.
  /// </summary>
  public IDictionary<string, int> Service(Farm farm, Chest supply, Chest harvest)
  {
    int outputs = 0, requests = 0, blocked = 0, supplyBlocked = 0;
    if (!Context.IsWorldReady || !Context.IsMainPlayer)
      return new Dictionary<string, int> { ["Outputs"] = 0, ["Requests"] = 0, ["HarvestBlocked"] = 1, ["SupplyBlocked"] = 1 };

    foreach (Building aquarium in farm.buildings.Where(IsAquarium))
    {
      EnsureInterior(aquarium);
      GameLocation? interior = aquarium.GetIndoors();
      if (interior == null)
        continue;
      foreach (SObject tank in GetTanks(aquarium))
      {
        if (tank is FishTankFurniture fishTank)
          fishTank.mutex.Update(interior);
        if (!CanServiceTank(tank))
        {
          blocked++;
          supplyBlocked++;
          continue;
        }

        SObject? output = tank.heldObject.Value;
        if (output != null)
        {
          // A full-stack copy goes into the chest; the tank keeps its own object until addItem
          // reports no remainder, so a failed add leaves the output in the tank.
          Item outputCopy = output.getOne();
          outputCopy.Stack = output.Stack;
          int outputCount = output.Stack;
          // CanAccept counts free room beforehand, so a partly full chest reports the tank as
          // blocked instead of taking part of the stack.
          if (!CanServiceInventory(harvest) || !CanAccept(harvest, outputCopy))
          {
            blocked++;
          }
          else
          {
            Item? remainder = harvest.addItem(outputCopy);
            if (remainder == null)
            {
              tank.heldObject.Value = null;
              tank.readyForHarvest.Value = false;
              outputs += outputCount;
            }
          }
        }

        string? tankRequestId = tank.modData.GetValueOrDefault(RequestKey);
        int tankRequestRemaining = ReadInt(tank, RequestCountKey);
        if (!string.IsNullOrWhiteSpace(tankRequestId) && tankRequestRemaining > 0)
        {
          if (!CanServiceInventory(supply))
          {
            supplyBlocked++;
            // The request is the last step for this tank, so continue only skips filling it.
            continue;
          }

          // Takes matching stacks from supply until the request is met. Example: 5 needed with
          // stacks of 3 and 4 takes all 3, then 2 of the 4, leaving 0; the emptied stack is
          // removed.
          foreach (Item item in supply.Items.Where(item => item != null && item.QualifiedItemId == tankRequestId).ToArray())
          {
            int take = Math.Min(tankRequestRemaining, item.Stack);
            item.Stack -= take;
            tankRequestRemaining -= take;
            if (item.Stack <= 0)
              supply.Items.Remove(item);
            if (tankRequestRemaining == 0)
              break;
          }

          supply.clearNulls();
          // The reduced count is stored even when supply ran short, so later passes only ask for
          // the rest.
          tank.modData[RequestCountKey] = tankRequestRemaining.ToString();
          if (tankRequestRemaining == 0)
          {
            FishPond engine = CreateEngine(tank, interior);
            // The farm's owner is the farmer credited when the pond engine resolves the finished
            // request.
            engine.ResolveNeeds(GetOwner(farm));
            CopyFromEngine(engine, tank);
            requests++;
          }
        }
      }
    }

    return new Dictionary<string, int>(StringComparer.Ordinal)
    {
      ["Outputs"] = outputs,
      ["Requests"] = requests,
      ["HarvestBlocked"] = blocked,
      ["SupplyBlocked"] = supplyBlocked
    };
  }

  /// <summary>
  /// A copy of one pond's complete state, read from an outdoor FishPond or from tank modData and
  /// written to a tank with Apply.
  /// </summary>
  private readonly record struct PondSnapshot(string? FishId, int Count, int Capacity, int LastGate, int Days, bool GoldenCracker,
    string? RequestId, int RequestCount, SObject? Output)
  {
    /// <summary>
    /// A tank counts as holding state when it has a fish type or an output; count alone doesn't.
    /// </summary>
    public bool HoldsState => !string.IsNullOrWhiteSpace(FishId) || Output != null;

    public static PondSnapshot From(FishPond pond)
    {
      return new PondSnapshot(pond.fishType.Value, pond.currentOccupants.Value, pond.maxOccupants.Value, pond.lastUnlockedPopulationGate.Value,
        pond.daysSinceSpawn.Value, pond.goldenAnimalCracker.Value, pond.neededItem.Value?.QualifiedItemId,
        Math.Max(0, pond.neededItemCount.Value), CopyStack(pond.output.Value as SObject));
    }

    public static PondSnapshot FromTank(SObject tank)
    {
      return new PondSnapshot(
        tank.modData.GetValueOrDefault(FishKey),
        ReadInt(tank, CountKey),
        ReadInt(tank, CapacityKey),
        ReadInt(tank, GateKey),
        ReadInt(tank, DaysKey),
        string.Equals(tank.modData.GetValueOrDefault(CrackerKey), "true", StringComparison.OrdinalIgnoreCase),
        tank.modData.GetValueOrDefault(RequestKey),
        ReadInt(tank, RequestCountKey),
        CopyStack(tank.heldObject.Value));
    }

    /// <summary>
    /// Writes every field, removing blank fish and request IDs, and stores a new copy of the output
    /// so two tanks given one snapshot never share an item. readyForHarvest follows whether output
    /// exists, and the drawn fish are refreshed.
    /// </summary>
    public void Apply(SObject tank)
    {
      SetOrRemove(tank, FishKey, FishId);
      tank.modData[CountKey] = Count.ToString();
      tank.modData[CapacityKey] = Capacity.ToString();
      tank.modData[GateKey] = LastGate.ToString();
      tank.modData[DaysKey] = Days.ToString();
      tank.modData[CrackerKey] = GoldenCracker ? "true" : "false";
      SetOrRemove(tank, RequestKey, RequestId);
      tank.modData[RequestCountKey] = RequestCount.ToString();
      tank.heldObject.Value = CopyStack(Output);
      tank.readyForHarvest.Value = tank.heldObject.Value != null;
      SyncVisibleFish(tank);
    }
  }

  /// <summary>
  /// Replaces each farm's outdoor fish ponds with aquariums, eight ponds per building. Every pond
  /// is captured before any is removed. Each group's aquarium is placed at the first pond of that
  /// group, and each snapshot is applied in order to that aquarium's tanks. Example: ten ponds give
  /// groups at indexes 0 and 8; the first aquarium gets eight snapshots, the second gets two.
  /// </summary>
  public void MigrateOutdoorPonds()
  {
    if (!Context.IsMainPlayer || !Context.IsWorldReady)
      return;

    foreach (Farm farm in Game1.locations.OfType<Farm>())
    {
      List<FishPond> outdoorPonds = farm.buildings.OfType<FishPond>().ToList();
      if (outdoorPonds.Count == 0)
        continue;
      List<PondSnapshot> snapshots = outdoorPonds.Select(PondSnapshot.From).ToList();
      foreach (FishPond outdoorPond in outdoorPonds)
        farm.buildings.Remove(outdoorPond);

      for (int index = 0; index < snapshots.Count; index += TankTiles.Length)
      {
        FishPond outdoorPond = outdoorPonds[index];
        Building aquarium = Building.CreateInstanceFromId(BuildingId, new Vector2(
          outdoorPond.tileX.Value,
          outdoorPond.tileY.Value));
        aquarium.owner.Value = outdoorPond.owner.Value;
        aquarium.parentLocationName.Value = farm.NameOrUniqueName;
        // Zero construction days makes the building usable at once, and UpdateIndoorParent links
        // the interior to the farm before EnsureInterior places the tanks.
        aquarium.daysOfConstructionLeft.Value = 0;
        farm.buildings.Add(aquarium);
        aquarium.UpdateIndoorParent();
        EnsureInterior(aquarium);
        IReadOnlyList<SObject> tanks = GetTanks(aquarium);
        int count = Math.Min(TankTiles.Length, snapshots.Count - index);
        for (int tankIndex = 0; tankIndex < count && tankIndex < tanks.Count; tankIndex++)
        {
          PondSnapshot snapshot = snapshots[index + tankIndex];
          snapshot.Apply(tanks[tankIndex]);
        }
      }

      // The building count is a rounded-up division: ten ponds give (10 + 7) / 8 = 2.
      monitor.Log($"Converted {outdoorPonds.Count} outdoor fish pond{(outdoorPonds.Count == 1 ? "" : "s")} on {farm.NameOrUniqueName} into {(outdoorPonds.Count + TankTiles.Length - 1) / TankTiles.Length} compact Aquarium building{(outdoorPonds.Count <= TankTiles.Length ? "" : "s")}.", LogLevel.Info);
    }
  }

  /// <summary>
  /// Finds a marked tank at the clicked tile. If the furniture lookup fails, it tests the tile's
  /// center pixel against each tank's furniture box and tank bounds, because the tank art can reach
  /// past its furniture tiles. Example: tile (3, 4) gives pixel (224, 288).
  /// </summary>
  public bool TryHandleAction(GameLocation location, Vector2 tile, Farmer who)
  {
    FishTankFurniture? tank = location.GetFurnitureAt(tile) as FishTankFurniture;
    if (tank is null || !IsTank(tank))
    {
      Point cursorPixel = new((int)(tile.X * 64f + 32f), (int)(tile.Y * 64f + 32f));
      tank = location.furniture.OfType<FishTankFurniture>().FirstOrDefault(candidate =>
        IsTank(candidate) &&
        (candidate.GetBoundingBox().Contains(cursorPixel) || candidate.GetTankBounds().Contains(cursorPixel)));
    }

    if (tank is null || !IsTank(tank))
      return false;

    return HandleTank(tank, location, who);
  }

  /// <summary>
  /// Runs one interaction while the tank's mutex is held, trying in this order: take the output,
  /// give a golden cracker, give one requested item, add a fish, catch a fish with a rod, else show
  /// the tank's status. Every path returns true, so the click counts as handled even when only a
  /// message is shown.
  /// </summary>
  private static bool HandleLockedTank(SObject tank, GameLocation location, Farmer who)
  {
    SObject? held = tank.heldObject.Value;
    if (held != null)
    {
      var copy = CopyStack(held);
      // If the inventory refuses the copy, the output stays in the tank untouched.
      if (!who.couldInventoryAcceptThisItem(copy) || !who.addItemToInventoryBool(copy))
        return true;
      tank.heldObject.Value = null;
      tank.readyForHarvest.Value = false;
      Game1.playSound("coin");
      return true;
    }

    if (who.ActiveObject is SObject activeObject)
    {
      if (activeObject.QualifiedItemId == "(O)GoldenAnimalCracker")
      {
        if (string.IsNullOrWhiteSpace(tank.modData.GetValueOrDefault(FishKey)))
        {
          Game1.showRedMessage("Stock this tank before adding a Golden Animal Cracker.");
          return true;
        }
        if (string.Equals(tank.modData.GetValueOrDefault(CrackerKey), "true", StringComparison.OrdinalIgnoreCase))
        {
          Game1.showRedMessage("This tank already has a Golden Animal Cracker.");
          return true;
        }
        tank.modData[CrackerKey] = "true";
        activeObject.Stack--;
        if (activeObject.Stack <= 0)
          who.removeItemFromInventory(activeObject);
        Game1.playSound("give_gift");
        return true;
      }

      string? requestId = tank.modData.GetValueOrDefault(RequestKey);
      int remaining = ReadInt(tank, RequestCountKey);
      // Requested items are given one per click. When the count reaches zero, a pond engine
      // resolves the request for this player and its result is copied back.
      if (remaining > 0 && activeObject.QualifiedItemId == requestId)
      {
        activeObject.Stack--;
        if (activeObject.Stack <= 0)
          who.removeItemFromInventory(activeObject);
        int remainingRequest = remaining - 1;
        tank.modData[RequestCountKey] = remainingRequest.ToString();
        if (remainingRequest == 0)
        {
          FishPond engine = CreateEngine(tank, location);
          engine.ResolveNeeds(who);
          CopyFromEngine(engine, tank);
        }
        Game1.playSound("Ship");
        return true;
      }

      string? stockedFish = tank.modData.GetValueOrDefault(FishKey);
      // A throwaway pond checks whether the fish has pond data; fish without it are rejected.
      FishPond probe = new(Vector2.Zero) { fishType = { Value = activeObject.ItemId } };
      if (activeObject.Category != SObject.FishCategory || probe.GetFishPondData() == null)
      {
        Game1.showRedMessage("That item can't live in an aquarium tank.");
        return true;
      }

      int count = ReadInt(tank, CountKey);
      // An unset capacity reads as 0 and is treated as 1, so an empty tank always takes its first
      // fish.
      int capacity = Math.Max(1, ReadInt(tank, CapacityKey));
      if (!string.IsNullOrWhiteSpace(stockedFish) && !string.Equals(stockedFish, activeObject.ItemId, StringComparison.Ordinal))
      {
        Game1.showRedMessage("This tank already contains a different kind of fish.");
        return true;
      }

      if (count >= capacity)
      {
        Game1.showRedMessage("This tank is at its current population limit.");
        return true;
      }

      tank.modData[FishKey] = activeObject.ItemId;
      tank.modData[CountKey] = (count + 1).ToString();
      // The capacity is only computed while it is at most one: the probe gets the new count, and
      // UpdateMaximumOccupancy gives the capacity stored for this fish.
      if (capacity <= 1)
      {
        probe.currentOccupants.Value = count + 1;
        probe.UpdateMaximumOccupancy();
        tank.modData[CapacityKey] = probe.maxOccupants.Value.ToString();
      }
      SyncVisibleFish(tank);
      activeObject.Stack--;
      if (activeObject.Stack <= 0)
        who.removeItemFromInventory(activeObject);
      Game1.playSound("waterSlosh");
      return true;
    }

    if (who.CurrentTool is FishingRod)
    {
      string? fish = tank.modData.GetValueOrDefault(FishKey);
      int count = ReadInt(tank, CountKey);
      if (string.IsNullOrWhiteSpace(fish) || count <= 0)
      {
        Game1.showRedMessage("This aquarium tank has no fish to catch.");
        return true;
      }

      // One fish of the stocked type is caught; when the inventory is full nothing changes.
      Item caught = ItemRegistry.Create("(O)" + fish);
      if (!who.addItemToInventoryBool(caught))
        return true;

      count--;
      tank.modData[CountKey] = count.ToString();
      // Catching the last fish resets the tank to empty and clears its request, progress, cracker
      // and any output.
      if (count == 0)
      {
        tank.modData.Remove(FishKey);
        tank.modData.Remove(RequestKey);
        tank.modData[RequestCountKey] = "0";
        tank.modData[CapacityKey] = "0";
        tank.modData[GateKey] = "0";
        tank.modData[DaysKey] = "0";
        tank.modData[CrackerKey] = "false";
        tank.heldObject.Value = null;
        tank.readyForHarvest.Value = false;
      }
      SyncVisibleFish(tank);
      Game1.playSound("fishSlap");
      return true;
    }

    string? stocked = tank.modData.GetValueOrDefault(FishKey);
    if (string.IsNullOrWhiteSpace(stocked))
      Game1.drawObjectDialogue("This aquarium tank is empty. Hold a fish and interact with it to stock the tank.");
    else
    {
      string name = ItemRegistry.GetDataOrErrorItem("(O)" + stocked).DisplayName;
      // Builds a request line only when one is pending, such as " Request: 3 × Name."; the count
      // comes from the request count key.
      string request = ReadInt(tank, RequestCountKey) > 0
        ? $" Request: {ReadInt(tank, RequestCountKey)} × {ItemRegistry.GetDataOrErrorItem(tank.modData[RequestKey]).DisplayName}."
        : "";
      Game1.drawObjectDialogue($"{name}: {ReadInt(tank, CountKey)}/{ReadInt(tank, CapacityKey)} fish.{request}");
    }
    return true;
  }

  /// <summary>
  /// Empty tanks are skipped; a stocked tank gets one day of vanilla pond logic through a temporary
  /// engine.
  /// </summary>
  private static void SimulateTank(SObject tank, GameLocation interior)
  {
    if (string.IsNullOrWhiteSpace(tank.modData.GetValueOrDefault(FishKey)))
      return;
    FishPond engine = CreateEngine(tank, interior);
    engine.dayUpdate(Game1.dayOfMonth);
    CopyFromEngine(engine, tank);
  }

  /// <summary>
  /// Builds a FishPond that isn't placed anywhere from the tank's modData. The pond tile comes from
  /// AquariumSimulationIdentity, keyed by interior name and tank tile. Capacity is at least one,
  /// the output is a copy, and a blank request leaves neededItem unset.
  /// </summary>
  private static FishPond CreateEngine(SObject tank, GameLocation interior)
  {
    var (x, y) = AquariumSimulationIdentity.GetPondTile(
      interior.NameOrUniqueName,
      (int)tank.TileLocation.X,
      (int)tank.TileLocation.Y);
    FishPond pond = new(new Vector2(x, y));
    pond.parentLocationName.Value = interior.NameOrUniqueName;
    pond.fishType.Value = tank.modData.GetValueOrDefault(FishKey);
    pond.currentOccupants.Value = ReadInt(tank, CountKey);
    pond.maxOccupants.Value = Math.Max(1, ReadInt(tank, CapacityKey));
    pond.lastUnlockedPopulationGate.Value = ReadInt(tank, GateKey);
    pond.daysSinceSpawn.Value = ReadInt(tank, DaysKey);
    pond.goldenAnimalCracker.Value = string.Equals(tank.modData.GetValueOrDefault(CrackerKey), "true", StringComparison.OrdinalIgnoreCase);
    pond.output.Value = CopyStack(tank.heldObject.Value);
    string? request = tank.modData.GetValueOrDefault(RequestKey);
    if (!string.IsNullOrWhiteSpace(request))
      pond.neededItem.Value = ItemRegistry.Create(request);
    pond.neededItemCount.Value = ReadInt(tank, RequestCountKey);
    return pond;
  }

  /// <summary>
  /// Writes engine state back into tank modData. A completed request clears the request keys;
  /// otherwise a negative count is stored as zero. The engine's output object is stored as it is,
  /// since CreateEngine already gave the engine its own copy.
  /// </summary>
  private static void CopyFromEngine(FishPond engine, SObject tank)
  {
    SetOrRemove(tank, FishKey, engine.fishType.Value);
    tank.modData[CountKey] = engine.currentOccupants.Value.ToString();
    tank.modData[CapacityKey] = engine.maxOccupants.Value.ToString();
    tank.modData[GateKey] = engine.lastUnlockedPopulationGate.Value.ToString();
    tank.modData[DaysKey] = engine.daysSinceSpawn.Value.ToString();
    tank.modData[CrackerKey] = engine.goldenAnimalCracker.Value ? "true" : "false";
    if (engine.hasCompletedRequest.Value)
    {
      tank.modData.Remove(RequestKey);
      tank.modData[RequestCountKey] = "0";
    }
    else
    {
      SetOrRemove(tank, RequestKey, engine.neededItem.Value?.QualifiedItemId);
      tank.modData[RequestCountKey] = Math.Max(0, engine.neededItemCount.Value).ToString();
    }
    tank.heldObject.Value = engine.output.Value as SObject;
    tank.readyForHarvest.Value = tank.heldObject.Value != null;
    SyncVisibleFish(tank);
  }

  private static SObject? CopyStack(SObject? item)
  {
    if (item is null)
      return null;

    // getOne returns a single item, so the stack size is restored afterwards.
    SObject copy = (SObject)item.getOne();
    copy.Stack = item.Stack;
    return copy;
  }

  public static bool IsTank(SObject obj)
  {
    // Accepts either the marker key or the older big-craftable tank item.
    return obj.modData.ContainsKey(TankKey) || obj.QualifiedItemId == "(BC)" + LegacyTankItemId;
  }

  /// <summary>
  /// Returns the aquarium's marked tanks in row-major order, or an empty list when the building has
  /// no interior.
  /// </summary>
  public static IReadOnlyList<SObject> GetTanks(Building aquarium)
  {
    return aquarium.GetIndoors()?.furniture.OfType<FishTankFurniture>().Where(IsTank)
    .OrderBy(tank => tank.TileLocation.Y)
    .ThenBy(tank => tank.TileLocation.X)
    .Cast<SObject>()
    .ToArray() ?? [];
  }

  /// <summary>
  /// Stocks a tank directly with a legal fish. Capacity comes from the gate, population is clamped
  /// to between one and capacity, and days since spawn is set to SpawnTime − 1; for example,
  /// SpawnTime 4 stores 3. Throws when the fish has no pond data.
  /// </summary>
  public static void ConfigureFixtureTank(SObject tank, string fishId, int population, int lastUnlockedGate, bool goldenCracker = false)
  {
    FishPond probe = new(Vector2.Zero)
    {
      fishType = { Value = fishId }
    };
    if (probe.GetFishPondData() == null)
      throw new InvalidOperationException($"Test aquarium fish {fishId} isn't legal for Stardew fish ponds.");
    probe.lastUnlockedPopulationGate.Value = Math.Max(0, lastUnlockedGate);
    probe.UpdateMaximumOccupancy();
    probe.currentOccupants.Value = Math.Clamp(population, 1, Math.Max(1, probe.maxOccupants.Value));
    probe.daysSinceSpawn.Value = Math.Max(0, probe.GetFishPondData()?.SpawnTime - 1 ?? 0);
    probe.goldenAnimalCracker.Value = goldenCracker;
    CopyFromEngine(probe, tank);
  }

  /// <summary>
  /// Chooses, once, which furniture fish tank to place. It prefers tanks three tiles wide, with
  /// names containing "Deluxe Fish Tank" first; otherwise the narrowest tank at least three wide;
  /// otherwise the widest of all. It throws when the furniture data has no fish tank.
  /// </summary>
  private static string GetTankFurnitureId()
  {
    if (tankFurnitureId is not null)
      return tankFurnitureId;

    List<FishTankFurniture> tanks = ItemRegistry.RequireTypeDefinition("(F)").GetAllIds()
      .Select(id => Furniture.GetFurnitureInstance(id, Vector2.Zero))
      .OfType<FishTankFurniture>()
      .Where(tank => tank.QualifiedItemId != "(F)CCFishTank")
      .ToList();

    Item chosen = tanks.Where(tank => tank.getTilesWide() == 3)
               .OrderBy(tank => !tank.Name.Contains("Deluxe Fish Tank", StringComparison.OrdinalIgnoreCase) ? 1 : 0)
               .FirstOrDefault()
      ?? tanks.Where(tank => tank.getTilesWide() >= 3).OrderBy(tank => tank.getTilesWide()).FirstOrDefault()
      ?? tanks.OrderByDescending(tank => tank.getTilesWide()).FirstOrDefault()
      ?? throw new InvalidOperationException("Stardew's furniture data contains no usable fish tank.");

    return tankFurnitureId = chosen.ItemId;
  }

  /// <summary>
  /// Clears the furniture's own held items and fires the refresh event, so the tank shows only the
  /// fish kept in modData; fishDirty is set and then cleared around the rebuild.
  /// </summary>
  private static void SyncVisibleFish(SObject state)
  {
    if (state is not FishTankFurniture tank)
      return;
    tank.heldItems.Clear();
    tank.fishDirty = true;
    tank.refreshFishEvent.Fire();
    RebuildVisibleFish(tank);
    tank.fishDirty = false;
  }

  /// <summary>
  /// Draws at most as many fish as the tank allows for that fish's category, and at least one slot.
  /// Example: ten stocked fish with a category capacity of five shows five.
  /// </summary>
  public static void RebuildVisibleFish(FishTankFurniture tank)
  {
    tank.tankFish.Clear();
    string? fish = tank.modData.GetValueOrDefault(FishKey);
    int count = ReadInt(tank, CountKey);
    if (!string.IsNullOrWhiteSpace(fish))
    {
      Item probe = ItemRegistry.Create("(O)" + fish);
      int visibleCount = Math.Min(count, Math.Max(1, tank.GetCapacityForCategory(tank.GetCategoryFromItem(probe))));
      for (int index = 0; index < visibleCount; index++)
      {
        Item visible = ItemRegistry.Create("(O)" + fish);
        tank.tankFish.Add(new TankFish(tank, visible));
      }
    }
  }

  /// <summary>
  /// Draws seven rising bubbles and a small shimmer over each aquarium on the current farm. The
  /// building sprite is scaled by four and bottom-aligned to its footprint, and buildings outside
  /// the viewport are skipped in world coordinates.
  /// </summary>
  public void DrawExteriorAnimations(SpriteBatch spriteBatch)
  {
    Farm? farm = Game1.currentLocation as Farm;
    if (farm is null)
      return;

    double seconds = Game1.currentGameTime.TotalGameTime.TotalSeconds;
    foreach (Building aquarium in farm.buildings.Where(IsAquarium))
    {
      Rectangle source = aquarium.getSourceRect();
      Vector2 origin = new(aquarium.tileX.Value * 64, (aquarium.tileY.Value + aquarium.tilesHigh.Value) * 64 - source.Height * 4);
      float width = source.Width * 4f;
      float height = source.Height * 4f;
      Rectangle bounds = new((int)origin.X, (int)origin.Y, (int)width, (int)height);
      Rectangle viewport = new(Game1.viewport.X, Game1.viewport.Y, Game1.viewport.Width, Game1.viewport.Height);
      if (!bounds.Intersects(viewport))
        continue;

      for (int index = 0; index < 7; index++)
      {
        // Each bubble loops once every 1 / 0.75 ≈ 1.33 seconds, with a phase offset of 0.91 per
        // index so they don't rise together.
        double period = seconds * .75 + index * .91;
        float progress = (float)(period % 1);
        // Lanes run from 30 px to width − 30 px in six equal steps, wobbling 3 px. Example: width
        // 320 gives steps of about 43 px.
        float lane = 30 + index * ((width - 60) / 6f) + (float)Math.Sin(period * 4) * 3;
        // A bubble rises 105 px per loop and fades from 0.8 to 0.35 alpha; odd indexes start 26 px
        // higher.
        float riseY = height - 70 - progress * 105 - (index % 2) * 26;
        Rectangle bubble = new((int)(origin.X + lane), (int)(origin.Y + riseY), index % 3 == 0 ? 4 : 3, index % 3 == 0 ? 4 : 3);
        spriteBatch.Draw(Game1.staminaRect, Game1.GlobalToLocal(Game1.viewport, bubble), Color.LightCyan * (.35f + .45f * (1 - progress)));
      }

      // The shimmer steps across three positions 24 px apart, three steps per second.
      int shimmerLane = (int)(seconds * 3) % 3;
      Rectangle shimmer = new((int)(origin.X + width * .32f) + shimmerLane * 24, (int)(origin.Y + height * .42f), 22, 3);
      spriteBatch.Draw(Game1.staminaRect, Game1.GlobalToLocal(Game1.viewport, shimmer), Color.Cyan * .55f);
    }
  }

  /// <summary>
  /// Draws a badge with the requested item's icon, count and a "!" mark above each marked tank in
  /// the current location that has a pending request.
  /// </summary>
  public void DrawTankRequestIndicators(SpriteBatch spriteBatch)
  {
    GameLocation? interior = Game1.currentLocation;
    if (interior is null)
      return;

    double seconds = Game1.currentGameTime.TotalGameTime.TotalSeconds;
    // The panel is converted to screen coordinates before culling, so the viewport here starts at
    // zero.
    Rectangle viewport = new(0, 0, Game1.viewport.Width, Game1.viewport.Height);
    foreach (FishTankFurniture tank in interior.furniture.OfType<FishTankFurniture>().Where(IsTank))
    {
      string? request = tank.modData.GetValueOrDefault(RequestKey);
      int amount = ReadInt(tank, RequestCountKey);
      if (!AquariumRequestIndicator.ShouldDraw(request, amount))
        continue;

      ParsedItemData data = ItemRegistry.GetDataOrErrorItem(request!);
      Rectangle tankBounds = tank.GetTankBounds();
      int bob = (int)Math.Round(AquariumRequestIndicator.GetBobOffset(seconds, (int)tank.TileLocation.X, (int)tank.TileLocation.Y));
      // The badge is 76×52 px, centered on the tank and 62 px above its top, moved by a bob offset
      // keyed to the tank tile so nearby tanks don't bob in step.
      Rectangle global = new(tankBounds.Center.X - 38, tankBounds.Top - 62 + bob, 76, 52);
      Rectangle panel = Game1.GlobalToLocal(Game1.viewport, global);
      if (!panel.Intersects(viewport))
        continue;

      Rectangle shadow = new(panel.X + 3, panel.Y + 4, panel.Width, panel.Height);
      spriteBatch.Draw(Game1.staminaRect, shadow, Color.Black * .35f);
      spriteBatch.Draw(Game1.staminaRect, panel, Color.SaddleBrown * .95f);
      Rectangle inner = new(panel.X + 3, panel.Y + 3, panel.Width - 6, panel.Height - 6);
      spriteBatch.Draw(Game1.staminaRect, inner, Color.BlanchedAlmond * .98f);
      spriteBatch.Draw(data.GetTexture(), new Rectangle(panel.X + 7, panel.Y + 8, 36, 36),
        data.GetSourceRect(), Color.White);
      string amountText = $"×{amount}";
      spriteBatch.DrawString(Game1.smallFont, amountText, new Vector2(panel.X + 43, panel.Y + 23),
        Game1.textColor, 0f, Vector2.Zero, .62f, SpriteEffects.None, 1f);
      Rectangle bang = new(panel.Right - 18, panel.Y - 8, 24, 24);
      spriteBatch.Draw(Game1.staminaRect, bang, Color.DarkOrange);
      spriteBatch.DrawString(Game1.smallFont, "!", new Vector2(bang.X + 7, bang.Y - 1), Color.White,
        0f, Vector2.Zero, .72f, SpriteEffects.None, 1f);
    }
  }

  internal static bool HasPendingRequest(SObject tank)
  {
    return AquariumRequestIndicator.ShouldDraw(
      tank.modData.GetValueOrDefault(RequestKey),
      ReadInt(tank, RequestCountKey));
  }

  /// <summary>
  /// Lists tanks in row-major order as "1:Name 3/10"; a tank with no fish reads "empty".
  /// </summary>
  public static string DescribeTanks(Building aquarium)
  {
    return string.Join(", ", GetTanks(aquarium).Select((tank, index) =>
    {
      string? fish = tank.modData.GetValueOrDefault(FishKey);
      string stocked = string.IsNullOrWhiteSpace(fish)
        ? "empty"
        : ItemRegistry.GetDataOrErrorItem("(O)" + fish).DisplayName;
      return $"{index + 1}:{stocked} {ReadInt(tank, CountKey)}/{ReadInt(tank, CapacityKey)}";
    }));
  }

  /// <summary>
  /// True only when the aquarium has exactly eight tanks and each has a fish type and a count above
  /// zero.
  /// </summary>
  public static bool AllTanksStocked(Building aquarium)
  {
    IReadOnlyList<SObject> tanks = GetTanks(aquarium);
    return tanks.Count == TankTiles.Length && tanks.All(tank =>
      !string.IsNullOrWhiteSpace(tank.modData.GetValueOrDefault(FishKey)) && ReadInt(tank, CountKey) > 0);
  }

  private static int ReadInt(SObject tank, string key)
  {
    // Missing or unparseable values read as zero.
    return int.TryParse(tank.modData.GetValueOrDefault(key), out int value) ? value : 0;
  }

  private static void SetOrRemove(SObject tank, string key, string? value)
  {
    if (string.IsNullOrWhiteSpace(value))
      tank.modData.Remove(key);
    else
      tank.modData[key] = value;
  }

  /// <summary>
  /// Sums the free room in chest stacks the item can join, then the room in empty slots at the
  /// item's maximum stack size. Example: thirty items, one stack with nine spaces left and no empty
  /// slots leaves 21, so it returns false. The long cast keeps the slot product from overflowing.
  /// </summary>
  private static bool CanAccept(Chest chest, Item item)
  {
    int remaining = item.Stack;
    foreach (Item existing in chest.Items.Where(existing => existing != null && existing.canStackWith(item)))
      remaining -= Math.Max(0, existing.maximumStackSize() - existing.Stack);
    if (remaining <= 0)
      return true;

    int occupied = chest.Items.Count(existing => existing != null);
    return (long)Math.Max(0, chest.GetActualCapacity() - occupied) * Math.Max(1, item.maximumStackSize()) >= remaining;
  }

  private static Farmer GetOwner(Farm farm)
  {
    // The owner ID is read from farm modData; a missing, unparseable or unknown ID falls back to
    // the main player.
    if (!long.TryParse(farm.modData.GetValueOrDefault("dortatro.QuantumFarm/OwnerId"), out long id))
      return Game1.MasterPlayer;
    return Game1.getAllFarmers().FirstOrDefault(farmer => farmer.UniqueMultiplayerID == id) ?? Game1.MasterPlayer;
  }

  /// <summary>
  /// Begins a tank interaction for the local player. It ignores other players, wrong locations,
  /// warps and open menus, tanks already pending or locked, and moments when no ticket is issued.
  /// Otherwise it records the request and asks for the tank's lock; on success HandleLockedTank
  /// runs once, and on failure the request is finished. It always returns true.
  /// </summary>
  public static bool HandleTank(SObject tank, GameLocation location, Farmer who)
  {
    if (tank is not FishTankFurniture tankFurniture || !Context.IsWorldReady || who != Game1.player || who.currentLocation != location
      || Game1.locationRequest != null || Game1.activeClickableMenu != null)
      return true;

    var state = interactions.Value;
    if (state.Pending.ContainsKey(tankFurniture) || tankFurniture.mutex.IsLocked() || !state.Requests.TryBegin(out long ticket))
      return true;

    PendingInteraction request = new(tankFurniture, location, who, ticket);
    state.Pending[tankFurniture] = request;
    tankFurniture.mutex.RequestLock(() =>
    {
      if (request.Finished)
        return;
      request.Acquired = true;
      TryCompleteInteraction(state, request);
    }, () => FinishInteraction(state, request));
    return true;
  }

  /// <summary>
  /// A request stays current only while its ticket is valid, it is within the timeout, and the
  /// screen, save, day, location, held item and the tank's presence all match what was captured.
  /// The player also must not have moved more than 64 px (one tile) and no menu or warp may be
  /// active.
  /// </summary>
  private static bool IsCurrentInteraction(InteractionState state, PendingInteraction request)
  {
    return state.Requests.IsCurrent(request.Ticket)
      && request.Ticks < InteractionTimeoutTicks
      && Context.IsWorldReady && Context.ScreenId == request.Screen
      && request.Save == Game1.uniqueIDForThisGame && request.Day == Game1.stats.DaysPlayed
      && request.Player == Game1.player && request.Player.currentLocation == request.Location
      && Game1.currentLocation == request.Location && Game1.locationRequest is null
      && Game1.getLocationFromNameInLocationsList(request.Location.NameOrUniqueName, request.Location.isStructure.Value) == request.Location
      && request.Player.CurrentItem == request.SelectedItem
      && (request.SelectedItem == null || request.SelectedItem.Stack > 0)
      && Vector2.DistanceSquared(request.Player.Position, request.Position) <= 64f * 64f
      && Game1.activeClickableMenu is null
      && request.Location.furniture.Contains(request.Tank);
  }

  /// <summary>
  /// Both the held output and modData must have no replicated changes still pending.
  /// </summary>
  private static bool IsTankStateSettled(SObject tank)
  {
    return InventoryReplication.IsSettled(tank.heldObject) && InventoryReplication.IsSettled(tank.modData);
  }

  private static bool CanServiceTank(SObject tank)
  {
    // Objects that aren't furniture have no mutex, so only the settle check applies to them.
    return (tank is not FishTankFurniture fishTank || !fishTank.mutex.IsLocked())
      && IsTankStateSettled(tank);
  }

  private static bool CanServiceInventory(Chest chest)
  {
    return !chest.GetMutex().IsLocked()
      && InventoryReplication.IsSettled(chest)
      && InventoryReplication.IsSettled(chest.Items);
  }

  /// <summary>
  /// Runs the locked interaction once conditions allow. A request that is no longer current, or
  /// whose lock was lost, is finished. While tank or inventory replication is still pending it
  /// waits for a later update. FinishInteraction runs in finally, so an exception still releases
  /// the lock.
  /// </summary>
  private static void TryCompleteInteraction(InteractionState state, PendingInteraction request)
  {
    if (request.Finished || !request.Acquired)
      return;
    if (!IsCurrentInteraction(state, request) || !request.Tank.mutex.IsLockHeld())
    {
      FinishInteraction(state, request);
      return;
    }
    if (!IsTankStateSettled(request.Tank) || !InventoryReplication.IsSettled(request.Player.Items))
      return;

    try
    {
      HandleLockedTank(request.Tank, request.Location, request.Player);
    }
    finally
    {
      FinishInteraction(state, request);
    }
  }

  /// <summary>
  /// Safe to call more than once: the Finished flag makes later calls do nothing, and the lock is
  /// released only when it was acquired and is still held.
  /// </summary>
  private static void FinishInteraction(InteractionState state, PendingInteraction request)
  {
    if (request.Finished)
      return;
    request.Finished = true;
    state.Pending.Remove(request.Tank);
    state.Requests.Complete(request.Ticket);
    if (request.Acquired && request.Tank.mutex.IsLockHeld())
      request.Tank.mutex.ReleaseLock();
  }

  /// <summary>
  /// Advances every pending interaction once per call. A stale request that already holds the lock
  /// is finished. A stale one without the lock only has its ticket completed and stays pending
  /// until its lock callback runs, and that callback's currency check then finishes it.
  /// </summary>
  public static void UpdatePendingInteractions()
  {
    if (!Context.IsWorldReady)
      return;
    InteractionState state = interactions.Value;
    // Iterates over a copy because finishing a request removes it from Pending.
    foreach (PendingInteraction request in state.Pending.Values.ToArray())
    {
      request.Ticks++;
      if (!IsCurrentInteraction(state, request))
      {
        state.Requests.Complete(request.Ticket);
        if (request.Acquired)
        {
          FinishInteraction(state, request);
          continue;
        }
      }

      request.Tank.mutex.Update(request.Location);
      TryCompleteInteraction(state, request);
    }
  }

  /// <summary>
  /// Invalidates every outstanding ticket and finishes requests that hold a lock; requests still
  /// waiting for a lock are left to their callbacks. With reset, this screen gets a fresh state.
  /// </summary>
  public static void CancelPendingInteractions(bool reset = false)
  {
    var state = interactions.Value;
    state.Requests.Invalidate();
    foreach (PendingInteraction request in state.Pending.Values.Where(request => request.Acquired).ToArray())
      FinishInteraction(state, request);
    if (reset)
      interactions.Value = new InteractionState();
  }

  private sealed class InteractionState
  {
    public readonly DeferredRequestScope Requests = new();
    public readonly Dictionary<FishTankFurniture, PendingInteraction> Pending = [];
  }

  /// <summary>
  /// Captures the screen, save, day, held item and position when the request is made, so
  /// IsCurrentInteraction can tell whether anything has changed since.
  /// </summary>
  private sealed class PendingInteraction(FishTankFurniture tank, GameLocation location, Farmer player, long ticket)
  {
    public readonly FishTankFurniture Tank = tank;
    public readonly GameLocation Location = location;
    public readonly Farmer Player = player;
    public readonly long Ticket = ticket;
    public readonly int Screen = Context.ScreenId;
    public readonly ulong Save = Game1.uniqueIDForThisGame;
    public readonly uint Day = Game1.stats.DaysPlayed;
    public readonly Item? SelectedItem = player.CurrentItem;
    public readonly Vector2 Position = player.Position;
    public int Ticks;
    public bool Acquired;
    public bool Finished;
  }

  /// <summary>
  /// Each split-screen player gets a separate interaction state.
  /// </summary>
  private static readonly PerScreen<InteractionState> interactions = new(() => new InteractionState());
}
