// Stand-in for the game's item, drop, effect and ragdoll classes (Ragdoll, CharacterDrop, DropTable, ItemDrop,
// EffectList, ...). Not the real game: plain versions written from what the mod calls.
using System;
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

// A dead creature's ragdoll: removes itself (dropping the saved loot) m_ttl seconds after it wakes.
public partial class Ragdoll : MonoBehaviour
{
    public float m_ttl = 8f;
    public bool m_float;
    public GameObject m_lootSpawnJoint;
    public EffectList m_removeEffect = new EffectList();
    private ZNetView m_nview;
    private Rigidbody[] m_bodies;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_bodies = GetComponentsInChildren<Rigidbody>(false);
        Invoke("DestroyNow", m_ttl);
    }

    // A copy owned by another peer is moved by its owner: its bodies are kinematic here.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void Start()
    {
        if (m_nview == null || !m_nview.IsValid() || m_nview.IsOwner() || m_bodies == null) return;
        foreach (var body in m_bodies) if (body != null) body.isKinematic = true;
    }

    // Floating: a body under the liquid surface is given an upward speed toward it (no buoyancy simulation).
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FixedUpdate()
    {
        if (!m_float || m_bodies == null) return;
        foreach (var body in m_bodies)
        {
            if (body == null || body.isKinematic) continue;
            Vector3 p = body.position;
            float level = Floating.GetLiquidLevel(p, 1f, LiquidType.All);
            if (p.y >= level) continue;
            Vector3 v = body.linearVelocity;
            body.linearVelocity = new Vector3(v.x * 0.95f, Mathf.Min((level - p.y) * 2f, 2f), v.z * 0.95f);
        }
    }

    // Sets the bodies moving and saves the creature's drop list in the ZDO, taking over its CharacterDrop's own drop.
    // hue/saturation/value tint the model in the game; the stand-in renders nothing and ignores them.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Setup(Vector3 velocity, float hue, float saturation, float value, CharacterDrop characterDrop, int level, bool option)
    {
        if (m_bodies != null) foreach (var body in m_bodies) if (body != null) body.linearVelocity = velocity;
        if (characterDrop == null || m_nview == null || !m_nview.IsValid()) return;
        ZDO zdo = m_nview.GetZDO();
        List<KeyValuePair<GameObject, int>> drops = characterDrop.GenerateDropList();
        zdo.Set(ZDOVars.s_drops, drops.Count, false);
        for (int i = 0; i < drops.Count; i++)
        {
            zdo.Set(("drop_hash" + i).GetStableHashCode(), Utils.GetPrefabName(drops[i].Key).GetStableHashCode(), false);
            zdo.Set(("drop_amount" + i).GetStableHashCode(), drops[i].Value, false);
        }
        characterDrop.SetDropsEnabled(false);
    }

    public Vector3 GetAverageBodyPosition()
    {
        Vector3 sum = Vector3.zero;
        int n = 0;
        if (m_bodies != null)
            foreach (var body in m_bodies) if (body != null) { sum += body.position; n++; }
        return n > 0 ? sum / n : transform.position;
    }

    // The owner drops the saved loot, plays the remove effect and removes the ragdoll.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private void DestroyNow()
    {
        if (m_nview == null || !m_nview.IsValid() || !m_nview.IsOwner()) return;
        Vector3 pos = GetAverageBodyPosition();
        ZDO zdo = m_nview.GetZDO();
        int count = zdo.GetInt(ZDOVars.s_drops, 0);
        var drops = new List<KeyValuePair<GameObject, int>>();
        for (int i = 0; i < count && ZNetScene.instance != null; i++)
        {
            GameObject prefab = ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0));
            int amount = zdo.GetInt("drop_amount" + i, 0);
            if (prefab != null && amount > 0) drops.Add(new KeyValuePair<GameObject, int>(prefab, amount));
        }
        zdo.Set(ZDOVars.s_drops, 0, false);
        if (drops.Count > 0) CharacterDrop.DropItems(drops, pos + Vector3.up * 0.75f, 0.5f, false);
        m_removeEffect.Create(pos, transform.rotation, null, 1f, -1);
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

// A creature's loot table, rolled when it dies.
public partial class CharacterDrop : MonoBehaviour
{
    [Serializable]
    public partial class Drop
    {
        public GameObject m_prefab;
        public int m_amountMin = 1;
        public int m_amountMax = 1;
        public float m_chance = 1f;
        public bool m_onePerPlayer;
        public bool m_levelMultiplier;
    }

    public List<Drop> m_drops = new List<Drop>();
    public bool m_dropsEnabled = true;

    public void SetDropsEnabled(bool enabled) { m_dropsEnabled = enabled; }

