// Stand-in for the game's characters (Character, Humanoid, Player, HitData, SEMan, ZSyncAnimation...). Not the real game.
using System;
using System.Collections.Generic;
using System.Reflection;
using System.Runtime.CompilerServices;
using UnityEngine;

public enum Faction { Players, AnimalsVeg, ForestMonsters, Undead, Demon, MountainMonsters, SeaMonsters, PlainsMonsters, Boss, MistlandsMonsters, Dverger, PlayerSpawned }

[Flags]
public enum DestructibleType { None = 0, Default = 1, Tree = 2, Character = 4, Everything = 7 }

public partial interface Hoverable { string GetHoverText(); string GetHoverName(); }

public partial interface Interactable { bool Interact(Humanoid user, bool hold, bool alt); bool UseItem(Humanoid user, ItemDrop.ItemData item); }

public partial interface IDestructible { void Damage(HitData hit); DestructibleType GetDestructibleType(); }

public partial interface IDoodadController { }

public partial class Character : MonoBehaviour
{
    private static readonly List<Character> s_characters = new List<Character>();
    private static readonly Dictionary<Type, MethodInfo> s_onDamaged = new Dictionary<Type, MethodInfo>();
    private static int s_healthHash, s_tamedHash;

    public string m_name = "";
    public Faction m_faction = Faction.AnimalsVeg;
    public bool m_boss;
    public Transform m_eye;
    public float m_health = 10f;
    public int m_level = 1;
    public EffectList m_deathEffects = new EffectList();
    public float m_walkSpeed = 4f, m_runSpeed = 7f, m_crouchSpeed = 2f, m_swimSpeed = 2f;
    public float m_swimDepth = 1.4f;

    // Stand-in state flags (the game derives these from its own systems; tests and the world set them).
    public bool m_tamed, m_swimming, m_dodging, m_attached, m_attachedToShip, m_sleeping, m_encumbered;
    public bool m_inCutscene, m_drawingBow, m_inAttack, m_teleporting;

    private ZNetView m_nview;
    private SEMan m_seman;
    private ZSyncAnimation m_zanim;
    private BaseAI m_baseAI;
    private float m_hp;
    private bool m_dead;
    protected bool m_crouching, m_running, m_currentRun;
    protected Vector3 m_moveDir, m_currentVel;
    protected float m_attackEnd = -1000f, m_lastJumpTime = -1000f;
    protected int m_teleportFrame = int.MinValue / 2;
    public int m_jumpCount; // stand-in: jumps performed

    protected virtual void Awake()
    {
        m_nview = GetComponent<ZNetView>();
        m_zanim = GetComponent<ZSyncAnimation>();
        m_baseAI = GetComponent<BaseAI>();
        m_seman = new SEMan(this);
        m_hp = m_health;
        m_dead = false;
        if (!s_characters.Contains(this)) s_characters.Add(this);
    }

    protected virtual void OnDestroy() { s_characters.Remove(this); }

    protected virtual void FixedUpdate()
    {
        // Players walk from their own Update; everyone else walks here.
        if (!IsPlayer() && !IsDead()) UpdateWalking(Time.fixedDeltaTime);
    }

    public static List<Character> GetAllCharacters() => s_characters;

    public static void GetCharactersInRange(Vector3 point, float radius, List<Character> characters)
    {
        foreach (Character c in s_characters)
            if (c != null && Vector3.Distance(c.transform.position, point) < radius) characters.Add(c);
    }

    private static int HealthHash => s_healthHash != 0 ? s_healthHash : (s_healthHash = StringExtensionMethods.GetStableHashCode("health"));
    private static int TamedHash => s_tamedHash != 0 ? s_tamedHash : (s_tamedHash = StringExtensionMethods.GetStableHashCode("tamed"));
    private ZDO Zdo => m_nview != null && m_nview.IsValid() ? m_nview.GetZDO() : null;

    public float GetMaxHealth() => m_health;
    public float GetHealth() { ZDO zdo = Zdo; return zdo != null ? zdo.GetFloat(HealthHash, GetMaxHealth()) : m_hp; }
    public void SetHealth(float health)
    {
        health = Mathf.Clamp(health, 0f, GetMaxHealth());
        ZDO zdo = Zdo;
        if (zdo != null) zdo.Set(HealthHash, health, false);
        m_hp = health;
    }
    public float GetHealthPercentage() => GetMaxHealth() > 0f ? GetHealth() / GetMaxHealth() : 0f;

