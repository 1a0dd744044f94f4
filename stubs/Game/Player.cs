// Stand-in for the game's player and inventory screen (global namespace): the player's foods,
// gear, status effects and carried items, with plain numbers of this stand-in's own, and the
// inventory screen's recipe panel and crafting.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using TMPro;
using UnityEngine;

public class Player : Character
{
    public static Player m_localPlayer;
    readonly Inventory m_inventory = new Inventory();
    readonly SEMan m_seman = new SEMan();
    readonly List<ItemDrop.ItemData> m_foods = new List<ItemDrop.ItemData>();
    readonly List<ItemDrop.ItemData> m_worn = new List<ItemDrop.ItemData>();
    ItemDrop.ItemData m_rightItem;

    public Inventory GetInventory() { return m_inventory; }
    public SEMan GetSEMan() { return m_seman; }
    public ItemDrop.ItemData GetCurrentWeapon() { return m_rightItem; }

    /// A weapon goes into the hand, anything else is worn.
    public void EquipItem(ItemDrop.ItemData item)
    {
        if (item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon) m_rightItem = item;
        else m_worn.Add(item);
    }

    /// The food counts for the vitals, and its status effect starts.
    public bool EatFood(ItemDrop.ItemData item)
    {
        m_foods.Add(item);
        if (item.m_shared.m_consumeStatusEffect != null) m_seman.AddStatusEffect(item.m_shared.m_consumeStatusEffect);
        return true;
    }

    public HitData.DamageModifiers GetDamageModifiers()
    {
        var mods = new HitData.DamageModifiers();
        m_seman.ApplyDamageMods(mods);
        return mods;
    }

    public float GetBodyArmor() { return m_worn.Sum(i => i.m_shared.m_armor); }
    public float GetEquipmentEitrRegenModifier() { return Gear().Sum(i => i.m_shared.m_eitrRegenModifier); }
    public float GetEquipmentMovementModifier() { return Gear().Sum(i => i.m_shared.m_movementModifier); }
    IEnumerable<ItemDrop.ItemData> Gear() { return m_rightItem != null ? m_worn.Append(m_rightItem) : m_worn; }

    public float GetMaxHealth() { return 25f + m_foods.Sum(f => f.m_shared.m_food); }
    public float GetMaxStamina() { return 50f + m_foods.Sum(f => f.m_shared.m_foodStamina); }
    public float GetMaxEitr() { return m_foods.Sum(f => f.m_shared.m_foodEitr); }

    public float GetMaxCarryWeight()
    {
        float weight = 300f;
        m_seman.ModifyMaxCarryWeight(ref weight);
        return weight;
    }

    /// The first requirement of the recipe that is carried in enough number.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public ItemDrop.ItemData GetFirstRequiredItem(Inventory inventory, Recipe recipe, int qualityLevel, out int amount)
    {
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            amount = req.GetAmount(qualityLevel);
            if (req.m_resItem != null && inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) >= amount)
                return req.m_resItem.m_itemData;
        }
        amount = 0;
        return null;
    }
}

public class Inventory
{
    readonly List<ItemDrop.ItemData> m_inventory = new List<ItemDrop.ItemData>();

    /// A stack of the item; items of a kind share its shared data.
    public void AddItem(ItemDrop prefab, int amount)
    {
        m_inventory.Add(new ItemDrop.ItemData { m_shared = prefab.m_itemData.m_shared, m_stack = amount });
    }

    public int CountItems(string name) { return m_inventory.Where(i => i.m_shared.m_name == name).Sum(i => i.m_stack); }

    public void RemoveItem(string name, int amount)
    {
        foreach (ItemDrop.ItemData item in m_inventory.Where(i => i.m_shared.m_name == name).ToList())
        {
            int take = System.Math.Min(amount, item.m_stack);
            item.m_stack -= take;
            amount -= take;
            if (item.m_stack == 0) m_inventory.Remove(item);
        }
    }
}

public class SEMan
{
    readonly List<StatusEffect> m_statusEffects = new List<StatusEffect>();

    public void AddStatusEffect(StatusEffect statusEffect) { m_statusEffects.Add(statusEffect); }

    IEnumerable<SE_Stats> Stats() { return m_statusEffects.OfType<SE_Stats>(); }

    public void ApplyDamageMods(HitData.DamageModifiers mods)
    {
        foreach (SE_Stats se in Stats()) mods.Apply(se.m_mods);
    }

