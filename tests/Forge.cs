using System;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

// The game's state is static, so tests run one at a time.
[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace ValtaRia.Tests
{
    /// <summary>The loader's and the player's part, as the tests need it.</summary>
    internal static class Forge
    {
        /// <summary>A new world with the plug-in loaded, as after the loader has run.</summary>
        internal static World Build()
        {
            if (Chainloader.Plugins.Count == 0) Chainloader.Load(typeof(Plugin).Assembly);
            return World.Build();
        }

        /// <summary>A sword of the quality and the items, with the inventory open at the forge.</summary>
        internal static World AtForge(int swordQuality, params string[] items)
        {
            World world = Build();
            world.Give("SwordIron", swordQuality);
            foreach (string item in items) world.Give(item);
            world.Give("Iron", 1, 100);
            world.OpenAt(world.Forge);
            world.Frame();
            return world;
        }

        /// <summary>What the action printed, as the game's console shows it.</summary>
        internal static string Printed(Action action)
        {
            var log = new StringWriter();
            TextWriter console = Console.Out;
            Console.SetOut(log);
            try
            {
                action();
            }
            finally
            {
                Console.SetOut(console);
            }
            return log.ToString();
        }

        internal static Button Swap(World world, int slot)
        {
            Transform swap = world.Gui.m_recipeRequirementList[slot].transform.Find("Goodtential cycle button");
            return swap != null ? swap.GetComponent<Button>() : null;
        }

        internal static Transform Picker(World world) => world.Gui.m_variantDialog.transform.parent.Find("Goodtential picker");

        /// <summary>The picker's options while it is open, else none.</summary>
        internal static Button[] PickerOptions(World world)
        {
            Transform picker = Picker(world);
            return picker != null && picker.gameObject.activeSelf ? picker.GetComponentsInChildren<Button>() : new Button[0];
        }

        internal static string OptionText(Button option) => option.GetComponent<UITooltip>().m_text;

        internal static string Text(World world, int slot, string part)
            => world.Gui.m_recipeRequirementList[slot].transform.Find(part).GetComponent<TMPro.TMP_Text>().text;

        internal static UITooltip Tooltip(World world, int slot) => world.Gui.m_recipeRequirementList[slot].GetComponent<UITooltip>();

        internal static int Count(World world, string prefab)
            => world.Player.GetInventory().CountItems(ObjectDB.instance.GetItemPrefab(prefab).GetComponent<ItemDrop>().m_itemData.m_shared.m_name);

        internal static ItemDrop.ItemData Sword(World world)
            => world.Player.GetInventory().m_inventory.FirstOrDefault(item => item.m_dropPrefab.name == "SwordIron");
    }
}
