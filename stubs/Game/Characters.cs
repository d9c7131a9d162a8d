// Stand-in for the game's player and inventory: a grid of item stacks that counts, pays and takes
// back items, and a player who holds one, stands at a station and is told messages.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
}

public class Humanoid : Character
{
    public Inventory m_inventory = new Inventory(8, 4);

    public Inventory GetInventory() => m_inventory;
}

public class Player : Humanoid
{
    public static Player m_localPlayer;
    // Saved with the character.
    public Dictionary<string, string> m_customData = new Dictionary<string, string>();
    public long m_playerID;
    public bool m_noCostCheat;
    public CraftingStation m_currentStation;
    public string m_lastCenterMessage;

    public long GetPlayerID() => m_playerID;
    public CraftingStation GetCurrentCraftingStation() => m_currentStation;
    public bool NoCostCheat() => m_noCostCheat;

    private bool CostWaived => NoCostCheat() || ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoCraftCost);

    /// <summary>An upgrader resource costs its amount on every attempt; anything else its amount for the level.</summary>
    internal static int Cost(Piece.Requirement requirement, int qualityLevel)
        => requirement.m_upgraderResource ? requirement.m_amount : requirement.GetAmount(qualityLevel);

    private bool Has(Piece.Requirement requirement, int qualityLevel)
        => m_inventory.CountItems(requirement.m_resItem.m_itemData.m_shared.m_name) >= Cost(requirement, qualityLevel);

    public bool HaveRequirements(Recipe recipe, bool discover, int qualityLevel)
    {
        if (CostWaived) return true;
        Piece.Requirement[] requirements = recipe.m_resources.Where(r => r != null && r.m_resItem != null).ToArray();
        return recipe.m_requireOnlyOneIngredient
            ? requirements.Any(r => Has(r, qualityLevel))
            : requirements.All(r => Has(r, qualityLevel));
    }

    /// <summary>Pays every requirement, or only the first one held when one ingredient suffices.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ConsumeResources(Piece.Requirement[] requirements, int qualityLevel, bool onlyOneIngredient = false)
    {
        if (CostWaived) return;
        foreach (Piece.Requirement requirement in requirements.Where(r => r != null && r.m_resItem != null))
        {
            if (onlyOneIngredient && !Has(requirement, qualityLevel)) continue;
            m_inventory.RemoveItem(requirement.m_resItem.m_itemData.m_shared.m_name, Cost(requirement, qualityLevel));
            if (onlyOneIngredient) return;
        }
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        Console.WriteLine("[" + type + "] " + msg);
        if (type == MessageHud.MessageType.Center) m_lastCenterMessage = msg;
    }
}

public class Inventory
{
    public int m_width;
    public int m_height;
    public List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    public Inventory(int width, int height)
    {
        m_width = width;
        m_height = height;
    }

    public int GetEmptySlots() => m_width * m_height - m_inventory.Count;

    public int CountItems(string name, int quality = -1, bool matchWorldLevel = true)
        => m_inventory.Where(item => item.m_shared.m_name == name && (quality < 0 || item.m_quality == quality)).Sum(item => item.m_stack);

    public List<ItemDrop.ItemData> GetAllItemsOfType(ItemDrop.ItemData.ItemType type, bool includeStacks)
        => m_inventory.Where(item => item.m_shared.m_itemType == type).ToList();

    public bool ContainsItem(ItemDrop.ItemData item) => m_inventory.Contains(item);

    public bool RemoveItem(ItemDrop.ItemData item) => m_inventory.Remove(item);

    /// <summary>Takes the amount from the stacks of that name, emptied stacks leaving the grid.</summary>
    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int taken = Math.Min(amount, item.m_stack);
            item.m_stack -= taken;
            amount -= taken;
            if (item.m_stack <= 0) m_inventory.Remove(item);
        }
    }

    /// <summary>
    /// Makes items of the named prefab and puts them at the position, or in the first free cell
    /// when it is taken or off the grid; a stackable item joins a stack of its kind. Returns null
    /// when the prefab is unknown or the grid is full.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData AddItem(string name, int stack, int quality, int variant, long crafterID, string crafterName, Vector2i position, bool pickedUp, bool silent, bool keepStack)
    {
        GameObject prefab = ObjectDB.instance.GetItemPrefab(name);
        if (prefab == null) return null;
        ItemDrop.ItemData item = prefab.GetComponent<ItemDrop>().m_itemData.Clone();
        ItemDrop.ItemData stackOf = m_inventory.FirstOrDefault(i => i.m_shared == item.m_shared && i.m_quality == quality);
        if (item.m_shared.m_maxStackSize > 1 && stackOf != null)
        {
            stackOf.m_stack += stack;
            return stackOf;
        }
        if (!Free(position)) position = FirstFree();
        if (position.x < 0) return null;
        item.m_stack = stack;
        item.m_quality = quality;
        item.m_variant = variant;
        item.m_dropPrefab = prefab;
        item.m_gridPos = position;
        m_inventory.Add(item);
        return item;
    }

    private bool Free(Vector2i cell)
        => cell.x >= 0 && cell.y >= 0 && cell.x < m_width && cell.y < m_height
            && !m_inventory.Any(i => i.m_gridPos.x == cell.x && i.m_gridPos.y == cell.y);

    private Vector2i FirstFree()
    {
        for (int y = 0; y < m_height; y++)
            for (int x = 0; x < m_width; x++)
                if (Free(new Vector2i(x, y))) return new Vector2i(x, y);
        return new Vector2i(-1, -1);
    }
}