    // Each drop falls with its chance; amount in [min, max], times the creature's level when m_levelMultiplier,
    // or one per player when m_onePerPlayer.
    public List<KeyValuePair<GameObject, int>> GenerateDropList()
    {
        var result = new List<KeyValuePair<GameObject, int>>();
        Character character = GetComponent<Character>();
        int level = character != null ? Mathf.Max(1, character.GetLevel()) : 1;
        foreach (var drop in m_drops)
        {
            if (drop == null || drop.m_prefab == null) continue;
            if (UnityEngine.Random.value > drop.m_chance) continue;
            int amount = UnityEngine.Random.Range(drop.m_amountMin, Mathf.Max(drop.m_amountMin, drop.m_amountMax) + 1);
            if (drop.m_levelMultiplier) amount *= level;
            if (drop.m_onePerPlayer) amount = Mathf.Max(1, Player.GetAllPlayers().Count);
            if (amount > 0) result.Add(new KeyValuePair<GameObject, int>(drop.m_prefab, amount));
        }
        return result;
    }

    // Spawns each drop near centerPos (within dropArea on the ground plane): in stacks up to the item's
    // m_maxStackSize, or one item at a time when allowStackSplitting.
    public static void DropItems(List<KeyValuePair<GameObject, int>> drops, Vector3 centerPos, float dropArea, bool allowStackSplitting)
    {
        foreach (var pair in drops)
        {
            if (pair.Key == null) continue;
            ItemDrop template = pair.Key.GetComponent<ItemDrop>();
            int stack = template != null && !allowStackSplitting ? Mathf.Max(1, template.m_itemData.m_shared.m_maxStackSize) : 1;
            for (int left = pair.Value; left > 0; left -= stack)
            {
                Vector2 c = UnityEngine.Random.insideUnitCircle * dropArea;
                GameObject go = UnityEngine.Object.Instantiate(pair.Key, centerPos + new Vector3(c.x, 0f, c.y),
                    Quaternion.Euler(0f, UnityEngine.Random.Range(0f, 360f), 0f));
                ItemDrop item = go.GetComponent<ItemDrop>();
                if (item != null) item.m_itemData.m_stack = Mathf.Min(left, stack);
                ItemDrop.OnCreateNew(go, false);
            }
        }
    }
}

// A weighted loot table (used by destructibles such as birds).
[Serializable]
public partial class DropTable
{
    [Serializable]
    public partial class DropData
    {
        public GameObject m_item;
        public int m_stackMin = 1;
        public int m_stackMax = 1;
        public float m_weight = 1f;
    }

    public List<DropData> m_drops = new List<DropData>();
    public int m_dropMin = 1;
    public int m_dropMax = 1;
    public float m_dropChance = 1f;
    public bool m_oneOfEach;

    // With m_dropChance, picks m_dropMin..m_dropMax entries by weight (each at most once when m_oneOfEach), each
    // giving a stack of m_stackMin..m_stackMax copies of its item.
    public List<GameObject> GetDropList()
    {
        var result = new List<GameObject>();
        if (m_drops.Count == 0 || UnityEngine.Random.value > m_dropChance) return result;
        var pool = new List<DropData>();
        foreach (var d in m_drops) if (d != null && d.m_item != null && d.m_weight > 0f) pool.Add(d);
        int picks = UnityEngine.Random.Range(m_dropMin, Mathf.Max(m_dropMin, m_dropMax) + 1);
        for (int i = 0; i < picks && pool.Count > 0; i++)
        {
            float total = 0f;
            foreach (var d in pool) total += d.m_weight;
            float roll = UnityEngine.Random.Range(0f, total);
            DropData pick = pool[pool.Count - 1];
            foreach (var d in pool) { if (roll <= d.m_weight) { pick = d; break; } roll -= d.m_weight; }
            int stack = UnityEngine.Random.Range(pick.m_stackMin, Mathf.Max(pick.m_stackMin, pick.m_stackMax) + 1);
            for (int s = 0; s < stack; s++) result.Add(pick.m_item);
            if (m_oneOfEach) pool.Remove(pick);
        }
        return result;
    }
}

// An item lying in the world.
public partial class ItemDrop : MonoBehaviour
{
    [Serializable]
    public partial class ItemData
    {
        [Serializable]
        public partial class SharedData
        {
            public string m_name = "";
            public int m_maxStackSize = 1;
        }

        public int m_stack = 1;
        public SharedData m_shared = new SharedData();
        public GameObject m_dropPrefab;
    }

    public ItemData m_itemData = new ItemData();

    // Stand-in: every awake ItemDrop, for MonsterAI's food search.
    public static readonly List<ItemDrop> s_instances = new List<ItemDrop>();
    private static readonly int s_stackKey = "stack".GetStableHashCode();

    private void Awake()
    {
        s_instances.Add(this);
        if (m_itemData.m_dropPrefab == null) m_itemData.m_dropPrefab = FindPrefab(Utils.GetPrefabName(gameObject));
    }

    private void OnDestroy() { s_instances.Remove(this); }

    private static GameObject FindPrefab(string name)
    {
        GameObject prefab = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(name) : null;
        if (prefab == null && ZNetScene.instance != null) prefab = ZNetScene.instance.GetPrefab(name);
        return prefab;
    }

