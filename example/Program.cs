// The start: plays the host's part (the game and SMAPI, through the stand-in in stubs/Stardew) and
// no more. It builds a small save, loads the mod folder as SMAPI does, raises the mod's events for
// a short session and renders one frame outside and one inside the Aquarium to PNG files.
using System.Reflection;
using BelleNix;
using Microsoft.Xna.Framework;
using Microsoft.Xna.Framework.Graphics;
using StardewModdingAPI;
using StardewModdingAPI.Events;
using StardewValley;
using StardewValley.Buildings;
using StardewValley.Objects;
using SObject = StardewValley.Object;

string modFolder = args.FirstOrDefault()
    ?? Assembly.GetEntryAssembly()!.GetCustomAttributes<AssemblyMetadataAttribute>().Single(meta => meta.Key == "ModFolder").Value!;
using Game1 game = new();
Mod mod = SCore.LoadMod(modFolder);
IBelleNixApi api = (IBelleNixApi)mod.GetApi()!;
Console.WriteLine($"Loaded {mod.ModManifest.Name} {mod.ModManifest.Version} from {Path.GetFullPath(modFolder)}");

// The save: the main farm with two outdoor Fish Ponds, the first stocked with a pending request
// and output; the player holds a Sunfish.
Farm farm = new(null, "Farm");
Game1.locations.Add(farm);
Game1.player = Game1.MasterPlayer = new Farmer { Name = "Host", UniqueMultiplayerID = 1, currentLocation = farm };
Game1.currentLocation = farm;
Game1.uniqueIDForThisGame = 20261213;
FishPond stocked = new(new Vector2(10, 6));
stocked.fishType.Value = "698";
stocked.currentOccupants.Value = stocked.maxOccupants.Value = 3;
stocked.neededItem.Value = ItemRegistry.Create("(O)390");
stocked.neededItemCount.Value = 1;
stocked.output.Value = ItemRegistry.Create("(O)812", 2);
farm.buildings.Add(stocked);
farm.buildings.Add(new FishPond(new Vector2(17, 6)));
Game1.player.Items[0] = ItemRegistry.Create("(O)145");

Context.IsWorldReady = true;
SCore.Raise(events => events.GameLoop.SaveLoaded, EventArgs.Empty);
Building aquarium = farm.buildings.Single(api.IsAquarium);
Console.WriteLine($"Tanks after the save loaded: {api.DescribeTanks(aquarium)}");

// Into the Aquarium, in front of the first empty tank: the action button, then ticks until the
// tank's lock arrives and the fish is stocked.
GameLocation interior = aquarium.GetIndoors()!;
SCore.Warp(interior);
SObject emptyTank = api.GetTanks(aquarium).First(tank => !tank.modData.Keys.Any(key => key.EndsWith("/Fish")));
Game1.player.Position = emptyTank.TileLocation * 64;
bool suppressed = SCore.PressButton(SButton.MouseRight, emptyTank.TileLocation);
int ticks = 0;
while (Game1.player.Items[0] is not null && ticks < 10) {
    SCore.Raise(events => events.GameLoop.UpdateTicked, EventArgs.Empty);
    ticks++;
}
Console.WriteLine($"Action button on the tank at {emptyTank.TileLocation} (suppressed: {suppressed}); stocked after {ticks} tick(s).");
Console.WriteLine($"Tanks after stocking: {api.DescribeTanks(aquarium)}");

Game1.stats.DaysPlayed++;
Game1.dayOfMonth++;
SCore.Raise(events => events.GameLoop.DayStarted, EventArgs.Empty);
Console.WriteLine($"Tanks after the day: {api.DescribeTanks(aquarium)}");

Game1.currentGameTime = new GameTime(TimeSpan.FromSeconds(1.3), TimeSpan.FromSeconds(1 / 60.0));
Render(farm, new Rectangle(aquarium.tileX.Value * 64 - 288, aquarium.tileY.Value * 64 - 352, 1024, 768), "farm.png");
Render(interior, new Rectangle(0, 0, 1408, 768), "aquarium.png");

// The host's world drawing, plainly: ground, buildings with their textures, tanks as glass; then
// the mod's RenderedWorld.
static void Render(GameLocation location, Rectangle viewport, string file) {
    SCore.Warp(location);
    Game1.viewport = viewport;
    GraphicsDevice device = Game1.graphics.GraphicsDevice;
    using RenderTarget2D target = new(device, viewport.Width, viewport.Height);
    using SpriteBatch batch = new(device);
    device.SetRenderTarget(target);
    device.Clear(location is Farm ? Color.DarkOliveGreen : Color.Tan);
    batch.Begin();
    foreach (Building building in location.buildings) {
        Rectangle source = building.getSourceRect();
        Rectangle drawn = new(building.tileX.Value * 64, (building.tileY.Value + building.tilesHigh.Value) * 64 - source.Height * 4, source.Width * 4, source.Height * 4);
        batch.Draw(Game1.content.Load<Texture2D>(building.GetData()!.Texture!), Game1.GlobalToLocal(viewport, drawn), source, Color.White);
    }
    foreach (FishTankFurniture tank in location.furniture.OfType<FishTankFurniture>())
        batch.Draw(Game1.staminaRect, Game1.GlobalToLocal(viewport, tank.GetTankBounds()), Color.SteelBlue);
    SCore.Raise(events => events.Display.RenderedWorld, new RenderedWorldEventArgs(batch));
    batch.End();
    device.SetRenderTarget(null);
    using (FileStream stream = File.Create(file)) target.SaveAsPng(stream, viewport.Width, viewport.Height);
    Console.WriteLine($"Rendered {location.Name} to {Path.GetFullPath(file)}");
}
