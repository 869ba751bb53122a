// Stand-in for the game (Stardew Valley): buildings, the fish pond's rule, the game's data types
// with a small base data set, and xTile's map read from a TMX file.
using System.Xml.Linq;
using Microsoft.Xna.Framework;
using Netcode;
using StardewValley.Buildings;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.FishPonds;

namespace StardewValley.Buildings {
    public class Building {
        public readonly Guid id = Guid.NewGuid();
        public readonly NetString buildingType = new(), parentLocationName = new();
        public readonly NetInt tileX = new(), tileY = new(), tilesWide = new(), tilesHigh = new(), daysOfConstructionLeft = new();
        public readonly NetLong owner = new();
        public readonly NetRef<GameLocation> indoors = new();
        public ModDataDictionary modData { get; } = new();

        public Building(string type, Vector2 tile) {
            buildingType.Value = type;
            tileX.Value = (int)tile.X;
            tileY.Value = (int)tile.Y;
            tilesWide.Value = GetData()?.Size.X ?? 1;
            tilesHigh.Value = GetData()?.Size.Y ?? 1;
        }

        /// <summary>
        /// Only FishPond is made as a subclass here, while the game creates whichever type the
        /// data's BuildingType names.
        /// </summary>
        public static Building CreateInstanceFromId(string typeId, Vector2 tile) =>
            Game1.buildingData.GetValueOrDefault(typeId)?.BuildingType == typeof(FishPond).FullName ? new FishPond(tile) : new Building(typeId, tile);

        public BuildingData GetData() => Game1.buildingData.GetValueOrDefault(buildingType.Value ?? "");
        public GameLocation GetIndoors() => indoors.Value;
        public Rectangle getSourceRect() => GetData()?.SourceRect ?? new(0, 0, tilesWide.Value * 16, tilesHigh.Value * 16);

        /// <summary>Creates the interior from the data's IndoorMap (under Maps/) and IndoorMapType.</summary>
        public void load() {
            if (indoors.Value is not null || GetData() is not { IndoorMap: { } map } data) return;
            Type type = typeof(GameLocation).Assembly.GetType(data.IndoorMapType ?? typeof(GameLocation).FullName, throwOnError: true);
            GameLocation interior = (GameLocation)Activator.CreateInstance(type, "Maps/" + map, map);
            interior.uniqueName = map + id;
            interior.isStructure.Value = true;
            indoors.Value = interior;
            UpdateIndoorParent();
        }

        public void UpdateIndoorParent() {
            if (indoors.Value is { } interior) interior.ParentBuilding = this;
        }
    }

    /// <summary>
    /// A plain pond rule: a fish spawns once SpawnTime days have passed below the population limit;
    /// an empty output fills with the produced item (twice as many with a Golden Animal Cracker); at a
    /// population gate not yet unlocked the pond asks for that gate's item, and ResolveNeeds unlocks it.
    /// </summary>
    public class FishPond(Vector2 tile) : Building("Fish Pond", tile) {
        public readonly NetString fishType = new();
        public readonly NetInt currentOccupants = new(), maxOccupants = new(), lastUnlockedPopulationGate = new(), daysSinceSpawn = new(), neededItemCount = new();
        public readonly NetBool goldenAnimalCracker = new(), hasCompletedRequest = new();
        public readonly NetRef<Item> neededItem = new(), output = new();

        public FishPondData GetFishPondData() => Game1.fishPondData.GetValueOrDefault(fishType.Value ?? "");

        /// <summary>The limit is the lowest gate not yet unlocked, else the fish's maximum population.</summary>
        public void UpdateMaximumOccupancy() {
            if (GetFishPondData() is not { } data) return;
            maxOccupants.Value = data.PopulationGates.Keys.Where(gate => gate > lastUnlockedPopulationGate.Value).DefaultIfEmpty(data.MaxPopulation).Min();
        }

        public void dayUpdate(int dayOfMonth) {
            hasCompletedRequest.Value = false;
            if (GetFishPondData() is not { } data || currentOccupants.Value <= 0) return;
            if (++daysSinceSpawn.Value >= data.SpawnTime && currentOccupants.Value < maxOccupants.Value) {
                currentOccupants.Value++;
                daysSinceSpawn.Value = 0;
            }
            // An empty output is always filled here with one fixed item, while the game picks
            // output from the pond data's list of produced items by chance.
            output.Value ??= ItemRegistry.Create(data.ProducedItemId, goldenAnimalCracker.Value ? 2 : 1);
            if (neededItem.Value is null && currentOccupants.Value >= maxOccupants.Value
                && data.PopulationGates.TryGetValue(maxOccupants.Value, out string request)) {
                // The request here is the gate's one fixed item and count, whereas the game's
                // gates hold several possible requests, and the game picks one and varies its
                // count at random.
                string[] parts = request.Split(' ');
                neededItem.Value = ItemRegistry.Create(parts[0]);
                neededItemCount.Value = int.Parse(parts[1]);
            }
        }

