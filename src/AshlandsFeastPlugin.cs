/*
 * Adds twelve cooked foods by cloning existing rk_ dishes, gives most of them a timed status
 * effect, registers their recipes once the item database is ready, and sets trader coin values for
 * a fixed list of key, cast and mould prefabs. Awake binds the config entries and hooks three
 * Jotunn events: AddFoods runs once when vanilla prefabs exist and builds the items, while
 * RegisterRecipesNow can run on every item registration, in game and at the main menu. Both paths
 * share the Foods table, so an entry's Id links the cloned prefab to its recipe. The FoodEffects,
 * PricesApplied and GroupLogged dictionaries are static state that keeps repeat runs from creating
 * duplicate effects or log lines.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;

namespace AshlandsFeast
{
    /// <summary>
    /// Ashlands-era foods cloned from Bone Appetit dishes. Some give an extra effect on top
    /// of the normal food stats (health, stamina, eitr and regen):
    ///  - Magma Fish Stew and Fiery Pizza: fire resistance.
    ///  - Asksvin Burger and Moose Burger: +75 carry weight.
    ///  - Frostbite Kebab and Lingonberry Frost Pizza: frost resistance.
    ///  - Northern Salmon Stew: +10% damage from fire, frost, lightning,
    ///    poison and spirit.
    ///  - Blubber Broth: +10% fire damage.
    ///  - Hearty Oat Porridge: +15% Eitr regeneration rate.
    /// Server and client both need the mod (they change game data). StatsPanel adds an
    /// in-game character readout (on by default).
    /// </summary>
    [BepInPlugin(PluginGuid, "Ashlands Feast", "1.5.0")]
    [BepInDependency(Jotunn.Main.ModGuid, BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("com.rockerkitten.boneappetit", BepInDependency.DependencyFlags.HardDependency)]
    [BepInDependency("xtav1m.BetterTames", BepInDependency.DependencyFlags.SoftDependency)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Patch)]
    public class AshlandsFeastPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Serves both as the BepInEx plugin id and as the Harmony id, so every patch applied
        /// through HarmonyInstance is grouped under this string.
        /// </summary>
        public const string PluginGuid = "local.claude.ashlandsfeast";

        /// <summary>
        /// Assigned in Awake; the static helpers below log through it, so they must not run before
        /// Awake.
        /// </summary>
        internal static ManualLogSource Log;
        /// <summary>
        /// Created in Awake and handed on in Start, so patches applied there share the same Harmony
        /// id.
        /// </summary>
        internal static Harmony HarmonyInstance;
        internal static ConfigEntry<float> SizePerStar;
        internal static ConfigEntry<float> TissuePerStar;
        internal static ConfigEntry<int> KeyPrice;
        internal static ConfigEntry<int> CastPrice;
        internal static ConfigEntry<int> MouldPrice;
        internal static ConfigEntry<bool> StatsShow;
        internal static ConfigEntry<KeyCode> StatsKey;
        internal static ConfigEntry<int> StatsFont;
        internal static ConfigEntry<float> StatsX;
        internal static ConfigEntry<float> StatsY;

        /// <summary>
        /// One recipe line: an item prefab name and how many of it the recipe consumes.
        /// </summary>
        internal class Ing
        {
            public string Item;
            public int Amount;
            public Ing(string item, int amount) { Item = item; Amount = amount; }
        }

        /// <summary>
        /// Static description of one food; AddFoods turns it into a prefab and AddRecipes into a
        /// recipe, and both match it by Id.
        /// </summary>
        internal class FoodDef
        {
            public string Id;       // new item prefab name
            public string Base;     // Bone Appetit dish it is cloned from
            public string Name;
            public string Description;
            /// <summary>
            /// Values written straight into the clone's m_food, m_foodStamina and m_foodEitr,
            /// replacing whatever the base dish had.
            /// </summary>
            public float Health, Stamina, Eitr;
            public int Yield;       // meals per craft
            /// <summary>
            /// Any other non-null string gets an error log from AddFoods and no extra effect.
            /// </summary>
            public string Effect;   // "fire", "weight", "frostres", "elemdmg", "firedmg" or "eitrregen"
            public Ing[] Ingredients;
        }

        /// <summary>
        /// Used both as the food burn time and as each effect's m_ttl, so the bonus lasts exactly
        /// as long as the food; in seconds this is 50 minutes.
        /// </summary>
        internal const float Duration = 3000f;
        internal const float HealthRegen = 4f;
        internal const float CarryWeightBonus = 75f;
        /// <summary>
        /// A percent, turned into a fraction by dividing by 100: 10 becomes 0.1 in the damage
        /// modifiers.
        /// </summary>
        internal const float DamageBonusPercent = 10f;
        /// <summary>
        /// Turned into a multiplier in GetEitrRegenEffect: 1 + 15 / 100 = 1.15.
        /// </summary>
        internal const float EitrRegenBonusPercent = 15f;

        // Status effects of the foods, one per food id, created once and registered with Jotunn.
        internal static readonly Dictionary<string, StatusEffect> FoodEffects =
            new Dictionary<string, StatusEffect>();

        /// <summary>
        /// Every entry lists its own Base dish first, with amount 1, so each new food consumes one
        /// of the dish it was cloned from. Entries with a null Effect (Fiery Kebab, Ember Omelette,
        /// Scorched Eitr Broth) get only the food stats.
        /// </summary>
        internal static readonly FoodDef[] Foods =
        {
            new FoodDef{ Id = "AF_FieryKebab", Base = "rk_kabob", Name = "Fiery Kebab",
                Description = "Asksvin tail, smoke puffs and vineberries on a skewer. Hits hard and lasts.",
                Health = 110f, Stamina = 85f, Eitr = 0f, Yield = 1, Effect = null,
                Ingredients = new[]{ new Ing("rk_kabob", 1), new Ing("CookedAsksvinMeat", 1), new Ing("MushroomSmokePuff", 2), new Ing("Vineberry", 1) } },
            new FoodDef{ Id = "AF_AsksvinBurger", Base = "rk_burger", Name = "Asksvin Burger",
                Description = "A thick Asksvin patty with bacon. Heavy enough to let you carry more.",
                Health = 105f, Stamina = 95f, Eitr = 0f, Yield = 2, Effect = "weight",
                Ingredients = new[]{ new Ing("rk_burger", 1), new Ing("CookedAsksvinMeat", 2), new Ing("rk_bacon", 1) } },
            new FoodDef{ Id = "AF_MagmaFishStew", Base = "rk_fishstew", Name = "Magma Fish Stew",
                Description = "Magmafish stewed with fiddleheads and smoke puffs. You feel fireproof.",
                Health = 105f, Stamina = 100f, Eitr = 0f, Yield = 2, Effect = "fire",
                Ingredients = new[]{ new Ing("rk_fishstew", 1), new Ing("Fish11", 2), new Ing("Fiddleheadfern", 2), new Ing("MushroomSmokePuff", 1) } },
            new FoodDef{ Id = "AF_FieryPizza", Base = "rk_pizza", Name = "Fiery Pizza",
                Description = "Pizza with Asksvin tail, smoke puffs, fiddleheads and vineberries. Hot enough to shrug off flames.",
                Health = 115f, Stamina = 90f, Eitr = 0f, Yield = 1, Effect = "fire",
                Ingredients = new[]{ new Ing("rk_pizza", 1), new Ing("CookedAsksvinMeat", 1), new Ing("MushroomSmokePuff", 1), new Ing("Fiddleheadfern", 1), new Ing("Vineberry", 2) } },
            new FoodDef{ Id = "AF_EmberOmelette", Base = "rk_omlette", Name = "Ember Omelette",
                Description = "A bacon omelette with fiddleheads and vineberries that keeps you running.",
                Health = 100f, Stamina = 115f, Eitr = 0f, Yield = 2, Effect = null,
                Ingredients = new[]{ new Ing("rk_omlette", 1), new Ing("rk_bacon", 1), new Ing("Fiddleheadfern", 1), new Ing("Vineberry", 1) } },
            new FoodDef{ Id = "AF_ScorchedEitrBroth", Base = "rk_broth", Name = "Scorched Eitr Broth",
                Description = "Bone broth boiled with Eitr, vineberries and fiddleheads. Fills your Eitr.",
                Health = 100f, Stamina = 75f, Eitr = 110f, Yield = 4, Effect = null,
                Ingredients = new[]{ new Ing("rk_broth", 1), new Ing("Eitr", 2), new Ing("Vineberry", 2), new Ing("Fiddleheadfern", 1) } },
            // Frost recipes mirror the fire ones, subbing cold-biome ingredients for the warm ones.
            new FoodDef{ Id = "AF_FrostbiteKebab", Base = "rk_kabob", Name = "Frostbite Kebab",
                Description = "Moose meat, kale and lingonberries on a skewer. Warms you against the cold.",
                Health = 125f, Stamina = 90f, Eitr = 0f, Yield = 1, Effect = "frostres",
                Ingredients = new[]{ new Ing("rk_kabob", 1), new Ing("CookedMooseMeat", 1), new Ing("Kale", 2), new Ing("Lingonberry", 1) } },
            new FoodDef{ Id = "AF_MooseBurger", Base = "rk_burger", Name = "Moose Burger",
                Description = "A thick moose patty with bacon and poteitr. Heavy enough to let you carry more.",
                Health = 120f, Stamina = 100f, Eitr = 0f, Yield = 2, Effect = "weight",
                Ingredients = new[]{ new Ing("rk_burger", 1), new Ing("CookedMooseMeat", 2), new Ing("Poteitr", 1), new Ing("rk_bacon", 1) } },
            new FoodDef{ Id = "AF_NorthernSalmonStew", Base = "rk_fishstew", Name = "Northern Salmon Stew",
                Description = "Northern salmon stewed with kale and seal blubber. Your fire, frost, lightning, poison and spirit attacks hit harder.",
                Health = 115f, Stamina = 105f, Eitr = 0f, Yield = 2, Effect = "elemdmg",
                Ingredients = new[]{ new Ing("rk_fishstew", 1), new Ing("Fish10", 2), new Ing("Kale", 2), new Ing("CookedSealBlubber", 1) } },
            new FoodDef{ Id = "AF_LingonberryFrostPizza", Base = "rk_pizza", Name = "Lingonberry Frost Pizza",
                Description = "Pizza with moose meat, kale and lingonberries. Cold stops bothering you.",
                Health = 130f, Stamina = 95f, Eitr = 0f, Yield = 1, Effect = "frostres",
                Ingredients = new[]{ new Ing("rk_pizza", 1), new Ing("CookedMooseMeat", 1), new Ing("Kale", 1), new Ing("Lingonberry", 2) } },
            // Hearty Oat Porridge = Eitr regen up 15%, Blubber Broth = fire damage up 10%.
            new FoodDef{ Id = "AF_HeartyOatPorridge", Base = "rk_porridge", Name = "Hearty Oat Porridge",
                Description = "Oats, lingonberries and seal blubber boiled thick. Fills your Eitr and brings it back faster.",
                Health = 90f, Stamina = 70f, Eitr = 120f, Yield = 2, Effect = "eitrregen",
                Ingredients = new[]{ new Ing("rk_porridge", 1), new Ing("Oat", 2), new Ing("Lingonberry", 2), new Ing("CookedSealBlubber", 1) } },
            new FoodDef{ Id = "AF_BlubberBroth", Base = "rk_broth", Name = "Blubber Broth",
                Description = "Seal blubber boiled with kale and poteitr. Fills your Eitr and makes your fire hit harder.",
                Health = 105f, Stamina = 80f, Eitr = 125f, Yield = 4, Effect = "firedmg",
                Ingredients = new[]{ new Ing("rk_broth", 1), new Ing("CookedSealBlubber", 2), new Ing("Kale", 2), new Ing("Poteitr", 1) } },
        };

        /// <summary>
        /// Unity calls this once when the plugin loads, before Start; every config entry and event
        /// hook is in place before any game data exists.
        /// </summary>
        private void Awake()
        {
            // Set first so that anything below that logs already has a logger.
            Log = base.Logger;

            // IsAdminOnly makes Jotunn sync this entry from the server and lets only admins change
            // it, which is why each admin-only entry says the server's value is used.
            SizePerStar = Config.Bind("Size", "SizeIncreasePerStar", 0.15f,
                new ConfigDescription(
                    "How much bigger a creature gets with every star above the game's own star visuals (levels 4 and up). 0.15 means a 4-star creature (level 5) is 1.6 times its normal size. Tamed creatures only grow in looks (their body and collider stay normal size, so they can still breed); wild ones grow completely. 0 turns it off. The server's value is used. Keep ServersideQoL CreatureLevelUp's own SizeIncreasePerStar at 0 so the two do not both resize.",
                    new AcceptableValueRange<float>(0f, 1f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            TissuePerStar = Config.Bind("Troll", "TissueIncreasePerStar", 0.5f,
                new ConfigDescription(
                    "How much more Petrified Tissue the statue of a starred Frost Troll gives, per star. 0.5 means +50% per star: a 1-star troll (level 2) gives 1.5 times the tissue, a 3-star troll (level 4) 2.5 times. 0 turns it off. Only statues made after this mod was installed carry the troll's level; older statues give the normal amount. The server's value is used.",
                    new AcceptableValueRange<float>(0f, 5f), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            KeyPrice = Config.Bind("Traders", "IntricateKeyPrice", 100,
                new ConfigDescription(
                    "Coins a trader (Haldor, Hildir, the Bog Witch) pays for an Intricate Key. The game lets you sell an item only if it has a coin value above 0, and the key has none, so this gives it one. 0 = back to the game's own value (cannot be sold). Applied when the game loads; the server's value is used.",
                    new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            CastPrice = Config.Bind("Traders", "CastPrice", 50,
                new ConfigDescription(
                    "Coins a trader pays for each Cast (the unfired Deep North weapons, armor, staves, keys and small parts: 'Cast: ...', Small Parts Gold Uncooked, Generic Mold Uncooked). 0 = back to the game's own value (cannot be sold). Applied when the game loads; the server's value is used.",
                    new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            MouldPrice = Config.Bind("Traders", "MouldPrice", 25,
                new ConfigDescription(
                    "Coins a trader pays for each Mould (the Deep North 'Mould: ...' items and Mold Small Parts). 0 = back to the game's own value (cannot be sold). Applied when the game loads; the server's value is used.",
                    new AcceptableValueRange<int>(0, 10000), new ConfigurationManagerAttributes { IsAdminOnly = true }));
            // Re-applies prices as soon as a value changes. ObjectDB.instance may still be null at
            // the main menu, and ApplyTraderPrices returns early in that case.
            KeyPrice.SettingChanged += delegate { ApplyTraderPrices(ObjectDB.instance); };
            CastPrice.SettingChanged += delegate { ApplyTraderPrices(ObjectDB.instance); };
            MouldPrice.SettingChanged += delegate { ApplyTraderPrices(ObjectDB.instance); };

            // The stats panel entries have no admin flag, so each client keeps its own values.
            StatsShow = Config.Bind("Stats panel", "Show", true,
                "Show the character stats panel next to the inventory (only on your own game, the server does not use it).");
            StatsKey = Config.Bind("Stats panel", "ToggleKey", KeyCode.F8,
                "Key that hides or shows the stats panel (None = no key).");
            StatsFont = Config.Bind("Stats panel", "FontSize", 17,
                new ConfigDescription("Text size of the stats panel.", new AcceptableValueRange<int>(10, 40)));
            // -1 is the lower end of the allowed range and serves as the automatic-position
            // marker.
            StatsX = Config.Bind("Stats panel", "PositionX", -1f,
                new ConfigDescription("Left edge of the panel as a fraction of the screen width. -1 = automatic (left of the inventory). Drag the panel with the mouse to set this and PositionY.", new AcceptableValueRange<float>(-1f, 1f)));
            StatsY = Config.Bind("Stats panel", "PositionY", -1f,
                new ConfigDescription("Top edge of the panel as a fraction of the screen height, measured from the bottom. -1 = automatic.", new AcceptableValueRange<float>(-1f, 1f)));

            // Cloning needs the base dish prefabs to exist, so the foods are built only once
            // Jotunn reports vanilla prefabs as available.
            PrefabManager.OnVanillaPrefabsAvailable += AddFoods;
            // Subscribed to both the in-game and the main-menu registration events, so AddRecipes
            // can run several times; it skips any recipe that already exists.
            ItemManager.OnItemsRegistered += RegisterRecipesNow;
            ItemManager.OnItemsRegisteredFejd += RegisterRecipesNow;

            HarmonyInstance = new Harmony(PluginGuid);
            // Applies every [HarmonyPatch] class in this assembly under the plugin's id.
            HarmonyInstance.PatchAll();
        }

        /// <summary>
        /// Unity calls this every frame; any exception from the panel is dropped, so it never
        /// escapes into the frame loop.
        /// </summary>
        private void Update()
        {
            try { StatsPanel.Tick(); } catch (Exception) { }
        }

        private void Start()
        {
            // Start runs after every plugin's Awake, so this uses the Harmony instance created
            // above.
            BetterTamesCap.Apply(HarmonyInstance);
        }

        /// <summary>
        /// Builds each food item from its Foods entry and registers it with Jotunn; recipes come
        /// later, in AddRecipes.
        /// </summary>
        private void AddFoods()
        {
            // Unsubscribes at once, so the clones are created only on the first firing even if the
            // event fires again.
            PrefabManager.OnVanillaPrefabsAvailable -= AddFoods;
            try
            {
                foreach (FoodDef f in Foods)
                {
                    // Looks first among the prefabs Jotunn already knows, then falls back to the
                    // custom items Jotunn holds, since the base dish can be in either place.
                    GameObject src = PrefabManager.Instance.GetPrefab(f.Base);
                    if (src == null)
                    {
                        CustomItem appetitItem = ItemManager.Instance.GetItem(f.Base);
                        if (appetitItem != null) src = appetitItem.ItemPrefab;
                    }
                    if (src == null)
                    {
                        // A missing base dish skips only that food; the rest of the table is still
                        // processed.
                        Log.LogError("Base food '" + f.Base + "' was not found (is Bone Appetit loaded?). Skipping " + f.Id);
                        continue;
                    }
                    // The clone is named after f.Id, and that is the name FindItem later searches
                    // for in ObjectDB.m_items.
                    GameObject go = PrefabManager.Instance.CreateClonedPrefab(f.Id, src);
                    CustomItem ci = go != null ? new CustomItem(go, false, new ItemConfig()) : null;
                    // Either a failed clone or a clone without an ItemDrop skips the food, because
                    // everything below edits the ItemDrop's shared data.
                    if (ci == null || ci.ItemDrop == null || ci.ItemPrefab == null)
                    {
                        Log.LogError("Could not create " + f.Id);
                        continue;
                    }
                    // All food stats live on the shared data, so every edit below applies to this
                    // food's item type rather than to a single stack.
                    ItemDrop.ItemData.SharedData sd = ci.ItemDrop.m_itemData.m_shared;
                    sd.m_name = f.Name;
                    sd.m_description = f.Description;
                    sd.m_food = f.Health;
                    sd.m_foodStamina = f.Stamina;
                    sd.m_foodEitr = f.Eitr;
                    sd.m_foodBurnTime = Duration;
                    sd.m_foodRegen = HealthRegen;
                    sd.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                    // Fixed at 20 regardless of what the base dish allowed.
                    sd.m_maxStackSize = 20;
                    // Picks the effect builder by exact string match. A null Effect leaves
                    // m_consumeStatusEffect untouched, and an unrecognised one only logs an error.
                    if (f.Effect == "fire")
                        sd.m_consumeStatusEffect = GetFireEffect(sd, f.Id);
                    else if (f.Effect == "weight")
                        sd.m_consumeStatusEffect = GetWeightEffect(sd, f.Id);
                    else if (f.Effect == "frostres")
                        sd.m_consumeStatusEffect = GetFrostResEffect(sd, f.Id);
                    else if (f.Effect == "elemdmg")
                        sd.m_consumeStatusEffect = GetElementalDamageEffect(sd, f.Id);
                    else if (f.Effect == "firedmg")
                        sd.m_consumeStatusEffect = GetFireDamageEffect(sd, f.Id);
                    else if (f.Effect == "eitrregen")
                        sd.m_consumeStatusEffect = GetEitrRegenEffect(sd, f.Id);
                    else if (f.Effect != null)
                        Log.LogError("Unknown effect '" + f.Effect + "' on " + f.Id + "; the food has no extra effect.");
                    // Registering with Jotunn is what brings the item into the object database
                    // that AddRecipes searches by name.
                    ItemManager.Instance.AddItem(ci);
                }
            }
            catch (Exception e)
            {
                // The try wraps the whole loop, so an exception in one food also stops every food
                // after it.
                Log.LogError("Adding foods failed: " + e);
            }
        }

        /// <summary>
        /// Linear search over the database's item list by exact GameObject name; null entries are
        /// skipped, and it returns null when nothing matches.
        /// </summary>
        private static GameObject FindItem(ObjectDB db, string name)
        {
            return db.m_items.Find(go => go != null && go.name == name);
        }

        /// <summary>
        /// Event handler for both registration events; it always works on the current
        /// ObjectDB.instance.
        /// </summary>
        private static void RegisterRecipesNow()
        {
            AddRecipes(ObjectDB.instance);
        }

        /// <summary>
        /// Uses the first icon of the food as the effect's icon; with no icons it returns null and
        /// the effect has no icon.
        /// </summary>
        private static Sprite IconOf(ItemDrop.ItemData.SharedData sd)
        {
            return sd.m_icons != null && sd.m_icons.Length > 0 ? sd.m_icons[0] : null;
        }

        /// <summary>
        /// Builds the fire-resistance effect for one food id. The Get*Effect builders below all
        /// share this pattern: return the cached effect, otherwise create an SE_Stats, register it
        /// with Jotunn and cache it under the id.
        /// </summary>
        private static StatusEffect GetFireEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            // The cache is keyed by food id, so Magma Fish Stew and Fiery Pizza each get their own
            // effect object even though both use "fire".
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            // The id in the asset name keeps the name unique per food, so the two effects
            // registered for the same kind stay apart.
            se.name = "SE_AshlandsFeast_FireRes_" + id;
            se.m_name = "Fire resistance";
            se.m_tooltip = "Take less fire damage.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            // A new list that holds only the fire entry, so the effect changes no other damage
            // type.
            se.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Fire, m_modifier = HitData.DamageModifier.Resistant }
            };
            // Registering with Jotunn before caching means a later call returns an effect that is
            // already registered.
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        private static StatusEffect GetWeightEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_AshlandsFeast_CarryWeight_" + id;
            se.m_name = "Hearty meal";
            // CarryWeightBonus is a float but prints as 75, so the tooltip reads "Carry 75 more
            // weight."
            se.m_tooltip = "Carry " + CarryWeightBonus + " more weight.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            // Adds to the maximum carry weight while the effect lasts; both burger foods share
            // this builder but get separate effects.
            se.m_addMaxCarryWeight = CarryWeightBonus;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        private static StatusEffect GetFrostResEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_AshlandsFeast_FrostRes_" + id;
            se.m_name = "Frost resistance";
            se.m_tooltip = "Take less frost damage.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            // Mirrors the fire effect with Frost in place of Fire; Frostbite Kebab and Lingonberry
            // Frost Pizza each get their own instance.
            se.m_mods = new List<HitData.DamageModPair>
            {
                new HitData.DamageModPair { m_type = HitData.DamageType.Frost, m_modifier = HitData.DamageModifier.Resistant }
            };
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        /// <summary>A broad damage bonus: every elemental type (fire, frost, lightning, poison,
        /// spirit) the player deals gains the same fraction of bonus damage.</summary>
        private static StatusEffect GetElementalDamageEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_AshlandsFeast_ElementalDamage_" + id;
            // The float prints without decimals here, giving "Elemental damage +10%".
            se.m_name = "Elemental damage +" + DamageBonusPercent + "%";
            se.m_tooltip = "Fire, frost, lightning, poison and spirit damage you deal is " + DamageBonusPercent + "% higher.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            // Starts from a zeroed set of damage types, so only the five types set below are
            // raised and physical damage is left as it is.
            var mods = new HitData.DamageTypes();
            // 10 / 100 = 0.1, the fraction added to each of the five damage types.
            float bonus = DamageBonusPercent / 100f;
            mods.m_fire = bonus;
            mods.m_frost = bonus;
            mods.m_lightning = bonus;
            mods.m_poison = bonus;
            mods.m_spirit = bonus;
            se.m_percentigeDamageModifiers = mods;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        /// <summary>Fire-damage-only counterpart of the elemental bonus: only fire attacks hit
        /// <see cref="DamageBonusPercent"/>% harder. Used by Blubber Broth.</summary>
        private static StatusEffect GetFireDamageEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_AshlandsFeast_FireDamage_" + id;
            se.m_name = "Fire damage +" + DamageBonusPercent + "%";
            se.m_tooltip = "Fire damage you deal is " + DamageBonusPercent + "% higher.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            var mods = new HitData.DamageTypes();
            // Only m_fire is set; every other type stays at zero, which is the difference from the
            // elemental effect.
            mods.m_fire = DamageBonusPercent / 100f;
            se.m_percentigeDamageModifiers = mods;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        /// <summary>Eitr regeneration rate multiplier: Eitr comes back <see cref="EitrRegenBonusPercent"/>%
        /// faster while the effect runs. Used by Hearty Oat Porridge.</summary>
        private static StatusEffect GetEitrRegenEffect(ItemDrop.ItemData.SharedData sd, string id)
        {
            if (FoodEffects.TryGetValue(id, out StatusEffect existing)) return existing;
            SE_Stats se = ScriptableObject.CreateInstance<SE_Stats>();
            se.name = "SE_AshlandsFeast_EitrRegen_" + id;
            se.m_name = "Eitr regeneration +" + EitrRegenBonusPercent + "%";
            se.m_tooltip = "Your Eitr regenerates " + EitrRegenBonusPercent + "% faster.";
            se.m_icon = IconOf(sd);
            se.m_ttl = Duration;
            // A multiplier, not an addition: 1 + 15 / 100 = 1.15, so a regen rate of 2 per second
            // becomes 2.3.
            se.m_eitrRegenMultiplier = 1f + EitrRegenBonusPercent / 100f;
            ItemManager.Instance.AddStatusEffect(new CustomStatusEffect(se, false));
            FoodEffects[id] = se;
            return se;
        }

        // Last coin value applied, per item prefab.
        private static readonly Dictionary<string, int> PricesApplied = new Dictionary<string, int>();
        /// <summary>
        /// Keyed by group label ("Casts" or "Moulds"); holds the value last logged for that group,
        /// so each group logs once per distinct value.
        /// </summary>
        private static readonly Dictionary<string, int> GroupLogged = new Dictionary<string, int>();

        // The unfired Deep North items ("Cast: ...") and their moulds ("Mould: ...").
        private static readonly string[] CastIds = {
            "ArmorGoldHeavyChestUncooked", "ArmorGoldMediumChestUncooked", "StaffOrbofAhriUncooked", "ArmorGoldMageHelmetUncooked", "ArmorGoldHeavyHelmetUncooked", "ArmorGoldMediumHelmetUncooked",
            "KeysGoldUncooked", "StaffThunderbloodUncooked", "AtgeirGoldUncooked", "AxeGoldUncooked", "BowGoldUncooked", "ShieldBucklerGoldUncooked", "CrossbowGoldUncooked", "KnifeGoldUncooked",
            "BattleaxeGoldUncooked", "ShieldTowerGoldUncooked", "THSwordGoldUncooked", "FistGoldUncooked", "MaceGoldUncooked", "ShieldRoundGoldUncooked", "SledgeGoldUncooked", "SpearGoldUncooked",
            "SwordGoldUncooked", "StaffFrostOrbsUncooked", "ArmorGoldMageChestUncooked", "StaffSpiritCallerUncooked", "ArmorGoldMageLegsUncooked", "ArmorGoldHeavyLegsUncooked", "ArmorGoldMediumLegsUncooked",
            "GenericMoldUncooked", "SmallPartsGoldUncooked" };
        /// <summary>
        /// Sold at MouldPrice, while CastIds are sold at CastPrice.
        /// </summary>
        private static readonly string[] MouldIds = {
            "MoldArmorGoldChest", "MoldArmormediumChest", "MoldStaffOrbofAhri", "MoldArmorMageHelmet", "MoldArmorGoldHelmet", "MoldArmorMediumHelmet", "MoldKeys", "MoldStaffthunderblood", "MoldAtgeir",
            "MoldAxe", "MoldBow", "MoldShieldBuckler", "MoldCrossbow", "MoldKnife", "MoldAxe2H", "MoldShieldTower", "MoldSword2H", "MoldFistweapon", "MoldMace", "MoldShieldRound", "MoldMace2H",
            "MoldSpear", "MoldSword", "MoldStafffrostorbs", "MoldArmorMageChest", "MoldStaffspiritcaller", "MoldArmorMageLegs", "MoldArmorGoldLegs", "MoldArmorMediumLegs", "MoldSmallParts" };

        // Gives an item prefab a coin value for traders. Logs once per change.
        private static void ApplyPrice(ObjectDB db, string prefabName, string label, ConfigEntry<int> entry, bool log)
        {
            // Skips the price while its config entry is still null, that is, before Awake has
            // bound it.
            if (entry == null) return;
            // A prefab name missing from the database, or one without an ItemDrop, is skipped
            // without any log.
            GameObject prefab = db.GetItemPrefab(prefabName);
            ItemDrop drop = prefab != null ? prefab.GetComponent<ItemDrop>() : null;
            if (drop == null || drop.m_itemData == null || drop.m_itemData.m_shared == null) return;
            // The value is written on every call, even when unchanged; only the log is gated.
            // Setting 0 stores 0, which the KeyPrice description treats as not sellable.
            drop.m_itemData.m_shared.m_value = entry.Value;
            // Example: the first call with 100 stores 100 and may log; a repeat call with 100 does
            // nothing more; changing the setting to 75 stores 75 and logs again.
            if (!PricesApplied.TryGetValue(prefabName, out int prev) || prev != entry.Value)
            {
                PricesApplied[prefabName] = entry.Value;
                if (log)
                    Log.LogInfo(label + " (" + prefabName + ") is worth " + entry.Value + " coins to traders" + (entry.Value <= 0 ? " (not sellable)." : "."));
            }
        }

        // Logs a group of prefabs at once (used for all Casts and all Moulds) rather than one line per item.
        private static void LogGroup(string label, ConfigEntry<int> entry, int count)
        {
            // Logs without touching any prefab; it runs after the loops in ApplyTraderPrices, so
            // it reports values already applied.
            if (entry == null) return;
            // Example: the first call for "Casts" at 50 logs "Casts (31 items) are worth 50 coins
            // each to traders."; further calls at 50 return here.
            if (GroupLogged.TryGetValue(label, out int prev) && prev == entry.Value) return;
            GroupLogged[label] = entry.Value;
            Log.LogInfo(label + " (" + count + " items) are worth " + entry.Value + " coins each to traders" + (entry.Value <= 0 ? " (not sellable)." : "."));
        }

        /// <summary>
        /// Called from AddRecipes on every registration pass and from each price setting's change
        /// event. The key logs on its own, while casts and moulds pass log: false and are summed up
        /// once per group by LogGroup.
        /// </summary>
        internal static void ApplyTraderPrices(ObjectDB db)
        {
            try
            {
                // A null database, as when a setting changes before any world data is loaded,
                // makes the whole call a no-op.
                if (db == null) return;
                ApplyPrice(db, "BloodGoldKey", "Intricate Key", KeyPrice, log: true);
                foreach (string id in CastIds) ApplyPrice(db, id, "Cast", CastPrice, log: false);
                foreach (string id in MouldIds) ApplyPrice(db, id, "Mould", MouldPrice, log: false);
                LogGroup("Casts", CastPrice, CastIds.Length);
                LogGroup("Moulds", MouldPrice, MouldIds.Length);
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Builds one recipe per food whose prefab is in the database, copying the crafting station
        /// and level from the recipe of the food's base dish.
        /// </summary>
        internal static void AddRecipes(ObjectDB db)
        {
            // Runs before the empty-database guard below, so trader prices are still applied when
            // no recipes can be added yet. ApplyTraderPrices tolerates a null db.
            ApplyTraderPrices(db); // also for reloads where just the recipes re-run
            // An empty item list or a missing recipe list means the database is not ready yet; a
            // later registration pass calls this again.
            if (db == null || db.m_items == null || db.m_items.Count == 0 || db.m_recipes == null) return;

            // Whether Bone Appetit's recipes are registered yet. The base dish's recipe gives
            // the station and level, so they match whichever Bone Appetit version is installed.
            bool appetitRegistered = db.m_recipes.Exists(r => r != null && r.m_item != null &&
                r.m_item.gameObject.name.StartsWith("rk_"));

            foreach (FoodDef f in Foods)
            {
                GameObject prefab = FindItem(db, f.Id);
                // Happens when AddFoods skipped the food, or on passes that run before the clone
                // reaches the database.
                if (prefab == null)
                {
                    Log.LogDebug("Food prefab " + f.Id + " is not in the item database (yet); no recipe for it.");
                    continue;
                }
                ItemDrop itemDrop = prefab.GetComponent<ItemDrop>();
                string recipeName = "Recipe_" + f.Id;
                // Recipe names are unique per food, so a second pass over the same database adds
                // nothing twice.
                if (db.m_recipes.Exists(r => r != null && r.name == recipeName)) continue; // idempotent on reload

                // Takes the first recipe whose output is the base dish; its station and minimum
                // level are what the new food gets.
                Recipe baseRecipe = db.m_recipes.Find(r => r != null && r.m_item != null && r.m_item.gameObject.name == f.Base);
                if (baseRecipe == null || baseRecipe.m_craftingStation == null)
                {
                    if (appetitRegistered)
                        Log.LogError("No crafting station found for base food '" + f.Base + "'; recipe for " + f.Id + " not added.");
                    else
                        Log.LogDebug("Bone Appetit recipes are not there yet; recipe for " + f.Id + " will be added on a later pass.");
                    continue;
                }

                List<Piece.Requirement> reqs = new List<Piece.Requirement>();
                bool ok = true;
                // Any missing ingredient stops the loop and drops the whole recipe rather than
                // adding it with fewer ingredients; nothing is stored, so the next pass tries
                // again.
                foreach (Ing ing in f.Ingredients)
                {
                    GameObject go = FindItem(db, ing.Item);
                    ItemDrop ingredientDrop = go != null ? go.GetComponent<ItemDrop>() : null;
                    if (ingredientDrop == null)
                    {
                        Log.LogError("Ingredient '" + ing.Item + "' not found; recipe for " + f.Id + " not added.");
                        ok = false;
                        break;
                    }
                    // m_amountPerLevel is 0 because these recipes have no quality levels, so only
                    // m_amount counts.
                    reqs.Add(new Piece.Requirement { m_resItem = ingredientDrop, m_amount = ing.Amount, m_amountPerLevel = 0, m_recover = true });
                }
                if (!ok) continue;

                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = recipeName;
                recipe.m_item = itemDrop;
                // Yield is how many items one craft makes: Scorched Eitr Broth and Blubber Broth
                // give 4, for example, and the kebabs and pizzas give 1.
                recipe.m_amount = f.Yield;
                recipe.m_craftingStation = baseRecipe.m_craftingStation;
                // Copying the level as well as the station means the new food unlocks at the same
                // station upgrade as its base dish.
                recipe.m_minStationLevel = baseRecipe.m_minStationLevel;
                recipe.m_enabled = true;
                recipe.m_resources = reqs.ToArray();
                // Added straight into the live recipe list; the name check above is what keeps
                // later passes from adding it again.
                db.m_recipes.Add(recipe);
                Log.LogInfo("Recipe added: " + f.Name + " x" + f.Yield + " at " + baseRecipe.m_craftingStation.name);
            }
        }
    }
}
