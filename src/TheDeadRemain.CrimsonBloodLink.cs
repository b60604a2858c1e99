/*
 * Binds lazily, by reflection, to another plugin found in the chainloader under a fixed GUID, and
 * uses it to paint ground blood marks. It first tries a static public API method, then falls back
 * to an instance method on the plugin together with two colour fields read from the plugin type.
 * The first read of Ready runs Bind once. After that, Drop reuses the cached delegates and the
 * config entries borrowed from that plugin's configuration. Any exception in Bind or Drop clears
 * both delegates, so later drops return false, and Status records a readable result.
 */
using System;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain;

internal static class CrimsonBloodLink
{
    private const string Guid = "bradatro.valheim.crimsonblood";
    private const string TrailSection = "6 - Hit Blood, Trails & Bandage";

    /// <summary>
    /// Set before the try block, so a bind that fails or throws is never retried.
    /// </summary>
    private static bool bound;

    private static UnityEngine.Object instance;
    private static SurfaceSplat splat;
    private static SpawnSurfaceBlood api;
    private static ConfigEntry<bool> enabled;
    private static ConfigEntry<bool> trails;
    private static ConfigEntry<float> visualDistance;
    private static ConfigEntry<float> dripDistance;
    private static ConfigEntry<float> dripSize;
    private static ConfigEntry<float> maxSplat;

    internal static string Status = "not checked yet";

    /// <summary>
    /// Default colours for the fallback path; ReadColor may overwrite them with the plugin's own
    /// static values.
    /// </summary>
    private static Color red = new Color(0.34f, 0.02f, 0.025f, 0.88f);
    private static Color black = new Color(0.075f, 0.012f, 0.016f, 0.8f);

    /// <summary>
    /// True only when a delegate and the plugin instance are held and both borrowed toggles are on;
    /// a toggle whose entry was not found counts as on.
    /// </summary>
    internal static bool Ready
    {
        get
        {
            Bind();
            if ((api == null && splat == null) || instance == null)
            {
                return false;
            }

            if (enabled != null && !enabled.Value)
            {
                return false;
            }

            return trails == null || trails.Value;
        }
    }

    /// <summary>
    /// Appends the note only when a delegate bound but Ready is still false, which means one of the
    /// toggles is off or the instance is gone.
    /// </summary>
    internal static string ReadyStatus()
    {
        if (Ready || (api == null && splat == null))
        {
            return Status;
        }

        return Status + ", but its Enabled or EnableBleedingTrails is off";
    }

    /// <summary>
    /// Each of these four values falls back to a default when the entry is missing and otherwise
    /// clamps the user's value, e.g. a visual distance of 200 becomes 150.
    /// </summary>
    internal static float VisualDistance => visualDistance == null
        ? 80f : Mathf.Clamp(visualDistance.Value, 5f, 150f);

    internal static float DripDistance => dripDistance == null
        ? 1.2f : Mathf.Clamp(dripDistance.Value, 0.35f, 4f);

    internal static float DripSize => dripSize == null
        ? 0.55f : Mathf.Clamp(dripSize.Value, 0.15f, 1.25f);

    internal static float MaxSplatSize => maxSplat == null
        ? 0.45f : Mathf.Clamp(maxSplat.Value, 0.1f, 0.8f);