    public float GetHeight() { CapsuleCollider c = GetComponent<CapsuleCollider>(); return c != null ? c.height : 2f; }
    public float GetRadius() { CapsuleCollider c = GetComponent<CapsuleCollider>(); return c != null ? c.radius : 0.5f; }
    public int GetLevel() => m_level;
    public SEMan GetSEMan() => m_seman ?? (m_seman = new SEMan(this));
    public ZSyncAnimation GetZAnim() => m_zanim != null ? m_zanim : (m_zanim = GetComponent<ZSyncAnimation>());
    public BaseAI GetBaseAI() => m_baseAI != null ? m_baseAI : (m_baseAI = GetComponent<BaseAI>());
    public ZDOID GetZDOID() { ZDO zdo = Zdo; return zdo != null ? zdo.m_uid : ZDOID.None; }

    // Stand-in controls: the direction to walk in (world space, length up to 1) and the run request.
    public void SetMoveDir(Vector3 dir) => m_moveDir = dir;
    public void SetRun(bool run) => m_running = run;

    public virtual bool IsPlayer() => false;
    public bool IsBoss() => m_boss;
    public bool IsDead() => m_dead;
    public virtual bool InAttack() => m_inAttack || Time.time < m_attackEnd;
    public bool InCutscene() => m_inCutscene;
    public bool InDodge() => m_dodging;
    public bool IsAttached() => m_attached;
    public bool IsAttachedToShip() => m_attachedToShip;
    public bool IsEncumbered() => m_encumbered;
    public bool IsSleeping() => m_sleeping;
    public bool IsCrouching() => m_crouching;
    public bool IsDrawingBow() => m_drawingBow;
    public bool IsRunning() => m_currentRun;
    public bool IsTeleporting() => m_teleporting || Time.frameCount - m_teleportFrame <= 1;
    /// <summary>
    /// This stub counts a character as on the ground when it has not jumped in the last half second
    /// and is not swimming. The game decides this from physics ground contact instead.
    /// </summary>
    public bool IsOnGround() => Time.time - m_lastJumpTime > 0.5f && !IsSwimming();
    public bool IsTamed()
    {
        ZDO zdo = Zdo;
        return m_tamed || (zdo != null && zdo.GetInt(TamedHash, 0) != 0);
    }

    // Swimming: the stand-in flag, or water deeper than m_swimDepth over the higher of the body and the ground.
    public bool IsSwimming()
    {
        if (m_swimming) return true;
        if (ZoneSystem.instance == null) return false;
        Vector3 p = transform.position;
        return ZoneSystem.instance.m_waterLevel - Mathf.Max(p.y, ZoneSystem.instance.GetGroundHeight(p)) > m_swimDepth;
    }

