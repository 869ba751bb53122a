// Stand-in for SMAPI, the mod loader: the mod-facing API and a plain loader that reads a mod
// folder's manifest.json, creates its Mod from EntryDll and raises its events for the host.
using System.Reflection;
using System.Text.Json;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.GameData.Buildings;
using StardewValley.GameData.FishPonds;

namespace StardewModdingAPI {
    /// <summary>
    /// SMAPI's LogLevel also has Debug and Alert, but this stub has only these four.
    /// </summary>
    public enum LogLevel { Trace, Info, Warn, Error }

    public interface IMonitor {
        void Log(string message, LogLevel level = LogLevel.Trace);
        void LogOnce(string message, LogLevel level = LogLevel.Trace);
    }

    public interface IModHelper {
        string DirectoryPath { get; }
        ModEvents Events { get; }
        InputHelper Input { get; }
    }

    public sealed class Manifest {
        public string Name { get; init; } = "";
        public string Version { get; init; } = "";
        public string UniqueID { get; init; } = "";
        public string EntryDll { get; init; } = "";
    }

    public abstract class Mod {
        public IModHelper Helper { get; internal set; }
        public IMonitor Monitor { get; internal set; }
        public Manifest ModManifest { get; internal set; }
        public abstract void Entry(IModHelper helper);
        public virtual object GetApi() => null;
    }

    public sealed class InputHelper {
        public readonly HashSet<SButton> Suppressed = [];
        /// <summary>
        /// Only records the button for PressButton to find and remove, whereas SMAPI's Suppress
        /// keeps the game from receiving the input.
        /// </summary>
        public void Suppress(SButton button) => Suppressed.Add(button);
    }

    internal sealed class ModHelper(string directoryPath) : IModHelper {
        public string DirectoryPath => directoryPath;
        public ModEvents Events { get; } = new();
        public InputHelper Input { get; } = new();
    }

    internal sealed class Monitor(string source) : IMonitor {
        private readonly HashSet<string> logged = [];
        /// <summary>
        /// Writes only to Console.Out, where Host.CaptureLog reads it, while SMAPI also writes each
        /// entry to its log file.
        /// </summary>
        public void Log(string message, LogLevel level = LogLevel.Trace) => Console.WriteLine($"[{source}] {level.ToString().ToUpperInvariant()} {message}");
        public void LogOnce(string message, LogLevel level = LogLevel.Trace) {
            if (logged.Add(message)) Log(message, level);
        }
    }

    public static class Context {
        public static bool IsWorldReady { get; set; }
        public static bool IsMainPlayer => Game1.player == Game1.MasterPlayer && ScreenId == 0;
        public static int ScreenId { get; set; }
    }

    public enum SButton { MouseLeft, MouseRight, ControllerA, ControllerX }

    public static class SButtonExtensions {
        public static bool IsActionButton(this SButton button) => button is SButton.MouseRight or SButton.ControllerA;
        public static bool IsUseToolButton(this SButton button) => button is SButton.MouseLeft or SButton.ControllerX;
    }

    /// <summary>The loader and the host's side of the events.</summary>
    public static class SCore {
        public static readonly List<Mod> Mods = [];

        public static Mod LoadMod(string folder) {
            Manifest manifest = JsonSerializer.Deserialize<Manifest>(File.ReadAllText(Path.Combine(folder, "manifest.json")));
            Assembly assembly = Assembly.LoadFrom(Path.Combine(folder, manifest.EntryDll));
            Mod mod = (Mod)Activator.CreateInstance(assembly.GetTypes().Single(type => type.IsSubclassOf(typeof(Mod)) && !type.IsAbstract));
            mod.ModManifest = manifest;
            mod.Monitor = new Monitor(manifest.Name);
            mod.Helper = new ModHelper(folder);
            Mods.Add(mod);
            mod.Entry(mod.Helper);
            // The game reads its data once the mods can edit it.
            Game1.buildingData = Game1.content.Load<Dictionary<string, BuildingData>>("Data/Buildings");
            Game1.fishPondData = Game1.content.Load<Dictionary<string, FishPondData>>("Data/FishPondData");
            return mod;
        }

        public static void Raise<T>(Func<ModEvents, EventHandler<T>> handler, T args) {
            // Here a handler's exception propagates to the caller and skips the remaining mods,
            // unlike SMAPI, which catches and logs it for each mod.
            foreach (Mod mod in Mods) handler(mod.Helper.Events)?.Invoke(mod, args);
        }

        public static void Warp(GameLocation location) {
            Game1.player.currentLocation = Game1.currentLocation = location;
            Raise(events => events.Player.Warped, new WarpedEventArgs(Game1.player, location));
        }

        /// <summary>Raises ButtonPressed and tells whether a mod suppressed the button.</summary>
        public static bool PressButton(SButton button, Vector2 grabTile) {
            Raise(events => events.Input.ButtonPressed, new ButtonPressedEventArgs(button, new CursorPosition(grabTile)));
            return Mods.Count(mod => mod.Helper.Input.Suppressed.Remove(button)) > 0;
        }
    }
}

