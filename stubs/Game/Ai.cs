// Stand-in for the game's creature AI (BaseAI, MonsterAI, Tameable, StaticTarget). Not the real game: plain
// versions that walk straight to their goal, eat food items they like and fight their target.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public partial class BaseAI : MonoBehaviour
{
    public float m_viewRange = 50f;
    public float m_hearRange = 20f;

    // Stand-in state (the game derives these from its own systems; tests and the world set them).
    public bool m_huntPlayer, m_eventCreature, m_sleeping;

    protected Character m_character;
    protected ZNetView m_nview;
    private ZSyncAnimation m_animator;
    private float m_timeSinceHurt = 99999f;
    private bool m_alerted;
    private Vector3 m_randomMoveTarget;
    private float m_randomMoveTimer;

    protected virtual void Awake()
    {
        m_character = GetComponent<Character>();
        m_nview = GetComponent<ZNetView>();
        m_animator = GetComponent<ZSyncAnimation>();
    }

    // Only the owner thinks for the creature, and a dead one not at all.
    protected virtual void Update()
    {
        if (m_nview != null && m_nview.IsValid() && !m_nview.IsOwner()) return;
        if (m_character != null && m_character.IsDead()) return;
        UpdateAI(Time.deltaTime);
    }

    protected virtual void UpdateAI(float dt) { m_timeSinceHurt += dt; }

    protected virtual void OnDamaged(float damage, Character attacker)
    {
        m_timeSinceHurt = 0f;
        SetAlerted(true);
    }

    public bool HuntPlayer() { return m_huntPlayer; }
    public bool IsAlerted() { return m_alerted; }
    public void SetAlerted(bool alert) { m_alerted = alert; }
    public bool IsEventCreature() { return m_eventCreature; }
    public bool IsSleeping() { return m_sleeping; }

    public void StopMoving()
    {
        if (m_character != null) m_character.SetMoveDir(Vector3.zero);
    }

    // Walks (or runs) straight toward point on the ground plane, at the character's speed, standing on the ground.
    // True once within dist (horizontally) of it.
    public bool MoveTo(float dt, Vector3 point, float dist, bool run)
    {
        Vector3 pos = transform.position;
        Vector3 delta = point - pos;
        delta.y = 0f;
        float distance = delta.magnitude;
        if (distance <= dist + 0.001f) { StopMoving(); return true; }
        float speed = m_character != null ? (run ? m_character.m_runSpeed : m_character.m_walkSpeed) : (run ? 7f : 4f);
        Vector3 dir = delta / distance;
        float step = Mathf.Min(speed * dt, distance - dist);
        Vector3 next = pos + dir * step;
        if (ZoneSystem.instance != null) next.y = ZoneSystem.instance.GetGroundHeight(next);
        transform.SetPositionAndRotation(next, Quaternion.LookRotation(dir));
        if (distance - step > dist + 0.001f) return false;
        StopMoving();
        return true;
    }

    // Turns to face point (about the vertical axis only).
    public void LookAt(Vector3 point)
    {
        Vector3 delta = point - transform.position;
        delta.y = 0f;
        if (delta.sqrMagnitude > 1e-6f) transform.rotation = Quaternion.LookRotation(delta.normalized);
    }

    // The stand-in has no obstacles, so every point can be reached.
    public bool HavePath(Vector3 target) { return true; }

    // Wanders between random points within distance of point, picking a new one when reached or every few seconds.
    public void RandomMovementArroundPoint(float dt, Vector3 point, float distance, bool run)
    {
        m_randomMoveTimer -= dt;
        Vector3 off = m_randomMoveTarget - point;
        off.y = 0f;
        if (m_randomMoveTimer <= 0f || off.magnitude > distance)
        {
            Vector2 c = UnityEngine.Random.insideUnitCircle * distance;
            m_randomMoveTarget = point + new Vector3(c.x, 0f, c.y);
            m_randomMoveTimer = UnityEngine.Random.Range(3f, 6f);
        }
        if (MoveTo(dt, m_randomMoveTarget, 0.5f, run)) m_randomMoveTimer = 0f;
    }

    // Different factions are enemies, except a tamed creature and players; two tamed creatures are not.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public static bool IsEnemy(Character a, Character b)
    {
        if (a == null || b == null || a == b) return false;
        bool tamedA = a.IsTamed(), tamedB = b.IsTamed();
        if (tamedA && tamedB) return false;
        if ((tamedA && b.m_faction == Faction.Players) || (tamedB && a.m_faction == Faction.Players)) return false;
        return a.m_faction != b.m_faction;
    }
}

public partial class MonsterAI : BaseAI
{
    public List<ItemDrop> m_consumeItems = new List<ItemDrop>();
    public float m_consumeSearchInterval = 10f;
    public float m_consumeSearchRange = 5f;
    public bool m_fleeIfNotAlerted;

