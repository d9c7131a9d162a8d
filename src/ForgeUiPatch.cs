/*
 * Reworks the inventory crafting panel into a forge view whenever the local player stands at an
 * upgrader crafting station. The UpdateRecipe prefix restores the game's own requirement slots
 * away from an upgrader. The postfix calls RefreshAfterSelection, which reads the selected recipe
 * and item through IL-built getters and lets ForgeSelection refresh its state. It then renders the
 * slots, risk line and craft button in a fixed order. The slots keep a fixed layout: index 0 shows
 * the idol, 1 the idol cycle button, 2 the trophy and 3 the trophy cycle button. Smaller patches
 * lock the selection on a craft press, map the T key, cancel pending work and reset the shared
 * ForgeSelection, ForgeInfo and ForgePicker state when the inventory hides.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using HarmonyLib;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ValtaRia
{
    /// <summary>
    /// Harmony wraps InventoryGui.UpdateRecipe with the Prefix and Postfix below, so they run on
    /// every recipe view update.
    /// </summary>
    [HarmonyPatch(typeof (InventoryGui), "UpdateRecipe")]
    internal static class ForgeUiPatch
    {
        /// <summary>
        /// Side length of the square icon placed inside the trophy cycle button (kind 1).
        /// </summary>
        private const float TrophySwapIconSize = 38f;
        /// <summary>
        /// Side length of the idol cycle button's icon (kind 0).
        /// </summary>
        private const float IdolSwapIconSize = 40f;
        /// <summary>
        /// Cache filled by ForgeMapIcon; it stays null until a matching minimap icon is found, so
        /// the lookup is retried on later calls.
        /// </summary>
        private static Sprite _forgeIcon;

        /// <summary>
        /// Static fields initialize in declaration order, so this field must stay above the two
        /// getters whose construction reads it.
        /// </summary>
        private static readonly FieldInfo SelectedRecipeField
            = AccessTools.Field(typeof(InventoryGui), "m_selectedRecipe");
        /// <summary>
        /// Either getter is null when the field or its property can't be found; TryGetSelected then
        /// reports no selection rather than throwing.
        /// </summary>
        private static readonly Func<InventoryGui, Recipe> GetSelectedRecipe
            = StructGetter<Recipe>("Recipe");
        private static readonly Func<InventoryGui, ItemDrop.ItemData> GetSelectedItem
            = StructGetter<ItemDrop.ItemData>("ItemData");
        /// <summary>
        /// Read by IsRefining; a value of zero or more counts as a craft in progress.
        /// </summary>
        private static readonly AccessTools.FieldRef<InventoryGui, float> CraftTimer
            = AccessTools.FieldRefAccess<InventoryGui, float>("m_craftTimer");

        /// <summary>
        /// Builds a delegate that reads one property of the value held in SelectedRecipeField. The
        /// IL loads the gui, takes the field's address with ldflda and calls the property getter on
        /// it, so the getter runs on the stored struct in place. Any reflection or emit failure
        /// yields null instead of an exception during static initialization.
        /// </summary>
        private static Func<InventoryGui, T> StructGetter<T>(string property)
        {
            try
            {
                if (SelectedRecipeField == null) return null;
                var getter = SelectedRecipeField.FieldType
                    .GetProperty(property, BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic)
                    ?.GetGetMethod(true);
                if (getter == null) return null;

                // Owning the method by InventoryGui and skipping visibility checks lets the IL
                // reach the private field and a non-public getter.
                var method = new DynamicMethod(
                    "TinkerForge_Get" + property, typeof(T), new[] { typeof(InventoryGui) },
                    typeof(InventoryGui), true);
                var il = method.GetILGenerator();
                il.Emit(OpCodes.Ldarg_0);
                il.Emit(OpCodes.Ldflda, SelectedRecipeField);
                il.Emit(OpCodes.Call, getter);
                il.Emit(OpCodes.Ret);
                return (Func<InventoryGui, T>)method.CreateDelegate(typeof(Func<InventoryGui, T>));
            }
            catch (Exception) { return null; }
        }

        /// <summary>
        /// Both outs start as null, so callers see null on every false path; true only when both
        /// the recipe and the item are present.
        /// </summary>
        internal static bool TryGetSelected(InventoryGui gui, out Recipe recipe, out ItemDrop.ItemData item)
        {
            recipe = null;
            item = null;
            if (gui == null || GetSelectedRecipe == null || GetSelectedItem == null) return false;
            recipe = GetSelectedRecipe(gui);
            item = GetSelectedItem(gui);
            return recipe != null && item != null;
        }

        /// <summary>
        /// For example, a timer of -1 reads as idle and 0 as refining.
        /// </summary>
        internal static bool IsRefining(InventoryGui gui)
        {
            return gui != null && CraftTimer(gui) >= 0f;
        }

        /// <summary>
        /// Undoes the forge layout before the game's UpdateRecipe runs whenever the player isn't at
        /// an upgrader, so the game fills its normal slots.
        /// </summary>
        [HarmonyPrefix]
        private static void Prefix(InventoryGui __instance)
        {
            Player player = Player.m_localPlayer;
            if (__instance == null || player == null) return;

            // No station, or a station without the upgrader flag, counts as leaving the forge.
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader) RestoreRequirementSlots(__instance);
        }

        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // Runs after the game has written its recipe view, so the forge rendering overwrites
            // it.
            RefreshAfterSelection(__instance);
        }

        /// <summary>
        /// Away from an upgrader this tears down all forge state and UI. At one, nothing changes
        /// when no selection is read or ForgeSelection.Refresh declines, leaving the game's view.
        /// EnsureRequirementSlots must run before the render calls, because they write into slots 0
        /// and 2 and expect slots 1 and 3 to be buttons.
        /// </summary>
        internal static void RefreshAfterSelection(InventoryGui gui)
        {
            Player player = Player.m_localPlayer;
            if (gui == null || player == null) return;
            CraftingStation station = player.GetCurrentCraftingStation();
            if (station == null || !station.m_upgrader)
            {
                RestoreRequirementSlots(gui);
                ForgeSelection.ResetCurrent();
                ForgeInfo.Leave();
                ForgePicker.Close();
                return;
            }

            Recipe recipe;
            ItemDrop.ItemData item;
            if (!TryGetSelected(gui, out recipe, out item)) return;
            if (!ForgeSelection.Refresh(recipe, item, player)) return;

            gui.m_craftingStationName.text = "Forge of Goodtential";
            EnsureRequirementSlots(gui);
            RenderIdolSlot(gui, player);
            RenderTrophySlot(gui, player);
            RenderRisk(gui, recipe, item);
            UpdateCraftButton(gui, player, station, recipe, item);
            ForgeInfo.Refresh(gui, player, recipe, item);
        }

        /// <summary>
        /// Deactivation comes before Destroy because Destroy only takes effect at the end of the
        /// frame; this hides the button at once. The slot frame Image hidden by
        /// ConfigureCycleButton is turned back on here.
        /// </summary>
        private static void RestoreRequirementSlots(InventoryGui gui)
        {
            if (gui == null || gui.m_recipeRequirementList == null) return;

            // Remove the swap buttons and re-enable vanilla requirement tooltips.
            for (int i = 0; i < gui.m_recipeRequirementList.Length; i++)
            {
                GameObject root = gui.m_recipeRequirementList[i];
                if (root == null) continue;

                // This name has to match the one given at creation and the one looked up by the T
                // key patch.
                Transform old = root.transform.Find("Goodtential cycle button");
                if (old != null)
                {
                    Image oldBg = root.GetComponent<Image>();
                    if (oldBg != null) oldBg.enabled = true;
                    old.gameObject.SetActive(false);
                    UnityEngine.Object.Destroy(old.gameObject);
                }

                UITooltip tooltip = root.GetComponent<UITooltip>();
                if (tooltip != null) tooltip.enabled = true;
            }
        }

        /// <summary>
        /// Grows the list to four slots by cloning slot 0 under the same parent. Each clone is
        /// placed to the right of slot 0 at (width + 8) × index; with a 64-wide slot, index 3 lands
        /// 216 units over. The array is replaced so later readers see four entries. A null or empty
        /// list leaves everything unchanged.
        /// </summary>
        private static void EnsureRequirementSlots(InventoryGui gui)
        {
            if (gui.m_recipeRequirementList == null || gui.m_recipeRequirementList.Length == 0) return;

            if (gui.m_recipeRequirementList.Length < 4)
            {
                GameObject template = gui.m_recipeRequirementList[0];
                RectTransform originalSlot = template.GetComponent<RectTransform>();
                var slots = new List<GameObject>(gui.m_recipeRequirementList);
                while (slots.Count < 4)
                {
                    int index = slots.Count;
                    GameObject copy = UnityEngine.Object.Instantiate(template, template.transform.parent);
                    copy.name = "Goodtential requirement " + index;
                    RectTransform rt = copy.GetComponent<RectTransform>();
                    if (originalSlot != null && rt != null)
                        rt.anchoredPosition = originalSlot.anchoredPosition + new Vector2((originalSlot.rect.width + 8f) * index, 0f);
                    slots.Add(copy);
                }
                gui.m_recipeRequirementList = slots.ToArray();
            }

            // Slot 1 becomes the idol cycle button (kind 0) and slot 3 the trophy cycle button
            // (kind 1).
            ConfigureCycleButton(gui, gui.m_recipeRequirementList[1], 0);
            ConfigureCycleButton(gui, gui.m_recipeRequirementList[3], 1);
        }

        /// <summary>
        /// Clears the text before disabling, so the slot shows no item tooltip even if something
        /// re-enables the component.
        /// </summary>
        private static void DisableItemTooltip(GameObject root)
        {
            if (root == null) return;
            UITooltip tooltip = root.GetComponent<UITooltip>();
            if (tooltip == null) return;
            tooltip.m_topic = "";
            tooltip.m_text = "";
            tooltip.enabled = false;
        }

        /// <summary>
        /// The button is created only once per slot, by cloning the take-all button. Later calls
        /// find it by name and only refresh its kind, tooltip and interactable state. Without a
        /// take-all button nothing happens, not even hiding the slot.
        /// </summary>
        private static void ConfigureCycleButton(InventoryGui gui, GameObject root, int kind)
        {
            if (gui == null || root == null || gui.m_takeAllButton == null) return;

            root.SetActive(true);
            Image frame = root.GetComponent<Image>();
            if (frame != null && frame.enabled) frame.enabled = false;
            foreach (string name in new[] { "res_icon", "res_name", "res_amount" })
            {
                Transform child = root.transform.Find(name);
                if (child != null) child.gameObject.SetActive(false);
            }
            DisableItemTooltip(root);

            Transform existing = root.transform.Find("Goodtential cycle button");
            Button button;
            if (existing == null)
            {
                // The clone is instantiated while the template's gamepad component is disabled, so
                // that component's enable logic never runs on the copy. The template's own flag is
                // put back right after.
                UIGamePad padTemplate = gui.m_takeAllButton.GetComponent<UIGamePad>();
                bool padEnabled = padTemplate != null && padTemplate.enabled;
                if (padTemplate != null) padTemplate.enabled = false;
                button = UnityEngine.Object.Instantiate(gui.m_takeAllButton, root.transform);
                if (padTemplate != null) padTemplate.enabled = padEnabled;
                button.name = "Goodtential cycle button";
                // A fresh event drops any click handlers the clone carried over from the take-all
                // button.
                button.onClick = new Button.ButtonClickedEvent();
                UIGamePad copiedPad = button.GetComponent<UIGamePad>();
                if (copiedPad != null) copiedPad.enabled = false;

                // Stretched anchors with 3-unit offsets make the button fill its slot, minus a
                // 3-unit inset on every side.
                RectTransform part = (RectTransform)button.transform;
                part.anchorMin = Vector2.zero;
                part.anchorMax = Vector2.one;
                part.pivot = new Vector2(0.5f, 0.5f);
                part.anchoredPosition = Vector2.zero;
                part.offsetMin = new Vector2(3f, 3f);
                part.offsetMax = new Vector2(-3f, -3f);
                part.localScale = Vector3.one;
                // The text labels are hidden because the icon replaces them.
                foreach (TMP_Text text in button.GetComponentsInChildren<TMP_Text>(true))
                    text.gameObject.SetActive(false);
                Sprite iconSprite = kind == 0 ? ForgeMapIcon() : TrophiesIcon(gui);
                if (iconSprite != null)
                {
                    GameObject iconObject = new GameObject("icon", typeof(RectTransform), typeof(Image));
                    iconObject.transform.SetParent(button.transform, false);
                    RectTransform rect = (RectTransform)iconObject.transform;
                    rect.anchorMin = new Vector2(0.5f, 0.5f);
                    rect.anchorMax = new Vector2(0.5f, 0.5f);
                    rect.pivot = new Vector2(0.5f, 0.5f);
                    rect.anchoredPosition = Vector2.zero;
                    float iconSize = kind == 0 ? IdolSwapIconSize : TrophySwapIconSize;
                    rect.sizeDelta = new Vector2(iconSize, iconSize);
                    Image icon = iconObject.GetComponent<Image>();
                    icon.sprite = iconSprite;
                    icon.preserveAspect = true;
                    icon.raycastTarget = false;
                }
                GoodtentialCycleButton cycle = button.gameObject.AddComponent<GoodtentialCycleButton>();
                Transform createdIcon = button.transform.Find("icon");
                cycle.Icon = createdIcon != null ? createdIcon.GetComponent<Image>() : null;
                TMP_Text cycleLabel = button.GetComponentInChildren<TMP_Text>(true);
                // If the button tinted the now-hidden label, retargeting its color transition to
                // the icon keeps the hover and disabled tints. Otherwise the label and disabled
                // colors are stored, and the end of this method colors the icon by hand. Grey is
                // the fallback disabled color.
                if (cycle.Icon != null && cycleLabel != null)
                {
                    cycle.Icon.color = cycleLabel.color;
                    if (button.targetGraphic == cycleLabel)
                    {
                        // Let the button's own color transition tint the icon.
                        button.targetGraphic = cycle.Icon;
                    }
                    else
                    {
                        cycle.TintColor = cycleLabel.color;
                        ButtonTextColor textColor = button.GetComponent<ButtonTextColor>();
                        cycle.DisabledColor = textColor != null ? textColor.m_disabledColor : Color.grey;
                        cycle.FollowsInteractable = true;
                    }
                }
                button.onClick.AddListener(cycle.Cycle);
            }
            else
            {
                button = existing.GetComponent<Button>();
                if (button == null) return;
            }

            // From here on, newly made and reused buttons take the same path.
            button.gameObject.SetActive(true);
            GoodtentialCycleButton data = button.GetComponent<GoodtentialCycleButton>();
            if (data != null) data.Kind = kind;

            // Borrow the tooltip prefab from the trophies panel.
            UITooltip buttonTooltip = button.GetComponent<UITooltip>();
            // TooltipAdded is set before the lookup, so if the trophies panel is missing, this
            // button never gets a tooltip on later calls either.
            if (buttonTooltip == null && data != null && !data.TooltipAdded)
            {
                data.TooltipAdded = true;
                Transform trophies = gui.transform.Find("root/Info/Trophies");
                UITooltip trophiesTooltip = trophies != null ? trophies.GetComponent<UITooltip>() : null;
                if (trophiesTooltip != null)
                {
                    buttonTooltip = button.gameObject.AddComponent<UITooltip>();
                    buttonTooltip.m_tooltipPrefab = trophiesTooltip.m_tooltipPrefab;
                }
            }
            if (buttonTooltip != null)
            {
                buttonTooltip.enabled = true;
                buttonTooltip.m_topic = "";
                buttonTooltip.m_text = ForgeSwapWordPatch.Text();
            }

            Player player = Player.m_localPlayer;
            bool available = false;
            if (player != null)
            {
                // The idol button needs more than one owned valid tier and a selected tier of 0 or
                // more; owning a single tier leaves it disabled. The trophy button needs the
                // required idol, a selected tier at or above the required one, and at least one
                // unique trophy.
                if (kind == 0) available = ForgeSelection.GetOwnedValidIdolTiers(player).Count > 1
                    && ForgeSelection.SelectedIdolTier >= 0;
                else available = ForgeSelection.HasRequiredIdol(player)
                    && ForgeSelection.SelectedIdolTier >= ForgeSelection.RequiredTier
                    && ForgeSelection.GetUniqueTrophies(player).Count > 0;
            }
            // Cycling is blocked while a craft is in progress.
            button.interactable = !IsRefining(gui) && available;
            if (data != null && data.Icon != null && data.FollowsInteractable)
                data.Icon.color = button.interactable ? data.TintColor : data.DisabledColor;
        }

        /// <summary>
        /// Borrows the sprite shown on the trophies panel; it is null if any step of the path is
        /// missing.
        /// </summary>
        private static Sprite TrophiesIcon(InventoryGui gui)
        {
            Transform icon = gui != null ? gui.transform.Find("root/Info/Trophies/Image") : null;
            Image image = icon != null ? icon.GetComponent<Image>() : null;
            return image != null ? image.sprite : null;
        }

        /// <summary>
        /// Without a minimap this returns the cache as it is, which may be null.
        /// </summary>
        private static Sprite ForgeMapIcon()
        {
            if (_forgeIcon != null || Minimap.instance == null) return _forgeIcon;
            foreach (Minimap.LocationSpriteData candidate in Minimap.instance.m_locationIcons)
            {
                if (candidate.m_name == "AncientUpgradeStation")
                {
                    _forgeIcon = ForgeIconStyle.Restyle(candidate.m_icon);
                    break;
                }
            }
            return _forgeIcon;
        }

        /// <summary>
        /// Fills slot 0. With the required idol it shows the idol drop's icon and the tier name
        /// from TierNames, indexed by SelectedIdolTier, in white. Without it, the "Idol" label
        /// shows in red with no icon.
        /// </summary>
        private static void RenderIdolSlot(InventoryGui gui, Player player)
        {
            if (gui.m_recipeRequirementList == null || gui.m_recipeRequirementList.Length < 1) return;
            GameObject root = gui.m_recipeRequirementList[0];
            ItemDrop drop = ForgeData.GetIdolDrop(ForgeSelection.Family, ForgeSelection.SelectedIdolTier);
            bool ok = ForgeSelection.HasRequiredIdol(player);
            string name = ok
                ? ForgeData.TierNames[ForgeSelection.SelectedIdolTier]
                : ForgeUiLabels.GetIdol();
            // The Battle family reads "Battle" and any other family "Protection". Without the
            // idol, the type text stays empty.
            string type = ok && ForgeSelection.Family == IdolFamily.Battle ? "Battle" : ok ? "Protection" : "";
            SetRequirement(root, ok && drop != null ? drop.m_itemData.GetIcon() : null,
                name, type, ok, ok);
        }

        /// <summary>
        /// Fills slot 2. With no trophy selected it shows a white "Trophy" label and no icon; the
        /// name turns red once the inventory count is zero. A name such as "X Trophy" is shortened
        /// to "X".
        /// </summary>
        private static void RenderTrophySlot(InventoryGui gui, Player player)
        {
            if (gui.m_recipeRequirementList == null || gui.m_recipeRequirementList.Length < 3) return;
            GameObject root = gui.m_recipeRequirementList[2];
            ItemDrop.ItemData trophy = ForgeSelection.SelectedTrophy;
            if (trophy == null)
            {
                SetRequirement(root, null, "Trophy", "", true, false);
                return;
            }
            int count = player.GetInventory().CountItems(trophy.m_shared.m_name, -1, true);
            string name = ForgeData.LocalizeItemName(trophy);
            if (name.EndsWith(" Trophy", StringComparison.CurrentCultureIgnoreCase))
                name = name.Substring(0, name.Length - " Trophy".Length);
            SetRequirement(root, trophy.GetIcon(), name, "", count > 0, true);
        }

        /// <summary>
        /// A null sprite leaves the icon's previous sprite in place, even when the icon is shown.
        /// The name is always shown, white when available and red otherwise. An empty amount hides
        /// the amount text.
        /// </summary>
        private static void SetRequirement(GameObject root, Sprite sprite, string name,
            string amount, bool available, bool showIcon)
        {
            if (root == null) return;
            Transform iconT = root.transform.Find("res_icon");
            Transform nameT = root.transform.Find("res_name");
            Transform amountT = root.transform.Find("res_amount");
            Image icon = iconT != null ? iconT.GetComponent<Image>() : null;
            TMP_Text nameText = nameT != null ? nameT.GetComponent<TMP_Text>() : null;
            TMP_Text amountText = amountT != null ? amountT.GetComponent<TMP_Text>() : null;

            if (icon != null)
            {
                icon.gameObject.SetActive(showIcon);
                if (sprite != null) icon.sprite = sprite;
                icon.color = Color.white;
            }
            if (nameText != null)
            {
                nameText.gameObject.SetActive(true);
                nameText.text = name;
                nameText.color = available ? Color.white : Color.red;
            }
            if (amountText != null)
            {
                bool showAmount = !string.IsNullOrEmpty(amount);
                amountText.gameObject.SetActive(showAmount);
                if (showAmount)
                {
                    amountText.text = amount;
                    amountText.enableAutoSizing = true;
                    amountText.fontSizeMin = 8f;
                    amountText.color = available ? Color.white : Color.red;
                }
            }
        }

        private static void RenderRisk(InventoryGui gui, Recipe recipe, ItemDrop.ItemData item)
        {
            // Potential is quality above the recipe's max quality. Max 4 and quality 6 gives 2. The
            // Max(1, ...) keeps a zero max quality from counting every level.
            int baseQuality = Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality);
            int potential = Mathf.Max(0, item.m_quality - baseQuality);

            // Without the required idol, only the no-idol message is shown and no odds are
            // computed.
            if (!ForgeSelection.HasRequiredIdol(Player.m_localPlayer))
            {
                gui.m_itemCraftType.gameObject.SetActive(true);
                gui.m_itemCraftType.text = ForgeUiLabels.GetNoIdol();
                return;
            }
            ForgeOdds odds = ForgeRules.GetOdds(potential, ForgeSelection.RequiredTier,
                ForgeSelection.SelectedIdolTier, ForgeSelection.SelectedTrophy,
                ForgeSelection.ItemReferencePrestige);
            gui.m_itemCraftType.gameObject.SetActive(true);
            // The ordinary failure share is labeled "ignore" or "fail" by FailureIsIgnore, never
            // both. Success is always listed, and any other share shows only above 0.0001 (0.01%).
            // For example: "72% success   20% fail   8% reset".
            float ignoredChance = odds.FailureIsIgnore ? odds.OrdinaryFailure : 0f;
            float failChance = odds.FailureIsIgnore ? 0f : odds.OrdinaryFailure;
            string text = FormatChance(odds.Success) + " success";
            if (ignoredChance > 0.0001f) text += "   " + FormatChance(ignoredChance) + " ignore";
            if (failChance > 0.0001f) text += "   " + FormatChance(failChance) + " fail";
            if (odds.CompleteLoss > 0.0001f) text += "   " + FormatChance(odds.CompleteLoss) + " reset";
            if (odds.Destruction > 0.0001f) text += "   " + FormatChance(odds.Destruction) + " destruction";
            gui.m_itemCraftType.text = text;
        }

        /// <summary>
        /// Clamps to 0–1 and rounds to one decimal place of a percent. 0.25 gives "25%" and 0.4567
        /// gives "45.7%". The "0.0" format follows the current culture's decimal separator.
        /// </summary>
        private static string FormatChance(float chance)
        {
            float value = Mathf.Round(Mathf.Clamp01(chance) * 1000f) / 10f;
            float whole = Mathf.Round(value);
            return Mathf.Approximately(value, whole) ? Mathf.RoundToInt(value) + "%" : value.ToString("0.0") + "%";
        }

        private static void UpdateCraftButton(InventoryGui gui, Player player,
            CraftingStation station, Recipe recipe, ItemDrop.ItemData item)
        {
            // No-cost applies under the no-cost cheat or the NoWorkbench global key, and it only
            // waives the trophy. The item, a usable station and the required idol are still
            // needed.
            bool noCost = player.NoCostCheat() || (ZoneSystem.instance != null
                && ZoneSystem.instance.GetGlobalKey(GlobalKeys.NoWorkbench));
            bool idolReady = ForgeSelection.HasRequiredIdol(player);
            bool trophyReady = ForgeSelection.HasSelectedTrophy(player);
            bool stationUsable = station.CheckUsable(player, false);
            bool itemPresent = player.GetInventory().ContainsItem(item);
            bool replacementReady = idolReady && trophyReady;
            gui.m_craftButton.interactable = itemPresent && stationUsable && idolReady && (noCost || replacementReady);

            // The tooltip names the first missing part in the order idol, then trophy; the trophy
            // message appears only when costs apply.
            UITooltip tooltip = gui.m_craftButton.GetComponent<UITooltip>();
            if (tooltip == null) return;
            if (!idolReady)
            {
                tooltip.m_text = "No idol of this type is available.";
            }
            else if (!noCost && !trophyReady)
            {
                tooltip.m_text = "The selected trophy is no longer in your inventory.";
            }
            else
            {
                tooltip.m_text = "";
            }
        }

    }

    /// <summary>
    /// Runs before the game's craft press handler; returning false skips it.
    /// </summary>
    [HarmonyPatch(typeof (InventoryGui), "OnCraftPressed")]
    internal static class ForgeCraftLockPatch
    {
        [HarmonyPrefix]
        private static bool Prefix()
        {
            // At the forge the selection is locked for the attempt; a refused lock stops the
            // press. Elsewhere the game's press runs as before.
            return ForgeSelection.CurrentRecipe == null || ForgeSelection.LockForCraft(Player.m_localPlayer);
        }
    }

    /// <summary>
    /// Runs after every InventoryGui.Update to poll the key.
    /// </summary>
    [HarmonyPatch(typeof (InventoryGui), "Update")]
    internal static class ForgeTrophyKeyPatch
    {
        [HarmonyPostfix]
        private static void Postfix(InventoryGui __instance)
        {
            // T does what a click on the trophy swap button does, and only while it is enabled.
            if (ForgeSelection.CurrentRecipe == null || !Input.GetKeyDown(KeyCode.T)
                || __instance == null || __instance.m_recipeRequirementList == null
                || __instance.m_recipeRequirementList.Length < 4) return;
            // Slot 3 exists only after EnsureRequirementSlots has grown the list, which the length
            // check above guards.
            Transform swap = __instance.m_recipeRequirementList[3].transform.Find("Goodtential cycle button");
            Button button = swap != null ? swap.GetComponent<Button>() : null;
            GoodtentialCycleButton cycle = button != null ? button.GetComponent<GoodtentialCycleButton>() : null;
            if (cycle != null && button.interactable) cycle.Cycle();
        }
    }

    /// <summary>
    /// Runs after the game cancels a craft, so any pending forge attempt is dropped as well.
    /// </summary>
    [HarmonyPatch(typeof (InventoryGui), "OnCraftCancelPressed")]
    internal static class ForgeCraftCancelPatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            ForgeSelection.CancelPending();
        }
    }

    /// <summary>
    /// Closing the inventory clears all selection state, not just the current one as in
    /// RefreshAfterSelection's leaving path.
    /// </summary>
    [HarmonyPatch(typeof(InventoryGui), "Hide")]
    internal static class ForgeInventoryHidePatch
    {
        [HarmonyPostfix]
        private static void Postfix()
        {
            ForgeSelection.ResetAll();
            ForgeInfo.Leave();
            ForgePicker.Close();
        }
    }

    /// <summary>
    /// Fixed label texts used by the idol slot and the risk line.
    /// </summary>
    internal static class ForgeUiLabels
    {
        internal static string GetIdol() => "Idol";
        internal static string GetNoIdol() => "No idol available";
    }

}
