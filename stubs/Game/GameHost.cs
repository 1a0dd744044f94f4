// Stand-in for the game's own start-up (not a class of the game): the world's prefabs, kept here as
// small data, the main menu (a database that copies the game's own) and a world (a database that
// wakes, the local player and the inventory screen).
using System.Collections.Generic;
using System.Linq;
using TMPro;
using UnityEngine;

public static class GameHost
{
    static readonly string[] ItemNames =
    {
        "CookedAsksvinMeat", "MushroomSmokePuff", "Vineberry", "Fish11", "Fiddleheadfern", "Eitr", "CookedMooseMeat",
        "Kale", "Lingonberry", "Poteitr", "Fish10", "CookedSealBlubber", "Oat",
        "BloodGoldKey", "KeysGoldUncooked", "SwordGoldUncooked", "MoldKeys", "MoldSword",
        "GoldOre", "FishRaw", "Fish1", "Fish2", "Fish3", "Fish5", "SwordIron", "ArmorIronChest", "ChickenEgg",
    };
    static readonly string[] RawFishKinds = { "Fish1", "Fish2", "Fish3", "Fish5" };

    static GameObject prefabRoot;
    static ObjectDB gameDB;
    static ZNetScene netScene;
    static GameObject scene;

    static GameObject Prefab(string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(prefabRoot.transform, false);
        netScene.m_prefabs.Add(go);
        return go;
    }

    static ItemDrop Item(string name) { return gameDB.GetItemPrefab(name).GetComponent<ItemDrop>(); }

    // A creature whose model (a child) has star visuals for levels 2 and 3.
    static Character Creature(string name, float scale)
    {
        GameObject go = Prefab(name);
        go.transform.localScale = Vector3.one * scale;
        var model = new GameObject("Visual");
        model.transform.SetParent(go.transform, false);
        model.AddComponent<Animator>();
        model.AddComponent<LevelEffects>().m_levelSetups = new List<LevelEffects.LevelSetup>
        {
            new LevelEffects.LevelSetup { m_scale = 1.05f }, new LevelEffects.LevelSetup { m_scale = 1.1f },
        };
        return go.AddComponent<Character>();
    }

    /// The game's prefabs and its own database, then the network scene that holds them all.
    static void Boot()
    {
        prefabRoot = new GameObject("_Prefabs");
        // The prefabs hang under an inactive root, so none of their components wake; they carry
        // only names, stack sizes and a few stats, with no models.
        prefabRoot.SetActive(false);
        var netObject = new GameObject("_NetScene");
        netObject.SetActive(false);
        netScene = netObject.AddComponent<ZNetScene>();
        var dbObject = new GameObject("_GameMain");
        dbObject.transform.SetParent(prefabRoot.transform, false);
        gameDB = dbObject.AddComponent<ObjectDB>();
        foreach (string name in ItemNames)
        {
            ItemDrop drop = Prefab(name).AddComponent<ItemDrop>();
            drop.m_itemData.m_shared.m_name = "$item_" + name.ToLowerInvariant();
            drop.m_itemData.m_shared.m_maxStackSize = 50;
            gameDB.m_items.Add(drop.gameObject);
        }
        Item("SwordIron").m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.OneHandedWeapon;
        Item("SwordIron").m_itemData.m_shared.m_damages.m_slash = 55f;
        Item("ArmorIronChest").m_itemData.m_shared.m_itemType = ItemDrop.ItemData.ItemType.Chest;
        Item("ArmorIronChest").m_itemData.m_shared.m_armor = 20f;
        Prefab("piece_cauldron").AddComponent<CraftingStation>().m_name = "$piece_cauldron";

        GameObject fragment = Prefab("TrollFrost_Frac");
        fragment.AddComponent<ZNetView>();
        DropTable drops = fragment.AddComponent<MineRock5>().m_dropItems;
        drops.m_drops.Add(new DropTable.DropData { m_item = Item("GoldOre").gameObject, m_weight = 1f });
        drops.m_dropMin = drops.m_dropMax = 2;
        GameObject dead = Prefab("TrollFrost_Dead");
        dead.AddComponent<ZNetView>();
        dead.AddComponent<Destructible>().m_spawnWhenDestroyed = fragment;
        Creature("TrollFrost", 1f).m_deadBody = dead;
        Creature("Wolf", 1.2f).gameObject.AddComponent<Procreation>();
        Item("ChickenEgg").gameObject.AddComponent<EggGrow>().m_grownPrefab = Creature("Chicken", 1f).gameObject;

        Recipe rawFish = ScriptableObject.CreateInstance<Recipe>();
        rawFish.name = "Recipe_FishRaw";
        rawFish.m_item = Item("FishRaw");
        rawFish.m_requireOnlyOneIngredient = true;
        rawFish.m_resources = RawFishKinds.Select(f => new Piece.Requirement { m_resItem = Item(f) }).ToArray();
        gameDB.m_recipes.Add(rawFish);
        netObject.SetActive(true);
    }

    static GameObject NewScene(string name, bool active)
    {
        if (prefabRoot == null) Boot();
        if (scene != null) Object.Destroy(scene);
        scene = new GameObject(name);
        scene.SetActive(active);
        return scene;
    }

    /// The main menu: a database that copies the game's own.
    public static ObjectDB StartMainMenu()
    {
        ObjectDB db = NewScene("FejdStartup", true).AddComponent<ObjectDB>();
        db.CopyOtherDB(gameDB);
        return db;
    }

    /// A world whose database holds the game's items but those left out, and wakes once filled;
    /// then the local player and the inventory screen.
    public static ObjectDB StartWorld(params string[] without)
    {
        GameObject world = NewScene("_GameMain", false);
        ObjectDB db = world.AddComponent<ObjectDB>();
        // The game's world database holds every item; leaving some out here has no counterpart
        // there.
        db.m_items = gameDB.m_items.Where(item => !without.Contains(item.name)).ToList();
        db.m_recipes = new List<Recipe>(gameDB.m_recipes);
        world.SetActive(true);

        // The local player is set directly, with no network session or spawning as in the game.
        Player.m_localPlayer = new GameObject("Player").AddComponent<Player>();
        Player.m_localPlayer.transform.SetParent(world.transform, false);
        var gui = UI("InventoryGui", world.transform);
        gui.gameObject.AddComponent<Canvas>().renderMode = RenderMode.ScreenSpaceOverlay;
        InventoryGui inventory = gui.gameObject.AddComponent<InventoryGui>();
        inventory.m_player = UI("Player", gui);
        inventory.m_player.sizeDelta = new Vector2(500f, 400f);
        inventory.m_player.anchoredPosition = new Vector2(200f, 100f);
        inventory.m_armor = UI("Armor", inventory.m_player).gameObject.AddComponent<TMP_Text>();
        RectTransform line = UI("Requirement", gui);
        line.gameObject.AddComponent<TMP_Text>();
        line.gameObject.AddComponent<UITooltip>();
        inventory.m_recipeRequirementList = new[] { line };
        return db;
    }

    static RectTransform UI(string name, Transform parent)
    {
        var go = new GameObject(name, typeof(RectTransform));
        go.transform.SetParent(parent, false);
        return (RectTransform)go.transform;
    }
}