    // Stand-in: a plain attack (fixed damage, every m_attackInterval seconds, within m_attackRange).
    public float m_attackDamage = 10f, m_attackInterval = 1f, m_attackRange = 2f;
    public int m_consumedCount; // stand-in: food items eaten

    private Character m_targetCreature;
    private StaticTarget m_targetStatic;
    private ItemDrop m_consumeTarget;
    private float m_consumeSearchTimer;
    private float m_attackTimer;

    // The game's order: food first; when that keeps the creature busy, nothing else this frame.
    protected override void UpdateAI(float dt)
    {
        base.UpdateAI(dt);
        if (UpdateConsumeItem(m_character as Humanoid, dt)) return;
        m_attackTimer -= dt;
        Character target = m_targetCreature;
        if (target != null && (target.IsDead() || !IsEnemy(m_character, target))) { m_targetCreature = null; target = null; }
        if (target == null) { if (m_targetStatic == null) StopMoving(); return; }
        Vector3 at = target.transform.position;
        if (!MoveTo(dt, at, m_attackRange, IsAlerted())) return;
        LookAt(at);
        if (m_attackTimer > 0f) return;
        m_attackTimer = m_attackInterval;
        Humanoid self = m_character as Humanoid;
        if (self != null && !self.StartAttack(target, false)) return;
        var hit = new HitData();
        hit.m_damage.m_damage = m_attackDamage;
        hit.m_point = at;
        hit.m_dir = (at - transform.position).normalized;
        hit.SetAttacker(m_character);
        target.Damage(hit);
    }

    // Struck: alert, and go for the attacker.
    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void OnDamaged(float damage, Character attacker)
    {
        base.OnDamaged(damage, attacker);
        if (attacker != null && attacker != m_character) SetTarget(attacker);
    }

    public void SetTarget(Character target)
    {
        m_targetCreature = target;
        m_targetStatic = null;
    }

    public Character GetTargetCreature() { return m_targetCreature; }

    // The nearest live food item (same prefab as one in m_consumeItems) within maxRange.
    public ItemDrop FindClosestConsumableItem(float maxRange)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return null;
        var names = new HashSet<string>();
        foreach (var item in m_consumeItems) if (item != null) names.Add(Utils.GetPrefabName(item.gameObject));
        ItemDrop best = null;
        float bestDistance = maxRange;
        foreach (var item in ItemDrop.s_instances)
        {
            if (item == null || !item.gameObject.activeInHierarchy) continue;
            float d = Vector3.Distance(item.transform.position, transform.position);
            if (d > bestDistance || !names.Contains(Utils.GetPrefabName(item.gameObject))) continue;
            best = item;
            bestDistance = d;
        }
        return best;
    }

    // Every m_consumeSearchInterval a hungry creature looks for food; with a food target it walks to it and eats it.
    // True while it is busy with food.
    [MethodImpl(MethodImplOptions.NoInlining)]
    private bool UpdateConsumeItem(Humanoid humanoid, float dt)
    {
        if (m_consumeItems == null || m_consumeItems.Count == 0) return false;
        Tameable tameable = GetComponent<Tameable>();
        m_consumeSearchTimer += dt;
        if (m_consumeSearchTimer > m_consumeSearchInterval)
        {
            m_consumeSearchTimer = 0f;
            if (m_consumeTarget == null && (tameable == null || tameable.IsHungry()))
                m_consumeTarget = FindClosestConsumableItem(m_consumeSearchRange);
        }
        if (m_consumeTarget == null) { m_consumeTarget = null; return false; }
        if (IsAlerted() && m_targetCreature != null) return false;
        Vector3 at = m_consumeTarget.transform.position;
        float reach = m_character != null ? m_character.GetRadius() + 0.5f : 1f;
        if (!MoveTo(dt, at, reach, false)) return true;
        LookAt(at);
        if (humanoid != null && humanoid.m_consumeItemEffects != null) humanoid.m_consumeItemEffects.Create(transform.position, Quaternion.identity);
        ZSyncAnimation animator = GetComponent<ZSyncAnimation>();
        if (animator != null) animator.SetTrigger("consume");
        if (tameable != null) tameable.OnConsumedItem(m_consumeTarget);
        GameObject food = m_consumeTarget.gameObject;
        m_consumeTarget = null;
        m_consumedCount++;
        if (ZNetScene.instance != null && food.GetComponent<ZNetView>() != null) ZNetScene.instance.Destroy(food);
        else UnityEngine.Object.Destroy(food);
        return true;
    }
}

// A tamable creature: hungry unless it has eaten within m_fedDuration seconds.
public partial class Tameable : MonoBehaviour
{
    public float m_fedDuration = 30f;
    private float m_lastFed = float.NegativeInfinity;

    public bool IsHungry() { return Time.time - m_lastFed > m_fedDuration; }

    // Stand-in: called by MonsterAI when the creature eats.
    public void OnConsumedItem(ItemDrop item) { m_lastFed = Time.time; }
}

// Something a creature can attack that is not a creature (a building piece in the game).
public partial class StaticTarget : MonoBehaviour { }
