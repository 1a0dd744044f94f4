using BepInEx;
using BepInEx.Logging;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Extensions;
using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using System.Reflection.Emit;
using System.Runtime.CompilerServices;
using Jotunn.Managers;
using Jotunn.Utils;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;
using System.Linq;
namespace AshlandsFeast
{
// --- tame star limit ---
// BetterTames' Offspring.AdjustNewbornLevel and Leveling.OnDeath limit a tame's level to
// 3. A transpiler on those methods raises that limit so tames can reach 5 stars.
// BetterTames is looked up by name; if it is missing, or a method does not look as
// expected, nothing is changed.
internal static class BetterTamesCap
{
    // The highest level a tame may reach (level 6 is 5 stars).
    internal const int CapLevel = 6; // 0..5
    private static int replaced;
    private static int eggReplaced;
    private static System.Reflection.FieldInfo chanceField;
    private static bool chanceLooked;

    internal static void Apply(HarmonyLib.Harmony harmony)
    {
        try
        {
            var offspring = HarmonyLib.AccessTools.TypeByName("BetterTames.Scripts.Breeding.Offspring");
            var leveling = HarmonyLib.AccessTools.TypeByName("BetterTames.Scripts.Leveling.Leveling");
            if (offspring == null || leveling == null)
            {
                AshlandsFeastPlugin.Log.LogInfo("BetterTames is not loaded; tame star limit left as it is.");
                return;
            }
            int done = 0;
            if (PatchOne(harmony, offspring, "AdjustNewbornLevel")) done++;
            if (PatchOne(harmony, leveling, "OnDeath")) done++;
            AshlandsFeastPlugin.Log.LogInfo("BetterTames star limit raised to " + (CapLevel - 1)
                + " stars (" + done + " of 2 places patched).");
            PatchEggs(harmony);
        }
        catch (Exception e)
        {
            AshlandsFeastPlugin.Log.LogWarning("Could not change the BetterTames star limit: " + e.Message);
        }
    }

