// Stand-in for the game's content and for the player at the keyboard: builds a playable world
// (words, items and recipes, the forge and a workbench, the inventory panel, the local player)
// after the loader has run, and does what a player does: is given items, opens the inventory at a
// station, selects a row, clicks, presses a key, lets frames and game time pass.
using System;
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

/// <summary>
/// Builds a complete small world and then acts as the player in it. Build destroys every root
/// object the previous world made, then registers new singletons, the item prefabs and recipes in
/// ObjectDB, the forge and Workbench stations, and an inventory panel with three requirement slots,
/// a recipe list, a grid and a variant dialog. MakeItems makes eight tiers of weapon and armor
/// idols, each with a 0.5 upgrade chance and a 0.2 break chance. Each new Player gets the next id
/// from a static counter shared by all worlds. Every player action ends with Frame, and Select
/// finds a row by dividing its anchored y by the list spacing.
/// </summary>
public class World
{
    public static readonly Dictionary<string, string> EnglishWords = new Dictionary<string, string>
    {
        { "msg_upgrader_success", "$1 was upgraded to quality $2" },
        { "msg_upgrader_failed", "The upgrade failed: $1 dropped to quality $2" },
        { "msg_upgrader_broke", "$1 broke at quality $2" },
        { "inventory_full", "Inventory full" },
        { "msg_missingrequirement", "Missing requirements" },
        { "msg_missingstation", "Requires a better station" },
        { "inventory_upgrade", "Upgrade $1 to quality $2" },
        { "piece_upgrader", "Ancient Upgrader" },
        { "piece_workbench", "Workbench" },
        { "item_sword_iron", "Iron Sword" },
        { "item_chest_iron", "Iron Scale Mail" },
        { "item_shield_buckler", "Bronze Buckler" },
        { "item_club", "Club" },
        { "item_iron", "Iron" },
        { "item_wood", "Wood" },
        { "item_trophy_boar", "Boar Trophy" },
        { "item_trophy_deer", "Deer Trophy" },
        { "item_trophy_wolf", "Wolf Trophy" },
        { "item_trophy_eikthyr", "Eikthyr Trophy" },
        { "item_trophy_draugr", "Draugr Trophy" }
    };

    private static World _current;
    private static long _players;
    private readonly List<GameObject> _objects = new List<GameObject>();

    public InventoryGui Gui;
    public Player Player;
    public CraftingStation Forge;
    public CraftingStation Workbench;

    /// <summary>Builds a new world; the one before it is torn down.</summary>
    public static World Build()
    {
        if (_current != null) foreach (GameObject old in _current._objects) UnityEngine.Object.Destroy(old);
        _current = new World();
        _current.Make();
        return _current;
    }

    private GameObject Root(string name, params Type[] components)
    {
        var root = new GameObject(name, components);
        _objects.Add(root);
        return root;
    }

    private static GameObject Ui(string name, Transform parent, params Type[] components)
    {
        var child = new GameObject(name, components.Append(typeof(RectTransform)).ToArray());
        child.transform.SetParent(parent);
        return child;
    }

    private static Sprite Blank() => Sprite.Create(new Texture2D(8, 8, TextureFormat.RGBA32, false), new Rect(0f, 0f, 8f, 8f), new Vector2(0.5f, 0.5f), 100f);

    private void Make()
    {
        ZNet.instance = Root("ZNet").AddComponent<ZNet>();
        ZoneSystem.instance = Root("ZoneSystem").AddComponent<ZoneSystem>();
        AudioMan.instance = Root("AudioMan").AddComponent<AudioMan>();
        AudioMan.instance.m_guiMixer = new AudioMixerGroup();
        Minimap.instance = Root("Minimap").AddComponent<Minimap>();
        Minimap.instance.m_locationIcons.Add(new Minimap.LocationSpriteData { m_name = "AncientUpgradeStation", m_icon = Blank() });
        ObjectDB.instance = Root("ObjectDB").AddComponent<ObjectDB>();
        MakeItems();
        Localization.instance = new Localization();
        Localization.instance.SetLanguage("English");
        MakeStations();
        MakeGui();
        Player = Root("Player").AddComponent<Player>();
        Player.m_playerID = ++_players;
        Player.m_localPlayer = Player;
    }

    private ItemDrop.ItemData.SharedData Item(string prefab, string name, ItemDrop.ItemData.ItemType type, int maxQuality)
    {
        GameObject item = Root(prefab, typeof(ItemDrop));
        item.SetActive(false);
        ItemDrop.ItemData data = item.GetComponent<ItemDrop>().m_itemData;
        data.m_dropPrefab = item;
        data.m_shared = new ItemDrop.ItemData.SharedData { m_name = name, m_itemType = type, m_maxQuality = maxQuality, m_icons = new[] { Blank() } };
        ObjectDB.instance.m_items.Add(item);
        return data.m_shared;
    }

    private ItemDrop Prefab(string name) => ObjectDB.instance.GetItemPrefab(name).GetComponent<ItemDrop>();

