// Stand-in for the Jotunn library: a plug-in that caches the game's prefabs and clones them
// (PrefabManager), keeps added items and status effects and puts them into the game's object
// database when it is filled, raising its events then (ItemManager).
using System;
using System.Collections.Generic;
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using UnityEngine;

namespace Jotunn
{
    [BepInPlugin(ModGuid, "Jotunn", "2.24.0")]
    public class Main : BaseUnityPlugin
    {
        public const string ModGuid = "com.jotunn.jotunn";

        void Awake()
        {
            new Harmony(ModGuid).PatchAll(typeof(Main).Assembly);
        }
    }
}

namespace Jotunn.Utils
{
    public enum CompatibilityLevel { NotEnforced, EveryoneMustHaveMod }
    public enum VersionStrictness { None, Major, Minor, Patch }

    [AttributeUsage(AttributeTargets.Class)]
    public class NetworkCompatibility : Attribute
    {
        public NetworkCompatibility(CompatibilityLevel level, VersionStrictness versionStrictness) { }
    }
}

namespace Jotunn.Configs
{
    public class ConfigurationManagerAttributes
    {
        public bool IsAdminOnly;
    }

    public class ItemConfig { }
}

namespace Jotunn.Extensions
{
    public static class GameObjectExtensions { }
}

namespace Jotunn.Entities
{
    public class CustomItem
    {
        public GameObject ItemPrefab { get; }
        public ItemDrop ItemDrop { get; }

        public CustomItem(GameObject itemPrefab, bool fixReference, ItemConfig itemConfig)
        {
            ItemPrefab = itemPrefab;
            ItemDrop = itemPrefab.GetComponent<ItemDrop>();
        }
    }

    public class CustomStatusEffect
    {
        public StatusEffect StatusEffect { get; }

        public CustomStatusEffect(StatusEffect statusEffect, bool fixReference) { StatusEffect = statusEffect; }
    }
}

namespace Jotunn.Managers
{
    public class PrefabManager
    {
        public static PrefabManager Instance { get; } = new PrefabManager();

        /// Raised once, when the game's prefabs are first there.
        public static event Action OnVanillaPrefabsAvailable;

        readonly Dictionary<string, GameObject> cache = new Dictionary<string, GameObject>();
        GameObject container;

        public GameObject GetPrefab(string name)
        {
            return cache.TryGetValue(name, out GameObject prefab) ? prefab : null;
        }

        /// A copy of the source, kept asleep under an inactive container, and cached under its name.
        public GameObject CreateClonedPrefab(string name, GameObject prefab)
        {
            if (container == null)
            {
                container = new GameObject("PrefabContainer");
                container.SetActive(false);
                UnityEngine.Object.DontDestroyOnLoad(container);
            }
            GameObject clone = UnityEngine.Object.Instantiate(prefab, container.transform);
            clone.name = name;
            cache[name] = clone;
            return clone;
        }

        [HarmonyPatch(typeof(ZNetScene), "Awake")]
        static class VanillaPrefabs
        {
            static bool raised;

            static void Postfix(ZNetScene __instance)
            {
                if (raised) return;
                raised = true;
                foreach (GameObject prefab in __instance.m_prefabs)
                {
                    if (!Instance.cache.ContainsKey(prefab.name)) Instance.cache[prefab.name] = prefab;
                }
                OnVanillaPrefabsAvailable?.Invoke();
            }
        }
    }

    public class ItemManager
    {
        public static ItemManager Instance { get; } = new ItemManager();

        /// Raised after the added items are put into a database that wakes in a world.
        public static event Action OnItemsRegistered;

        /// Raised after the added items are put into a database that copies another (main menu).
        public static event Action OnItemsRegisteredFejd;

        readonly List<CustomItem> items = new List<CustomItem>();
        readonly List<CustomStatusEffect> statusEffects = new List<CustomStatusEffect>();

        public CustomItem GetItem(string name) { return items.Find(i => i.ItemPrefab.name == name); }

        public bool AddItem(CustomItem item)
        {
            if (GetItem(item.ItemPrefab.name) != null) return false;
            items.Add(item);
            return true;
        }

        public bool AddStatusEffect(CustomStatusEffect statusEffect)
        {
            statusEffects.Add(statusEffect);
            return true;
        }

        // A database without the game's items (an empty one that has just woken) is left alone.
        static bool Register(ObjectDB db)
        {
            if (db.m_items.Count == 0) return false;
            foreach (CustomItem item in Instance.items)
            {
                if (!db.m_items.Contains(item.ItemPrefab)) db.m_items.Add(item.ItemPrefab);
            }
            foreach (CustomStatusEffect se in Instance.statusEffects)
            {
                if (!db.m_StatusEffects.Contains(se.StatusEffect)) db.m_StatusEffects.Add(se.StatusEffect);
            }
            return true;
        }

        [HarmonyPatch(typeof(ObjectDB), "Awake")]
        static class RegisterOnAwake
        {
            static void Postfix(ObjectDB __instance)
            {
                if (Register(__instance)) OnItemsRegistered?.Invoke();
            }
        }

        [HarmonyPatch(typeof(ObjectDB), "CopyOtherDB")]
        static class RegisterOnCopy
        {
            static void Postfix(ObjectDB __instance)
            {
                if (Register(__instance)) OnItemsRegisteredFejd?.Invoke();
            }
        }
    }
}
