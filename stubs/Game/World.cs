// Stand-in for the game's world start-up (a loaded single-player world) and its plain content prefabs, built in code.
// Not the real game: a flat meadow with a player, a few creatures, birds and items; no art (blank placeholder parts).
using System.Collections.Generic;
using UnityEngine;

/// <summary>Stand-in only: starts and leaves a plain world and drives it (spawn, kill, wait, keys, walk, console).</summary>
public static partial class GameWorld
{
    /// <summary>Ground height of the flat world (WorldGenerator's default).</summary>
    public const float GroundY = 32f;
    /// <summary>The player's eye height and how far its view is pitched down (so the hover ray meets the ground ahead).</summary>
    public const float EyeHeight = 1.7f, EyePitch = 20f;

    public static GameObject Root { get; private set; }
    public static GameObject Ground { get; private set; }
    public static Player LocalPlayer => Player.m_localPlayer;
    public static bool Running => Root != null;

    private static Material s_placeholder;

    // Creature: prefab, m_name, faction, monster (Humanoid+MonsterAI), capsule radius/height, ragdoll body w/h/l, head, health, drops.
    private struct Kind
    {
        public string Name, Token;
        public Faction Faction;
        public bool Monster;
        public float Radius, Height, W, H, L, Head, Health;
        public (string item, int min, int max)[] Drops;
    }

    private static readonly Kind[] Creatures =
    {
        new Kind { Name = "Boar", Token = "$enemy_boar", Faction = Faction.ForestMonsters, Monster = true, Radius = 0.5f, Height = 1f,
            W = 0.6f, H = 0.6f, L = 1.2f, Head = 0.35f, Health = 20f, Drops = new[] { ("RawMeat", 1, 2), ("LeatherScraps", 1, 2) } },
        new Kind { Name = "Wolf", Token = "$enemy_wolf", Faction = Faction.MountainMonsters, Monster = true, Radius = 0.45f, Height = 1.3f,
            W = 0.5f, H = 0.55f, L = 1.4f, Head = 0.35f, Health = 80f, Drops = new[] { ("RawMeat", 1, 2), ("LeatherScraps", 1, 1) } },
        new Kind { Name = "Deer", Token = "$enemy_deer", Faction = Faction.AnimalsVeg, Radius = 0.5f, Height = 1.7f,
            W = 0.5f, H = 0.7f, L = 1.4f, Head = 0.35f, Health = 20f, Drops = new[] { ("RawMeat", 1, 2), ("LeatherScraps", 1, 2) } },
        new Kind { Name = "Hare", Token = "$enemy_hare", Faction = Faction.AnimalsVeg, Radius = 0.2f, Height = 0.45f,
            W = 0.2f, H = 0.2f, L = 0.4f, Head = 0.15f, Health = 5f, Drops = new[] { ("RawMeat", 1, 1) } },
        // Bigger than the default DragMaxSize (5): max(2 × 1.2, 6.6) = 6.6.
        new Kind { Name = "Troll", Token = "$enemy_troll", Faction = Faction.ForestMonsters, Monster = true, Radius = 1.2f, Height = 6.6f,
            W = 2f, H = 1.6f, L = 5f, Head = 1.2f, Health = 600f, Drops = new[] { ("LeatherScraps", 3, 5), ("BoneFragments", 1, 2) } },
    };

    // ---------------------------------------------------------------- start / leave

