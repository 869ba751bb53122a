// Stand-in for the game (Stardew Valley): Game1's shared state, items, the player and chests,
// plain and small, with a graphics device created by MonoGame (under Xvfb where there's no display).
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using Netcode;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.FishPonds;
using StardewValley.ItemTypeDefinitions;
using StardewValley.Menus;
using StardewValley.Objects;
using StardewValley.Tools;

namespace StardewValley {
    public class Game1 : Game {
        public static GraphicsDeviceManager graphics;
        public static LocalizedContentManager content = new();
        public static Dictionary<string, BuildingData> buildingData = [];
        public static Dictionary<string, FishPondData> fishPondData = [];
        public static List<GameLocation> locations = [];
        public static Farmer player = new();
        public static Farmer MasterPlayer = player;
        public static GameLocation currentLocation;
        public static IClickableMenu activeClickableMenu;
        public static object locationRequest;
        public static Stats stats = new();
        public static ulong uniqueIDForThisGame;
        public static int dayOfMonth = 1;
        public static Rectangle viewport = new(0, 0, 1280, 720);
        public static GameTime currentGameTime = new();
        public static Texture2D staminaRect;
        public static SpriteFont smallFont;
        public static Color textColor = new(34, 17, 34);
        public static readonly List<string> hudMessages = [];

        /// <summary>Creates the graphics device, a 1×1 white texture and a blank font.</summary>
        public Game1() {
            graphics = new GraphicsDeviceManager(this);
            ((IGraphicsDeviceManager)graphics).CreateDevice();
            staminaRect = new Texture2D(GraphicsDevice, 1, 1);
            staminaRect.SetData([Color.White]);
            smallFont = new SpriteFont(new Texture2D(GraphicsDevice, 1, 1), [Rectangle.Empty], [Rectangle.Empty], ['?'], 26, 0,
                [new Vector3(0, 8, 0)], '?');
        }

        /// <summary>
        /// Plays nothing here, while the game plays the named sound cue.
        /// </summary>
        public static void playSound(string cueName) { }
        /// <summary>
        /// Only records the text in hudMessages, where the game queues a red HUD message to show on
        /// screen.
        /// </summary>
        public static void showRedMessage(string message) => hudMessages.Add(message);
        public static void drawObjectDialogue(string dialogue) => activeClickableMenu = new DialogueBox(dialogue);
        public static Farm getFarm() => locations.OfType<Farm>().First(farm => farm.Name == "Farm");
        /// <summary>
        /// Yields at most the host and the local player, where the game lists every farmer in the
        /// save, online or not.
        /// </summary>
        public static IEnumerable<Farmer> getAllFarmers() => new[] { MasterPlayer, player }.OfType<Farmer>().Distinct();

        public static GameLocation getLocationFromNameInLocationsList(string name, bool isStructure = false) =>
            (isStructure ? locations.SelectMany(location => location.buildings).Select(building => building.GetIndoors()) : locations)
            .FirstOrDefault(location => location?.NameOrUniqueName == name);

        public static Rectangle GlobalToLocal(Rectangle viewport, Rectangle globalPosition) =>
            new(globalPosition.X - viewport.X, globalPosition.Y - viewport.Y, globalPosition.Width, globalPosition.Height);
    }

    public sealed class Stats { public uint DaysPlayed; }

    public sealed class ModDataDictionary : Dictionary<string, string>, INetSerializable {
        public bool NeedsTick { get; set; }
        public bool ChildNeedsTick { get; set; }
    }

    public class Item : INetObject<NetFields> {
        public NetFields NetFields { get; } = new();
        public ModDataDictionary modData { get; } = new();
        public string QualifiedItemId { get; init; } = "";
        public string ItemId => QualifiedItemId[(QualifiedItemId.IndexOf(')') + 1)..];
        public string Name { get; set; } = "";
        public int Category { get; set; }
        public int Stack { get; set; } = 1;
        public virtual int maximumStackSize() => 999;
        public Item getOne() => ItemRegistry.Create(QualifiedItemId);
        public bool canStackWith(Item other) => other.QualifiedItemId == QualifiedItemId && maximumStackSize() > 1;
    }

    public class Object : Item {
        public const int FishCategory = -4;
        public readonly NetRef<Object> heldObject = new();
        public readonly NetBool readyForHarvest = new();
        public Vector2 TileLocation { get; set; }
    }

    public class Tool : Item {
        public override int maximumStackSize() => 1;
    }

    public static class ItemRegistry {
        /// <summary>The items the code and its runs use: qualified ID, name and category.</summary>
        private static readonly Dictionary<string, (string Name, int Category)> items = new() {
            ["(O)698"] = ("Sturgeon", Object.FishCategory),
            ["(O)800"] = ("Blobfish", Object.FishCategory),
            ["(O)145"] = ("Sunfish", Object.FishCategory),
            ["(O)388"] = ("Wood", -16),
            ["(O)390"] = ("Stone", -16),
            ["(O)766"] = ("Slime", -28),
            ["(O)812"] = ("Roe", -23),
            ["(O)GoldenAnimalCracker"] = ("Golden Animal Cracker", 0),
            ["(BC)130"] = ("Chest", 0),
            ["(T)FishingRod"] = ("Fishing Rod", 0)
        };

