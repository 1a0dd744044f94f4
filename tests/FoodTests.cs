/*
 * Checks the dishes and recipes that AshlandsFeastPlugin adds to the ObjectDB, and the trader
 * prices it sets. Each test builds a fresh world with TestGame.World, optionally without one item,
 * and reads shared item data through TestGame.Shared. Log output is captured with TestGame.Log, so
 * the tests can match the plugin's messages for a missing ingredient or a price change.
 */
using System.Linq;
using BepInEx.Bootstrap;
using Xunit;

namespace AshlandsFeast.Tests
{
    public class FoodTests
    {
        [Fact]
        public void FoodsAreClonesWithTheirOwnStatsAndEffects()
        {
            ObjectDB db = TestGame.World();
            ItemDrop.ItemData.SharedData stew = TestGame.Shared(db, "AF_MagmaFishStew");
            Assert.Equal(("Magma Fish Stew", 105f, 100f, 0f, 3000f), (stew.m_name, stew.m_food, stew.m_foodStamina, stew.m_foodEitr, stew.m_foodBurnTime));
            // IsType both checks the type and gives back the cast effect.
            SE_Stats fire = Assert.IsType<SE_Stats>(stew.m_consumeStatusEffect);
            Assert.Contains(fire.m_mods, m => m.m_type == HitData.DamageType.Fire && m.m_modifier == HitData.DamageModifier.Resistant);
            // The effect must also be registered in the database, not only attached to the food.
            Assert.Contains(fire, db.m_StatusEffects);
            // Another fire food has a status effect of its own.
            Assert.NotSame(fire, TestGame.Shared(db, "AF_FieryPizza").m_consumeStatusEffect);

            // The base dish keeps its own stats and no effect, so cloning did not change it.
            ItemDrop.ItemData.SharedData dish = TestGame.Shared(db, "rk_fishstew");
            Assert.Equal(("Fish Stew", 55f, 1800f), (dish.m_name, dish.m_food, dish.m_foodBurnTime));
            Assert.Null(dish.m_consumeStatusEffect);
            Assert.Equal(12, db.m_items.Count(i => i.name.StartsWith("AF_")));
        }

        [Fact]
        public void RecipesFollowTheBaseDishOncePerWorld()
        {
            ObjectDB db = TestGame.World();
            Recipe pizza = db.m_recipes.Single(r => r.name == "Recipe_AF_FieryPizza");
            Recipe basePizza = db.m_recipes.Single(r => r.name == "Recipe_rk_pizza");
            // The clone uses the same station object as the base dish's recipe.
            Assert.Same(basePizza.m_craftingStation, pizza.m_craftingStation);
            Assert.Equal((4, 1), (pizza.m_minStationLevel, pizza.m_amount));
            Assert.Equal(new[] { "rk_pizza 1", "CookedAsksvinMeat 1", "MushroomSmokePuff 1", "Fiddleheadfern 1", "Vineberry 2" },
                pizza.m_resources.Select(q => q.m_resItem.name + " " + q.m_amount));
            Assert.Equal(4, db.m_recipes.Single(r => r.name == "Recipe_AF_BlubberBroth").m_amount);

            // Both registration events have run; one more pass adds nothing.
            AshlandsFeastPlugin.AddRecipes(db);
            Assert.Equal(12, db.m_recipes.Count(r => r.name.StartsWith("Recipe_AF_")));
        }

        [Fact]
        public void AWorldWithoutAnIngredientLosesOnlyThatRecipe()
        {
            ObjectDB db = null;
            // Builds the world without Oat and keeps all log output produced while it was built.
            string log = TestGame.Log(() => db = TestGame.World("Oat"));
            Assert.Contains("Ingredient 'Oat' not found; recipe for AF_HeartyOatPorridge not added.", log);
            Assert.DoesNotContain(db.m_recipes, r => r.name == "Recipe_AF_HeartyOatPorridge");
            // Only the porridge is missing: 11 of the 12 recipes remain.
            Assert.Equal(11, db.m_recipes.Count(r => r.name.StartsWith("Recipe_AF_")));
        }

        [Fact]
        public void TraderPricesApplyAtStartAndAtOnceWhenChanged()
        {
            ObjectDB db = TestGame.World();
            Assert.Equal((100, 50, 25), (TestGame.Shared(db, "BloodGoldKey").m_value, TestGame.Shared(db, "SwordGoldUncooked").m_value,
                TestGame.Shared(db, "MoldSword").m_value));

            // Binding the same section and key again returns the plugin's existing entry, so
            // setting this Value changes the live setting.
            var keyPrice = Chainloader.Plugins[AshlandsFeastPlugin.PluginGuid].Config.Bind("Traders", "IntricateKeyPrice", 100, "");
            try
            {
                Assert.Contains("Intricate Key (BloodGoldKey) is worth 0 coins to traders (not sellable).", TestGame.Log(() => keyPrice.Value = 0));
                Assert.Equal(0, TestGame.Shared(db, "BloodGoldKey").m_value);
                // The same value again is written without a second line.
                Assert.DoesNotContain("Intricate Key", TestGame.Log(() => keyPrice.Value = 0));
            }
            finally
            {
                keyPrice.Value = 100;
            }
            // Restoring 100 also reaches the item at once.
            Assert.Equal(100, TestGame.Shared(db, "BloodGoldKey").m_value);
        }
    }
}