    /// Each damage type of the attack grows by the effects' fraction for it.
    public void ModifyAttack(Skills.SkillType skill, ref HitData hitData)
    {
        foreach (SE_Stats se in Stats())
        {
            HitData.DamageTypes add = se.m_percentigeDamageModifiers;
            hitData.m_damage.m_blunt *= 1f + add.m_blunt;
            hitData.m_damage.m_slash *= 1f + add.m_slash;
            hitData.m_damage.m_pierce *= 1f + add.m_pierce;
            hitData.m_damage.m_fire *= 1f + add.m_fire;
            hitData.m_damage.m_frost *= 1f + add.m_frost;
            hitData.m_damage.m_lightning *= 1f + add.m_lightning;
            hitData.m_damage.m_poison *= 1f + add.m_poison;
            hitData.m_damage.m_spirit *= 1f + add.m_spirit;
        }
    }

    public void ModifyHealthRegen(ref float regenMultiplier) { foreach (SE_Stats se in Stats()) regenMultiplier *= se.m_healthRegenMultiplier; }
    public void ModifyStaminaRegen(ref float staminaRegen) { foreach (SE_Stats se in Stats()) staminaRegen *= se.m_staminaRegenMultiplier; }
    public void ModifyEitrRegen(ref float eitrRegen) { foreach (SE_Stats se in Stats()) eitrRegen *= se.m_eitrRegenMultiplier; }
    public void ModifyMaxCarryWeight(ref float limit) { foreach (SE_Stats se in Stats()) limit += se.m_addMaxCarryWeight; }
}

public static class Skills
{
    public enum SkillType { None }
}

public class UITooltip : MonoBehaviour
{
    public string m_text = "";
}

/// The selected recipe of the crafting panel.
public struct RecipeDataPair
{
    public Recipe Recipe { get; }
    public RecipeDataPair(Recipe recipe) { Recipe = recipe; }
}

public class InventoryGui : MonoBehaviour
{
    public static InventoryGui instance;
    public RectTransform m_player;
    public TMP_Text m_armor;
    /// The lines that show the selected recipe's requirements (each a TMP_Text with a UITooltip).
    public RectTransform[] m_recipeRequirementList = new RectTransform[0];
    RecipeDataPair m_selectedRecipe;
    bool m_visible;

    void Awake()
    {
        instance = this;
    }

    public static bool IsVisible() { return instance != null && instance.m_visible; }

    public void Show() { m_visible = true; }

    public void Hide() { m_visible = false; }

    public void SetRecipe(Recipe recipe)
    {
        m_selectedRecipe = new RecipeDataPair(recipe);
        UpdateRecipe(Player.m_localPlayer);
    }

    void Update()
    {
        if (m_visible && m_selectedRecipe.Recipe != null) UpdateRecipe(Player.m_localPlayer);
    }

    /// Fills the requirement lines. A recipe that takes any one of its requirements shows one line:
    /// the first requirement carried in enough number.
    void UpdateRecipe(Player player)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        int line = 0;
        foreach (Piece.Requirement req in recipe.m_resources)
        {
            if (line >= m_recipeRequirementList.Length) break;
            if (recipe.m_requireOnlyOneIngredient && player.GetInventory().CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1)) continue;
            SetupRequirement(m_recipeRequirementList[line++], req, player, true, 1, 1);
            if (recipe.m_requireOnlyOneIngredient) break;
        }
    }

    /// Shows the requirement on the line: its name and amount, and its name as the line's tooltip.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool SetupRequirement(Transform elementRoot, Piece.Requirement req, Player player, bool craft, int quality, int itemsPerLine)
    {
        string name = req.m_resItem.m_itemData.m_shared.m_name;
        elementRoot.GetComponent<TMP_Text>().text = name + " " + req.GetAmount(quality) * itemsPerLine;
        elementRoot.GetComponent<UITooltip>().m_text = name;
        return true;
    }

    /// Crafts the selected recipe: a recipe that takes any one of its requirements uses the one
    /// that GetFirstRequiredItem picks, others use all of them.
    public bool DoCrafting(Player player)
    {
        Recipe recipe = m_selectedRecipe.Recipe;
        Inventory inventory = player.GetInventory();
        if (recipe.m_requireOnlyOneIngredient)
        {
            ItemDrop.ItemData used = player.GetFirstRequiredItem(inventory, recipe, 1, out int amount);
            if (used == null) return false;
            inventory.RemoveItem(used.m_shared.m_name, amount);
        }
        else
        {
            foreach (Piece.Requirement req in recipe.m_resources)
            {
                if (inventory.CountItems(req.m_resItem.m_itemData.m_shared.m_name) < req.GetAmount(1)) return false;
            }
            foreach (Piece.Requirement req in recipe.m_resources) inventory.RemoveItem(req.m_resItem.m_itemData.m_shared.m_name, req.GetAmount(1));
        }
        inventory.AddItem(recipe.m_item, recipe.m_amount);
        return true;
    }
}