        public void ResolveNeeds(Farmer who) {
            lastUnlockedPopulationGate.Value = maxOccupants.Value;
            neededItem.Value = null;
            neededItemCount.Value = -1;
            hasCompletedRequest.Value = true;
            UpdateMaximumOccupancy();
        }
    }
}

namespace StardewValley.GameData.Buildings {
    public class BuildingData {
        public string Name, NameForGeneralType, Description, Texture, IndoorMap, IndoorMapType, CollisionMap, Builder, BuildingToUpgrade, BuildCondition, BuildingType;
        public Rectangle SourceRect;
        public bool DrawShadow = true;
        public Point Size = new(1, 1), HumanDoor = new(-1, -1), SeasonOffset;
        public Vector2 DrawOffset;
        public List<BuildingSkin> Skins = [];
        public List<BuildingDrawLayer> DrawLayers = [];
        public int BuildCost, BuildDays;
        public List<BuildingMaterial> BuildMaterials;
        public Dictionary<string, string> CustomFields;
    }

    public class BuildingMaterial {
        public string ItemId;
        public int Amount;
    }

    public class BuildingSkin { public string Id; }
    public class BuildingDrawLayer { }
}

namespace StardewValley.GameData.FishPonds {
    public class FishPondData {
        public int SpawnTime = 1, MaxPopulation = 10;
        public string ProducedItemId = "(O)812";
        /// <summary>Population gate → the requested item and count, as "(O)390 5".</summary>
        public Dictionary<int, string> PopulationGates = [];
    }
}

namespace StardewValley.GameData {
    /// <summary>The game's base data that the runs need, created fresh for each load.</summary>
    internal static class BaseData {
        public static object Buildings() => new Dictionary<string, BuildingData> {
            ["Fish Pond"] = new() {
                Name = "Fish Pond", BuildingType = typeof(FishPond).FullName, Texture = "Buildings/Fish Pond", Size = new(5, 5),
                SourceRect = new(0, 0, 80, 80), Builder = "Robin", BuildCost = 5000, BuildDays = 2,
                BuildMaterials = [new() { ItemId = "(O)390", Amount = 200 }, new() { ItemId = "(O)766", Amount = 5 }]
            },
            ["Shed"] = new() {
                Name = "Shed", Texture = "Buildings/Shed", Size = new(7, 3), HumanDoor = new(3, 2), SourceRect = new(0, 0, 112, 96),
                IndoorMap = "Shed", IndoorMapType = "StardewValley.Locations.DecoratableLocation", Builder = "Robin", BuildCost = 15000,
                BuildDays = 2, BuildMaterials = [new() { ItemId = "(O)388", Amount = 300 }], Skins = [new() { Id = "Shed_Stone" }],
                CustomFields = new() { ["Shed/Kind"] = "Storage" }
            },
            ["Slime Hutch"] = new() {
                Name = "Slime Hutch", Texture = "Buildings/Slime Hutch", Size = new(11, 6), HumanDoor = new(5, 5), Builder = "Robin",
                BuildCost = 10000, BuildDays = 2, IndoorMap = "SlimeHutch"
            }
        };

        public static object FishPonds() => new Dictionary<string, FishPondData> {
            ["698"] = new() { SpawnTime = 4, PopulationGates = { [3] = "(O)390 1", [6] = "(O)766 2" } },
            ["800"] = new() { SpawnTime = 3, PopulationGates = { [4] = "(O)388 5", [8] = "(O)390 10" } },
            ["145"] = new() { SpawnTime = 1, PopulationGates = { [2] = "(O)388 3", [5] = "(O)390 5" } }
        };
    }
}

namespace xTile {
    public sealed class Map {
        public readonly Dictionary<string, string> Properties = [];
        public readonly List<Layer> Layers = [];

        /// <summary>Reads a TMX file's map properties and layers.</summary>
        public static Map LoadTmx(string path) {
            // Only the map properties and layer names are read, and tiles, tilesheets and layer
            // properties are dropped, unlike a real xTile map.
            XElement root = XDocument.Load(path).Root!;
            Map map = new();
            foreach (XElement property in root.Element("properties")?.Elements("property") ?? [])
                map.Properties[(string)property.Attribute("name")] = (string)property.Attribute("value");
            foreach (XElement layer in root.Elements("layer"))
                map.Layers.Add(new((string)layer.Attribute("name")));
            return map;
        }
    }

    public sealed record Layer(string Id);
}
