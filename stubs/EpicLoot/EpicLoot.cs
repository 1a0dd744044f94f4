// Stand-in for the Epic Loot mod's resistance enchants: each lowers the damage of its type that
// reaches the player, up to its cap.
using System;
using System.Collections.Generic;

namespace EpicLoot.MagicItemEffects
{
    public static class ModifyResistance
    {
        /// The resistance enchants on the local player's gear, by effect name, as fractions.
        public static readonly Dictionary<string, float> Enchants = new Dictionary<string, float>();

        /// Every resistance enchant counts for at most half of the damage.
        public static float GetResistanceCap(string effectName) { return 0.5f; }

        static float Resistance(string effectName)
        {
            return Enchants.TryGetValue(effectName, out float value) ? Math.Min(value, GetResistanceCap(effectName)) : 0f;
        }

        public static void ModifyIncoming(Player player, HitData hit)
        {
            hit.m_damage.m_blunt *= 1f - Resistance("AddBluntResistancePercentage");
            hit.m_damage.m_slash *= 1f - Resistance("AddSlashingResistancePercentage");
            hit.m_damage.m_pierce *= 1f - Resistance("AddPiercingResistancePercentage");
            hit.m_damage.m_fire *= 1f - Resistance("AddFireResistancePercentage");
            hit.m_damage.m_frost *= 1f - Resistance("AddFrostResistancePercentage");
            hit.m_damage.m_lightning *= 1f - Resistance("AddLightningResistancePercentage");
            hit.m_damage.m_poison *= 1f - Resistance("AddPoisonResistancePercentage");
            hit.m_damage.m_spirit *= 1f - Resistance("AddSpiritResistancePercentage");
        }
    }
}
