// Stand-in for the game (Stardew Valley): locations, furniture and fish tanks. The methods that mods
// patch with Harmony are virtual and never inlined, so the patches hold.
using System.Runtime.CompilerServices;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.Objects;

namespace StardewValley {
    public class GameLocation {
        public string Name;
        public string uniqueName;
        public string NameOrUniqueName => uniqueName ?? Name;
        public readonly NetBool isStructure = new();
        public readonly xTile.Map map;
        public ModDataDictionary modData { get; } = new();
        public readonly List<Furniture> furniture = [];
        public readonly OverlaidDictionary Objects = new();
        public readonly List<Building> buildings = [];
        public Building ParentBuilding;

        public GameLocation(string mapPath, string name) {
            Name = name;
            if (mapPath is not null) map = Game1.content.Load<xTile.Map>(mapPath);
        }

        public Furniture GetFurnitureAt(Vector2 tile) =>
            furniture.FirstOrDefault(item => item.GetBoundingBox().Contains((int)tile.X * 64 + 32, (int)tile.Y * 64 + 32));
    }

    public sealed class OverlaidDictionary : Dictionary<Vector2, Object> {
        public IEnumerable<KeyValuePair<Vector2, Object>> Pairs => this;
    }

    public class Farm(string mapPath, string name) : GameLocation(mapPath, name) { }
}

namespace StardewValley.Locations {
    /// <summary>
    /// A location whose walls and floors can be decorated. Its areas come from the map properties
    /// WallIDs and FloorIDs, comma-separated "ID x y width height" entries; an undecorated area reads "0".
    /// </summary>
    public class DecoratableLocation(string mapPath, string name) : GameLocation(mapPath, name) {
        public readonly List<string> wallpaperIDs = [], floorIDs = [];
        public readonly Dictionary<string, string> appliedWallpaper = [], appliedFloor = [];

        public void ReadWallpaperAndFloorTileData() {
            ReadAreas("WallIDs", wallpaperIDs, appliedWallpaper);
            ReadAreas("FloorIDs", floorIDs, appliedFloor);
        }

        private void ReadAreas(string property, List<string> areas, Dictionary<string, string> applied) {
            areas.Clear();
            foreach (string area in (map?.Properties.GetValueOrDefault(property) ?? "").Split(',', StringSplitOptions.RemoveEmptyEntries | StringSplitOptions.TrimEntries)) {
                areas.Add(area.Split(' ')[0]);
                applied.TryAdd(areas[^1], "0");
            }
        }

        /// <summary>Sets one area, or every area when none is named.</summary>
        public void SetWallpaper(string which, string area) => Apply(wallpaperIDs, appliedWallpaper, which, area);
        public void SetFloor(string which, string area) => Apply(floorIDs, appliedFloor, which, area);

        private static void Apply(List<string> areas, Dictionary<string, string> applied, string which, string area) {
            foreach (string id in area is null ? areas : [area]) applied[id] = which;
        }
    }
}

namespace StardewValley.Objects {
    public class Furniture : Object {
        /// <summary>The furniture the runs use: ID, name, width in tiles, and whether it is a fish tank.</summary>
        internal static readonly Dictionary<string, (string Name, int TilesWide, bool FishTank)> FurnitureData = new() {
            ["1226"] = ("Oak Table", 2, false),
            ["CCFishTank"] = ("Community Fish Tank", 3, true),
            ["2304"] = ("Small Fish Tank", 2, true),
            ["2312"] = ("Large Fish Tank", 3, true),
            ["2322"] = ("Deluxe Fish Tank", 3, true)
        };
        public bool AllowLocalRemoval = true;
        public GameLocation Location { get; set; }

        public Furniture(string itemId, Vector2 tile) {
            QualifiedItemId = "(F)" + itemId;
            Name = FurnitureData[itemId].Name;
            TileLocation = tile;
        }

        public static Furniture GetFurnitureInstance(string itemId, Vector2 tile) =>
            FurnitureData[itemId].FishTank ? new FishTankFurniture(itemId, tile) : new Furniture(itemId, tile);

        public override int maximumStackSize() => 1;
        public int getTilesWide() => FurnitureData[ItemId].TilesWide;
        public Rectangle GetBoundingBox() => new((int)TileLocation.X * 64, (int)TileLocation.Y * 64, getTilesWide() * 64, 64);
        public void actionOnPlayerEntryOrPlacement(GameLocation environment, bool dropDown) => Location = environment;

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool canBeRemoved(Farmer who) => true;
    }

    /// <summary>A tank one tile deep whose glass rises two tiles above it; it shows the fish placed in it.</summary>
    public class FishTankFurniture : Furniture {
        public enum FishTankCategories { None, Swim }
        public readonly NetMutex mutex = new();
        public readonly NetEvent0 refreshFishEvent = new();
        public readonly Inventory heldItems = [];
        public readonly List<TankFish> tankFish = [];
        public bool fishDirty = true;

        public FishTankFurniture(string itemId, Vector2 tile) : base(itemId, tile) => refreshFishEvent.onEvent += UpdateDecorAndFish;

        public FishTankCategories GetCategoryFromItem(Item item) => item.Category == FishCategory ? FishTankCategories.Swim : FishTankCategories.None;
        public int GetCapacityForCategory(FishTankCategories category) => category == FishTankCategories.Swim ? getTilesWide() * 2 : 0;

        public Rectangle GetTankBounds() {
            Rectangle box = GetBoundingBox();
            return new(box.X, box.Y - 128, box.Width, box.Height + 128);
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual void UpdateDecorAndFish() {
            tankFish.Clear();
            foreach (Item fish in heldItems.OfType<Item>().Where(item => GetCategoryFromItem(item) == FishTankCategories.Swim))
                tankFish.Add(new TankFish(this, fish));
        }

        /// <summary>The game's own tank interaction isn't reproduced: a hover check reports activity, a click does nothing.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public virtual bool checkForAction(Farmer who, bool justCheckingForActivity = false) => justCheckingForActivity;
    }

    public sealed class TankFish(FishTankFurniture tank, Item item) {
        public readonly FishTankFurniture Tank = tank;
        public readonly Item fishItem = item;
    }
}