    private void Recipe(string prefab, params Piece.Requirement[] resources)
        => ObjectDB.instance.m_recipes.Add(new Recipe { m_item = Prefab(prefab), m_resources = resources });

    private Piece.Requirement Idol(string prefab) => new Piece.Requirement { m_resItem = Prefab(prefab), m_amount = 1, m_upgraderResource = true, m_recover = false };

    private Piece.Requirement Material(string prefab, int perLevel) => new Piece.Requirement { m_resItem = Prefab(prefab), m_amount = perLevel, m_amountPerLevel = perLevel };

    private void MakeItems()
    {
        for (int tier = 0; tier < 8; tier++)
        {
            foreach (string family in new[] { "Weapon", "Armor" })
            {
                string prefab = "Upgrader" + tier + family;
                string name = "item_upgrader" + tier + family.ToLowerInvariant();
                EnglishWords[name] = (family == "Weapon" ? "Battle" : "Protection") + " Idol " + (tier + 1);
                ItemDrop.ItemData.SharedData idol = Item(prefab, "$" + name, ItemDrop.ItemData.ItemType.Material, 1);
                idol.m_maxStackSize = 20;
                idol.m_upgradeChance = 0.5f;
                idol.m_breakChance = 0.2f;
            }
        }

        ItemDrop.ItemData.SharedData sword = Item("SwordIron", "$item_sword_iron", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4);
        sword.m_skillType = Skills.SkillType.Swords;
        sword.m_damages.m_slash = 55f;
        sword.m_damagesPerLevel.m_slash = 6f;
        ItemDrop.ItemData.SharedData chest = Item("ArmorIronChest", "$item_chest_iron", ItemDrop.ItemData.ItemType.Chest, 4);
        chest.m_armor = 14f;
        chest.m_armorPerLevel = 2f;
        ItemDrop.ItemData.SharedData buckler = Item("ShieldBronzeBuckler", "$item_shield_buckler", ItemDrop.ItemData.ItemType.Shield, 3);
        buckler.m_timedBlockBonus = 2.5f;
        buckler.m_blockPower = 20f;
        buckler.m_blockPowerPerLevel = 4f;
        Item("Club", "$item_club", ItemDrop.ItemData.ItemType.OneHandedWeapon, 4).m_skillType = Skills.SkillType.Clubs;
        Item("Iron", "$item_iron", ItemDrop.ItemData.ItemType.Material, 1).m_maxStackSize = 100;
        Item("Wood", "$item_wood", ItemDrop.ItemData.ItemType.Material, 1).m_maxStackSize = 100;
        foreach (string trophy in new[] { "Boar", "Deer", "Wolf", "Eikthyr", "Draugr" })
            Item("Trophy" + trophy, "$item_trophy_" + trophy.ToLowerInvariant(), ItemDrop.ItemData.ItemType.Trophy, 1).m_maxStackSize = 20;

        Recipe("SwordIron", Idol("Upgrader2Weapon"), Material("Iron", 2));
        Recipe("ArmorIronChest", Idol("Upgrader2Armor"), Material("Iron", 3));
        Recipe("ShieldBronzeBuckler", Idol("Upgrader1Armor"), Material("Wood", 2));
        Recipe("Club", Material("Wood", 2));
    }

    private void MakeStations()
    {
        GameObject failEffect = Root("vfx_upgrade_fail", typeof(Projectile));
        failEffect.SetActive(false);
        Forge = Root("upgrader", typeof(CraftingStation)).GetComponent<CraftingStation>();
        Forge.m_name = "$piece_upgrader";
        Forge.m_upgrader = true;
        Forge.m_craftItemDoneFailEffects.m_effectPrefabs = new[] { failEffect };
        Workbench = Root("piece_workbench", typeof(CraftingStation)).GetComponent<CraftingStation>();
        Workbench.m_name = "$piece_workbench";
        Workbench.m_level = 20;
    }

