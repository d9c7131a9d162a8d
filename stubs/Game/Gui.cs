// Stand-in for the game's inventory panel and its parts: the recipe list, the requirement slots,
// the craft button and timer, and the upgrader's own roll in DoCrafting, done plainly.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

/// <summary>
/// Lists one row for each held item whose shared data a recipe makes, pairs each row with its
/// recipe and item in a RecipeDataPair, and selects the first row until a click picks another.
/// While the panel is visible, Update calls UpdateRecipe every frame. That call fills the
/// requirement slots for the next quality, shows in red any cost the inventory cannot cover, and
/// enables the craft button only when a station is present at a high enough level and the player
/// has the requirements. An m_craftTimer of -1 means idle: OnCraftPressed sets it to 0 when a slot
/// is free, and Hide or cancel set it back to -1. Once the timer passes m_upgraderDuration plus
/// m_upgraderDurationPerLevel times the item's quality (4 + 1 × 2 = 6 seconds at quality 2 with the
/// defaults), DoCrafting removes the item, pays, and puts back one a level up, nothing, or one a
/// level down but at least 1. The list is then rebuilt, and the row now in the old cell is
/// reselected.
/// </summary>
public struct RecipeDataPair
{
    public RecipeDataPair(Recipe recipe, ItemDrop.ItemData itemData, GameObject interfaceElement)
    {
        Recipe = recipe;
        ItemData = itemData;
        InterfaceElement = interfaceElement;
    }

    public Recipe Recipe { get; }
    public ItemDrop.ItemData ItemData { get; }
    public GameObject InterfaceElement { get; }
}

public class InventoryGrid : MonoBehaviour
{
    public GameObject m_elementPrefab;
}

public class UITooltip : MonoBehaviour
{
    public GameObject m_tooltipPrefab;
    public string m_topic = "";
    public string m_text = "";

    public void Set(string topic, string text, RectTransform anchor = null, Vector2 offset = default(Vector2))
    {
        m_topic = topic;
        m_text = text;
    }
}

public class UIGamePad : MonoBehaviour
{
}

public class ButtonTextColor : MonoBehaviour
{
    public Color m_disabledColor = Color.grey;
}

public class VariantDialog : MonoBehaviour
{
    public Action<int> m_selected;
    public float m_spacing = 70f;
    public GameObject m_elementPrefab;
    public RectTransform m_listRoot;
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public GameObject m_root;
    public TMP_Text m_craftingStationName;
    public TMP_Text m_itemCraftType;
    public TMP_Text m_minStationLevelText;
    public GameObject[] m_recipeRequirementList = new GameObject[0];
    public Button m_craftButton;
    public Button m_takeAllButton;
    public InventoryGrid m_playerGrid;
    public VariantDialog m_variantDialog;
    public EffectList m_moveItemEffects = new EffectList();
    public EffectList m_craftBonusEffect = new EffectList();
    public RectTransform m_recipeListRoot;
    public GameObject m_recipeElementPrefab;
    public float m_recipeListSpace = 32f;
    public float m_upgraderDuration = 4f;
    public float m_upgraderDurationPerLevel = 1f;
    public float m_craftTimer;
    public Recipe m_craftRecipe;
    public ItemDrop.ItemData m_craftUpgradeItem;
    public List<RecipeDataPair> m_availableRecipes = new List<RecipeDataPair>();
    public RecipeDataPair m_selectedRecipe;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Awake()
    {
        instance = this;
        m_craftTimer = -1f;
    }

    public bool IsVisible() => m_root.activeSelf;

