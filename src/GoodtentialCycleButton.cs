/*
 * A button component that, when cycled, opens the forge picker for its Kind on the InventoryGui
 * above it. It does nothing without that GUI or a local player, or while ForgeUiPatch reports
 * refining.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ValtaRia
{
    internal sealed class GoodtentialCycleButton : MonoBehaviour
    {
        internal int Kind;
        internal Image Icon;
        internal bool FollowsInteractable;
        internal bool TooltipAdded;
        internal Color TintColor = Color.white;
        internal Color DisabledColor = Color.grey;

        internal void Cycle()
        {
            InventoryGui gui = GetComponentInParent<InventoryGui>();
            if (gui == null || Player.m_localPlayer == null || ForgeUiPatch.IsRefining(gui))
            {
                return;
            }

            ForgePicker.Open(gui, Kind);
        }
    }
}
