/*
 * Checks creature changes in a fully built test world: GoldOre from Frost Troll statues scaled by
 * stars, size growth of starred creatures, and the raised BetterTames star limit for tames,
 * offspring and eggs. Each test starts with TestGame.World(), spawns prefabs through Host and
 * follows the spawn chain with TestGame.Spawned, which returns what an action spawned. Tests that
 * change a static config value restore it in a finally block, because later tests rely on the
 * defaults (TissuePerStar 0.5, offspringStarChance 25). The last test feeds the BetterTames
 * transpilers instruction lists they must not recognise.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection.Emit;
using BetterTames.Scripts.Breeding;
using BetterTames.Scripts.Leveling;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace AshlandsFeast.Tests
{
    public class CreatureTests
    {
        // Kills a Frost Troll of that level (or, at level 0, places a statue that no troll left),
        // breaks its statue and hits the fragment: the GoldOre it drops.
        static int TissueFrom(int level)
        {
            Destructible statue;
            if (level == 0) statue = Host.Spawn<Destructible>("TrollFrost_Dead");
            else
            {
                var troll = Host.Spawn<Character>("TrollFrost");
                troll.SetLevel(level);
                // Single() fails the test if death leaves no statue or more than one.
                statue = TestGame.Spawned<Destructible>(troll.OnDeath).Single();
            }
            MineRock5 fragment = TestGame.Spawned<MineRock5>(statue.Destroy).Single();
            // Only drops named GoldOre are counted; anything else the fragment drops is ignored.
            return TestGame.Spawned<ItemDrop>(fragment.DamageArea).Count(d => Utils.GetPrefabName(d.gameObject) == "GoldOre");
        }

        [Fact]
        public void StarredFrostTrollsLeaveMoreTissue()
        {
            TestGame.World();
            // The values fit 2 × factor: level 1 has factor 1 and gives 2, level 4 has factor 2.5
            // and gives 5.
            Assert.Equal(2, TissueFrom(1));
            Assert.Equal(5, TissueFrom(4));
            // A statue that never had a level gives the normal amount.
            Assert.Equal(2, TissueFrom(0));
            // A zero per-star bonus puts level 4 back to the base 2.
            AshlandsFeastPlugin.TissuePerStar.Value = 0f;
            try { Assert.Equal(2, TissueFrom(4)); }
            finally { AshlandsFeastPlugin.TissuePerStar.Value = 0.5f; }
        }

        [Fact]
        public void TheTissueFactorGrowsPerStar()
        {
            TestGame.World();
            // With the default 0.5 each star past the first adds half: level 2 gives 1.5, level 4
            // gives 1 + 3 × 0.5 = 2.5, and levels 0 and 1 stay at 1.
            Assert.Equal(new[] { 1f, 1f, 1.5f, 2.5f }, new[] { 0, 1, 2, 4 }.Select(TrollTissue.Factor));
        }

        /// <summary>
        /// Reads the root's x scale, the x scale of the child named Visual, and the Procreation
        /// partner check range.
        /// </summary>
        static (float Body, float Model, float Range) Size(Character creature)
        {
            return (creature.transform.localScale.x, creature.transform.Find("Visual").localScale.x,
                creature.GetComponent<Procreation>().m_partnerCheckRange);
        }

        [Fact]
        public void StarredCreaturesGrowAndTamesOnlyInLooks()
        {
            TestGame.World();
            var wolf = Host.Spawn<Character>("Wolf");
            wolf.SetLevel(5);
            // Against the tame's 1.2 and 4, a wild level 5 wolf has body 1.92 = 1.2 × 1.6 and
            // range 6.4 = 4 × 1.6, while the model stays at 1.
            Assert.Equal((1.92f, 1f, 6.4f), Size(wolf), new ScaleComparer());
            // Tamed: the body and the range are back to normal, only the model grows.
            wolf.RPC_SetTamed(0L, true);
            Assert.Equal((1.2f, 1.6f, 4f), Size(wolf), new ScaleComparer());
            // Untaming brings the growth back, so the change works both ways.
            wolf.RPC_SetTamed(0L, false);
            Assert.Equal((1.92f, 1f, 6.4f), Size(wolf), new ScaleComparer());

            // Taming before the level is set must end at the same size as taming afterwards.
            var tame = Host.Spawn<Character>("Wolf");
            tame.RPC_SetTamed(0L, true);
            tame.SetLevel(5);
            Assert.Equal((1.2f, 1.6f, 4f), Size(tame), new ScaleComparer());
            // A level with a star setup of its own keeps the game's own size.
            var setup = Host.Spawn<Character>("Wolf");
            setup.SetLevel(3);
            Assert.Equal((1.2f, 1.1f, 4f), Size(setup), new ScaleComparer());
        }

        /// <summary>
        /// Tuples match when each part is within 0.001. The hash is always 0 because a tolerance
        /// cannot give equal hashes to near values, so every comparison falls through to Equals.
        /// </summary>
        class ScaleComparer : IEqualityComparer<(float, float, float)>
        {
            public bool Equals((float, float, float) a, (float, float, float) b)
            {
                return Mathf.Abs(a.Item1 - b.Item1) < 0.001f && Mathf.Abs(a.Item2 - b.Item2) < 0.001f && Mathf.Abs(a.Item3 - b.Item3) < 0.001f;
            }

            public int GetHashCode((float, float, float) value) { return 0; }
        }

        [Fact]
        public void BetterTamesTakesTamesToLevelSix()
        {
            TestGame.World();
            Assert.Contains("BetterTames star limit raised to 5 stars (2 of 2 places patched).", TestGame.StartLog);
            var tame = Host.Spawn<Character>("Chicken");
            tame.SetLevel(5);
            // Two calls from level 5 end at 6, not 7: level 6 is the ceiling.
            Leveling.OnDeath(tame);
            Leveling.OnDeath(tame);
            Assert.Equal(6, tame.GetLevel());

            // 100 makes the star roll certain.
            BetterTames.Plugin.offspringStarChance.Value = 100;
            try
            {
                var newborn = Host.Spawn<Character>("Chicken");
                newborn.SetLevel(5);
                Offspring.AdjustNewbornLevel(newborn);
                Offspring.AdjustNewbornLevel(newborn);
                Assert.Equal(6, newborn.GetLevel());
            }
            finally { BetterTames.Plugin.offspringStarChance.Value = 25; }
        }

        /// <summary>
        /// Sets the egg item's quality and tamed flag, then expects exactly one Character from one
        /// growth update.
        /// </summary>
        static Character Hatch(int quality, bool tamed)
        {
            var egg = Host.Spawn<EggGrow>("ChickenEgg");
            egg.GetComponent<ItemDrop>().m_itemData.m_quality = quality;
            egg.m_tamed = tamed;
            return TestGame.Spawned<Character>(egg.GrowUpdate).Single();
        }

        [Fact]
        public void TamedEggsHatchWithABonusStar()
        {
            TestGame.World();
            Assert.Contains("Tamed egg layers can hatch with a bonus star", TestGame.StartLog);
            BetterTames.Plugin.offspringStarChance.Value = 100;
            try
            {
                // Quality 2 from a tamed layer hatches at 3; the same egg from a wild one stays at
                // 2 and untamed.
                Character tamed = Hatch(2, true);
                Assert.Equal((3, true), (tamed.GetLevel(), tamed.IsTamed()));
                Character wild = Hatch(2, false);
                Assert.Equal((2, false), (wild.GetLevel(), wild.IsTamed()));
                // At the raised limit there is no bonus.
                Assert.Equal(6, Hatch(6, true).GetLevel());
            }
            finally { BetterTames.Plugin.offspringStarChance.Value = 25; }
            // With no chance the tamed egg keeps the quality as its level.
            BetterTames.Plugin.offspringStarChance.Value = 0;
            try { Assert.Equal(2, Hatch(2, true).GetLevel()); }
            finally { BetterTames.Plugin.offspringStarChance.Value = 25; }
        }

        [Fact]
        public void MethodsOfAnotherLayoutAreLeftUnchanged()
        {
            // A level check as an unoptimized build writes it, and one with two limits.
            var unoptimized = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldc_I4_3), new CodeInstruction(OpCodes.Clt), new CodeInstruction(OpCodes.Ret) };
            var twice = new List<CodeInstruction>
            {
                new CodeInstruction(OpCodes.Ldc_I4_3), new CodeInstruction(OpCodes.Blt_S), new CodeInstruction(OpCodes.Ldc_I4_3), new CodeInstruction(OpCodes.Blt),
            };
            foreach (var code in new[] { unoptimized, twice })
            {
                // The transpiler gets clones, so the list the opcodes are compared against stays
                // unchanged.
                Assert.Equal(code.Select(c => c.opcode), BetterTamesCap.Transpiler(code.Select(c => c.Clone())).Select(c => c.opcode));
            }
            // An egg whose hatch level does not come straight from the quality.
            var quality = AccessTools.Field(typeof(ItemDrop.ItemData), "m_quality");
            var egg = new List<CodeInstruction> { new CodeInstruction(OpCodes.Ldfld, quality), new CodeInstruction(OpCodes.Stloc_0) };
            // Two instructions in, two out: nothing is inserted.
            Assert.Equal(2, BetterTamesCap.EggTranspiler(egg).Count());
        }
    }
}
