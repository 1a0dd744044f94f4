// Stand-in for the game's item, recipe, status effect and damage classes (global namespace):
// the object database, item data, recipes, and plain damage rules of this stand-in's own.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();
    public List<Recipe> m_recipes = new List<Recipe>();
    public List<StatusEffect> m_StatusEffects = new List<StatusEffect>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        instance = this;
    }

    /// The main menu's database takes over the lists of the game's own.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CopyOtherDB(ObjectDB other)
    {
        m_items = new List<GameObject>(other.m_items);
        m_recipes = new List<Recipe>(other.m_recipes);
        m_StatusEffects = new List<StatusEffect>(other.m_StatusEffects);
    }

    public GameObject GetItemPrefab(string name)
    {
        // Searches the list by name; the game looks items up in a hash table built by Awake and
        // UpdateItemHashes, so items added since are found here but not there.
        return m_items.Find(item => item != null && item.name == name);
    }
}

public class ItemDrop : MonoBehaviour
{
    public ItemData m_itemData = new ItemData();

    [Serializable]
    public class ItemData
    {
        public SharedData m_shared = new SharedData();
        public int m_stack = 1;
        public int m_quality = 1;

        /// <summary>
        /// Returns the base damage unchanged; the game's version adds per-level damage for the
        /// item's quality.
        /// </summary>
        public HitData.DamageTypes GetDamage() { return m_shared.m_damages; }

        public enum ItemType { Material, Consumable, OneHandedWeapon, Chest }

        [Serializable]
        public class SharedData
        {
            public string m_name = "";
            public string m_description = "";
            public ItemType m_itemType = ItemType.Material;
            public int m_maxStackSize = 1;
            public int m_value;
            public Sprite[] m_icons = new Sprite[0];
            public float m_food;
            public float m_foodStamina;
            public float m_foodEitr;
            public float m_foodBurnTime;
            public float m_foodRegen;
            public StatusEffect m_consumeStatusEffect;
            public float m_armor;
            public HitData.DamageTypes m_damages;
            public float m_movementModifier;
            public float m_eitrRegenModifier;
        }
    }
}

public class CraftingStation : MonoBehaviour
{
    public string m_name = "";
}

public class Piece : MonoBehaviour
{
    [Serializable]
    public class Requirement
    {
        public ItemDrop m_resItem;
        public int m_amount = 1;
        public int m_amountPerLevel = 1;
        public bool m_recover = true;

        /// The first quality takes m_amount, each upgrade m_amountPerLevel per level above the first.
        public int GetAmount(int qualityLevel)
        {
            return qualityLevel <= 1 ? m_amount : (qualityLevel - 1) * m_amountPerLevel;
        }
    }
}

public class Recipe : ScriptableObject
{
    public ItemDrop m_item;
    public int m_amount = 1;
    public bool m_enabled = true;
    public CraftingStation m_craftingStation;
    public int m_minStationLevel = 1;
    public bool m_requireOnlyOneIngredient;
    public Piece.Requirement[] m_resources = new Piece.Requirement[0];
}

public class StatusEffect : ScriptableObject
{
    public string m_name = "";
    public string m_tooltip = "";
    public Sprite m_icon;
    public float m_ttl;
}

public class SE_Stats : StatusEffect
{
    public List<HitData.DamageModPair> m_mods = new List<HitData.DamageModPair>();
    public float m_addMaxCarryWeight;
    public HitData.DamageTypes m_percentigeDamageModifiers;
    public float m_healthRegenMultiplier = 1f;
    public float m_staminaRegenMultiplier = 1f;
    public float m_eitrRegenMultiplier = 1f;
}

public class HitData
{
    public DamageTypes m_damage;

    public enum DamageType { Blunt, Slash, Pierce, Fire, Frost, Lightning, Poison, Spirit }

    public enum DamageModifier { Normal, Resistant, Weak, Immune, Ignore, VeryResistant, VeryWeak }

    [Serializable]
    public struct DamageModPair
    {
        public DamageType m_type;
        public DamageModifier m_modifier;
    }

    [Serializable]
    public struct DamageTypes
    {
        public float m_blunt, m_slash, m_pierce, m_fire, m_frost, m_lightning, m_poison, m_spirit;
    }

    /// A modifier per damage type; the first one set for a type holds.
    public class DamageModifiers
    {
        readonly Dictionary<DamageType, DamageModifier> mods = new Dictionary<DamageType, DamageModifier>();

        public void Apply(List<DamageModPair> pairs)
        {
            foreach (DamageModPair pair in pairs)
            {
                // The first modifier for a type wins here; the game lets a stronger modifier
                // replace a weaker one.
                if (!mods.ContainsKey(pair.m_type)) mods[pair.m_type] = pair.m_modifier;
            }
        }

        /// Resistant halves, very resistant quarters, weak x1.5, very weak doubles, immune stops.
        internal float Factor(DamageType type)
        {
            mods.TryGetValue(type, out DamageModifier mod);
            switch (mod)
            {
                case DamageModifier.Resistant: return 0.5f;
                case DamageModifier.VeryResistant: return 0.25f;
                case DamageModifier.Weak: return 1.5f;
                case DamageModifier.VeryWeak: return 2f;
                case DamageModifier.Immune:
                case DamageModifier.Ignore: return 0f;
                default: return 1f;
            }
        }
    }

    public void ApplyResistance(DamageModifiers modifiers, out DamageModifier significantModifier)
    {
        m_damage.m_blunt *= modifiers.Factor(DamageType.Blunt);
        m_damage.m_slash *= modifiers.Factor(DamageType.Slash);
        m_damage.m_pierce *= modifiers.Factor(DamageType.Pierce);
        m_damage.m_fire *= modifiers.Factor(DamageType.Fire);
        m_damage.m_frost *= modifiers.Factor(DamageType.Frost);
        m_damage.m_lightning *= modifiers.Factor(DamageType.Lightning);
        m_damage.m_poison *= modifiers.Factor(DamageType.Poison);
        m_damage.m_spirit *= modifiers.Factor(DamageType.Spirit);
        // Always Normal in this stub; the game reports the modifier that shaped the hit.
        significantModifier = DamageModifier.Normal;
    }

    /// Armor takes its value off a physical hit that is more than twice as strong, and scales a
    /// weaker hit down to dmg^2 / (4 x armor).
    public void ApplyArmor(float armor)
    {
        // Only the physical types are reduced, each on its own; the game applies armor to the
        // total of all types and scales each by the same ratio.
        m_damage.m_blunt = ArmorOn(m_damage.m_blunt, armor);
        m_damage.m_slash = ArmorOn(m_damage.m_slash, armor);
        m_damage.m_pierce = ArmorOn(m_damage.m_pierce, armor);
    }

    static float ArmorOn(float damage, float armor)
    {
        if (armor <= 0f) return damage;
        return armor < damage / 2f ? damage - armor : damage * damage / (4f * armor);
    }
}
