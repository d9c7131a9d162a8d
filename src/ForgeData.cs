/*
 * Holds the forge's tier tables and the math that links items, idols and trophies. Idol prefab
 * names are built from a tier and a family, and parsing reverses that by trying each tier, so an
 * upgrader requirement in a recipe yields the item's native tier. How far a target quality runs
 * past the recipe's max quality raises that tier, either in whole steps or as a fractional tier
 * read against the TierPrestige curve. A trophy's prestige is then compared with that reference
 * prestige to give a bad-outcome multiplier, which also picks the favor text.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace ValtaRia
{
    /// <summary>
    /// Selects the prefab suffix in IdolPrefabName: Battle gives "Weapon", Protection gives
    /// "Armor".
    /// </summary>
    internal enum IdolFamily
    {
        Battle = 0,
        Protection
    }

    /// <summary>
    /// Chosen by GetArchetype from an item's shared data. The two Generic values are fallbacks when
    /// no specific branch matches.
    /// </summary>
    internal enum GearArchetype
    {
        Sword,
        Mace,
        Spear,
        Axe,
        Polearm,
        Knife,
        Bow,
        Crossbow,
        HeavyAxe,
        Greatsword,
        Sledge,
        Fists,
        Pickaxe,
        Magic,
        Armor,
        RoundShield,
        TowerShield,
        Buckler,
        GenericBattle,
        GenericProtection
    }

    internal static class ForgeData
    {
        /// <summary>
        /// Highest tier index. TierNames and TierPrestige each hold eight entries, so every tier
        /// clamp below keeps indexes in 0..7.
        /// </summary>
        internal const int MaxTier = 7;

        /// <summary>
        /// Indexed by tier number, so index 0 is tier 0.
        /// </summary>
        internal static readonly string[] TierNames = new[]
        {
            "Wooden", "Bronze", "Iron", "Silver", "Black Metal", "Black Marble", "Flametal", "Bloodgold"
        };

        /// <summary>
        /// Prestige per tier. GetItemReferencePrestige interpolates between neighbouring entries,
        /// so the curve should keep rising with tier.
        /// </summary>
        internal static readonly float[] TierPrestige = new[]
        {
            6f, 20f, 30f, 40f, 48f, 58f, 68f, 82f
        };

        /// <summary>
        /// Eight values per row, one per tier 0..7. The shield rows start above zero, and the
        /// Crossbow row stays at zero through tier 4. There are rows for 17 of the 20 archetypes:
        /// Magic, GenericBattle and GenericProtection have none.
        /// </summary>
        private static readonly Dictionary<GearArchetype, float[]> Thresholds = new Dictionary<GearArchetype, float[]>
        {
            { GearArchetype.Sword,        new[] { 0f, 35f, 55f,  75f,  95f, 115f, 135f, 170f } },
            { GearArchetype.Mace,         new[] { 0f, 35f, 55f,  75f,  95f, 115f, 135f, 170f } },
            { GearArchetype.Spear,        new[] { 0f, 35f, 55f,  75f,  95f, 115f, 135f, 170f } },
            { GearArchetype.Axe,          new[] { 0f, 40f, 60f,  80f, 100f, 120f, 140f, 176f } },
            { GearArchetype.Polearm,      new[] { 0f, 45f, 65f,  85f, 105f, 125f, 145f, 182f } },
            { GearArchetype.Knife,        new[] { 0f, 12f, 20f,  25f,  34f,  45f,  60f,  75f } },
            { GearArchetype.Bow,          new[] { 0f, 32f, 42f,  52f,  62f,  72f,  82f, 100f } },
            { GearArchetype.Crossbow,     new[] { 0f,  0f,  0f,   0f,   0f, 200f, 220f, 264f } },
            { GearArchetype.HeavyAxe,     new[] { 0f, 50f, 70f,  90f, 110f, 130f, 150f, 188f } },
            { GearArchetype.Greatsword,   new[] { 0f, 70f, 90f, 110f, 130f, 150f, 170f, 210f } },
            { GearArchetype.Sledge,       new[] { 0f, 20f, 55f,  85f, 115f, 145f, 175f, 225f } },
            { GearArchetype.Fists,        new[] { 0f, 25f, 42f,  60f,  80f,  95f, 105f, 114f } },
            { GearArchetype.Pickaxe,      new[] { 0f, 25f, 33f,  41f,  49f,  57f,  65f,  73f } },

            { GearArchetype.Armor,            new[] { 0f, 8f, 14f, 20f, 26f, 32f, 38f, 44f } },
            { GearArchetype.RoundShield,      new[] { 6f, 24f, 42f, 60f, 78f, 96f, 114f, 132f } },
            { GearArchetype.TowerShield,      new[] { 10f, 32f, 52f, 72f, 104f, 122f, 140f, 158f } },
            { GearArchetype.Buckler,          new[] { 0f, 16f, 28f, 40f, 62f, 78f, 83f, 88f } }
        };

        /// <summary>
        /// Builds the idol prefab name, clamping the tier first. For example, (Battle, 3) gives
        /// "Upgrader3Weapon" and (Protection, 9) gives "Upgrader7Armor".
        /// </summary>
        internal static string IdolPrefabName(IdolFamily family, int tier)
        {
            return "Upgrader" + Mathf.Clamp(tier, 0, MaxTier) +
                (family == IdolFamily.Battle ? "Weapon" : "Armor");
        }

        /// <summary>
        /// Returns null when the object database is not ready yet, when no prefab has the built
        /// name, or when that prefab has no ItemDrop component.
        /// </summary>
        internal static ItemDrop GetIdolDrop(IdolFamily family, int tier)
        {
            if (ObjectDB.instance == null) return null;
            GameObject prefab = ObjectDB.instance.GetItemPrefab(IdolPrefabName(family, tier));
            return prefab != null ? prefab.GetComponent<ItemDrop>() : null;
        }

        /// <summary>
        /// Reverses IdolPrefabName by comparing the drop's GameObject name, ignoring case, against
        /// every tier and both families. On failure it leaves tier at -1 and family at Battle.
        /// </summary>
        internal static bool TryParseIdol(ItemDrop idol, out int tier, out IdolFamily family)
        {
            tier = -1;
            family = IdolFamily.Battle;
            if (idol == null) return false;
            // A missing GameObject yields an empty name, which matches no candidate, so the method
            // returns false.
            string prefab = idol.gameObject != null ? idol.gameObject.name : "";
            // Battle is tested before Protection within each tier. The two names always differ, so
            // the order never changes which one matches.
            for (int candidate = 0; candidate <= MaxTier; candidate++)
            {
                if (string.Equals(prefab, IdolPrefabName(IdolFamily.Battle, candidate), StringComparison.OrdinalIgnoreCase))
                {
                    tier = candidate;
                    family = IdolFamily.Battle;
                    return true;
                }
                if (string.Equals(prefab, IdolPrefabName(IdolFamily.Protection, candidate), StringComparison.OrdinalIgnoreCase))
                {
                    tier = candidate;
                    family = IdolFamily.Protection;
                    return true;
                }
            }
            return false;
        }

        /// <summary>
        /// Scans the recipe's resources in order and returns the first requirement that is flagged
        /// as an upgrader resource and whose item parses as an idol. Later idol entries are
        /// ignored. On failure the out values stay -1, Battle and null.
        /// </summary>
        internal static bool TryGetNativeIdol(Recipe recipe, out int tier, out IdolFamily family, out Piece.Requirement requirement)
        {
            tier = -1;
            family = IdolFamily.Battle;
            requirement = null;
            if (recipe == null || recipe.m_resources == null) return false;

            for (int i = 0; i < recipe.m_resources.Length; i++)
            {
                Piece.Requirement candidate = recipe.m_resources[i];
                int candidateTier;
                IdolFamily candidateFamily;
                if (candidate == null || !candidate.m_upgraderResource || candidate.m_resItem == null) continue;
                if (!TryParseIdol(candidate.m_resItem, out candidateTier, out candidateFamily)) continue;
                tier = candidateTier;
                family = candidateFamily;
                requirement = candidate;
                return true;
            }
            return false;
        }

        /// <summary>
        /// Maps an item to the archetype whose threshold row and scoring rule apply. A missing item
        /// or missing shared data falls back to the Generic archetype of the requested family.
        /// </summary>
        internal static GearArchetype GetArchetype(ItemDrop.ItemData item, IdolFamily family)
        {
            if (item == null || item.m_shared == null)
            {
                return family == IdolFamily.Battle ? GearArchetype.GenericBattle : GearArchetype.GenericProtection;
            }

            ItemDrop.ItemData.SharedData s = item.m_shared;
            if (family == IdolFamily.Protection)
            {
                if (s.m_itemType == ItemDrop.ItemData.ItemType.Shield)
                {
                    // Shields are split by timed-block bonus: 1.0 gives TowerShield, 2.5 gives
                    // Buckler, and 1.5 gives RoundShield.
                    if (s.m_timedBlockBonus <= 1.01f) return GearArchetype.TowerShield;
                    if (s.m_timedBlockBonus >= 2f) return GearArchetype.Buckler;
                    return GearArchetype.RoundShield;
                }
                if (s.m_itemType == ItemDrop.ItemData.ItemType.Helmet ||
                    s.m_itemType == ItemDrop.ItemData.ItemType.Chest ||
                    s.m_itemType == ItemDrop.ItemData.ItemType.Legs ||
                    s.m_itemType == ItemDrop.ItemData.ItemType.Shoulder)
                    return GearArchetype.Armor;
                return GearArchetype.GenericProtection;
            }

            // Battle items are keyed by skill type. Swords, clubs and axes are split further by
            // their two-handed animation state.
            switch (s.m_skillType)
            {
                case Skills.SkillType.Swords: return s.m_animationState == ItemDrop.ItemData.AnimationState.Greatsword ? GearArchetype.Greatsword : GearArchetype.Sword;
                case Skills.SkillType.Clubs: return s.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedClub ? GearArchetype.Sledge : GearArchetype.Mace;
                case Skills.SkillType.Polearms: return GearArchetype.Polearm;
                case Skills.SkillType.Spears: return GearArchetype.Spear;
                case Skills.SkillType.Knives: return GearArchetype.Knife;
                case Skills.SkillType.Bows: return GearArchetype.Bow;
                case Skills.SkillType.Crossbows: return GearArchetype.Crossbow;
                case Skills.SkillType.Axes: return s.m_animationState == ItemDrop.ItemData.AnimationState.TwoHandedAxe ? GearArchetype.HeavyAxe : GearArchetype.Axe;
                case Skills.SkillType.Unarmed: return GearArchetype.Fists;
                case Skills.SkillType.Pickaxes: return GearArchetype.Pickaxe;
                case Skills.SkillType.ElementalMagic:
                case Skills.SkillType.BloodMagic: return GearArchetype.Magic;
                // Any other skill falls back by item type: hand items count as Fists, everything
                // else as GenericBattle.
                default: return s.m_itemType == ItemDrop.ItemData.ItemType.Hands ? GearArchetype.Fists : GearArchetype.GenericBattle;
            }
        }

        /// <summary>
        /// Scores armor or block power for protection gear and summed damage for weapons. The same
        /// quality-adjusted number is meant to be compared across one archetype.
        /// </summary>
        internal static float GetPowerScore(ItemDrop.ItemData item, int quality, GearArchetype archetype)
        {
            if (item == null || item.m_shared == null) return 0f;
            ItemDrop.ItemData.SharedData s = item.m_shared;
            // A quality of 0 or below is treated as 1, so the per-level bonus below never goes
            // negative.
            int q = Mathf.Max(1, quality);
            if (archetype == GearArchetype.Armor || archetype == GearArchetype.GenericProtection)
            {
                // For example, armor 20 with 2 per level at quality 3 gives 20 + 2 × 2 = 24.
                return s.m_armor + Mathf.Max(0, q - 1) * s.m_armorPerLevel;
            }
            if (archetype == GearArchetype.RoundShield || archetype == GearArchetype.TowerShield || archetype == GearArchetype.Buckler)
            {
                return s.m_blockPower + Mathf.Max(0, q - 1) * s.m_blockPowerPerLevel;
            }

            HitData.DamageTypes damage = item.GetDamage(q, 0f);
            // Sums the damage fields listed here, with poison counted at half weight. A hit of 30
            // slash plus 10 poison scores 35.
            float score = damage.m_damage + damage.m_blunt + damage.m_slash + damage.m_pierce +
                          damage.m_fire + damage.m_frost + damage.m_lightning + damage.m_poison * 0.5f;
            // Pickaxe damage counts only for the Pickaxe archetype, so mining power does not
            // inflate other weapons.
            if (archetype == GearArchetype.Pickaxe) score += damage.m_pickaxe;
            return score;
        }

        /// <summary>
        /// Whole tier an upgrade needs, never below the clamped native tier and never above
        /// MaxTier. The item and family arguments are used only through GetPlayTier.
        /// </summary>
        internal static int GetRequiredTier(ItemDrop.ItemData item, Recipe recipe, int targetQuality, int nativeTier, IdolFamily family)
        {
            nativeTier = Mathf.Clamp(nativeTier, 0, MaxTier);
            return Mathf.Clamp(GetPlayTier(item, recipe, targetQuality, nativeTier), nativeTier, MaxTier);
        }

        /// <summary>
        /// The recipe's result item supplies max quality when it is present; otherwise the item
        /// itself does. With max 4, target qualities 5 to 7 add nothing, 8 to 10 add one tier, and
        /// 11 adds two.
        /// </summary>
        internal static int GetPlayTier(ItemDrop.ItemData item, Recipe recipe, int targetQuality, int nativeTier)
        {
            int maxQuality = recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null
                ? Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality)
                : Mathf.Max(1, item.m_shared.m_maxQuality);
            int extraLevels = Mathf.Max(0, targetQuality - maxQuality);

            return Mathf.Max(0, nativeTier) + (extraLevels <= 0 ? 0 : (extraLevels - 1) / 3);
        }

        /// <summary>
        /// Fractional version of the tier. Within the normal quality range it runs from native -
        /// 0.5 up to native, and beyond that range it climbs by one third of a tier per extra
        /// level.
        /// </summary>
        internal static float GetContinuousTier(ItemDrop.ItemData item, Recipe recipe, int quality, int nativeTier, IdolFamily family)
        {
            nativeTier = Mathf.Clamp(nativeTier, 0, MaxTier);
            int maxQuality = recipe != null && recipe.m_item != null && recipe.m_item.m_itemData != null && recipe.m_item.m_itemData.m_shared != null
                ? Mathf.Max(1, recipe.m_item.m_itemData.m_shared.m_maxQuality)
                : Mathf.Max(1, item.m_shared.m_maxQuality);
            quality = Mathf.Max(1, quality);

            float tier;
            if (quality <= maxQuality)
            {
                if (maxQuality <= 1)
                {
                    tier = nativeTier;
                }
                else
                {
                    // For example, with max 4 and native tier 3, quality 1 gives progress 0 and
                    // tier 2.5, and quality 4 gives tier 3.0.
                    float progress = Mathf.InverseLerp(1f, maxQuality, quality);
                    tier = (nativeTier - 0.5f) + progress * 0.5f;
                }
            }
            else
            {
                int extraLevels = quality - maxQuality;
                // With max 4 and native 3, quality 7 gives 3 + 3/3 = 4.0. The float division is
                // what keeps this tier fractional, unlike GetPlayTier.
                tier = nativeTier + extraLevels / 3f;
            }
            // The lower bound keeps native tier 0 at 0 instead of -0.5, and the upper bound caps
            // the result at MaxTier.
            return Mathf.Clamp(tier, Mathf.Max(0f, nativeTier - 0.5f), MaxTier);
        }

        /// <summary>
        /// Reads the TierPrestige curve at a fractional tier. For example, 2.5 lies halfway between
        /// 30 and 40, giving 35.
        /// </summary>
        internal static float GetItemReferencePrestige(float continuousTier)
        {
            float clamped = Mathf.Clamp(continuousTier, 0f, MaxTier);
            int lower = Mathf.FloorToInt(clamped);
            int upper = Mathf.Min(MaxTier, lower + 1);
            // Only reached at tier 7, where no upper neighbour exists, so the last entry (82) is
            // returned directly.
            if (lower == upper) return TierPrestige[lower];
            return Mathf.Lerp(TierPrestige[lower], TierPrestige[upper], clamped - lower);
        }

        // Vanilla trophies are seeded by prefab name; uncatalogued and modded trophies fall back to keyword groups.
        private static readonly Dictionary<string, float> VanillaTrophyPrestige =
            new Dictionary<string, float>(StringComparer.OrdinalIgnoreCase)
        {
            {"TrophyAbomination", 42f}, {"TrophyAsksvin", 66f}, {"TrophyBarka", 100f},
            {"TrophyBjorn", 24f}, {"TrophyBjornUndead", 58f}, {"TrophyBlob", 22f},
            {"TrophyBlob_Frost", 34f}, {"TrophyBlob_Lava", 55f}, {"TrophyBlob_Morkhalla", 58f},
            {"TrophyBoar", 6f}, {"TrophyBonemass", 48f}, {"TrophyBonemawSerpent", 68f},
            {"TrophyCharredArcher", 52f}, {"TrophyCharredMage", 72f}, {"TrophyCharredMelee", 60f},
            {"TrophyCultist", 38f}, {"TrophyCultist_Hildir", 50f}, {"TrophyDeathsquito", 35f},
            {"TrophyDeer", 2f}, {"TrophyDeerWhite", 10f}, {"TrophyDragonQueen", 54f},
            {"TrophyDraugr", 28f}, {"TrophyDraugrElite", 34f}, {"TrophyDraugrFem", 28f},
            {"TrophyDvergr", 55f}, {"TrophyEikthyr", 18f}, {"TrophyElaking", 60f},
            {"TrophyFader", 84f}, {"TrophyFallenValkyrie", 72f}, {"TrophyFenring", 40f},
            {"TrophyForestTroll", 28f}, {"TrophyFrostTroll", 28f}, {"TrophyGhost", 14f},
            {"TrophyGjall", 64f}, {"TrophyGoblin", 42f}, {"TrophyGoblinBrute", 48f},
            {"TrophyGoblinBruteBrosBrute", 58f}, {"TrophyGoblinBruteBrosShaman", 58f},
            {"TrophyGoblinKing", 66f}, {"TrophyGoblinShaman", 38f}, {"TrophyGreydwarf", 12f},
            {"TrophyGreydwarfBrute", 20f}, {"TrophyGreydwarfShaman", 16f}, {"TrophyGrowth", 40f},
            {"TrophyHare", 8f}, {"TrophyHatchling", 34f}, {"TrophyJotunWarrior", 78f},
            {"TrophyJotunWitch", 70f}, {"TrophyKvastur", 44f}, {"TrophyLeech", 24f},
            {"TrophyLox", 50f}, {"TrophyMole", 82f}, {"TrophyMoose", 65f}, {"TrophyMorgen", 76f},
            {"TrophyNeck", 4f}, {"TrophySeal", 24f}, {"TrophySeeker", 52f},
            {"TrophySeekerBrute", 60f}, {"TrophySeekerQueen", 72f}, {"TrophySerpent", 45f},
            {"TrophySGolem", 44f}, {"TrophySkeleton", 13f}, {"TrophySkeletonHildir", 34f},
            {"TrophySkeletonPoison", 18f}, {"TrophySurtling", 18.5f}, {"TrophyTheElder", 34f},
            {"TrophyTick", 42f}, {"TrophyUlv", 36f}, {"TrophyVolture", 45f},
            {"TrophyWolf", 32f}, {"TrophyWraith", 31f}, {"TrophyWrithan", 45f}
        };

        /// <summary>
        /// One prestige value shared by several substring patterns. The patterns must be lowercase
        /// and free of the characters that GetTrophyPrestige strips out.
        /// </summary>
        private sealed class TrophyRule
        {
            internal readonly string[] Patterns;
            internal readonly float Prestige;

            internal TrophyRule(float prestige, params string[] patterns)
            {
                Prestige = prestige;
                Patterns = patterns;
            }
        }

        /// <summary>
        /// Searched in array order, and the first pattern found wins, so more specific names are
        /// listed before broader ones. For example, "fulingshaman" (38) comes before "fuling" (42),
        /// "draugrelite" before "draugr", and "deerwhite" before "deer".
        /// </summary>
        private static readonly TrophyRule[] TrophyRules =
        {
            new TrophyRule(100f, "barka"),
            new TrophyRule(84f, "fader"), new TrophyRule(82f, "eyeless"), new TrophyRule(78f, "krigen"),
            new TrophyRule(76f, "morgen"), new TrophyRule(72f, "fallenvalkyrie", "valkyrie"),
            new TrophyRule(72f, "queen"), new TrophyRule(70f, "hexen"), new TrophyRule(68f, "bonemaw"),
            new TrophyRule(66f, "asksvin"), new TrophyRule(66f, "yagluth"), new TrophyRule(65f, "moose"),
            new TrophyRule(64f, "gjall"), new TrophyRule(72f, "trophycharredmage", "charredmage", "charredwarlock", "warlock"),
            new TrophyRule(60f, "seekersoldier", "soldier"),
            new TrophyRule(60f, "trophycharredmelee", "charredmelee", "charredwarrior"),
            new TrophyRule(60f, "elaking"), new TrophyRule(58f, "zil", "thungr"),
            new TrophyRule(56f, "dvergrmage"), new TrophyRule(55f, "dvergrrogue", "dvergr"),
            new TrophyRule(55f, "lavablob"), new TrophyRule(54f, "moder"),
            new TrophyRule(52f, "trophycharredarcher", "charredarcher", "charredmarksman", "marksman"),
            new TrophyRule(52f, "seeker"), new TrophyRule(50f, "lox"), new TrophyRule(50f, "geirrhafa"),
            new TrophyRule(48f, "fulingberserker", "berserker"), new TrophyRule(48f, "bonemass"),
            new TrophyRule(45f, "volture"), new TrophyRule(45f, "serpent"),
            new TrophyRule(44f, "stonegolem", "golem"), new TrophyRule(42f, "abomination"),
            new TrophyRule(42f, "tick"), new TrophyRule(38f, "fulingshaman"), new TrophyRule(42f, "fuling"),
            new TrophyRule(40f, "growth"), new TrophyRule(40f, "fenring"), new TrophyRule(38f, "cultist"),
            new TrophyRule(38f, "pulp"), new TrophyRule(35f, "deathsquito"),
            new TrophyRule(34f, "draugrelite"), new TrophyRule(34f, "drake"), new TrophyRule(34f, "elder"),
            new TrophyRule(32f, "wolf"), new TrophyRule(31f, "wraith"), new TrophyRule(28f, "draugr"),
            new TrophyRule(28f, "frosttroll", "troll"), new TrophyRule(24f, "seal"), new TrophyRule(24f, "leech"),
            new TrophyRule(24f, "bear"), new TrophyRule(22f, "blob"),
            new TrophyRule(20f, "greydwarfbrute", "brute"), new TrophyRule(18.5f, "surtling"),
            new TrophyRule(18f, "rancid"), new TrophyRule(18f, "eikthyr"),
            new TrophyRule(16f, "greydwarfshaman", "shaman"), new TrophyRule(13f, "skeleton"),
            new TrophyRule(12f, "greydwarf"), new TrophyRule(10f, "deerwhite", "whitedeer"),
            new TrophyRule(8f, "hare"), new TrophyRule(6f, "boar"), new TrophyRule(4f, "neck"),
            new TrophyRule(2f, "deer")
        };

        /// <summary>
        /// Looks up an exact prefab name, ignoring case, and otherwise falls back to keyword rules.
        /// Trophies that match neither get 40.
        /// </summary>
        internal static float GetTrophyPrestige(ItemDrop.ItemData trophy)
        {
            if (trophy == null || trophy.m_shared == null) return 0f;
            float seeded;
            if (trophy.m_dropPrefab != null && VanillaTrophyPrestige.TryGetValue(trophy.m_dropPrefab.name, out seeded))
                return seeded;

            string identity = "";
            if (trophy.m_dropPrefab != null) identity += trophy.m_dropPrefab.name;
            identity = identity + "|" + trophy.m_shared.m_name;
            // Joins the prefab name and the shared name with "|", then strips underscores,
            // hyphens, spaces and "$" and lowercases the result. A prefab "Trophy_Fuling_Shaman"
            // therefore contributes "trophyfulingshaman".
            string normalised = identity.Replace("_", "").Replace("-", "").Replace(" ", "").Replace("$", "").ToLowerInvariant();
            // Substring matching can hit inside either part of the joined identity, so a pattern
            // found in the shared name alone is enough to match.
            for (int rule = 0; rule < TrophyRules.Length; rule++)
            {
                TrophyRule candidate = TrophyRules[rule];
                for (int pattern = 0; pattern < candidate.Patterns.Length; pattern++)
                {
                    if (normalised.Contains(candidate.Patterns[pattern])) return candidate.Prestige;
                }
            }
            return 40f;
        }

        /// <summary>
        /// A lower result means a better offering. Trophies for which the boss check returns true,
        /// and null trophies, return a neutral 1.
        /// </summary>
        internal static float GetTrophyBadOutcomeMultiplier(ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            if (trophy == null) return 1f;
            if (ForgeTrophyEligibility.IsBossTrophy(trophy)) return 1f; // Boss-only accessories are excepted.
            float delta = GetTrophyPrestige(trophy) - itemReferencePrestige;
            // For example, a trophy 14 below the item's prestige gives exp(0) = 1, clamped to
            // 0.995. An equal trophy gives exp(-2.38), about 0.093, and one 10 below gives about
            // 0.51.
            float raw = Mathf.Exp(-0.17f * (delta + 14f));
            return TrophyFatigue.AdjustMultiplier(trophy, Mathf.Clamp(raw, 0.005f, 0.995f));
        }

        /// <summary>
        /// Maps the multiplier to a wording band, from meagre at 0.9 or above down to "greatly
        /// pleased" below 0.08. An equal-prestige trophy (about 0.093) reads as "great".
        /// </summary>
        internal static string GetFavorDescription(ItemDrop.ItemData trophy, float itemReferencePrestige)
        {
            if (trophy == null) return "No trophy is offered.";
            float multiplier = GetTrophyBadOutcomeMultiplier(trophy, itemReferencePrestige);
            if (multiplier >= 0.9f) return "A " + Key("meagre") + " offering.";
            if (multiplier >= 0.7f) return "A " + Key("modest") + " offering.";
            if (multiplier >= 0.45f) return "A " + Key("worthy") + " offering.";
            if (multiplier >= 0.22f) return "A " + Key("strong") + " offering.";
            if (multiplier >= 0.08f) return "A " + Key("great") + " offering.";
            return "The gods are " + Key("greatly pleased") + ".";
        }

        /// <summary>
        /// Wraps the word in a rich-text color tag, so the text only shows orange where rich text
        /// is rendered.
        /// </summary>
        private static string Key(string word) { return "<color=orange>" + word + "</color>"; }

        /// <summary>
        /// Without a localization instance this returns the raw name token unchanged.
        /// </summary>
        internal static string LocalizeItemName(ItemDrop.ItemData item)
        {
            if (item == null || item.m_shared == null) return "";
            // The table stores stable keys; the returned text is always rendered in the display language.
            return Localization.instance != null
                ? Localization.instance.Localize(item.m_shared.m_name)
                : item.m_shared.m_name;
        }

        internal static string LocalizeDropName(ItemDrop drop)
        {
            // A null drop gives an empty string, matching LocalizeItemName's result for missing
            // data.
            return drop != null ? LocalizeItemName(drop.m_itemData) : "";
        }
    }
}