    private void MakeGui()
    {
        GameObject panel = Root("InventoryGui");
        Gui = panel.AddComponent<InventoryGui>();
        GameObject root = Ui("root", panel.transform);
        root.SetActive(false);
        Gui.m_root = root;

        GameObject trophies = Ui("Trophies", Ui("Info", root.transform).transform, typeof(UITooltip));
        trophies.GetComponent<UITooltip>().m_tooltipPrefab = Root("SimpleTooltip");
        Ui("Image", trophies.transform, typeof(Image)).GetComponent<Image>().sprite = Blank();

        Transform crafting = Ui("Crafting", root.transform).transform;
        Gui.m_craftingStationName = Ui("StationName", crafting, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Gui.m_itemCraftType = Ui("CraftType", crafting, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Gui.m_minStationLevelText = Ui("MinLevel", crafting, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>();
        Gui.m_craftButton = Ui("CraftButton", crafting, typeof(Button), typeof(UITooltip)).GetComponent<Button>();
        Gui.m_craftButton.onClick.AddListener(Gui.OnCraftPressed);

        GameObject slotTooltip = Root("SlotTooltip");
        Transform requirements = Ui("Requirements", crafting).transform;
        Gui.m_recipeRequirementList = new GameObject[3];
        for (int i = 0; i < 3; i++)
        {
            GameObject slot = Ui("res" + i, requirements, typeof(Image), typeof(UITooltip));
            var rect = (RectTransform)slot.transform;
            rect.sizeDelta = new Vector2(64f, 64f);
            rect.anchoredPosition = new Vector2(72f * i, 0f);
            slot.GetComponent<UITooltip>().m_tooltipPrefab = slotTooltip;
            Ui("res_icon", slot.transform, typeof(Image));
            Ui("res_name", slot.transform, typeof(TextMeshProUGUI));
            Ui("res_amount", slot.transform, typeof(TextMeshProUGUI));
            Gui.m_recipeRequirementList[i] = slot;
        }

        Gui.m_recipeListRoot = (RectTransform)Ui("RecipeList", crafting).transform;
        Gui.m_recipeElementPrefab = Ui("RecipeElement", panel.transform, typeof(Button));
        Gui.m_recipeElementPrefab.SetActive(false);
        Ui("icon", Gui.m_recipeElementPrefab.transform, typeof(Image));
        Ui("name", Gui.m_recipeElementPrefab.transform, typeof(TextMeshProUGUI));

        Gui.m_takeAllButton = Ui("TakeAll", root.transform, typeof(Image), typeof(Button), typeof(UIGamePad), typeof(ButtonTextColor)).GetComponent<Button>();
        Gui.m_takeAllButton.targetGraphic = Gui.m_takeAllButton.GetComponent<Image>();
        Ui("Text", Gui.m_takeAllButton.transform, typeof(TextMeshProUGUI)).GetComponent<TMP_Text>().text = "Take all";

        Gui.m_playerGrid = Ui("PlayerGrid", root.transform, typeof(InventoryGrid)).GetComponent<InventoryGrid>();
        Gui.m_playerGrid.m_elementPrefab = Root("InventoryElement");
        Ui("tooltip", Gui.m_playerGrid.m_elementPrefab.transform, typeof(UITooltip)).GetComponent<UITooltip>().m_tooltipPrefab = Root("ItemTooltip");

        Gui.m_variantDialog = Ui("VariantDialog", root.transform, typeof(VariantDialog)).GetComponent<VariantDialog>();
        Gui.m_variantDialog.gameObject.SetActive(false);
        ((RectTransform)Ui("VariantFrame", Gui.m_variantDialog.transform).transform).sizeDelta = new Vector2(400f, 250f);
        Gui.m_variantDialog.m_listRoot = (RectTransform)Ui("List", Gui.m_variantDialog.transform).transform;
        Gui.m_variantDialog.m_elementPrefab = Ui("Element", Gui.m_variantDialog.transform);
        Gui.m_variantDialog.m_elementPrefab.SetActive(false);
        Ui("Button", Gui.m_variantDialog.m_elementPrefab.transform, typeof(Button), typeof(Image), typeof(UITooltip));

        GameObject moveEffect = Root("sfx_move_item");
        moveEffect.SetActive(false);
        Gui.m_moveItemEffects.m_effectPrefabs = new[] { moveEffect };
        GameObject bonusEffect = Root("vfx_upgrade_bonus");
        bonusEffect.SetActive(false);
        Gui.m_craftBonusEffect.m_effectPrefabs = new[] { bonusEffect };
    }

    /// <summary>Puts items of the prefab in the player's inventory; returns the stack.</summary>
    public ItemDrop.ItemData Give(string prefab, int quality = 1, int count = 1)
        => Player.GetInventory().AddItem(prefab, count, quality, 0, 0L, "", new Vector2i(-1, -1), true, false, false);

    /// <summary>Stands at the station and opens the inventory; one frame passes.</summary>
    public void OpenAt(CraftingStation station)
    {
        Player.m_currentStation = station;
        Gui.Show();
        Frame();
    }

    public void Close() => Gui.Hide();

    /// <summary>Clicks a row of the recipe list, counted from the top; one frame passes.</summary>
    public void Select(int row)
    {
        foreach (RecipeDataPair pair in Gui.m_availableRecipes)
        {
            if (Mathf.RoundToInt(-((RectTransform)pair.InterfaceElement.transform).anchoredPosition.y / Gui.m_recipeListSpace) == row)
                Click(pair.InterfaceElement.GetComponent<Button>());
        }
    }

    /// <summary>A pointer click on the button; one frame passes.</summary>
    public void Click(Button button)
    {
        // Unity's Button has no Click method; this world's clicks all go through it, and each is
        // followed by one frame.
        button.Click();
        Frame();
    }

    /// <summary>Holds the key down for one frame.</summary>
    public void Press(KeyCode key)
    {
        Input.Press(key);
        Frame();
    }

    public void Frame(float seconds = 0.1f)
    {
        // Unity's Time.deltaTime is read-only and the engine calls Update each frame; here the
        // frame length is set directly and the panel's Update is called by hand.
        Time.deltaTime = seconds;
        Gui.Update();
        Input.EndFrame();
    }

    /// <summary>Moves the game's clock on.</summary>
    public void PassGameTime(double seconds) => ZNet.instance.m_netTime += seconds;
}