    private static bool PatchOne(HarmonyLib.Harmony harmony, Type type, string method)
    {
        var target = AccessTools.Method(type, method);
        if (target == null)
        {
            AshlandsFeastPlugin.Log.LogWarning("BetterTames method " + type.Name
                + "." + method + " not found; its star limit is unchanged.");
            return false;
        }
        // The transpiler runs inside harmony.Patch and sets replaced to 1 only when it rewrote the
        // limit, so the flag is cleared first and read right after. It is shared by both targets.
        replaced = 0;
        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(BetterTamesCap),
            nameof(Transpiler)));
        if (replaced != 1)
        {
            AshlandsFeastPlugin.Log.LogWarning("BetterTames " + type.Name + "."
                + method + " does not look like version 0.9.0; its star limit is unchanged.");
            return false;
        }
        return true;
    }

    // --- tamed eggs can hatch with a bonus star ---
    // EggGrow.GrowUpdate's hatch level is passed through HatchLevel, which for tamed eggs
    // may add one star with BetterTames' Offspring Star Chance (25% if it cannot be read).
    private static void PatchEggs(HarmonyLib.Harmony harmony)
    {
        var target = AccessTools.Method(typeof(EggGrow), "GrowUpdate");
        if (target == null)
        {
            AshlandsFeastPlugin.Log.LogWarning("EggGrow.GrowUpdate not found; egg layers get no bonus star.");
            return;
        }
        eggReplaced = 0;
        harmony.Patch(target, transpiler: new HarmonyMethod(typeof(BetterTamesCap), nameof(EggTranspiler)));
        if (eggReplaced != 1)
        {
            AshlandsFeastPlugin.Log.LogWarning("EggGrow.GrowUpdate does not look as expected; egg layers get no bonus star.");
            return;
        }
        AshlandsFeastPlugin.Log.LogInfo("Tamed egg layers can hatch with a bonus star (chance "
            + Chance() + "%, BetterTames' Offspring Star Chance).");
    }

    // Where an ldfld of the int m_quality is followed by a SetLevel call (exactly one such
    // site), the quality is passed through HatchLevel(quality, this) first.
    // Otherwise the method is left as it is.
    internal static IEnumerable<CodeInstruction> EggTranspiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var sites = new List<int>();
        for (int i = 0; i + 1 < list.Count; i++)
        {
            var f = list[i].operand as FieldInfo;
            // Operands are cast before the opcodes are checked; a non-matching operand just gives
            // null and fails the test.
            var next = list[i + 1].operand as MethodInfo;
            if (list[i].opcode == OpCodes.Ldfld && f != null && f.Name == "m_quality" && f.FieldType == typeof(int)
                && list[i + 1].opcode == OpCodes.Callvirt && next != null && next.Name == "SetLevel")
            {
                sites.Add(i);
            }
        }
        if (sites.Count != 1)
        {
            return list;
        }
        // The ldfld has just left quality on the stack. Pushing this and calling
        // HatchLevel(quality, egg) leaves one int, which SetLevel takes as before. Ldarg_0 is the
        // EggGrow only because GrowUpdate is an instance method.
        list.Insert(sites[0] + 1, new CodeInstruction(OpCodes.Ldarg_0));
        list.Insert(sites[0] + 2, new CodeInstruction(OpCodes.Call, typeof(BetterTamesCap).GetMethod("HatchLevel", BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static)));
        eggReplaced = 1;
        return list;
    }

    // A tamed egg below the tame cap may get one bonus star, with BetterTames' own
    // Offspring Star Chance. Returns quality unchanged otherwise.
    internal static int HatchLevel(int quality, EggGrow egg)
    {
        try
        {
            // quality is a level, so 1 is no stars. A creature already at CapLevel gets no bonus,
            // which keeps hatchlings within the raised limit.
            if (egg == null || !egg.m_tamed || quality < 1 || quality >= CapLevel)
            {
                return quality;
            }
            int chance = Chance();
            // The draw is in 0..100, so a chance of 25 succeeds about one time in four, and 100 or
            // more always succeeds.
            if (chance > 0 && UnityEngine.Random.Range(0f, 100f) < chance)
            {
                AshlandsFeastPlugin.Log.LogInfo("An egg hatched with a bonus star: " + (quality - 1)
                    + " -> " + quality + " stars.");
                return quality + 1;
            }
        }
        catch (Exception e)
        {
            AshlandsFeastPlugin.Log.LogWarning("Egg bonus star failed: " + e.Message);
        }
        return quality;
    }

    private static int Chance()
    {
        try
        {
            if (!chanceLooked)
            {
                // The flag is set before the lookup, so a missing plugin or field is looked for
                // only once.
                chanceLooked = true;
                var plugin = AccessTools.TypeByName("BetterTames.Plugin");
                if (plugin != null)
                {
                    chanceField = AccessTools.Field(plugin, "offspringStarChance");
                }
            }
            if (chanceField != null)
            {
                var value = chanceField.GetValue(null);
                if (value != null)
                {
                    // Value is read on every call, so a change to the BetterTames setting applies
                    // without a restart.
                    var prop = value.GetType().GetProperty("Value");
                    if (prop != null)
                    {
                        return System.Convert.ToInt32(prop.GetValue(value, null));
                    }
                }
            }
        }
        catch (Exception)
        {
        }
        return 25; // BetterTames' default
    }

    // The one ldc.i4.3 followed by a blt or blt.s is the limit; it becomes 6.
    // Exactly one must exist.
    internal static IEnumerable<CodeInstruction> Transpiler(IEnumerable<CodeInstruction> instructions)
    {
        var list = new List<CodeInstruction>(instructions);
        var hits = new List<int>();
        for (int i = 0; i + 1 < list.Count; i++)
        {
            var next = list[i + 1].opcode;
            if (list[i].opcode == OpCodes.Ldc_I4_3
                && (next == OpCodes.Blt || next == OpCodes.Blt_S))
            {
                hits.Add(i);
            }
        }
        if (hits.Count != 1)
        {
            return list; // not BetterTames' layout: change nothing
        }
        // Only the opcode is changed in place, so any labels or blocks on this instruction stay
        // attached and branches into it still land.
        list[hits[0]].opcode = OpCodes.Ldc_I4_6;
        replaced = 1;
        return list;
    }
}
// --- Frost Troll tissue ---
// A Frost Troll that dies with stars leaves its level on its dead statue:
//     AF_TrollLevel = the troll's level, stored on the statue's ZDO.
// When the statue breaks, its fragments take over that level, and the GoldOre they drop
// is multiplied by the tissue factor for that level.
internal static class TrollTissue
{
    internal const string LevelKey = "AF_TrollLevel";
    internal static int PendingTroll;   // level of the troll now dying, 0 if unknown
    internal static int PendingStatue;  // level of the statue being broken, 0 if unknown
    internal static MineRock5 CurrentRock;
    private static readonly System.Reflection.FieldInfo DestructibleView = AccessTools.Field(typeof(Destructible), "m_nview");
    private static readonly System.Reflection.FieldInfo RockView = AccessTools.Field(typeof(MineRock5), "m_nview");

