// The host's part, as the game and its mod loader do it: the mod loader starts Jotunn, Bone Appetit,
// BetterTames, Epic Loot and Ashlands Feast, then the game starts its main menu and a world, runs a
// few frames, and this prints what the plug-in made.
//   dotnet run --project example [-- --without NAME ...]
// NAME: a plug-in's assembly (as if it were not in the plugins folder) or an item the world lacks.
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using UnityEngine;
using Object = UnityEngine.Object;

public static class Host
{
    public static readonly string[] PluginAssemblies = { "Jotunn", "BoneAppetit", "BetterTames", "EpicLoot", "AshlandsFeast" };

    /// The mod loader starts the plug-ins that are not left out, the first frame runs their Start,
    /// then the game shows its main menu.
    public static void Start(params string[] without)
    {
        Chainloader.Start(PluginAssemblies.Except(without).Select(Assembly.Load));
        Engine.Frame();
        GameHost.StartMainMenu();
    }

    static void Main(string[] args)
    {
        string[] without = args.SkipWhile(a => a != "--without").Skip(1).ToArray();
        Start(without);
        ObjectDB db = GameHost.StartWorld(without);
        for (int i = 0; i < 3; i++) Engine.Frame();

        Console.WriteLine("\nFoods:");
        foreach (ItemDrop food in db.m_items.Where(i => i.name.StartsWith("AF_")).Select(i => i.GetComponent<ItemDrop>()))
        {
            ItemDrop.ItemData.SharedData s = food.m_itemData.m_shared;
            Recipe recipe = db.m_recipes.Find(r => r.m_item == food);
            Console.WriteLine("  " + food.name + ": " + s.m_name + ", health " + s.m_food + ", stamina " + s.m_foodStamina
                + ", eitr " + s.m_foodEitr + ", burn time " + s.m_foodBurnTime + " s, yield " + (recipe != null ? recipe.m_amount.ToString() : "-")
                + ", effect " + (s.m_consumeStatusEffect != null ? s.m_consumeStatusEffect.m_name : "none"));
        }
        Console.WriteLine("\nRecipes:");
        foreach (Recipe r in db.m_recipes.Where(r => r.name.StartsWith("Recipe_AF_")))
        {
            Console.WriteLine("  " + r.name + ": x" + r.m_amount + " at " + r.m_craftingStation.name + " level " + r.m_minStationLevel + ", from "
                + string.Join(", ", r.m_resources.Select(q => q.m_amount + " " + q.m_resItem.name)));
        }
        Console.WriteLine("\nCoin values: " + string.Join(", ", new[] { "BloodGoldKey", "KeysGoldUncooked", "MoldKeys" }
            .Select(n => n + " " + db.GetItemPrefab(n).GetComponent<ItemDrop>().m_itemData.m_shared.m_value)));

        Console.WriteLine("\nCreatures:");
        foreach (int level in new[] { 1, 4 })
        {
            Character troll = Spawn<Character>("TrollFrost");
            troll.SetLevel(level);
            troll.OnDeath();
            Object.FindObjectsOfType<Destructible>().Last().Destroy();
            int before = Object.FindObjectsOfType<ItemDrop>().Length;
            Object.FindObjectsOfType<MineRock5>().Last().DamageArea();
            Console.WriteLine("  A level-" + level + " Frost Troll's statue drops " + (Object.FindObjectsOfType<ItemDrop>().Length - before) + " GoldOre");
        }
        Character wolf = Spawn<Character>("Wolf");
        wolf.SetLevel(5);
        Console.WriteLine("  A wild level-5 Wolf: scale " + wolf.transform.localScale + ", partner check range " + wolf.GetComponent<Procreation>().m_partnerCheckRange);
        wolf.RPC_SetTamed(0L, true);
        Console.WriteLine("  Tamed: scale " + wolf.transform.localScale + ", model " + wolf.transform.Find("Visual").localScale
            + ", partner check range " + wolf.GetComponent<Procreation>().m_partnerCheckRange);

        Console.WriteLine("\nThe inventory, after a meal of Magma Fish Stew and Hearty Oat Porridge, with an iron sword and chest armor:");
        Player player = Player.m_localPlayer;
        foreach (string food in new[] { "AF_MagmaFishStew", "AF_HeartyOatPorridge" }) player.EatFood(db.GetItemPrefab(food).GetComponent<ItemDrop>().m_itemData);
        foreach (string gear in new[] { "SwordIron", "ArmorIronChest" }) player.EquipItem(db.GetItemPrefab(gear).GetComponent<ItemDrop>().m_itemData);
        InventoryGui.instance.Show();
        for (int i = 0; i < 5; i++) Engine.Frame();
        string panel = Object.FindObjectsOfType<TMPro.TMP_Text>().Single(t => t.name == "Label").text;
        Console.WriteLine(System.Text.RegularExpressions.Regex.Replace(panel, "<[^>]*>", ""));
    }

    /// A copy of one of the game's prefabs, as the game spawns it.
    public static T Spawn<T>(string prefab)
    {
        return Object.Instantiate(ZNetScene.instance.GetPrefab(prefab)).GetComponent<T>();
    }
}
