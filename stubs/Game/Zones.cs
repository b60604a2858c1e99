// Stand-in for the game's world layer (ZoneSystem, Heightmap, WorldGenerator, EnvMan, Floating, Utils, hashes): plain rules, no terrain. Not the real game.
using System;
using System.Collections.Generic;
using UnityEngine;

/// <summary>Zones of 64 m, ground and water heights, and global keys.</summary>
public partial class ZoneSystem : MonoBehaviour
{
    public static ZoneSystem instance;
    public float m_waterLevel = 30f;
    private readonly HashSet<GlobalKeys> m_globalKeys = new HashSet<GlobalKeys>();

    public partial struct SectorIndex
    {
        public int Sector;
        public SectorIndex(int sector) { Sector = sector; }
    }

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    public float GetGroundHeight(Vector3 p) => WorldGenerator.instance != null ? WorldGenerator.instance.GetHeight(p.x, p.z) : 0f;
    /// <summary>
    /// The height margin is ignored, and the call always returns true with the generated ground
    /// height. The game measures the solid surface under the point and can return false.
    /// </summary>
    public bool GetSolidHeight(Vector3 p, out float height, int heightMargin = 1000)
    {
        height = GetGroundHeight(p);
        return true;
    }
    /// <summary>
    /// Every point counts as loaded in this stub. The game answers from the zones it has actually
    /// loaded.
    /// </summary>
    public bool IsZoneLoaded(Vector3 point) => true;

    public bool GetGlobalKey(GlobalKeys key) => m_globalKeys.Contains(key);

    public static Vector2s GetZone(Vector3 point)
        => new Vector2s(Mathf.FloorToInt((point.x + 32f) / 64f), Mathf.FloorToInt((point.z + 32f) / 64f));
    public static SectorIndex GetSectorIndex(Vector3 point) { Vector2s z = GetZone(point); return SectorToIndex(z.x, z.y); }
    public static SectorIndex SectorToIndex(int x, int y)
        => new SectorIndex(x > -50 && x < 50 && y > -50 && y < 50 ? (y + 50) * 100 + (x + 50) : 0);
}

public partial struct Vector2s : IEquatable<Vector2s>
{
    public static readonly Vector2s zero = new Vector2s(0, 0);
    public short x;
    public short y;
    public Vector2s(int x, int y) { this.x = (short)x; this.y = (short)y; }
    public static bool operator ==(Vector2s a, Vector2s b) => a.x == b.x && a.y == b.y;
    public static bool operator !=(Vector2s a, Vector2s b) => !(a == b);
    public bool Equals(Vector2s other) => this == other;
    public override bool Equals(object obj) => obj is Vector2s other && this == other;
    public override int GetHashCode() => (x << 16) ^ (ushort)y;
    public override string ToString() => x + "," + y;
}

public partial class Heightmap : MonoBehaviour
{
    [Flags]
    public enum Biome
    {
        None = 0, Meadows = 1, Swamp = 2, Mountain = 4, BlackForest = 8, Plains = 16,
        AshLands = 32, DeepNorth = 64, Ocean = 256, Mistlands = 512,
    }

    public static Biome FindBiome(Vector3 point) => WorldGenerator.instance != null ? WorldGenerator.instance.GetBiome(point) : Biome.None;
}

/// <summary>Height and biome of the world, from replaceable functions (default: flat ground at 32, meadows).</summary>
public partial class WorldGenerator
{
    public static WorldGenerator instance = new WorldGenerator();
    /// <summary>Stand-in control: ground height at (x, z).</summary>
    public static Func<float, float, float> HeightFunc = DefaultHeight;
    /// <summary>Stand-in control: biome at a point.</summary>
    public static Func<Vector3, Heightmap.Biome> BiomeFunc = DefaultBiome;

    private static float DefaultHeight(float x, float z) => 32f;
    private static Heightmap.Biome DefaultBiome(Vector3 p) => Heightmap.Biome.Meadows;
    /// <summary>Stand-in control: back to flat meadows.</summary>
    public static void ResetFuncs() { HeightFunc = DefaultHeight; BiomeFunc = DefaultBiome; }

    public float GetHeight(float wx, float wy) => (HeightFunc ?? DefaultHeight)(wx, wy);
    public Heightmap.Biome GetBiome(Vector3 point) => (BiomeFunc ?? DefaultBiome)(point);
}

/// <summary>Day and night from the net time.</summary>
public partial class EnvMan : MonoBehaviour
{
    public static EnvMan instance;
    public long m_dayLengthSec = 1200;

    private void Awake() { instance = this; }
    private void OnDestroy() { if (instance == this) instance = null; }

    private double Seconds => ZNet.instance != null ? ZNet.instance.GetTimeSeconds() : 0d;
    private double DayLength => m_dayLengthSec > 0 ? m_dayLengthSec : 1200d;
    public float GetDayFraction() => (float)(Seconds % DayLength / DayLength);
    public static bool IsDaylight()
    {
        if (instance == null) return true;
        float f = instance.GetDayFraction();
        return f > 0.25f && f < 0.75f;
    }
}

public enum LiquidType { Water, Tar, All }

public partial class Floating : MonoBehaviour
{
    public static float GetLiquidLevel(Vector3 p, float waveFactor = 1f, LiquidType type = LiquidType.Water)
        => ZoneSystem.instance != null && type != LiquidType.Tar ? ZoneSystem.instance.m_waterLevel : -10000f;
}

public partial class Utils
{
    public static float DistanceXZ(Vector3 v0, Vector3 v1)
    {
        float dx = v1.x - v0.x, dz = v1.z - v0.z;
        return (float)Math.Sqrt(dx * dx + dz * dz);
    }

    public static Camera GetMainCamera() => Camera.main;

    public static string GetPrefabName(GameObject gameObject) => gameObject != null ? GetPrefabName(gameObject.name) : "";
    public static string GetPrefabName(string name)
    {
        if (name == null) return "";
        int cut = name.IndexOfAny(new[] { '(', ' ' });
        return (cut >= 0 ? name.Substring(0, cut) : name).Trim();
    }
}

public static partial class StringExtensionMethods
{
    /// <summary>Deterministic 32-bit string hash (FNV-1a over UTF-16 code units).</summary>
    public static int GetStableHashCode(this string str)
    {
        // The game's own GetStableHashCode uses a different algorithm. Hashes made here, including
        // the ZDOVars values below, do not match hashes the game computes or stores.
        if (str == null) return 0;
        uint h = 2166136261u;
        foreach (char c in str) { h ^= c; h *= 16777619u; }
        return (int)h;
    }
}

/// <summary>Hashes of the ZDO value names the game and the stand-in world use.</summary>
public partial class ZDOVars
{
    public static readonly int s_cheated = "cheated".GetStableHashCode();
    public static readonly int s_drops = "drops".GetStableHashCode();
    public static readonly int s_enabled = "enabled".GetStableHashCode();
}

public enum GlobalKeys
{
    None = 0,
    NoMap = 1,
    NoPortals = 2,
    /// <summary>30: monsters do not attack players.</summary>
    MonstersIgnorePlayers = 30,
}
