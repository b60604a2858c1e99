// Stand-in for the optional Crimson Blood plug-in (another author's blood effects), written from its caller
// src/TheDeadRemain.CrimsonBloodLink.cs: its GUID, its static ground-blood call and the config entries read. Not the real plug-in.
using System.Collections.Generic;
using BepInEx;
using UnityEngine;

namespace CrimsonBlood
{
    /// <summary>Loaded only when asked: <c>Chainloader.LoadPlugin(typeof(CrimsonBloodPlugin))</c>.</summary>
    [BepInPlugin(Guid, "Crimson Blood", "1.0.0")]
    public partial class CrimsonBloodPlugin : BaseUnityPlugin
    {
        public const string Guid = "bradatro.valheim.crimsonblood";
        internal static CrimsonBloodPlugin Instance;

        private void Awake()
        {
            Instance = this;
            const string trails = "6 - Hit Blood, Trails & Bandage";
            Config.Bind("0 - Master", "Enabled", true, "Master switch.");
            Config.Bind(trails, "EnableBleedingTrails", true, "Blood trails from wounded bodies.");
            Config.Bind(trails, "TrailDripDistance", 1.2f, "Metres between trail drips.");
            Config.Bind(trails, "TrailDripSizeMultiplier", 0.55f, "Size of a trail drip.");
            Config.Bind("1 - Safety", "VisualDistanceMetres", 80f, "Blood is shown within this distance.");
            Config.Bind("4 - Look", "MaxImmediateSplatSize", 0.45f, "Largest splat made at once.");
        }

        private void OnDestroy() { if (Instance == this) Instance = null; }
    }

    public static partial class CrimsonBloodApi
    {
        public struct Splat
        {
            public Vector3 Point, Normal;
            public float Size, Wetness;
            public bool BlackBlood;
        }

        /// <summary>Every splat made, in order (stand-in record; clear it as needed).</summary>
        public static readonly List<Splat> Splats = new List<Splat>();

        /// <summary>A blood splat on the ground; false when the plug-in is not running or switched off.</summary>
        public static bool SpawnSurfaceBlood(Vector3 point, Vector3 normal, float size, float wetness, bool blackBlood)
        {
            var plugin = CrimsonBloodPlugin.Instance;
            if (plugin == null || !plugin.Config.TryGetEntry("0 - Master", "Enabled", out BepInEx.Configuration.ConfigEntry<bool> on)
                || !on.Value) return false;
            Splats.Add(new Splat { Point = point, Normal = normal, Size = size, Wetness = wetness, BlackBlood = blackBlood });
            return true;
        }
    }
}
