// Stand-in for the BetterTames mod: its offspring star chance, and the two places that raise a
// tame's level, each only while the level is below 3.
using BepInEx;
using BepInEx.Configuration;
using BetterTames;

namespace BetterTames
{
    [BepInPlugin("xtav1m.BetterTames", "BetterTames", "0.9.0")]
    public class Plugin : BaseUnityPlugin
    {
        public static ConfigEntry<int> offspringStarChance;

        void Awake()
        {
            offspringStarChance = Config.Bind("Breeding", "OffspringStarChance", 25, "Chance in percent that a newborn gets one more star.");
        }
    }
}

namespace BetterTames.Scripts.Breeding
{
    public static class Offspring
    {
        /// A newborn below level 3 gets one more level at the offspring star chance.
        public static void AdjustNewbornLevel(Character newborn)
        {
            int level = newborn.GetLevel();
            if (level >= 3) return;
            if (UnityEngine.Random.Range(0f, 100f) < Plugin.offspringStarChance.Value) newborn.SetLevel(level + 1);
        }
    }
}

namespace BetterTames.Scripts.Leveling
{
    public static class Leveling
    {
        /// A tame below level 3 that has killed gains a level.
        public static void OnDeath(Character tame)
        {
            int level = tame.GetLevel();
            if (level >= 3) return;
            tame.SetLevel(level + 1);
        }
    }
}
