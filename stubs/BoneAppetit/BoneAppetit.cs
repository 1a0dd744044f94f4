// Stand-in for the Bone Appetit mod: it adds its dishes and rk_bacon through Jotunn's ItemManager,
// with plain food stats, and on Jotunn's registration events a recipe for each dish at the cauldron.
using BepInEx;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using UnityEngine;

namespace BoneAppetit
{
    [BepInPlugin("com.rockerkitten.boneappetit", "BoneAppetit", "3.3.1")]
    [BepInDependency(Jotunn.Main.ModGuid)]
    public class BoneAppetit : BaseUnityPlugin
    {
        // Prefab, name, health, stamina, cauldron level (0: an ingredient, no recipe).
        static readonly (string Id, string Name, float Health, float Stamina, int Level)[] Dishes =
        {
            ("rk_kabob", "Kabob", 50f, 40f, 2), ("rk_burger", "Burger", 60f, 45f, 3), ("rk_fishstew", "Fish Stew", 55f, 55f, 3),
            ("rk_pizza", "Pizza", 70f, 50f, 4), ("rk_omlette", "Omlette", 45f, 60f, 2), ("rk_broth", "Bone Broth", 40f, 40f, 1),
            ("rk_porridge", "Porridge", 35f, 50f, 2), ("rk_bacon", "Bacon", 20f, 20f, 0),
        };

        void Awake()
        {
            var holder = new GameObject("BoneAppetit_Prefabs");
            holder.SetActive(false);
            DontDestroyOnLoad(holder);
            foreach (var dish in Dishes)
            {
                var go = new GameObject(dish.Id);
                go.transform.SetParent(holder.transform, false);
                ItemDrop.ItemData.SharedData shared = go.AddComponent<ItemDrop>().m_itemData.m_shared;
                shared.m_name = dish.Name;
                shared.m_itemType = ItemDrop.ItemData.ItemType.Consumable;
                shared.m_food = dish.Health;
                shared.m_foodStamina = dish.Stamina;
                shared.m_foodBurnTime = 1800f;
                shared.m_foodRegen = 2f;
                shared.m_maxStackSize = 10;
                ItemManager.Instance.AddItem(new CustomItem(go, false, new ItemConfig()));
            }
            ItemManager.OnItemsRegistered += AddRecipes;
            ItemManager.OnItemsRegisteredFejd += AddRecipes;
        }

        static void AddRecipes()
        {
            ObjectDB db = ObjectDB.instance;
            GameObject cauldron = PrefabManager.Instance.GetPrefab("piece_cauldron");
            foreach (var dish in Dishes)
            {
                if (dish.Level == 0 || db.m_recipes.Exists(r => r.name == "Recipe_" + dish.Id)) continue;
                Recipe recipe = ScriptableObject.CreateInstance<Recipe>();
                recipe.name = "Recipe_" + dish.Id;
                recipe.m_item = ItemManager.Instance.GetItem(dish.Id).ItemDrop;
                recipe.m_craftingStation = cauldron.GetComponent<CraftingStation>();
                recipe.m_minStationLevel = dish.Level;
                db.m_recipes.Add(recipe);
            }
        }
    }
}