    private static void Bind()
    {
        if (bound)
        {
            return;
        }

        bound = true;
        try
        {
            // The cast makes the comparison use Unity's overloaded equality, so a destroyed plugin
            // object also counts as not loaded.
            if (!Chainloader.PluginInfos.TryGetValue(Guid, out var info) || info == null
                || (UnityEngine.Object)info.Instance == null)
            {
                Status = "not loaded";
                return;
            }

            var plugin = info.Instance;
            var type = plugin.GetType();
            var apiType = type.Assembly.GetType("CrimsonBlood.CrimsonBloodApi", false);
            var apiMethod = apiType == null ? null : AccessTools.Method(
                apiType,
                "SpawnSurfaceBlood",
                new[] { typeof(Vector3), typeof(Vector3), typeof(float),
                        typeof(float), typeof(bool) });
            // The method must be static and return bool to fit SpawnSurfaceBlood; with
            // throwOnBindFailure false, CreateDelegate returns null instead of throwing on a
            // mismatch.
            if (apiMethod != null && apiMethod.IsStatic && apiMethod.ReturnType == typeof(bool))
            {
                api = (SpawnSurfaceBlood)Delegate.CreateDelegate(
                    typeof(SpawnSurfaceBlood), apiMethod, false);
            }

            // Only the fallback needs colours, because the API path receives just the blackBlood
            // flag and chooses colour itself.
            if (api == null)
            {
                var method = AccessTools.Method(
                    type,
                    "CreateSurfaceSplat",
                    new[] { typeof(Vector3), typeof(Vector3), typeof(float),
                            typeof(Color), typeof(Transform) });
                if (method != null && !method.IsStatic && method.ReturnType == typeof(void))
                {
                    splat = (SurfaceSplat)Delegate.CreateDelegate(
                        typeof(SurfaceSplat), plugin, method, false);
                }

                ReadColor(type, "RedBloodColor", ref red);
                ReadColor(type, "BlackBloodColor", ref black);
            }

            // Stored even when no delegate bound; Ready still returns false in that case because
            // both delegates are null.
            instance = plugin;
            var config = plugin.Config;
            // TryGetEntry leaves the out field null when the section/key pair is missing, and the
            // properties above handle that with their defaults.
            config.TryGetEntry("0 - Master", "Enabled", out enabled);
            config.TryGetEntry(TrailSection, "EnableBleedingTrails", out trails);
            config.TryGetEntry("1 - Safety", "VisualDistanceMetres", out visualDistance);
            config.TryGetEntry(TrailSection, "TrailDripDistance", out dripDistance);
            config.TryGetEntry(TrailSection, "TrailDripSizeMultiplier", out dripSize);
            config.TryGetEntry("4 - Look", "MaxImmediateSplatSize", out maxSplat);

            Status = api != null
                ? "bound (CrimsonBloodApi.SpawnSurfaceBlood)"
                : splat != null
                    ? "bound (CreateSurfaceSplat, internal)"
                    : "unbound (no entry point)";
            if (api == null && splat == null)
            {
                Plugin.LogOnce("bind-crimson", "The Dead Remain: Crimson Blood " + info.Metadata.Version
                    + " has no ground-blood entry point this mod knows; dragged carcasses leave no blood trail.");
            }

            Plugin.Verbose("The Dead Remain: Crimson Blood drag trail " + Status + ".");
        }
        catch (Exception exception)
        {
            api = null;
            splat = null;
            Status = "unbound (" + exception.Message + ")";
            Plugin.LogOnce("bind-crimson", "The Dead Remain: could not bind Crimson Blood's ground blood ("
                + exception.Message + "); no drag blood trail.");
        }
    }

    /// <summary>
    /// Overwrites into only when a static Color field of that name exists, otherwise the default
    /// stays.
    /// </summary>
    private static void ReadColor(Type type, string name, ref Color into)
    {
        var field = AccessTools.Field(type, name);
        if (field != null && field.IsStatic && field.FieldType == typeof(Color))
        {
            into = (Color)field.GetValue(null);
        }
    }

    /// <summary>
    /// Returns true when a mark was requested: the API's own result on the API path, or always true
    /// on the fallback path once the call returns.
    /// </summary>
    internal static bool Drop(
        Vector3 point,
        Vector3 normal,
        float size,
        float wetness,
        bool blackBlood)
    {
        if (!Ready)
        {
            return false;
        }

        try
        {
            if (api != null)
            {
                return api(point, normal, size, wetness, blackBlood);
            }

            // The alpha is scaled by a random factor and by wetness, then clamped to 0.3–0.92. For
            // example, red alpha 0.88, random 0.75 and wetness 0.5 (lerp 0.8) give 0.88 × 0.75 ×
            // 0.8 = 0.528.
            var color = blackBlood ? black : red;
            color.a = Mathf.Clamp(
                color.a * UnityEngine.Random.Range(0.62f, 0.9f)
                    * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(wetness)),
                0.3f,
                0.92f);
            // A null parent is passed, so the mark is not attached to any transform.
            splat(point, normal, size, color, null);
            return true;
        }
        catch (Exception exception)
        {
            api = null;
            splat = null;
            Status = "unbound (threw: " + exception.Message + ")";
            Plugin.LogOnce("crimson-drop", "The Dead Remain: Crimson Blood's ground blood threw ("
                + exception.Message + "); no more drag blood trails.");
            return false;
        }
    }

    /// <summary>
    /// Parameter types and order must match the reflected method exactly, or CreateDelegate yields
    /// null.
    /// </summary>
    private delegate bool SpawnSurfaceBlood(
        Vector3 point,
        Vector3 normal,
        float size,
        float wetness,
        bool blackBlood);

    private delegate void SurfaceSplat(
        Vector3 point,
        Vector3 normal,
        float size,
        Color color,
        Transform parent);
}
