// Stand-in for the game's creatures and world objects (global namespace): characters with levels,
// star visuals and taming, dead bodies that break into fragments that drop items, eggs that hatch,
// and the network view that keeps an object's values (ZNetView, ZDO, ZNetScene).
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class Character : MonoBehaviour
{
    /// What is left when it dies (a dead body).
    public GameObject m_deadBody;
    int m_level = 1;
    bool m_tamed;

    public int GetLevel() { return m_level; }

    public bool IsTamed() { return m_tamed; }

    /// Sets the level and the star visuals of the creature's model.
    public void SetLevel(int level)
    {
        m_level = level;
        LevelEffects effects = GetComponentInChildren<LevelEffects>();
        if (effects != null) effects.SetupLevelVisualization(level);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPC_SetTamed(long sender, bool tamed)
    {
        m_tamed = tamed;
    }

    /// Spawns the dead body, then removes the creature.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void OnDeath()
    {
        if (m_deadBody != null) Instantiate(m_deadBody);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class LevelEffects : MonoBehaviour
{
    [Serializable]
    public class LevelSetup
    {
        public float m_scale = 1f;
    }

    /// One setup per star level from level 2 up.
    public List<LevelSetup> m_levelSetups = new List<LevelSetup>();
    public Character m_character;

    void Awake()
    {
        m_character = GetComponentInParent<Character>();
    }

    /// A level with a setup of its own scales the model by it.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetupLevelVisualization(int level)
    {
        if (level > 1 && level - 1 <= m_levelSetups.Count) transform.localScale = Vector3.one * m_levelSetups[level - 2].m_scale;
    }
}

public class Procreation : MonoBehaviour
{
    public float m_partnerCheckRange = 4f;
}

public class EggGrow : MonoBehaviour
{
    public bool m_tamed;
    public GameObject m_grownPrefab;
    ItemDrop m_item;

    void Awake()
    {
        m_item = GetComponent<ItemDrop>();
    }

    /// Hatches: the grown creature at the egg's quality as its level, tamed when the egg is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrowUpdate()
    {
        Character character = Instantiate(m_grownPrefab).GetComponent<Character>();
        character.SetLevel(m_item.m_itemData.m_quality);
        if (m_tamed) character.RPC_SetTamed(0L, true);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class Destructible : MonoBehaviour
{
    public GameObject m_spawnWhenDestroyed;
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// Breaks: spawns what it breaks into, then goes.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Destroy()
    {
        if (m_spawnWhenDestroyed != null) Instantiate(m_spawnWhenDestroyed);
        UnityEngine.Object.Destroy(gameObject);
    }
}

public class MineRock5 : MonoBehaviour
{
    public DropTable m_dropItems = new DropTable();
    ZNetView m_nview;

    [MethodImpl(MethodImplOptions.NoInlining)]
    void Awake()
    {
        m_nview = GetComponent<ZNetView>();
    }

    /// A hit that breaks the rock: its drops are spawned.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void DamageArea()
    {
        int amount = (int)UnityEngine.Random.Range(m_dropItems.m_dropMin, m_dropItems.m_dropMax + 1f);
        foreach (GameObject drop in m_dropItems.GetDropList(amount)) Instantiate(drop);
    }
}

[Serializable]
public class DropTable
{
    [Serializable]
    public struct DropData
    {
        public GameObject m_item;
        public float m_weight;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;

    /// That many entries, each picked by weight.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public List<GameObject> GetDropList(int amount)
    {
        var result = new List<GameObject>();
        float total = 0f;
        foreach (DropData drop in m_drops) total += drop.m_weight;
        for (int i = 0; i < amount && total > 0f; i++)
        {
            float pick = UnityEngine.Random.Range(0f, total);
            DropData chosen = m_drops[m_drops.Count - 1];
            foreach (DropData drop in m_drops)
            {
                if (pick < drop.m_weight) { chosen = drop; break; }
                pick -= drop.m_weight;
            }
            result.Add(chosen.m_item);
        }
        return result;
    }
}

public class ZNetView : MonoBehaviour
{
    ZDO m_zdo;

    void Awake()
    {
        m_zdo = new ZDO();
    }

    public bool IsValid() { return m_zdo != null; }

    public ZDO GetZDO() { return m_zdo; }
}

/// An object's values as the network keeps them.
public class ZDO
{
    readonly Dictionary<string, int> ints = new Dictionary<string, int>();

    public void Set(string name, int value) { ints[name] = value; }

    public int GetInt(string name, int defaultValue = 0)
    {
        return ints.TryGetValue(name, out int value) ? value : defaultValue;
    }
}

public class ZNetScene : MonoBehaviour
{
    public static ZNetScene instance;
    public List<GameObject> m_prefabs = new List<GameObject>();

    void Awake()
    {
        instance = this;
    }

    public GameObject GetPrefab(string name) { return m_prefabs.Find(p => p.name == name); }
}

public static class Utils
{
    /// The name of the prefab an object was made from: its name without "(Clone)".
    public static string GetPrefabName(GameObject gameObject)
    {
        int at = gameObject.name.IndexOf("(Clone)", StringComparison.Ordinal);
        return at < 0 ? gameObject.name : gameObject.name.Substring(0, at);
    }
}

public class Localization
{
    public static Localization instance { get; } = new Localization();

    /// Texts are kept as they are.
    public string Localize(string text) { return text; }
}