    /// <summary>Creates the world (managers, prefabs, ground, the local player by day) and runs one frame.</summary>
    public static void Start()
    {
        if (Running) Leave();
        Root = new GameObject("GameWorld");
        Root.SetActive(false); // woken together below, once the prefabs are in place
        Root.AddComponent<EnvMan>().m_dayLengthSec = 1200;
        Root.AddComponent<ZNet>();
        Root.AddComponent<ZoneSystem>().m_waterLevel = 30f;
        ObjectDB db = Root.AddComponent<ObjectDB>();
        ZNetScene scene = Root.AddComponent<ZNetScene>();
        Root.AddComponent<Console>();
        Root.AddComponent<MessageHud>();
        BuildPrefabs(Root.transform, scene.m_prefabs, db.m_items);
        Root.SetActive(true);

        Ground = new GameObject("Terrain") { layer = LayerMask.NameToLayer("terrain") };
        BoxCollider ground = Ground.AddComponent<BoxCollider>();
        ground.size = new Vector3(20000f, 100f, 20000f);
        ground.center = new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero) - 50f, 0f);

        Player.m_localPlayer = MakePlayer(new Vector3(0f, ZoneSystem.instance.GetGroundHeight(Vector3.zero), 0f));
        ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 1.3); // day 1, morning
        Frames.Step();
    }

    /// <summary>Destroys the world (everything networked, the player, the managers) so ZNet.instance is null; runs a frame.</summary>
    public static void Leave()
    {
        foreach (ZNetView view in Object.FindObjectsOfType<ZNetView>())
            if (view != null) Object.Destroy(view.gameObject);
        if (Player.m_localPlayer != null) Object.Destroy(Player.m_localPlayer.gameObject);
        if (Ground != null) Object.Destroy(Ground);
        if (Root != null) Object.Destroy(Root);
        Root = Ground = null;
        Player.m_localPlayer = null;
        Frames.Step();
    }

    // ---------------------------------------------------------------- driving

    /// <summary>A live creature of that prefab, <paramref name="metres"/> ahead of the player on the ground, facing it.</summary>
    public static Character Spawn(string prefab, float metres = 4f)
    {
        GameObject source = ZNetScene.instance != null ? ZNetScene.instance.GetPrefab(prefab) : null;
        if (source == null || source.GetComponent<Character>() == null) throw new System.ArgumentException("No creature prefab '" + prefab + "'.");
        Transform player = Player.m_localPlayer.transform;
        Vector3 ahead = Flat(player.forward);
        Vector3 at = player.position + ahead * metres;
        at.y = ZoneSystem.instance.GetGroundHeight(at);
        return Object.Instantiate(source, at, Quaternion.LookRotation(-ahead)).GetComponent<Character>();
    }

    /// <summary>The nearest live non-player creature takes a lethal hit from the player (so it dies through its OnDeath); runs a frame.
    /// Null when there is none.</summary>
    public static Character KillNearest()
    {
        Character nearest = null;
        float best = float.MaxValue;
        Vector3 from = Player.m_localPlayer != null ? Player.m_localPlayer.transform.position : Vector3.zero;
        foreach (Character c in Character.GetAllCharacters())
        {
            if (c == null || c.IsPlayer() || c.IsDead()) continue;
            float d = Vector3.Distance(c.transform.position, from);
            if (d < best) { best = d; nearest = c; }
        }
        if (nearest == null) return null;
        var hit = new HitData { m_point = nearest.transform.position, m_dir = (nearest.transform.position - from).normalized };
        hit.m_damage.m_blunt = nearest.GetHealth() + 1000f;
        hit.SetAttacker(Player.m_localPlayer);
        nearest.Damage(hit);
        Frames.Step();
        return nearest;
    }

    public static void Wait(float seconds) => Frames.RunSeconds(seconds);

    /// <summary>The key goes down for one frame, which is run.</summary>
    public static void PressKey(KeyCode key)
    {
        Input.Press(key);
        Frames.Step();
    }

    /// <summary>The player walks <paramref name="metres"/> ahead (backwards when negative) through its own movement, frame by frame.
    /// Returns the distance actually covered (less when the player cannot move).</summary>
    public static float Walk(float metres)
    {
        Player player = Player.m_localPlayer;
        if (player == null || metres == 0f) return 0f;
        Vector3 dir = Flat(player.transform.forward) * Mathf.Sign(metres), start = player.transform.position;
        metres = Mathf.Abs(metres);
        float covered = 0f;
        int stuck = 0;
        while (covered < metres - 0.001f && stuck < 50)
        {
            float step = Mathf.Max(0.01f, player.m_walkSpeed * Time.fixedDeltaTime);
            player.SetMoveDir(dir * Mathf.Min(1f, (metres - covered) / step)); // the last step stops on the mark
            Frames.Step();
            float now = Vector3.Dot(player.transform.position - start, dir);
            stuck = now > covered + 1e-4f ? 0 : stuck + 1;
            covered = now;
        }
        player.SetMoveDir(Vector3.zero);
        return covered;
    }

    /// <summary>Runs a line in the game's console as typed there (in the next frame, which is run); returns the lines it added.</summary>
    public static List<string> RunConsole(string line)
    {
        Console console = Console.instance;
        if (console == null) return new List<string> { "(no console: no world)" };
        int before = console.m_chatBuffer.Count;
        console.m_typed.Enqueue(line);
        Frames.Step();
        return console.m_chatBuffer.GetRange(before, console.m_chatBuffer.Count - before);
    }

    private static Vector3 Flat(Vector3 v)
    {
        v.y = 0f;
        return v.sqrMagnitude > 1e-6f ? v.normalized : Vector3.forward;
    }

    // ---------------------------------------------------------------- the player

    private static Player MakePlayer(Vector3 at)
    {
        var go = new GameObject("Player") { layer = LayerMask.NameToLayer("character") };
        go.SetActive(false); // woken once built, as a spawned prefab would be
        go.transform.SetPositionAndRotation(at, Quaternion.identity);
        go.AddComponent<ZNetView>();
        go.AddComponent<ZSyncAnimation>();
        VisEquipment vis = go.AddComponent<VisEquipment>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.4f;
        capsule.height = 1.85f;
        capsule.center = new Vector3(0f, 0.925f, 0f);
        Player player = go.AddComponent<Player>();
        player.m_name = "Player";
        player.m_faction = Faction.Players;
        player.m_health = 25f;

        GameObject visual = Child(go, "Visual", Vector3.zero);
        Animator animator = visual.AddComponent<Animator>();
        GameObject shoulder = Child(visual, "RightShoulder", new Vector3(0.22f, 1.45f, 0f));
        vis.m_rightHand = Child(shoulder, "RightHand", new Vector3(0.05f, -0.55f, 0.1f)).transform;
        animator.SetBoneTransform(HumanBodyBones.RightUpperArm, shoulder.transform);

        GameObject eye = Child(go, "Eye", new Vector3(0f, EyeHeight, 0f));
        eye.transform.localRotation = Quaternion.Euler(EyePitch, 0f, 0f);
        eye.tag = "MainCamera";
        eye.AddComponent<Camera>();
        eye.AddComponent<GameCamera>();
        player.m_eye = eye.transform;
        go.SetActive(true);
        return player;
    }

    // ---------------------------------------------------------------- content prefabs

    /// <summary>Every content prefab, built under an inactive holder (so they get no messages), listed in ZNetScene and
    /// (items) ObjectDB.</summary>
    private static void BuildPrefabs(Transform parent, List<GameObject> prefabs, List<GameObject> items)
    {
        var holder = new GameObject("Prefabs");
        holder.SetActive(false);
        holder.transform.SetParent(parent, false);
        Transform h = holder.transform;
        s_placeholder = new Material(Shader.Find("Placeholder")) { name = "placeholder" };

        var byName = new Dictionary<string, GameObject>();
        foreach (var (name, token, stack) in new[] { ("Feathers", "$item_feathers", 50), ("BoneFragments", "$item_bonefragments", 50),
                     ("RawMeat", "$item_boar_meat", 20), ("LeatherScraps", "$item_leatherscraps", 50) })
        {
            GameObject item = Item(h, name, token, stack);
            byName[name] = item;
            items.Add(item);
            prefabs.Add(item);
        }
        foreach (Kind kind in Creatures)
        {
            GameObject ragdoll = RagdollPrefab(h, kind);
            prefabs.Add(ragdoll);
            prefabs.Add(CreaturePrefab(h, kind, ragdoll, byName));
        }
        prefabs.Add(Bird(h, "Crow", 0.3f, byName["Feathers"]));
        prefabs.Add(Bird(h, "Seagal", 0.35f, byName["Feathers"]));
        prefabs.Add(Bird(h, "AshCrow", 0.3f, byName["Feathers"]));
    }

    private static GameObject Item(Transform holder, string name, string token, int maxStack)
    {
        GameObject go = Prefab(holder, name);
        go.layer = LayerMask.NameToLayer("item");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<Rigidbody>();
        go.AddComponent<BoxCollider>().size = new Vector3(0.3f, 0.15f, 0.3f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        drop.m_itemData.m_shared.m_name = token;
        drop.m_itemData.m_shared.m_maxStackSize = maxStack;
        Part(go, new Vector3(0.3f, 0.15f, 0.3f));
        return go;
    }

    private static GameObject CreaturePrefab(Transform holder, Kind kind, GameObject ragdoll, Dictionary<string, GameObject> items)
    {
        GameObject go = Prefab(holder, kind.Name);
        go.layer = LayerMask.NameToLayer("character");
        go.AddComponent<ZNetView>().m_persistent = true;
        go.AddComponent<ZSyncAnimation>();
        CapsuleCollider capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = kind.Radius;
        capsule.height = kind.Height;
        capsule.center = new Vector3(0f, kind.Height * 0.5f, 0f);
        Character character = kind.Monster ? go.AddComponent<Humanoid>() : go.AddComponent<Character>();
        if (kind.Monster) go.AddComponent<MonsterAI>(); else go.AddComponent<BaseAI>();
        character.m_name = kind.Token;
        character.m_faction = kind.Faction;
        character.m_health = kind.Health;
        character.m_eye = Child(go, "Eye", new Vector3(0f, kind.Height * 0.85f, kind.Radius)).transform;
        if (kind.Monster) // a monster's animator has the "consume" trigger its AI plays when it eats
        {
            Animator animator = Child(go, "Visual", Vector3.zero).AddComponent<Animator>();
            animator.runtimeAnimatorController = new RuntimeAnimatorController { name = kind.Name.ToLowerInvariant() };
            animator.parameters = new[] { new AnimatorControllerParameter { name = "consume", type = AnimatorControllerParameterType.Trigger } };
        }
        character.m_deathEffects = new EffectList
        {
            m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = ragdoll, m_enabled = true } }
        };
        CharacterDrop drop = go.AddComponent<CharacterDrop>();
        foreach (var (item, min, max) in kind.Drops)
            drop.m_drops.Add(new CharacterDrop.Drop { m_prefab = items[item], m_amountMin = min, m_amountMax = max, m_chance = 1f });
        return go;
    }

    /// <summary>"Name_ragdoll": Ragdoll + ZNetView (persistent) and a chain of three jointed bodies (hips, chest, head) lying
    /// along the creature's forward axis, each with a box collider and a blank mesh.</summary>
    private static GameObject RagdollPrefab(Transform holder, Kind k)
    {
        GameObject go = Prefab(holder, k.Name + "_ragdoll");
        go.AddComponent<ZNetView>().m_persistent = true;
        Ragdoll ragdoll = go.AddComponent<Ragdoll>();
        LODGroup lod = go.AddComponent<LODGroup>();
        lod.size = Mathf.Max(k.L, k.Height);
        int layer = LayerMask.NameToLayer("character_noenv");
        Vector3 half = new Vector3(k.W, k.H, k.L * 0.5f);
        GameObject hips = Body(go, "Hips", new Vector3(0f, k.H * 0.5f, -k.L * 0.25f), half, layer, null, Vector3.zero, Vector3.zero);
        GameObject chest = Body(hips, "Chest", new Vector3(0f, 0f, k.L * 0.5f), half, layer, hips,
            new Vector3(0f, 0f, -k.L * 0.25f), new Vector3(0f, 0f, k.L * 0.25f));
        Body(chest, "Head", new Vector3(0f, k.H * 0.2f, (k.L + k.Head) * 0.5f), Vector3.one * k.Head, layer, chest,
            new Vector3(0f, 0f, -k.Head * 0.5f), new Vector3(0f, k.H * 0.2f, k.L * 0.25f));
        ragdoll.m_lootSpawnJoint = hips;
        return go;
    }

    private static GameObject Body(GameObject parent, string name, Vector3 local, Vector3 size, int layer, GameObject joinTo,
        Vector3 anchor, Vector3 connectedAnchor)
    {
        GameObject go = Child(parent, name, local);
        go.layer = layer;
        Rigidbody body = go.AddComponent<Rigidbody>();
        body.mass = Mathf.Max(1f, size.x * size.y * size.z * 600f);
        go.AddComponent<BoxCollider>().size = size;
        if (joinTo != null)
        {
            CharacterJoint joint = go.AddComponent<CharacterJoint>();
            joint.connectedBody = joinTo.GetComponent<Rigidbody>();
            joint.autoConfigureConnectedAnchor = false;
            joint.anchor = anchor;
            joint.connectedAnchor = connectedAnchor;
        }
        Part(go, size);
        return go;
    }

    /// <summary>A bird: RandomFlyingBird with flying and landed models (blank mesh, animator with a "flapping" switch), a hit
    /// sphere, a caw, a death effect and a feather drop.</summary>
    private static GameObject Bird(Transform holder, string name, float radius, GameObject feathers)
    {
        GameObject go = Prefab(holder, name);
        go.AddComponent<ZNetView>();
        go.AddComponent<SphereCollider>().radius = radius;
        RandomFlyingBird flyer = go.AddComponent<RandomFlyingBird>();
        flyer.m_flyingModel = BirdModel(go, "flying", radius);
        flyer.m_landedModel = BirdModel(go, "landed", radius);
        flyer.m_landedModel.SetActive(false);
        flyer.m_randomNoise = Effect(holder, "sfx_" + name.ToLowerInvariant() + "_caw");
        go.AddComponent<Destructible>().m_destroyedEffect = Effect(holder, "vfx_" + name.ToLowerInvariant() + "_death");
        DropOnDestroyed drops = go.AddComponent<DropOnDestroyed>();
        drops.m_dropWhenDestroyed = new DropTable { m_dropMin = 1, m_dropMax = 1, m_dropChance = 1f };
        drops.m_dropWhenDestroyed.m_drops.Add(new DropTable.DropData { m_item = feathers, m_stackMin = 1, m_stackMax = 2, m_weight = 1f });
        return go;
    }

    private static GameObject BirdModel(GameObject bird, string name, float radius)
    {
        GameObject model = Child(bird, name, new Vector3(0f, radius * 0.5f, 0f));
        Part(model, new Vector3(radius * 2f, radius, radius * 2.5f));
        Animator animator = model.AddComponent<Animator>();
        animator.runtimeAnimatorController = new RuntimeAnimatorController { name = "bird" };
        animator.parameters = new[] { new AnimatorControllerParameter { name = "flapping", type = AnimatorControllerParameterType.Bool } };
        return model;
    }

    /// <summary>A one-prefab effect (a sound: the stand-in plays nothing).</summary>
    private static EffectList Effect(Transform holder, string name)
    {
        GameObject fx = Prefab(holder, name);
        fx.AddComponent<ZSFX>();
        return new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } } };
    }

    private static GameObject Prefab(Transform holder, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        return go;
    }

    private static GameObject Child(GameObject parent, string name, Vector3 local)
    {
        var go = new GameObject(name);
        go.transform.SetParent(parent.transform, false);
        go.transform.localPosition = local;
        return go;
    }

    /// <summary>A blank visible part: a mesh of that box size and a renderer with the placeholder material.</summary>
    private static void Part(GameObject go, Vector3 size)
    {
        var bounds = new Bounds(Vector3.zero, size);
        go.AddComponent<MeshFilter>().sharedMesh = new Mesh { name = go.name + "_mesh", bounds = bounds };
        MeshRenderer renderer = go.AddComponent<MeshRenderer>();
        renderer.sharedMaterial = s_placeholder;
        renderer.localBounds = bounds;
    }
}