    /// <summary>Opens the panel; at a station it lists the recipes.</summary>
    public void Show()
    {
        m_root.SetActive(true);
        if (Player.m_localPlayer.GetCurrentCraftingStation() != null) UpdateRecipeList(ObjectDB.instance.m_recipes);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Hide()
    {
        m_root.SetActive(false);
        m_craftTimer = -1f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Update()
    {
        if (IsVisible()) UpdateRecipe(Player.m_localPlayer, Time.deltaTime);
    }

    /// <summary>One row for each held item that a recipe makes; the first row is selected.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipeList(List<Recipe> recipes)
    {
        foreach (RecipeDataPair old in m_availableRecipes) Destroy(old.InterfaceElement);
        m_availableRecipes.Clear();
        Localization words = Localization.instance;
        foreach (Recipe recipe in recipes)
        {
            foreach (ItemDrop.ItemData item in Player.m_localPlayer.GetInventory().m_inventory.Where(i => i.m_shared == recipe.m_item.m_itemData.m_shared))
            {
                GameObject element = Instantiate(m_recipeElementPrefab, m_recipeListRoot);
                element.SetActive(true);
                ((RectTransform)element.transform).anchoredPosition = new Vector2(0f, -m_availableRecipes.Count * m_recipeListSpace);
                element.transform.Find("icon").GetComponent<Image>().sprite = item.GetIcon();
                element.transform.Find("name").GetComponent<TMP_Text>().text = words.Localize(item.m_shared.m_name) + " " + item.m_quality;
                element.GetComponent<Button>().onClick.AddListener(() => OnSelectedRecipe(element));
                m_availableRecipes.Add(new RecipeDataPair(recipe, item, element));
            }
        }
        m_selectedRecipe = m_availableRecipes.FirstOrDefault();
    }

    /// <summary>Selects the entry whose row was clicked.</summary>
    public void OnSelectedRecipe(GameObject element) => m_selectedRecipe = m_availableRecipes.First(pair => pair.InterfaceElement == element);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void UpdateRecipe(Player player, float dt)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        ItemDrop.ItemData item = m_selectedRecipe.ItemData;
        if (recipe == null || item == null) return;
        Localization words = Localization.instance;
        CraftingStation station = player.GetCurrentCraftingStation();
        int quality = item.m_quality + 1;
        m_craftingStationName.text = station != null ? words.Localize(station.m_name) : "";
        m_itemCraftType.text = words.Localize("$inventory_upgrade", item.m_shared.m_name, quality.ToString());
        for (int i = 0; i < m_recipeRequirementList.Length; i++)
            SetupRequirement(m_recipeRequirementList[i], i < recipe.m_resources.Length ? recipe.m_resources[i] : null, player, quality);
        int requiredLevel = recipe.GetRequiredStationLevel(quality);
        m_minStationLevelText.text = requiredLevel.ToString();
        bool stationReady = station != null && station.GetLevel(true) >= requiredLevel;
        m_craftButton.interactable = stationReady && player.HaveRequirements(recipe, false, quality);
        m_craftButton.GetComponent<UITooltip>().m_text = m_craftButton.interactable ? "" : words.Localize(stationReady ? "$msg_missingrequirement" : "$msg_missingstation");
        if (m_craftTimer >= 0f)
        {
            m_craftTimer += dt;
            if (m_craftTimer > m_upgraderDuration + m_upgraderDurationPerLevel * item.m_quality)
            {
                Vector2i cell = m_craftUpgradeItem.m_gridPos;
                DoCrafting(player);
                m_craftTimer = -1f;
                // The panel is refreshed; the row of the item now in the crafted item's cell stays selected.
                UpdateRecipeList(ObjectDB.instance.m_recipes);
                foreach (RecipeDataPair pair in m_availableRecipes) if (pair.ItemData.m_gridPos.Equals(cell)) m_selectedRecipe = pair;
            }
        }
    }

    private static void SetupRequirement(GameObject slot, Piece.Requirement requirement, Player player, int quality)
    {
        bool shown = requirement != null && requirement.m_resItem != null;
        UITooltip tooltip = slot.GetComponent<UITooltip>();
        tooltip.Set("", "");
        foreach (string part in new[] { "res_icon", "res_name", "res_amount" }) slot.transform.Find(part).gameObject.SetActive(shown);
        if (!shown) return;
        ItemDrop.ItemData resource = requirement.m_resItem.m_itemData;
        string name = Localization.instance.Localize(resource.m_shared.m_name);
        int cost = Player.Cost(requirement, quality);
        TMP_Text amount = slot.transform.Find("res_amount").GetComponent<TMP_Text>();
        slot.transform.Find("res_icon").GetComponent<Image>().sprite = resource.GetIcon();
        slot.transform.Find("res_name").GetComponent<TMP_Text>().text = name;
        amount.text = cost.ToString();
        amount.color = player.GetInventory().CountItems(resource.m_shared.m_name) < cost ? Color.red : Color.white;
        tooltip.Set(name, "");
    }

    /// <summary>Starts the selected upgrade, when the inventory has a free slot.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftPressed()
    {
        Player player = Player.m_localPlayer;
        if (m_selectedRecipe.Recipe == null) return;
        if (player.GetInventory().GetEmptySlots() < 1)
        {
            player.Message(MessageHud.MessageType.Center, Localization.instance.Localize("$inventory_full"));
            return;
        }
        m_craftRecipe = m_selectedRecipe.Recipe;
        m_craftUpgradeItem = m_selectedRecipe.ItemData;
        m_craftTimer = 0f;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnCraftCancelPressed() => m_craftTimer = -1f;

    /// <summary>
    /// The upgrade: pays the recipe, then the upgrader resource's chances, where the recipe has
    /// one, decide whether the item comes back one level up, breaks, or comes back one level down.
    /// </summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DoCrafting(Player player)
    {
        ItemDrop.ItemData item = m_craftUpgradeItem;
        Inventory inventory = player.GetInventory();
        if (m_craftRecipe == null || item == null || !inventory.ContainsItem(item)) return;
        int quality = item.m_quality + 1;
        if (!player.HaveRequirements(m_craftRecipe, false, quality)) return;
        ItemDrop.ItemData.SharedData upgrader = m_craftRecipe.m_resources.FirstOrDefault(r => r != null && r.m_upgraderResource)?.m_resItem.m_itemData.m_shared;
        Vector2i position = item.m_gridPos;
        string prefab = m_craftRecipe.m_item.gameObject.name;
        Localization words = Localization.instance;
        inventory.RemoveItem(item);
        player.ConsumeResources(m_craftRecipe.m_resources, quality, m_craftRecipe.m_requireOnlyOneIngredient);
        if (upgrader == null || UnityEngine.Random.value < upgrader.m_upgradeChance)
        {
            inventory.AddItem(prefab, 1, quality, item.m_variant, player.GetPlayerID(), "", position, false, true, false);
            player.Message(MessageHud.MessageType.Center, words.Localize("$msg_upgrader_success", item.m_shared.m_name, quality.ToString()));
        }
        else if (UnityEngine.Random.value < upgrader.m_breakChance)
        {
            player.Message(MessageHud.MessageType.Center, words.Localize("$msg_upgrader_broke", item.m_shared.m_name, (quality - 1).ToString()));
        }
        else
        {
            int lower = Mathf.Max(1, item.m_quality - 1);
            inventory.AddItem(prefab, 1, lower, item.m_variant, player.GetPlayerID(), "", position, false, true, false);
            player.Message(MessageHud.MessageType.Center, words.Localize("$msg_upgrader_failed", item.m_shared.m_name, lower.ToString()));
            player.GetCurrentCraftingStation().m_craftItemDoneFailEffects.Create(player.transform.position, Quaternion.identity);
        }
    }
}
