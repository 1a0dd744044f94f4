/*
 * Checks the meal stats panel next to the inventory, the dragging of that panel, and the raw-fish
 * choice on crafting lines. Tests build a world, eat foods or add items to the local player, show
 * InventoryGui, and then step Engine frames so the plugin's per-frame code runs. Assertions read
 * the panel's rich text, its world corners, the saved StatsX and StatsY settings, and the
 * inventory after crafting. Static state changed by a test (Screen size, Epic Loot enchants,
 * config values) is reset in finally blocks.
 */
using System.Linq;
using EpicLoot.MagicItemEffects;
using TMPro;
using UnityEngine;
using UnityEngine.EventSystems;
using Xunit;

namespace AshlandsFeast.Tests
{
    public class InventoryTests
    {
        /// <summary>
        /// Keys are down only in the first frame, so a toggle key counts once; the four frames
        /// after it let the panel update.
        /// </summary>
        static void Frames(params KeyCode[] keys)
        {
            Engine.Frame(0.1f, keys);
            for (int i = 0; i < 4; i++) Engine.Frame();
        }

        /// The panel's label, or null while the panel is hidden.
        static TMP_Text Panel() { return Object.FindObjectsOfType<TMP_Text>().SingleOrDefault(t => t.name == "Label"); }

        /// <summary>
        /// GetWorldCorners fills bottom left, top left, top right and bottom right, so index 1 is
        /// the top left corner; the cast fails for a Transform without a RectTransform.
        /// </summary>
        static Vector3 TopLeft(Transform t)
        {
            var corners = new Vector3[4];
            ((RectTransform)t).GetWorldCorners(corners);
            return corners[1];
        }

        static ObjectDB WorldWithInventoryShown(params string[] foods)
        {
            ObjectDB db = TestGame.World();
            // Each food is eaten by the local player before the inventory opens, so the panel's
            // first build already includes it.
            foreach (string food in foods) Player.m_localPlayer.EatFood(db.GetItemPrefab(food).GetComponent<ItemDrop>().m_itemData);
            InventoryGui.instance.Show();
            Frames();
            return db;
        }

        [Fact]
        public void ThePanelShowsTheMealsLeftOfThePlayerPanel()
        {
            WorldWithInventoryShown("AF_MagmaFishStew", "AF_AsksvinBurger", "AF_NorthernSalmonStew", "AF_HeartyOatPorridge");
            string text = Panel().text;
            // The game's own resist halves fire damage: x0.5, shown as -50%.
            Assert.Contains("Fire</color>  <color=#7CE57C>x0.5  (-50%)</color>  <color=#9A9A9A>game x0.5</color>", text);
            Assert.Contains("Carry weight  </color>375", text);
            // Five lines end with the same +10% bonus.
            Assert.Equal(5, text.Split('\n').Count(l => l.EndsWith("<color=#7CE57C>+10%</color>")));
            Assert.Contains("Eitr  </color>120   regen x1.15", text);
            Assert.Contains("Armor  </color><b>0</b>", text);

            // The box's top right corner sits 10 px left of the player panel's top left corner.
            RectTransform box = (RectTransform)Panel().transform.parent;
            var corners = new Vector3[4];
            box.GetWorldCorners(corners);
            Vector3 player = TopLeft(InventoryGui.instance.m_player);
            // Index 2 is the box's top right corner.
            Assert.Equal((player.x - 10f, player.y), (corners[2].x, corners[2].y));
        }

        [Fact]
        public void EpicLootEnchantsShowOnTheirRowUpToTheirLimit()
        {
            WorldWithInventoryShown("AF_MagmaFishStew");
            try
            {
                // 0.2 on top of the game's x0.5 gives 0.5 × (1 − 0.2) = 0.4, shown as -60%.
                ModifyResistance.Enchants["AddFireResistancePercentage"] = 0.2f;
                Frames();
                Assert.Contains("Fire</color>  <color=#7CE57C>x0.4  (-60%)</color>  <color=#9A9A9A>game x0.5, Epic Loot -20%</color>", Panel().text);
                // 0.8 is shown as only -50% and marked as at its limit.
                ModifyResistance.Enchants["AddFireResistancePercentage"] = 0.8f;
                Frames();
                Assert.Contains("game x0.5, Epic Loot -50% (at its limit)</color>", Panel().text);
            }
            finally { ModifyResistance.Enchants.Clear(); }
        }

        [Fact]
        public void TheToggleKeyAndTheInventoryHideThePanel()
        {
            WorldWithInventoryShown();
            // F8 hides the open panel.
            Frames(KeyCode.F8);
            Assert.Null(Panel());
            AshlandsFeastPlugin.StatsFont.Value = 24;
            try
            {
                // Showing it again picks up the font size changed while it was hidden.
                Frames(KeyCode.F8);
                Assert.Equal(24f, Panel().fontSize);
            }
            finally { AshlandsFeastPlugin.StatsFont.Value = 17; }
            // Closing the inventory also removes the panel.
            InventoryGui.instance.Hide();
            Frames();
            Assert.Null(Panel());
        }