    // Book-keeping for a newly dropped item: its stack is clamped to the item's limits and saved in its ZDO,
    // with the cheated mark when set.
    public static void OnCreateNew(GameObject go, bool cheated)
    {
        ItemDrop item = go != null ? go.GetComponent<ItemDrop>() : null;
        if (item == null) return;
        ItemData data = item.m_itemData;
        data.m_stack = Mathf.Clamp(data.m_stack, 1, Mathf.Max(1, data.m_shared.m_maxStackSize));
        ZNetView view = go.GetComponent<ZNetView>();
        if (view == null || !view.IsValid()) return;
        view.GetZDO().Set(s_stackKey, data.m_stack, false);
        if (cheated) view.GetZDO().Set(ZDOVars.s_cheated, 1, false);
    }
}

// A list of effect prefabs spawned together (sounds, particles, ragdolls).
[Serializable]
public partial class EffectList
{
    [Serializable]
    public partial class EffectData
    {
        public GameObject m_prefab;
        public bool m_enabled = true;
        public bool m_attach;
        public bool m_inheritParentRotation;
        public bool m_inheritParentScale;
        public bool m_randomRotation;
        public bool m_scale;
    }

    public EffectData[] m_effectPrefabs = new EffectData[0];

    public bool HasEffects()
    {
        if (m_effectPrefabs == null) return false;
        foreach (var e in m_effectPrefabs) if (e != null && e.m_enabled && e.m_prefab != null) return true;
        return false;
    }

    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent = null, float scale = 1f, int variant = -1)
    {
        return Create(basePos, baseRot, baseParent, scale, variant, ZDOID.None);
    }

    // Instantiates each enabled prefab at basePos/baseRot (the stand-in has no effect variants). An m_attach effect
    // is parented to baseParent, or to the object with targetParentId when no parent is given.
    public GameObject[] Create(Vector3 basePos, Quaternion baseRot, Transform baseParent, float scale, int variant, ZDOID targetParentId)
    {
        var created = new List<GameObject>();
        if (m_effectPrefabs == null) return created.ToArray();
        Transform parent = baseParent;
        if (parent == null && !targetParentId.IsNone() && ZNetScene.instance != null)
        {
            GameObject target = ZNetScene.instance.FindInstance(targetParentId);
            if (target != null) parent = target.transform;
        }
        foreach (var e in m_effectPrefabs)
        {
            if (e == null || !e.m_enabled || e.m_prefab == null) continue;
            Quaternion rot = e.m_randomRotation
                ? Quaternion.Euler(UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f), UnityEngine.Random.Range(0f, 360f))
                : baseRot;
            GameObject go = UnityEngine.Object.Instantiate(e.m_prefab, basePos, rot);
            if (e.m_scale) go.transform.localScale = e.m_prefab.transform.localScale * scale;
            if (e.m_attach && parent != null)
            {
                Vector3 localScale = go.transform.localScale;
                go.transform.SetParent(parent, true);
                if (e.m_inheritParentRotation) go.transform.rotation = parent.rotation * rot;
                if (e.m_inheritParentScale) go.transform.localScale = localScale;
            }
            created.Add(go);
        }
        return created.ToArray();
    }
}

public partial class Destructible : MonoBehaviour
{
    public EffectList m_destroyedEffect = new EffectList();
}

public partial class DropOnDestroyed : MonoBehaviour
{
    public DropTable m_dropWhenDestroyed = new DropTable();
    public float m_spawnYOffset = 0.5f;
    public float m_spawnYStep = 0.3f;
}

// A bird prefab's flying/landed models and settings (the mod takes these over; the stand-in flies nothing).
public partial class RandomFlyingBird : MonoBehaviour
{
    public GameObject m_flyingModel;
    public GameObject m_landedModel;
    public bool m_singleModel;
    public float m_flapDuration = 2f;
    public float m_sailDuration = 4f;
    public EffectList m_randomNoise = new EffectList();
}

// A creature's level tint.
public partial class LevelEffects : MonoBehaviour
{
    // Stand-in: the colour change this creature's level gives (zeros = none).
    public float m_hue, m_saturation, m_value;

    public void GetColorChanges(out float hue, out float saturation, out float value)
    {
        hue = m_hue;
        saturation = m_saturation;
        value = m_value;
    }
}

// A sound effect; the stand-in plays nothing.
public partial class ZSFX : MonoBehaviour { }

// The item prefab registry.
public partial class ObjectDB : MonoBehaviour
{
    public static ObjectDB instance;
    public List<GameObject> m_items = new List<GameObject>();

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public GameObject GetItemPrefab(string name)
    {
        foreach (var item in m_items) if (item != null && item.name == name) return item;
        return null;
    }
}

// A ward: an area of m_radius around it, switched on and off through its ZDO.
public partial class PrivateArea : MonoBehaviour
{
    public float m_radius = 32f;
    private static List<PrivateArea> m_allAreas = new List<PrivateArea>();
    private ZNetView m_nview;

    private void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_allAreas.Add(this);
    }

    private void OnDestroy() { m_allAreas.Remove(this); }

    // Stand-in control: switches the ward on or off.
    public void SetEnabled(bool enabled)
    {
        if (m_nview != null && m_nview.IsValid()) m_nview.GetZDO().Set(ZDOVars.s_enabled, enabled);
    }
}

public partial class Ship : MonoBehaviour { }