        public static Item Create(string itemId, int amount = 1) {
            if (itemId.StartsWith("(F)")) return Furniture.GetFurnitureInstance(itemId[3..], Vector2.Zero);
            ParsedItemData data = GetDataOrErrorItem(itemId);
            Item item = itemId.StartsWith("(T)") ? new FishingRod { QualifiedItemId = itemId } : new Object { QualifiedItemId = itemId };
            item.Name = data.DisplayName;
            item.Category = data.Category;
            item.Stack = amount;
            return item;
        }

        public static T Create<T>(string itemId, int amount = 1) where T : Item => (T)Create(itemId, amount);

        /// <summary>
        /// IDs outside the table above give "Error Item" with category 0, and unqualified IDs are
        /// not resolved here, unlike the game, which finds their item type.
        /// </summary>
        public static ParsedItemData GetDataOrErrorItem(string itemId) =>
            items.TryGetValue(itemId, out var data) ? new(data.Name, data.Category) : new("Error Item", 0);

        /// <summary>
        /// Any identifier yields a definition here, and only "(F)" lists IDs, those of the stub's
        /// furniture table, while the game throws for an unknown type identifier.
        /// </summary>
        public static ItemTypeDefinition RequireTypeDefinition(string typeDefinitionId) => new(typeDefinitionId);
    }

    public sealed class FarmerTeam {
        public readonly NetDictionary<string, Inventory> globalInventories = new();
        public readonly NetBool useSeparateWallets = new();
    }

    public class Farmer {
        public const int MaxItems = 12;
        public long UniqueMultiplayerID { get; set; }
        public string Name { get; set; } = "";
        public GameLocation currentLocation;
        public Vector2 Position;
        public FarmerTeam team = new();
        public Inventory Items { get; } = [.. new Item[MaxItems]];
        public int CurrentToolIndex;
        public Item CurrentItem => Items[CurrentToolIndex];
        public Tool CurrentTool => CurrentItem as Tool;
        public Object ActiveObject => CurrentItem as Object;

        public bool couldInventoryAcceptThisItem(Item item) => Items.Contains(null) || FindStack(item) != null;

        public bool addItemToInventoryBool(Item item) {
            if (!couldInventoryAcceptThisItem(item)) return false;
            if (FindStack(item) is { } stack) stack.Stack += item.Stack;
            else Items[Items.IndexOf(null)] = item;
            return true;
        }

        private Item FindStack(Item item) =>
            Items.FirstOrDefault(slot => slot != null && slot.canStackWith(item) && slot.Stack + item.Stack <= slot.maximumStackSize());

        public void removeItemFromInventory(Item item) {
            int index = Items.IndexOf(item);
            if (index >= 0) Items[index] = null;
        }
    }
}

namespace StardewValley.ItemTypeDefinitions {
    public sealed class ParsedItemData(string displayName, int category) {
        public string DisplayName => displayName;
        public int Category => category;
        /// <summary>Item art isn't available: every item shows as a blank white square.</summary>
        public Texture2D GetTexture() => Game1.staminaRect;
        public Rectangle GetSourceRect() => new(0, 0, 1, 1);
    }

    public sealed class ItemTypeDefinition(string identifier) {
        public IEnumerable<string> GetAllIds() => identifier == "(F)" ? Furniture.FurnitureData.Keys : [];
    }
}

namespace StardewValley.Tools {
    public sealed class FishingRod : Tool { }
}

namespace StardewValley.Menus {
    public class IClickableMenu { }
    public sealed class DialogueBox(string dialogue) : IClickableMenu {
        public string Dialogue => dialogue;
    }
}

namespace StardewValley.Objects {
    public sealed class Inventory : List<Item>, INetObject<NetFields> {
        public NetFields NetFields { get; } = new();
    }

    public class Chest : Object {
        public enum SpecialChestTypes { None, MiniShippingBin, JunimoChest }
        public readonly NetRef<Inventory> netItems = new() { Value = [] };
        public readonly NetEnum<SpecialChestTypes> specialChestType = new();
        public readonly NetString globalInventoryId = new();
        public readonly NetDictionary<long, Inventory> separateWalletItems = new();
        private readonly NetMutex mutex = new();

        /// <summary>
        /// playerChest is ignored here, while the game stores it to mark the chest as one the
        /// player placed.
        /// </summary>
        public Chest(bool playerChest, string itemId) {
            QualifiedItemId = "(BC)" + itemId;
            Name = ItemRegistry.GetDataOrErrorItem(QualifiedItemId).DisplayName;
        }

        public Inventory Items => netItems.Value!;
        public string GlobalInventoryId => globalInventoryId.Value;
        public SpecialChestTypes SpecialChestType => specialChestType.Value;
        /// <summary>
        /// Fixed at 36 here, while the game's capacity depends on the chest's type, as with big
        /// chests and Junimo chests.
        /// </summary>
        public int GetActualCapacity() => 36;
        public NetMutex GetMutex() => mutex;
        public void clearNulls() => Items.RemoveAll(item => item is null);

        /// <summary>Adds onto matching stacks, then into a free slot; returns what didn't fit.</summary>
        public Item addItem(Item item) {
            foreach (Item stack in Items.Where(stack => stack != null && stack.canStackWith(item))) {
                int moved = Math.Min(item.Stack, stack.maximumStackSize() - stack.Stack);
                stack.Stack += moved;
                item.Stack -= moved;
                if (item.Stack <= 0) return null;
            }
            if (Items.Count(stack => stack != null) >= GetActualCapacity()) return item;
            Items.Add(item);
            return null;
        }
    }
}