namespace StardewModdingAPI.Utilities {
    public sealed class PerScreen<T>(Func<T> create) {
        private readonly Dictionary<int, T> values = [];
        public T Value {
            get => values.TryGetValue(Context.ScreenId, out T value) ? value : values[Context.ScreenId] = create();
            set => values[Context.ScreenId] = value;
        }
    }
}

namespace StardewModdingAPI.Events {
    public sealed class ModEvents {
        public readonly ContentEvents Content = new();
        public readonly GameLoopEvents GameLoop = new();
        public readonly PlayerEvents Player = new();
        public readonly InputEvents Input = new();
        public readonly DisplayEvents Display = new();
    }
    public sealed class ContentEvents { public EventHandler<AssetRequestedEventArgs> AssetRequested; }
    public sealed class GameLoopEvents {
        public EventHandler<EventArgs> SaveLoaded, DayStarted, UpdateTicked, ReturnedToTitle;
    }
    public sealed class PlayerEvents { public EventHandler<WarpedEventArgs> Warped; }
    public sealed class InputEvents { public EventHandler<ButtonPressedEventArgs> ButtonPressed; }
    public sealed class DisplayEvents { public EventHandler<RenderedWorldEventArgs> RenderedWorld; }

    public sealed record WarpedEventArgs(Farmer Player, GameLocation NewLocation) {
        public bool IsLocalPlayer => Player == Game1.player;
    }
    public sealed record CursorPosition(Vector2 GrabTile);
    public sealed record ButtonPressedEventArgs(SButton Button, CursorPosition Cursor);
    public sealed record RenderedWorldEventArgs(SpriteBatch SpriteBatch);

    public enum AssetLoadPriority { Low, Medium, High, Exclusive }

    public sealed class AssetName(string name) {
        public bool IsEquivalentTo(string other) =>
            string.Equals(name.Replace('\\', '/'), other.Replace('\\', '/'), StringComparison.OrdinalIgnoreCase);
    }

    public sealed class AssetData(object data) {
        public object Data { get; } = data;
        public AssetDataForDictionary<TKey, TValue> AsDictionary<TKey, TValue>() => new((IDictionary<TKey, TValue>)Data);
    }
    public sealed record AssetDataForDictionary<TKey, TValue>(IDictionary<TKey, TValue> Data);

    /// <summary>Raised for one mod when an asset loads; it can supply the asset from its folder or edit it.</summary>
    public sealed class AssetRequestedEventArgs(string name, string modFolder) {
        internal Func<object> Load;
        internal readonly List<Action<AssetData>> Edits = [];
        public AssetName NameWithoutLocale { get; } = new(name);
        /// <summary>
        /// The priority is ignored, and the last mod in SCore.Mods to call this wins in Load,
        /// whereas SMAPI settles competing loads by priority.
        /// </summary>
        public void LoadFromModFile<T>(string relativePath, AssetLoadPriority priority) where T : notnull =>
            Load = () => LocalizedContentManager.LoadFile<T>(Path.Combine(modFolder, relativePath));
        public void Edit(Action<AssetData> apply) => Edits.Add(apply);
    }
}

namespace StardewValley {
    /// <summary>Loads assets from the game's base data, then lets each mod load or edit them.</summary>
    public sealed class LocalizedContentManager {
        public readonly Dictionary<string, Func<object>> BaseAssets = new(StringComparer.OrdinalIgnoreCase) {
            ["Data/Buildings"] = GameData.BaseData.Buildings,
            ["Data/FishPondData"] = GameData.BaseData.FishPonds
        };

        public T Load<T>(string assetName) {
            assetName = assetName.Replace('\\', '/');
            Func<object> load = BaseAssets.GetValueOrDefault(assetName);
            List<Action<AssetData>> edits = [];
            foreach (Mod mod in SCore.Mods) {
                AssetRequestedEventArgs e = new(assetName, mod.Helper.DirectoryPath);
                mod.Helper.Events.Content.AssetRequested?.Invoke(mod, e);
                load = e.Load ?? load;
                edits.AddRange(e.Edits);
            }
            AssetData asset = new((load ?? throw new FileNotFoundException($"No asset named {assetName}."))());
            foreach (Action<AssetData> edit in edits) edit(asset);
            return (T)asset.Data;
        }

        /// <summary>
        /// Reads only Texture2D and xTile.Map files, while SMAPI's mod file loading also handles
        /// other types such as JSON data.
        /// </summary>
        internal static object LoadFile<T>(string path) =>
            typeof(T) == typeof(Texture2D) ? Texture2D.FromFile(Game1.graphics.GraphicsDevice, path)
            : typeof(T) == typeof(xTile.Map) ? xTile.Map.LoadTmx(path)
            : throw new NotSupportedException($"Can't read {typeof(T).Name} from {path}.");
    }
}