    protected virtual bool CheckRun(Vector3 moveDir, float dt) => m_running;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected void UpdateWalking(float dt)
    {
        Vector3 dir = m_moveDir;
        if (dir.sqrMagnitude > 1f) dir = dir.normalized;
        bool run = m_running && CheckRun(dir, dt);
        float speed = IsSwimming() ? m_swimSpeed : IsCrouching() ? m_crouchSpeed : run ? m_runSpeed : m_walkSpeed;
        GetSEMan().ApplyStatusEffectSpeedMods(ref speed, dir);
        m_currentRun = run && dir.sqrMagnitude > 0f;
        m_currentVel = dir * speed;
        if (dir.sqrMagnitude > 0f) transform.position = transform.position + m_currentVel * dt;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Jump(bool force = false)
    {
        if (IsDead() || (!force && (!IsOnGround() || InAttack() || IsEncumbered()))) return;
        m_lastJumpTime = Time.time;
        m_jumpCount++;
        ZSyncAnimation zanim = GetZAnim();
        if (zanim != null) zanim.SetTrigger("jump");
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Damage(HitData hit)
    {
        if (hit == null || IsDead()) return;
        // The total damage comes straight off health, with no resistances, blocking or network
        // call on the way, unlike the game.
        float damage = hit.GetTotalDamage();
        Character attacker = hit.GetAttacker();
        SetHealth(GetHealth() - damage);
        BaseAI ai = GetBaseAI();
        if (ai != null)
        {
            MethodInfo onDamaged = FindOnDamaged(ai.GetType());
            if (onDamaged != null) onDamaged.Invoke(ai, new object[] { damage, attacker });
        }
        if (GetHealth() <= 0f && !IsDead())
        {
            m_dead = true;
            OnDeath();
        }
    }

    private static MethodInfo FindOnDamaged(Type type)
    {
        if (s_onDamaged.TryGetValue(type, out MethodInfo found)) return found;
        Type[] args = { typeof(float), typeof(Character) };
        for (Type t = type; t != null && found == null; t = t.BaseType)
            found = t.GetMethod("OnDamaged", BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.DeclaredOnly, null, args, null);
        return s_onDamaged[type] = found;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected virtual void OnDeath()
    {
        m_dead = true;
        if (m_deathEffects != null)
        {
            GameObject[] created = m_deathEffects.Create(transform.position, transform.rotation, transform, 1f, -1);
            if (created != null)
                foreach (GameObject go in created)
                {
                    Ragdoll ragdoll = go != null ? go.GetComponent<Ragdoll>() : null;
                    if (ragdoll != null) ragdoll.Setup(m_currentVel, 0f, 0f, 0f, GetComponent<CharacterDrop>(), GetLevel(), false);
                }
        }
        if (ZNetScene.instance != null) ZNetScene.instance.Destroy(gameObject);
        else UnityEngine.Object.Destroy(gameObject);
    }
}

public partial class Humanoid : Character
{
    public EffectList m_consumeItemEffects = new EffectList();
    public float m_attackDuration = 0.6f; // stand-in: how long StartAttack keeps InAttack true
    public int m_attackCount; // stand-in: attacks started
    private Inventory m_inventory;
    private VisEquipment m_visEquipment;

    protected override void Awake()
    {
        base.Awake();
        m_inventory = new Inventory();
        m_visEquipment = GetComponent<VisEquipment>();
    }

    public Inventory GetInventory() => m_inventory ?? (m_inventory = new Inventory());
    public VisEquipment GetVisEquipment() => m_visEquipment != null ? m_visEquipment : (m_visEquipment = GetComponent<VisEquipment>());

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool StartAttack(Character target, bool secondaryAttack)
    {
        if (IsDead() || InAttack() || InDodge()) return false;
        m_attackEnd = Time.time + m_attackDuration;
        m_attackCount++;
        ZSyncAnimation zanim = GetZAnim();
        if (zanim != null) zanim.SetTrigger(secondaryAttack ? "attack_secondary" : "attack");
        return true;
    }
}

public partial class Inventory
{
    public bool m_cheatedDamagingItem; // stand-in: what CheatedDamagingItemEquipped answers
    public bool CheatedDamagingItemEquipped() => m_cheatedDamagingItem;
}

public partial class VisEquipment : MonoBehaviour
{
    public Transform m_rightHand;
}

public partial class Player : Humanoid
{
    public static Player m_localPlayer;
    private static readonly List<Player> s_players = new List<Player>();
    private static RaycastHit[] s_hits = new RaycastHit[64];
    private static int s_encumberedHash;

    public float m_maxInteractDistance = 5f;
    private int m_interactMask;
    private bool m_crouchToggled;
    private GameObject m_hovering;
    private Character m_hoveringCreature;
    private float m_lastHoldInteract = -1000f;

    // Stand-in state flags and records.
    public bool m_inBed, m_debugFly, m_ghostMode, m_placeMode;
    public IDoodadController m_doodadController;
    public Ship m_standingOnShip;
    public List<string> m_messages = new List<string>();

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override void Awake()
    {
        base.Awake();
        m_interactMask = LayerMask.GetMask("item", "piece", "piece_nonsolid", "Default", "static_solid", "Default_small",
            "character", "character_net", "terrain", "vehicle");
        m_messages = new List<string>();
        if (!s_players.Contains(this)) s_players.Add(this);
    }

    protected override void OnDestroy()
    {
        base.OnDestroy();
        s_players.Remove(this);
        if (ReferenceEquals(m_localPlayer, this)) m_localPlayer = null;
    }

    public static List<Player> GetAllPlayers() => s_players;
    public override bool IsPlayer() => true;

    protected virtual void Update()
    {
        bool local = ReferenceEquals(this, m_localPlayer);
        bool input = local && TakeInput();
        if (local)
        {
            FindHoverObject(out m_hovering, out m_hoveringCreature);
            if (input && !IsDead())
            {
                bool alt = ZInput.GetButton("AltPlace");
                if (ZInput.GetButtonDown("Use")) { m_lastHoldInteract = Time.time; Interact(m_hovering, false, alt); }
                else if (ZInput.GetButton("Use") && Time.time - m_lastHoldInteract >= 0.2f) { m_lastHoldInteract = Time.time; Interact(m_hovering, true, alt); }
            }
            SetCrouch(m_crouchToggled);
            ZSyncAnimation zanim = GetZAnim();
            if (s_encumberedHash == 0) s_encumberedHash = ZSyncAnimation.GetHash("encumbered");
            if (zanim != null) zanim.SetBool(s_encumberedHash, IsEncumbered());
        }
        if (IsDead()) return;
        if (local && !input) { m_currentVel = Vector3.zero; m_currentRun = false; return; }
        UpdateWalking(Time.deltaTime);
    }

    // Stand-in control: the crouch toggle the player's crouch key flips (applied by Update each frame).
    public void SetCrouchToggle(bool on) => m_crouchToggled = on;

    [MethodImpl(MethodImplOptions.NoInlining)]
    private void FindHoverObject(out GameObject hover, out Character hoverCreature)
    {
        hover = null;
        hoverCreature = null;
        Transform eye = m_eye != null ? m_eye : transform;
        int n = Physics.RaycastNonAlloc(eye.position, eye.forward, s_hits, m_maxInteractDistance, m_interactMask);
        Collider best = null;
        float bestDistance = float.MaxValue;
        for (int i = 0; i < n && i < s_hits.Length; i++)
        {
            Collider col = s_hits[i].collider;
            if (col == null || col.transform.IsChildOf(transform) || s_hits[i].distance >= bestDistance) continue;
            best = col;
            bestDistance = s_hits[i].distance;
        }
        if (best == null) return;
        GameObject go = best.gameObject;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        Hoverable hoverable = go.GetComponentInParent<Hoverable>();
        // The part hit (its body's object), as in the game; callers look up the Interactable in its parents.
        if (interactable != null || hoverable != null) hover = best.attachedRigidbody != null ? best.attachedRigidbody.gameObject : go;
        Character creature = go.GetComponentInParent<Character>();
        if (creature != null) hoverCreature = creature;
    }

    public GameObject GetHoverObject() => m_hovering;

    [MethodImpl(MethodImplOptions.NoInlining)]
    protected override bool CheckRun(Vector3 moveDir, float dt) => m_running && !IsEncumbered();

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCrouch(bool crouch)
    {
        if (m_crouching == crouch) return;
        m_crouching = crouch;
        ZSyncAnimation zanim = GetZAnim();
        if (zanim != null) zanim.SetBool("crouching", crouch);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool TeleportTo(Vector3 pos, Quaternion rot, bool distantTeleport)
    {
        // The move happens at once, whatever distantTeleport says. In the game, a teleport is
        // delayed while the destination area loads.
        if (IsTeleporting()) return false;
        transform.SetPositionAndRotation(pos, rot);
        m_teleportFrame = Time.frameCount;
        return true;
    }

    private bool TakeInput()
    {
        if (Chat.instance != null && Chat.instance.HasFocus()) return false;
        if (global::Console.IsVisible() || Menu.IsVisible() || InventoryGui.IsVisible() || TextInput.IsVisible()
            || StoreGui.IsVisible() || Minimap.IsOpen()) return false;
        if (TextViewer.instance != null && TextViewer.instance.IsVisible()) return false;
        return !GameCamera.InFreeFly() && !PlayerCustomizaton.IsBarberGuiVisible();
    }

    private void Interact(GameObject go, bool hold, bool alt)
    {
        if (go == null || InAttack() || InDodge()) return;
        Interactable interactable = go.GetComponentInParent<Interactable>();
        if (interactable == null) return;
        if (interactable.Interact(this, hold, alt) && !hold)
        {
            ZSyncAnimation zanim = GetZAnim();
            if (zanim != null) zanim.SetTrigger("interact");
        }
    }

    public bool InBed() => m_inBed;
    public bool InDebugFlyMode() => m_debugFly;
    public bool InGhostMode() => m_ghostMode;
    public bool InPlaceMode() => m_placeMode;
    public IDoodadController GetDoodadController() => m_doodadController;

    public Ship GetStandingOnShip()
    {
        if (m_standingOnShip != null) return m_standingOnShip;
        int n = Physics.RaycastNonAlloc(transform.position + Vector3.up * 0.5f, Vector3.down, s_hits, 1.5f, LayerMask.GetMask("vehicle"));
        for (int i = 0; i < n && i < s_hits.Length; i++)
        {
            Collider col = s_hits[i].collider;
            Ship ship = col != null ? col.gameObject.GetComponentInParent<Ship>() : null;
            if (ship != null) return ship;
        }
        return null;
    }

    public void Message(MessageHud.MessageType type, string msg, int amount = 0, Sprite icon = null)
    {
        m_messages.Add(msg);
        if (MessageHud.instance != null) MessageHud.instance.ShowMessage(type, msg, amount, icon);
    }
}

public partial class HitData
{
    public DamageTypes m_damage;
    public Vector3 m_point;
    public Vector3 m_dir;
    public ZDOID m_attacker = ZDOID.None;

    public partial struct DamageTypes
    {
        public float m_damage, m_blunt, m_slash, m_pierce, m_chop, m_pickaxe, m_fire, m_frost, m_lightning, m_poison, m_spirit;

        public void Modify(float multiplier)
        {
            m_damage *= multiplier; m_blunt *= multiplier; m_slash *= multiplier; m_pierce *= multiplier;
            m_chop *= multiplier; m_pickaxe *= multiplier; m_fire *= multiplier; m_frost *= multiplier;
            m_lightning *= multiplier; m_poison *= multiplier; m_spirit *= multiplier;
        }

        // Chop and pickaxe damage only hurt trees and rocks, so they are not part of the total.
        public float GetTotalDamage() => m_damage + m_blunt + m_slash + m_pierce + m_fire + m_frost + m_lightning + m_poison + m_spirit;
    }

    public void SetAttacker(Character attacker) => m_attacker = attacker != null ? attacker.GetZDOID() : ZDOID.None;

    public Character GetAttacker()
    {
        if (m_attacker.IsNone() || ZNetScene.instance == null) return null;
        GameObject go = ZNetScene.instance.FindInstance(m_attacker);
        return go != null ? go.GetComponent<Character>() : null;
    }

    public float GetTotalDamage() => m_damage.GetTotalDamage();
}

public partial class SEMan
{
    private readonly Character m_character;
    public SEMan(Character character) { m_character = character; }

    // No status effects in the stand-in: the speed is left as it is.
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void ApplyStatusEffectSpeedMods(ref float speed, Vector3 dir) { }
}

public partial class ZSyncAnimation : MonoBehaviour
{
    private Dictionary<int, bool> m_bools = new Dictionary<int, bool>();
    private Animator m_animator;
    public List<string> m_triggers = new List<string>(); // stand-in: the last trigger names set (newest last)

    private void Awake()
    {
        m_bools = new Dictionary<int, bool>();
        m_triggers = new List<string>();
        m_animator = GetComponentInChildren<Animator>();
    }

    public static int GetHash(string name) => Animator.StringToHash(name);

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetBool(int hash, bool value)
    {
        (m_bools ??= new Dictionary<int, bool>())[hash] = value;
        // Bools reach only the local Animator here. The game's ZSyncAnimation also writes them to
        // the network object so that other clients see them.
        if (m_animator == null) m_animator = GetComponentInChildren<Animator>();
        if (m_animator != null) m_animator.SetBool(hash, value);
    }

    public void SetBool(string name, bool value) => SetBool(GetHash(name), value);

    public bool GetBool(int hash) => m_bools != null && m_bools.TryGetValue(hash, out bool v) && v;

    /// <summary>
    /// This stub only records trigger names, keeping the newest 32. Unlike the game's
    /// ZSyncAnimation, it sets no Animator trigger and syncs nothing.
    /// </summary>
    public void SetTrigger(string name)
    {
        (m_triggers ??= new List<string>()).Add(name);
        if (m_triggers.Count > 32) m_triggers.RemoveAt(0);
    }
}
