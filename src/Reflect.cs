/*
 * Resolves each private field accessor once, in static initializers, through Harmony's
 * AccessTools, and exposes getters that degrade instead of throwing. A failed lookup leaves the
 * accessor null after logging under a key built from the type and field name. Each getter then
 * calls the accessor inside a try block and falls back to a component lookup, a default mask, or
 * null, so callers must handle null results.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    // Typed accessors for the vanilla internals this mod needs but that have
    // no public accessor. A missing field degrades the single feature that
    // needed it and logs once.
    internal static class Reflect
    {
        /// <summary>
        /// Returns null rather than throwing, so one missing field cannot break the static
        /// initializer of the whole class.
        /// </summary>
        private static AccessTools.FieldRef<TObject, TField> Make<TObject, TField>(string field) where TObject : class
        {
            try
            {
                return AccessTools.FieldRefAccess<TObject, TField>(field);
            }
            catch (Exception exception)
            {
                Plugin.LogOnce("field-" + typeof(TObject).Name + "." + field,
                    "The Dead Remain: field " + typeof(TObject).Name + "." + field +
                    " not found (" + exception.Message + "); using a fallback.");
                return null;
            }
        }

        private static FieldInfo FindStatic(Type type, string field)
        {
            FieldInfo info = AccessTools.Field(type, field);
            // A field that exists but is not static is treated as missing, because AllWards reads
            // it with a null target.
            if (info == null || !info.IsStatic)
            {
                Plugin.LogOnce("field-" + type.Name + "." + field,
                    "The Dead Remain: field " + type.Name + "." + field +
                    " not found; wards are not checked.");
                return null;
            }
            return info;
        }

        private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = Make<Character, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<Ragdoll, Rigidbody[]> RagdollBodiesRef = Make<Ragdoll, Rigidbody[]>("m_bodies");
        private static readonly AccessTools.FieldRef<Ragdoll, ZNetView> RagdollNViewRef = Make<Ragdoll, ZNetView>("m_nview");
        private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySectorRef = Make<ZDOMan, List<ZDO>[]>("m_objectsBySector");
        private static readonly AccessTools.FieldRef<Player, int> PlayerInteractMaskRef = Make<Player, int>("m_interactMask");

        // PrivateArea.m_allAreas: every ward instance, enabled or not. The
        // getter reads the current field value every call, so the list is
        // never cached.
        private static readonly FieldInfo AllWardsField = FindStatic(typeof(PrivateArea), "m_allAreas");

        internal static ZNetView NView(Character character)
        {
            if (character == null) return null;
            // When the accessor works, its result is returned as read, even if it is null. Only a
            // thrown exception or a missing accessor reaches the GetComponent fallback.
            if (CharacterNViewRef != null)
            {
                try { return CharacterNViewRef(character); }
                catch { /* fall through */ }
            }
            return character.GetComponent<ZNetView>();
        }

        internal static ZNetView NView(Ragdoll ragdoll)
        {
            if (ragdoll == null) return null;
            if (RagdollNViewRef != null)
            {
                try
                {
                    ZNetView nview = RagdollNViewRef(ragdoll);
                    // Unlike the Character overload, a null field value also falls back to
                    // GetComponent on the ragdoll.
                    if (nview != null) return nview;
                }
                catch { /* fall through */ }
            }
            return ragdoll.GetComponent<ZNetView>();
        }

        internal static Rigidbody[] Bodies(Ragdoll ragdoll)
        {
            // The body array has no fallback, so a null result means it could not be read.
            if (ragdoll == null || RagdollBodiesRef == null) return null;
            try { return RagdollBodiesRef(ragdoll); }
            catch { return null; }
        }

        internal static int InteractMask(Player player)
        {
            if (player != null && PlayerInteractMaskRef != null)
            {
                try { return PlayerInteractMaskRef(player); }
                catch { /* fall through */ }
            }
            // Any failure yields the mod's own Carcass.InteractMask.
            return Carcass.InteractMask;
        }

        // The live per-sector ZDO lists of ZDOMan.
        internal static List<ZDO>[] ObjectsBySector()
        {
            if (ZDOMan.instance == null || ObjectsBySectorRef == null) return null;
            // This is the array ZDOMan itself holds; ScanStep fetches it again on every step
            // rather than keeping it.
            try { return ObjectsBySectorRef(ZDOMan.instance); }
            catch { return null; }
        }

        // Caller must null-check; the returned list is live, not a copy.
        internal static List<PrivateArea> AllWards()
        {
            if (AllWardsField == null) return null;
            // GetValue with a null target reads the static field, and the as cast turns a value of
            // any other type into null.
            try { return AllWardsField.GetValue(null) as List<PrivateArea>; }
            catch { return null; }
        }
    }
}
