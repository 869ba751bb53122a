using System.Collections.Generic;
using Netcode;
using StardewValley;
using StardewValley.Objects;

namespace DalroVel.Multiplayer;

internal static class InventoryReplication
{
    /// <summary>
    /// Null counts as unsettled, so callers treat absent fields as still arriving.
    /// </summary>
    internal static bool IsSettled(INetSerializable? fields)
    {
        return fields is not null && !fields.NeedsTick && !fields.ChildNeedsTick;
    }

    /// <summary>
    /// A chest reference is only meaningful once every field that routes
    /// GetItemsForPlayer has arrived.
    /// </summary>
    internal static bool IsSettled(Chest? chest)
    {
        if (chest is null || !IsSettled(chest.netItems) || !IsSettled(chest.specialChestType) || !IsSettled(chest.globalInventoryId))
            return false;

        // A Junimo chest without an explicit id reads the shared "JunimoChests" inventory, so it
        // waits on the team's global inventories too.
        string? globalInventoryId = chest.GlobalInventoryId;
        if (globalInventoryId is null && chest.SpecialChestType == Chest.SpecialChestTypes.JunimoChest)
            globalInventoryId = "JunimoChests";
        if (globalInventoryId is not null)
            return Game1.player?.team is not null && IsSettled(Game1.player.team.globalInventories);

        // Mini shipping bins route per wallet, so both the team's wallet mode and the chest's
        // per-wallet items must have arrived.
        if (chest.SpecialChestType == Chest.SpecialChestTypes.MiniShippingBin)
            return Game1.player?.team is not null && IsSettled(Game1.player.team.useSeparateWallets) && IsSettled(chest.separateWalletItems);

        return true;
    }

    /// <summary>
    /// Checks the collection's own net fields as well as each item's, since the
    /// wrapper can be settled while individual slots are still arriving.
    /// </summary>
    internal static bool IsSettled(IEnumerable<Item>? items)
    {
        if (items is null)
            return false;
        // Both the collection's field group and its own serializable state are checked, since
        // either can lag behind the other.
        if (items is INetObject<NetFields> netFieldSource && !IsSettled(netFieldSource.NetFields))
            return false;
        if (items is INetSerializable itemSource && !IsSettled(itemSource))
            return false;

        foreach (Item item in items)
        {
            // Null slots are empty and skipped; any populated item still ticking makes the whole
            // collection unsettled.
            if (item is not null && !IsSettled(item.NetFields))
                return false;
        }

        return true;
    }
}