        [Fact]
        public void ADraggedPanelKeepsItsSpot()
        {
            // On a screen twice the panel's reference size, canvas units are two pixels.
            Screen.width = 3840;
            Screen.height = 2160;
            try
            {
                WorldWithInventoryShown();
                Transform box = Panel().transform.parent;
                Vector3 start = TopLeft(box);
                var drag = box.GetComponent<StatsPanelDrag>();
                drag.OnBeginDrag(new PointerEventData());
                drag.OnDrag(new PointerEventData { delta = new Vector2(-100f, 54f) });
                drag.OnEndDrag(new PointerEventData());
                // The spot is saved as a share of the screen: the top left x after the -100 drag
                // divided by 3840, and y after +54 divided by 2160.
                Assert.Equal(((start.x - 100f) / 3840f, (start.y + 54f) / 2160f), (AshlandsFeastPlugin.StatsX.Value, AshlandsFeastPlugin.StatsY.Value));
                InventoryGui.instance.Hide();
                Frames();
                InventoryGui.instance.Show();
                Frames();
                // After closing and reopening, the box comes back at the dragged spot.
                Assert.Equal((start.x - 100f, start.y + 54f), (TopLeft(Panel().transform.parent).x, TopLeft(Panel().transform.parent).y));
            }
            finally
            {
                Screen.width = 1920;
                Screen.height = 1080;
                // -1 is the settings' default, restored so later panels open at their normal
                // place.
                AshlandsFeastPlugin.StatsX.Value = -1f;
                AshlandsFeastPlugin.StatsY.Value = -1f;
            }
        }

        [Fact]
        public void WithoutEpicLootOrBetterTamesThePlugInRunsOnItsOwn()
        {
            // Runs the example program without the two plug-ins; its output is plain text without
            // colour tags.
            string output = TestGame.RunExample("--without", "EpicLoot", "BetterTames");
            Assert.Contains("Stats panel: Epic Loot resistance enchants could not be found, so only the game's own resistances are shown.", output);
            Assert.Contains("Fire  x0.5  (-50%)  game x0.5", output);
            Assert.Contains("BetterTames is not loaded; tame star limit left as it is.", output);
        }

        /// <summary>
        /// Gives the player two of each fish, resets the shared FishChoice.Chosen so no earlier
        /// choice carries over, and opens the raw fish recipe to return its first requirement line.
        /// </summary>
        static Transform RawFishLine(params string[] carried)
        {
            ObjectDB db = TestGame.World();
            foreach (string fish in carried) Player.m_localPlayer.GetInventory().AddItem(db.GetItemPrefab(fish).GetComponent<ItemDrop>(), 2);
            FishChoice.Chosen = "";
            InventoryGui.instance.Show();
            InventoryGui.instance.SetRecipe(db.m_recipes.Single(r => r.name == "Recipe_FishRaw"));
            return InventoryGui.instance.m_recipeRequirementList[0];
        }

        static void Click(Transform line, PointerEventData.InputButton button)
        {
            // The click goes straight to the line's handler; the frame after it lets the line
            // update.
            line.GetComponent<IPointerClickHandler>().OnPointerClick(new PointerEventData { button = button });
            Engine.Frame();
        }

        [Fact]
        public void ClicksChooseTheFishThatCraftingUses()
        {
            Transform line = RawFishLine("Fish1", "Fish3", "Fish5");
            Assert.StartsWith("$item_fish1 1", line.GetComponent<TMP_Text>().text);
            // Two left clicks step from Fish1 past Fish3 to Fish5.
            Click(line, PointerEventData.InputButton.Left);
            Click(line, PointerEventData.InputButton.Left);
            Assert.StartsWith("$item_fish5 1", line.GetComponent<TMP_Text>().text);
            Assert.StartsWith("$item_fish5\n<color=#c8c8c8>Click: use the next fish", line.GetComponent<UITooltip>().m_text);
            // A right click steps back to Fish3.
            Click(line, PointerEventData.InputButton.Right);
            Assert.StartsWith("$item_fish3 1", line.GetComponent<TMP_Text>().text);

            Inventory inventory = Player.m_localPlayer.GetInventory();
            Assert.True(InventoryGui.instance.DoCrafting(Player.m_localPlayer));
            // Crafting used one Fish3 and made one raw fish, leaving two of each other fish.
            Assert.Equal((2, 1, 2, 1), (inventory.CountItems("$item_fish1"), inventory.CountItems("$item_fish3"), inventory.CountItems("$item_fish5"), inventory.CountItems("$item_fishraw")));
        }

        [Fact]
        public void AChosenFishThatIsGoneGivesWayToACarriedOne()
        {
            Transform line = RawFishLine("Fish1", "Fish3");
            Click(line, PointerEventData.InputButton.Left);
            Inventory inventory = Player.m_localPlayer.GetInventory();
            inventory.RemoveItem("$item_fish3", 2);
            // After one frame the line falls back to the fish still carried.
            Engine.Frame();
            Assert.StartsWith("$item_fish1 1", line.GetComponent<TMP_Text>().text);
            Assert.True(InventoryGui.instance.DoCrafting(Player.m_localPlayer));
            Assert.Equal(1, inventory.CountItems("$item_fish1"));
            // With one kind left, a click changes nothing and the line has no hint.
            Click(line, PointerEventData.InputButton.Left);
            // The stored choice is kept even though that fish is gone.
            Assert.Equal("Fish3", FishChoice.Chosen);
            Assert.Equal(("$item_fish1 1", "$item_fish1"), (line.GetComponent<TMP_Text>().text, line.GetComponent<UITooltip>().m_text));
        }
    }
}
