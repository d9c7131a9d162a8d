// Stand-in for the game's item, recipe and object database types: plain data with the few rules
// the plug-in and the stand-in game use (icons, damage per level, requirement amounts).
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

/// <summary>
/// Item, recipe, requirement and object-list data with a few computed rules. GetIcon clamps the
/// variant into the icon array, and GetDamage adds the per-level damage once for each quality above
/// 1. GetDamage works on a boxed copy of the shared damage struct, so the shared data itself stays
/// unchanged. Requirement.GetAmount and Recipe.GetRequiredStationLevel scale with quality, and
/// ObjectDB finds a prefab by name or by its shared data.
/// </summary>
public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    public class ItemData
    {
        public SharedData m_shared;
        public int m_quality = 1;
        public int m_stack = 1;
        public int m_variant;
        public GameObject m_dropPrefab;
        public Vector2i m_gridPos;

        public Sprite GetIcon() => m_shared.m_icons[Mathf.Clamp(m_variant, 0, m_shared.m_icons.Length - 1)];

        /// <summary>The base damage plus the per-level damage for each level above 1.</summary>
        public HitData.DamageTypes GetDamage(int quality, float worldLevel)
        {
            object damage = m_shared.m_damages;
            foreach (FieldInfo field in typeof(HitData.DamageTypes).GetFields())
                field.SetValue(damage, (float)field.GetValue(damage) + (float)field.GetValue(m_shared.m_damagesPerLevel) * (quality - 1));
            return (HitData.DamageTypes)damage;
        }

        public ItemData Clone() => (ItemData)MemberwiseClone();

        public enum ItemType
        {
            None,
            Material,
            OneHandedWeapon,
            Shield,
            Helmet,
            Chest,
            Legs,
            Shoulder,
            Hands,
            Trophy
        }

        public enum AnimationState
        {
            OneHanded,
            Greatsword,
            TwoHandedClub,
            TwoHandedAxe
        }

        public class SharedData
        {
            public string m_name;
            public ItemType m_itemType;
            public Sprite[] m_icons;
            public int m_maxStackSize = 1;
            public int m_maxQuality = 1;
            public Skills.SkillType m_skillType;
            public AnimationState m_animationState;
            public HitData.DamageTypes m_damages;
            public HitData.DamageTypes m_damagesPerLevel;
            public float m_armor;
            public float m_armorPerLevel;
            public float m_blockPower;
            public float m_blockPowerPerLevel;
            public float m_timedBlockBonus = 1.5f;
            // An upgrader resource's chances of upgrading and of breaking the item.
            public float m_upgradeChance;
            public float m_breakChance;
        }
    }
}

public class Skills
{
    public enum SkillType
    {
        None,
        Swords,
        Knives,
        Clubs,
        Polearms,
        Spears,
        Axes,
        Bows,
        Crossbows,
        Unarmed,
        Pickaxes,
        ElementalMagic,
        BloodMagic
    }
}

public class HitData
{
    public struct DamageTypes
    {
        public float m_damage;
        public float m_blunt;
        public float m_slash;
        public float m_pierce;
        public float m_pickaxe;
        public float m_fire;
        public float m_frost;
        public float m_lightning;
        public float m_poison;
    }
}

public struct Vector2i
{
    public int x;
    public int y;

    public Vector2i(int x, int y)
    {
        this.x = x;
        this.y = y;
    }
}

public enum GlobalKeys
{
    NoCraftCost,
    NoWorkbench
}

public class Piece
{
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_extraAmountOnlyOneIngredient;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;
        public bool m_upgraderResource;

        /// <summary>m_amount to make the item, m_amountPerLevel for each level above that.</summary>
        public int GetAmount(int qualityLevel) => qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
    }
}

public class Recipe : Object
{
    public ItemDrop m_item;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
    public bool m_requireOnlyOneIngredient;
    public int m_minStationLevel = 1;

    /// <summary>Each quality level above 1 needs one more station level.</summary>
    public int GetRequiredStationLevel(int quality) => Mathf.Max(1, m_minStationLevel) + Mathf.Max(0, quality - 1);
}

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();

    public GameObject GetItemPrefab(string name) => m_items.FirstOrDefault(prefab => prefab.name == name);

    public GameObject GetItemPrefab(ItemDrop.ItemData.SharedData shared)
        => m_items.FirstOrDefault(prefab => prefab.GetComponent<ItemDrop>().m_itemData.m_shared == shared);
}