    internal static string Name(Component c)
    {
        // An empty name for null makes the name checks fail without throwing.
        return c == null ? "" : Utils.GetPrefabName(c.gameObject);
    }

    internal static ZDO Zdo(object view)
    {
        ZNetView z = view as ZNetView;
        // This returns null for a missing or invalid view; every caller then skips the ZDO.
        return (z != null && z.IsValid()) ? z.GetZDO() : null;
    }

    internal static ZDO StatueZdo(Destructible d) { return DestructibleView == null ? null : Zdo(DestructibleView.GetValue(d)); }
    internal static ZDO RockZdo(MineRock5 r) { return RockView == null ? null : Zdo(RockView.GetValue(r)); }

    // 1 + TissuePerStar x (level - 1); 1 when the setting is off or the troll had no stars.
    internal static float Factor(int level)
    {
        // For example, TissuePerStar 0.5 at level 3 gives 1 + 0.5 x 2 = 2.
        if (AshlandsFeastPlugin.TissuePerStar == null || level <= 1)
        {
            return 1f;
        }
        float per = AshlandsFeastPlugin.TissuePerStar.Value;
        return per <= 0f ? 1f : 1f + per * (level - 1);
    }
}
[HarmonyPatch(typeof(Character), "OnDeath")]
internal static class Character_OnDeath_TrollPatch
{
    [HarmonyPrefix]
    private static void Prefix(Character __instance)
    {
        try
        {
            // This is cleared on every death, so a stale level from an earlier troll cannot mark a
            // later statue.
            TrollTissue.PendingTroll = 0;
            if (TrollTissue.Name(__instance) != "TrollFrost")
            {
                return;
            }
            int level = __instance.GetLevel();
            if (level > 1)
            {
                // Read by the Destructible.Awake postfix. This only works if the dead statue is
                // created while OnDeath is still running; a statue spawned later sees 0.
                TrollTissue.PendingTroll = level;
            }
        }
        catch (System.Exception)
        {
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer()
    {
        // The finalizer runs even if OnDeath throws, so a level never carries over to a statue
        // from another death.
        TrollTissue.PendingTroll = 0;
    }
}
[HarmonyPatch(typeof(Destructible), "Awake")]
internal static class Destructible_Awake_TrollPatch
{
    [HarmonyPostfix]
    private static void Postfix(Destructible __instance)
    {
        try
        {
            if (TrollTissue.PendingTroll <= 1 || TrollTissue.Name(__instance) != "TrollFrost_Dead")
            {
                return;
            }
            ZDO zdo = TrollTissue.StatueZdo(__instance);
            if (zdo == null)
            {
                return;
            }
            zdo.Set(TrollTissue.LevelKey, TrollTissue.PendingTroll);
            AshlandsFeastPlugin.Log.LogInfo("Frost Troll statue marked with troll level " + TrollTissue.PendingTroll
                + " (tissue x" + TrollTissue.Factor(TrollTissue.PendingTroll).ToString("0.##") + ").");
        }
        catch (System.Exception)
        {
        }
    }
}
[HarmonyPatch(typeof(Destructible), "Destroy")]
internal static class Destructible_Destroy_TrollPatch
{
    [HarmonyPrefix]
    private static void Prefix(Destructible __instance)
    {
        try
        {
            // This is cleared on every Destroy, so only fragments of this statue can take a level.
            TrollTissue.PendingStatue = 0;
            if (TrollTissue.Name(__instance) != "TrollFrost_Dead")
            {
                return;
            }
            ZDO zdo = TrollTissue.StatueZdo(__instance);
            if (zdo == null)
            {
                return;
            }
            int level = zdo.GetInt(TrollTissue.LevelKey, 0);
            if (level > 1)
            {
                // Read by MineRock5.Awake while Destroy is still running, so fragments spawned
                // during the break inherit the level.
                TrollTissue.PendingStatue = level;
            }
        }
        catch (System.Exception)
        {
        }
    }

    [HarmonyFinalizer]
    private static void Finalizer()
    {
        TrollTissue.PendingStatue = 0;
    }
}
[HarmonyPatch(typeof(MineRock5), "Awake")]
internal static class MineRock5_Awake_TrollPatch
{
    [HarmonyPostfix]
    private static void Postfix(MineRock5 __instance)
    {
        try
        {
            // StartsWith is used because more than one fragment prefab name begins with
            // TrollFrost_Frac.
            if (TrollTissue.PendingStatue <= 1 || !TrollTissue.Name(__instance).StartsWith("TrollFrost_Frac"))
            {
                return;
            }
            ZDO zdo = TrollTissue.RockZdo(__instance);
            if (zdo != null)
            {
                zdo.Set(TrollTissue.LevelKey, TrollTissue.PendingStatue);
            }
        }
        catch (System.Exception)
        {
        }
    }
}
[HarmonyPatch(typeof(MineRock5), "DamageArea")]
internal static class MineRock5_DamageArea_TrollPatch
{
    [HarmonyPrefix]
    private static void Prefix(MineRock5 __instance)
    {
        // GetDropList has no rock argument; this lets its postfix know which fragment is dropping.
        // It is null outside DamageArea, so other drop tables are left alone.
        TrollTissue.CurrentRock = __instance;
    }

    [HarmonyFinalizer]
    private static void Finalizer()
    {
        TrollTissue.CurrentRock = null;
    }
}
[HarmonyPatch(typeof(DropTable), nameof(DropTable.GetDropList), new System.Type[] { typeof(int) })]
internal static class DropTable_GetDropList_TrollPatch
{
    [HarmonyPostfix]
    private static void Postfix(ref List<GameObject> __result)
    {
        try
        {
            MineRock5 rock = TrollTissue.CurrentRock;
            if (rock == null || __result == null)
            {
                return;
            }
            ZDO zdo = TrollTissue.RockZdo(rock);
            if (zdo == null)
            {
                return;
            }
            int level = zdo.GetInt(TrollTissue.LevelKey, 0);
            float factor = TrollTissue.Factor(level);
            if (factor <= 1f)
            {
                return;
            }
            GameObject tissue = null;
            int count = 0;
            foreach (GameObject item in __result)
            {
                if (item != null && item.name == "GoldOre")
                {
                    tissue = item;
                    count++;
                }
            }
            if (count == 0)
            {
                return;
            }
            // A fractional expected count is kept on average by rounding up at random. For
            // example, 3 GoldOre x 1.5 gives 4.5: 4 drops, plus a fifth half the time.
            float expected = count * factor;
            int goal = (int)Mathf.Floor(expected);
            if (UnityEngine.Random.value < expected - goal)
            {
                goal++;
            }
            for (int i = count; i < goal; i++)
            {
                // More references to the same GoldOre entry are added; items are never removed.
                // Since factor > 1, goal is never below count.
                __result.Add(tissue);
            }
        }
        catch (System.Exception)
        {
        }
    }
}
// --- stats panel: drag to move it ---
// The position is saved when the drag ends.
public class StatsPanelDrag : MonoBehaviour, IBeginDragHandler, IDragHandler, IEndDragHandler
{
    public void OnBeginDrag(PointerEventData e)
    {
        StatsPanel.Dragging = true;
    }

    public void OnDrag(PointerEventData e)
    {
        StatsPanel.DragBy(e.delta);
    }

    public void OnEndDrag(PointerEventData e)
    {
        // Dragging is cleared before saving; the position is written only here, not on each drag
        // step.
        StatsPanel.Dragging = false;
        StatsPanel.SaveDrag();
    }
}
// What the last star-size pass used for one creature, so a later change of its tamed
// state can size it again.
internal class SizeState
{
    public LevelEffects Effects;
    public int Level;
    public bool Tamed;
}
// --- star size -----------------------------------------------------------------------
// After LevelEffects sets up a creature's star visuals, the creature grows by SizePerStar
// for each star. A tame only grows its model; a wild creature grows as a whole.
[HarmonyPatch(typeof(LevelEffects), "SetupLevelVisualization")]
internal static class LevelEffects_SetupLevelVisualization_Patch
{
    private static readonly System.Reflection.FieldInfo SetupsField =
        AccessTools.Field(typeof(LevelEffects), "m_levelSetups");
    private static readonly System.Reflection.FieldInfo CharacterField =
        AccessTools.Field(typeof(LevelEffects), "m_character");

    [HarmonyPostfix]
    private static void Postfix(LevelEffects __instance, int __0)
    {
        try
        {
            int level = __0;
            if (level <= 1 || AshlandsFeastPlugin.SizePerStar == null)
            {
                return; // no stars, or no setting
            }
            if (AshlandsFeastPlugin.SizePerStar.Value <= 0f)
            {
                return;
            }
            var setups = SetupsField != null ? SetupsField.GetValue(__instance) as System.Collections.IList : null;
            // Only levels with no matching entry in m_levelSetups are sized. For example, with 2
            // setups (levels 2 and 3), level 4 gives 3 > 2 and grows, while level 3 keeps its
            // usual look.
            if (setups == null || level - 1 <= setups.Count)
            {
                return;
            }
            Character ch = CharacterField != null ? CharacterField.GetValue(__instance) as Character : null;
            if (ch == null)
            {
                return;
            }
            bool tamed = ch.IsTamed();
            SizeState st;
            if (!StarSize.Tracked.TryGetValue(ch, out st))
            {
                st = new SizeState();
                StarSize.Tracked.Add(ch, st);
            }
            st.Effects = __instance;
            st.Level = level;
            st.Tamed = tamed;
            StarSize.Apply(ch, __instance, level, tamed);
        }
        catch (Exception)
        {
        }
    }
}
// --- a creature whose tamed state changes is sized again -----------------------------
[HarmonyPatch(typeof(Character), "RPC_SetTamed")]
internal static class Character_RPC_SetTamed_Patch
{
    [HarmonyPostfix]
    private static void Postfix(Character __instance, bool __1)
    {
        try
        {
            SizeState st;
            // Only creatures already sized by SetupLevelVisualization are sized again, using the
            // effects and level stored then.
            if (AshlandsFeastPlugin.SizePerStar == null || !StarSize.Tracked.TryGetValue(__instance, out st))
            {
                return;
            }
            // An RPC that does not change the tamed state is ignored, so nothing is resized for
            // it.
            if (st.Tamed == __1)
            {
                return;
            }
            st.Tamed = __1;
            StarSize.Apply(__instance, st.Effects, st.Level, __1);
        }
        catch (Exception)
        {
        }
    }
}
internal static class StarSize
{
    // One entry per Character seen through SetupLevelVisualization, so a later RPC_SetTamed
    // can size the same creature again. Weak-keyed: a dead creature never leaks.
    internal static readonly ConditionalWeakTable<Character, SizeState> Tracked =
        new ConditionalWeakTable<Character, SizeState>();
    private static readonly ConditionalWeakTable<Procreation, object> OriginalRange =
        new ConditionalWeakTable<Procreation, object>();
    private static readonly HashSet<string> Logged = new HashSet<string>();

    /// <summary>
    /// This returns a path relative to root, with "" for root itself. If t is not under root, the
    /// path runs up to the scene root and Find will most likely miss, which gives scale 1.
    /// </summary>
    private static string PathOf(Transform root, Transform t)
    {
        if (t == root)
        {
            return "";
        }
        string p = t.name;
        UnityEngine.Transform up = t.parent;
        while (up != null && up != root)
        {
            p = up.name + "/" + p;
            up = up.parent;
        }
        return p;
    }

    // The same transform's scale on the prefab (1 if it cannot be looked up).
    private static Vector3 BaseScale(GameObject prefab, Transform root, Transform t)
    {
        if (prefab == null)
        {
            return Vector3.one;
        }
        string p = PathOf(root, t);
        // An empty path means the model is the root, so the prefab's own transform is used.
        Transform pt = p.Length == 0 ? prefab.transform : prefab.transform.Find(p);
        return pt != null ? pt.localScale : Vector3.one;
    }

    // The visual model: the LevelEffects' own transform, otherwise the Animator's,
    // whichever is not the creature's root.
    private static Transform ModelOf(Character ch, LevelEffects le)
    {
        Transform root = ch.transform;
        if (le != null && le.transform != root)
        {
            return le.transform;
        }
        Animator anim = ch.GetComponentInChildren<Animator>();
        if (anim != null && anim.transform != root)
        {
            return anim.transform;
        }
        return null;
    }

    // Factor 1 + (level - 1) * SizePerStar. A tame with a model keeps its body at prefab
    // size, grows only the model and keeps its usual partner check range; otherwise the
    // whole body grows and Procreation's partner check range grows with it.
    internal static void Apply(Character ch, LevelEffects le, int level, bool tamed)
    {
        float per = AshlandsFeastPlugin.SizePerStar.Value;
        if (per <= 0f || level <= 1)
        {
            return; // nothing to grow
        }
        float f = 1f + (level - 1) * per;
        var go = ch.gameObject;
        var t = go.transform;
        var prefab = ZNetScene.instance != null
            ? ZNetScene.instance.GetPrefab(Utils.GetPrefabName(go)) : null;
        // The scale comes from the prefab, not the current transform, so calling Apply again for
        // the same creature sets the size anew instead of compounding it.
        Vector3 baseScale = prefab != null ? prefab.transform.localScale : Vector3.one;
        Transform model = ModelOf(ch, le);
        if (tamed && model != null)
        {
            t.localScale = baseScale; // the body, collider and joints stay at full size
            model.localScale = BaseScale(prefab, t, model) * f;
            // A tame's body stays at base size, so its partner check range stays at the original
            // value.
            SetMateRange(go, 1f);
            LogOnce(go, "tamed: model scaled " + f.ToString("0.##") + "x, body and collider left at normal size");
            return;
        }
        t.localScale = baseScale * f; // body, collider and model grow with the star
        if (model != null)
        {
            // This resets the model to its prefab scale, undoing a model-only scale left from when
            // the creature was tamed.
            model.localScale = BaseScale(prefab, t, model);
        }
        SetMateRange(go, f);
    }

    private static void SetMateRange(GameObject go, float factor)
    {
        try
        {
            var proc = go.GetComponent<Procreation>();
            if (proc == null)
            {
                return;
            }
            object orig;
            // The first range seen for each Procreation is kept and always scaled from. For
            // example, 4 x 1.5 gives 6, and a later factor of 1 gives 4 again, never 6 x
            // something.
            if (!OriginalRange.TryGetValue(proc, out orig))
            {
                orig = proc.m_partnerCheckRange;
                OriginalRange.Add(proc, orig);
            }
            proc.m_partnerCheckRange = (float)orig * factor;
        }
        catch (Exception)
        {
        }
    }

    private static void LogOnce(GameObject go, string what)
    {
        // The key is the prefab plus the text before the first ':', so each prefab logs a kind
        // once. what must contain ':', otherwise IndexOf gives -1 and Substring throws.
        string key = Utils.GetPrefabName(go) + " " + what.Substring(0, what.IndexOf(':'));
        if (Logged.Add(key))
        {
            AshlandsFeastPlugin.Log.LogInfo("Star size, " + Utils.GetPrefabName(go) + " (" + what + ").");
        }
    }
}
}
