// The start: plays the loader's and the game's part. The Chainloader loads the plug-in assembly,
// the stand-in world is built, and the player refines a sword at the forge.
using System;
using System.IO;
using System.Reflection;
using System.Text.RegularExpressions;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

internal static class Program
{
    private static void Main()
    {
        Chainloader.Load(Assembly.LoadFrom(Path.Combine(AppContext.BaseDirectory, "ValtaRia.dll")));
        // A fixed seed makes every Random.value roll repeat from run to run, so the outcome
        // DoCrafting draws for the upgrade is the same each time.
        UnityEngine.Random.InitState(7);
        World world = World.Build();
        // The returned item is kept only for its shared data: the upgrade removes this object from
        // the inventory and adds a new one, so the result is found again below by comparing
        // m_shared.
        ItemDrop.ItemData sword = world.Give("SwordIron", 5);
        world.Give("Upgrader1Weapon");
        world.Give("Upgrader2Weapon");
        world.Give("TrophyBoar");
        world.Give("TrophyWolf");
        world.Give("Iron", 1, 40);
        world.OpenAt(world.Forge);
        world.Frame();
        Print("At the forge", world.Gui);

        // Slots 1 and 3 carry the swap button; each click is followed by pressing the second
        // button of the picker that sits beside the variant dialog.
        world.Click(SwapButton(world.Gui, 1));
        world.Click(PickerOption(world.Gui, 1));
        world.Click(SwapButton(world.Gui, 3));
        world.Click(PickerOption(world.Gui, 1));
        Print("Idol and trophy chosen", world.Gui);

        // The craft button starts the panel's timer. The loop then runs half-second frames until
        // the timer is negative again, which UpdateRecipe sets once the upgrade is done. If the
        // craft was refused, the timer is still -1 and no frame runs.
        world.Click(world.Gui.m_craftButton);
        while (world.Gui.m_craftTimer >= 0f) world.Frame(0.5f);
        Console.WriteLine("Message: " + world.Player.m_lastCenterMessage);
        // Matching by shared data finds the replacement item that DoCrafting added; if the sword
        // broke, nothing is added and this prints nothing.
        foreach (ItemDrop.ItemData item in world.Player.GetInventory().m_inventory)
            if (item.m_shared == sword.m_shared) Console.WriteLine("Sword quality: " + item.m_quality);

        // The panel is closed before the plug-in is unloaded, then opened again at the same forge,
        // so the last line shows the station name built without the plug-in.
        world.Close();
        Chainloader.Unload();
        world.OpenAt(world.Forge);
        Console.WriteLine("Without the plug-in the station reads: " + world.Gui.m_craftingStationName.text);
    }

    /// <summary>
    /// This only works for slots that carry the button named here: elsewhere Find returns null and
    /// the chained GetComponent throws.
    /// </summary>
    private static Button SwapButton(InventoryGui gui, int slot)
        => gui.m_recipeRequirementList[slot].transform.Find("Goodtential cycle button").GetComponent<Button>();

    private static Button PickerOption(InventoryGui gui, int index)
    {
        // The picker is looked up by name under the variant dialog's parent.
        // GetComponentsInChildren skips inactive objects, so the index counts only active buttons,
        // and an inactive picker yields none.
        Transform picker = gui.m_variantDialog.transform.parent.Find("Goodtential picker");
        foreach (UITooltip option in picker.GetComponentsInChildren<UITooltip>())
            Console.WriteLine("  Picker: " + Plain(option.m_topic + ": " + option.m_text));
        return picker.GetComponentsInChildren<Button>()[index];
    }

    private static void Print(string title, InventoryGui gui)
    {
        Console.WriteLine("== " + title);
        Console.WriteLine("Station: " + gui.m_craftingStationName.text);
        for (int i = 0; i < gui.m_recipeRequirementList.Length; i++)
        {
            Transform slot = gui.m_recipeRequirementList[i].transform;
            Transform swap = slot.Find("Goodtential cycle button");
            // A slot with the swap button prints its tooltip text in brackets, marked disabled
            // when the button can't be clicked. Other slots print every active text joined by
            // spaces, so resource parts hidden by SetupRequirement drop out.
            string shown = swap != null
                ? "[" + swap.GetComponent<UITooltip>().m_text + (swap.GetComponent<Button>().interactable ? "]" : ", disabled]")
                : string.Join(" ", Array.ConvertAll(slot.GetComponentsInChildren<TMP_Text>(), text => text.text));
            Console.WriteLine("Slot " + i + ": " + shown);
        }
        Console.WriteLine("Odds: " + gui.m_itemCraftType.text);
        Console.WriteLine("Level: " + gui.m_minStationLevelText.text);
        // Only the tooltips of slots 0 and 2 are printed; each line break is indented so a
        // tooltip's lines stay under its heading.
        foreach (int i in new[] { 0, 2 })
        {
            UITooltip tooltip = gui.m_recipeRequirementList[i].GetComponent<UITooltip>();
            Console.WriteLine("Tooltip " + i + ": " + Plain(tooltip.m_topic + "\n" + tooltip.m_text).Replace("\n", "\n    "));
        }
    }

    // The rich-text colour tags read badly on a console.
    private static string Plain(string text) => Regex.Replace(text, "<.*?>", "");
}
