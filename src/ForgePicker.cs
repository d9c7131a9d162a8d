using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace ValtaRia
{
    // Shows every upgrade option at once and lets the player pick by clicking. It is a copy of the
    // game's variant dialog whose frame widens and grows in steps of one icon as options are added.
    internal static class ForgePicker
    {
        /// <summary>
        /// Tier is used only for idols and Trophy only for trophies. The other field keeps its
        /// default.
        /// </summary>
        private struct Option
        {
            internal Sprite Icon;
            internal string Topic;
            internal string Text;
            internal int Tier;
            internal ItemDrop.ItemData Trophy;
        }

        // the grid is five across before it widens
        private const int MinColumns = 5;
        // past this the window would run off the screen
        private const int MaxColumns = 9;
        // rows the frame holds at its original size
        private const int BaseRows = 3;

        private static VariantDialog _dialog;
        private static RectTransform _frame;
        /// <summary>
        /// The frame's size at copy time. Every resize is measured from it, so repeated fills never
        /// compound.
        /// </summary>
        private static Vector2 _frameBase;
        /// <summary>
        /// Elements from the last Fill, destroyed at the start of the next one.
        /// </summary>
        private static readonly List<GameObject> Made = new List<GameObject>();

        // kind: 0 idols, 1 trophies
        internal static void Open(InventoryGui gui, int kind)
        {
            var player = Player.m_localPlayer;
            if (gui == null || player == null || !Ensure(gui))
            {
                return;
            }
            var options = kind == 0 ? Idols(player) : Trophies(player);
            // With nothing to offer, the dialog stays closed.
            if (options.Count == 0)
            {
                return;
            }
            // The dialog is filled before it is shown, so it never appears with the previous
            // contents.
            Fill(gui, options, kind);
            _dialog.gameObject.SetActive(true);
        }

        internal static void Close()
        {
            // Does nothing if the dialog was never made or is already hidden.
            if (_dialog != null && _dialog.gameObject.activeSelf)
            {
                _dialog.gameObject.SetActive(false);
            }
        }

        private static List<Option> Idols(Player player)
        {
            var list = new List<Option>();
            foreach (var tier in ForgeSelection.GetOwnedValidIdolTiers(player))
            {
                var drop = ForgeData.GetIdolDrop(ForgeSelection.Family, tier);
                if (drop == null)
                {
                    continue;
                }
                var odds = ForgeRules.GetOdds(
                    ForgeSelection.Potential,
                    ForgeSelection.RequiredTier,
                    tier,
                    tier >= ForgeSelection.RequiredTier ? ForgeSelection.SelectedTrophy : null,
                    ForgeSelection.ItemReferencePrestige);
                var line = tier < ForgeSelection.RequiredTier
                    ? "Too weak for this item."
                    : (tier > ForgeSelection.RequiredTier ? "Stronger than needed." : "Just right for this item.");
                list.Add(new Option
                {
                    Icon = drop.m_itemData.GetIcon(),
                    Topic = ForgeData.LocalizeDropName(drop),
                    Text = line + "\n\nSuccess: <color=orange>" + Mathf.RoundToInt(odds.Success * 100f) + "%</color>"
                        + (tier == ForgeSelection.SelectedIdolTier ? "\n\nSelected." : ""),
                    Tier = tier
                });
            }
            return list;
        }

        private static List<Option> Trophies(Player player)
        {
            var list = new List<Option>();
            foreach (var trophy in ForgeSelection.GetUniqueTrophies(player))
            {
                // Trophies are matched by shared name, so a different stack of the same trophy
                // still shows as offered.
                var selected = ForgeSelection.SelectedTrophy != null
                    && ForgeSelection.SelectedTrophy.m_shared.m_name == trophy.m_shared.m_name;
                list.Add(new Option
                {
                    Icon = trophy.GetIcon(),
                    Topic = ForgeData.LocalizeItemName(trophy),
                    Text = ForgeData.GetFavorDescription(trophy, ForgeSelection.ItemReferencePrestige)
                        + (selected ? "\n\nOffered. Click again to take it back." : ""),
                    Trophy = trophy
                });
            }
            return list;
        }

        private static void Choose(InventoryGui gui, int kind, Option option)
        {
            if (ForgeUiPatch.IsRefining(gui))
            {
                // a click can land after the refining has begun
                return;
            }
            if (kind == 0)
            {
                ForgeSelection.SelectedIdolTier = option.Tier;
                if (option.Tier < ForgeSelection.RequiredTier)
                {
                    // Trophies are prohibited with a weaker idol, so any offering is withdrawn.
                    ForgeSelection.SelectedTrophy = null;
                }
            }
            else
            {
                // Clicking the offered trophy again takes it back. Any other trophy replaces it.
                ForgeSelection.SelectedTrophy = (ForgeSelection.SelectedTrophy != null
                    && ForgeSelection.SelectedTrophy.m_shared.m_name == option.Trophy.m_shared.m_name)
                    ? null : option.Trophy;
            }
            if (gui.m_moveItemEffects != null)
            {
                gui.m_moveItemEffects.Create(gui.transform.position, Quaternion.identity, null, 1f);
            }
            Close();
            // The dialog is closed before the panel refreshes, so the refresh sees the new
            // selection with the picker gone.
            ForgeUiPatch.RefreshAfterSelection(gui);
        }

        // A copy of the game's variant dialog is made once and kept for the rest of the session.
        // The original is switched off while it is copied so the copy starts inactive, then its
        // previous state is restored.
        private static bool Ensure(InventoryGui gui)
        {
            if (_dialog != null)
            {
                return true;
            }
            var original = gui.m_variantDialog;
            if (original == null)
            {
                return false;
            }
            var gameObject = original.gameObject;
            var wasActive = gameObject.activeSelf;
            gameObject.SetActive(false);
            // Placed under the original's parent, so it shares the same canvas and layout.
            _dialog = UnityEngine.Object.Instantiate(original, gameObject.transform.parent);
            gameObject.SetActive(wasActive);

            _dialog.name = "Goodtential picker";
            _dialog.m_selected = null;
            _frame = _dialog.transform.Find("VariantFrame") as RectTransform;
            // Without a "VariantFrame" child, the frame is never resized and icons past the
            // original size may overflow it.
            if (_frame != null)
            {
                _frameBase = _frame.sizeDelta;
            }
            return true;
        }

        private static void Fill(InventoryGui gui, List<Option> options, int kind)
        {
            foreach (var old in Made)
            {
                if (old != null)
                {
                    UnityEngine.Object.Destroy(old);
                }
            }
            // Destroy takes effect at the end of the frame, so the list is cleared now to keep
            // stale entries out of the next Fill.
            Made.Clear();

            // as much of the window as there are icons to fill, within a range that is still comfortable
            var count = options.Count;
            // At least enough columns for three rows, clamped to 5..9. For example, 7 options give
            // 5×2, 20 give 7×3, and 40 give 9×5.
            var columns = Mathf.Clamp(Mathf.Max(MinColumns, Mathf.CeilToInt(count / (float)BaseRows)), MinColumns, MaxColumns);
            var rows = Mathf.CeilToInt(count / (float)columns);
            var spacing = _dialog.m_spacing;
            // the frame grows by one spacing step for every column and row beyond its original size
            if (_frame != null)
            {
                // For example, 40 options make the frame 4 spacings wider and 2 spacings taller
                // than its base.
                _frame.sizeDelta = _frameBase + new Vector2(Mathf.Max(0, columns - MinColumns) * spacing, Mathf.Max(0, rows - BaseRows) * spacing);
            }
            var itemTooltip = ItemTooltipPrefab(gui);

            for (var i = 0; i < count; i++)
            {
                var option = options[i];
                var element = UnityEngine.Object.Instantiate(_dialog.m_elementPrefab, _dialog.m_listRoot);
                element.SetActive(true);
                // stepped on the same grid the dialog itself lays its icons out on
                ((RectTransform)element.transform).anchoredPosition = new Vector2((i % columns) * spacing, -(i / columns) * spacing);

                var buttonTransform = element.transform.Find("Button");
                var button = buttonTransform != null ? buttonTransform.GetComponent<Button>() : null;
                if (button == null)
                {
                    // An element with no button is dropped, but i still advances, so its grid cell
                    // stays empty.
                    UnityEngine.Object.Destroy(element);
                    continue;
                }
                button.GetComponent<Image>().sprite = option.Icon;
                // option is a per-iteration struct copy, so each button keeps its own choice.
                button.onClick.AddListener(() => Choose(gui, kind, option));
                var tip = button.GetComponent<UITooltip>();
                if (tip == null && itemTooltip != null)
                {
                    // borrowed for the same reason the quality panel borrows its boxes' prefab
                    tip = button.gameObject.AddComponent<UITooltip>();
                }
                if (tip != null)
                {
                    if (itemTooltip != null)
                    {
                        tip.m_tooltipPrefab = itemTooltip;
                    }
                    tip.m_topic = option.Topic;
                    tip.m_text = option.Text;
                }
                Made.Add(element);
            }
        }

        private static GameObject ItemTooltipPrefab(InventoryGui gui)
        {
            var element = gui.m_playerGrid != null ? gui.m_playerGrid.m_elementPrefab : null;
            var tip = element != null ? element.GetComponentInChildren<UITooltip>(true) : null;
            return tip != null ? tip.m_tooltipPrefab : null;
        }
    }
}
