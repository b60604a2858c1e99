/*
 * Reads private game fields through Harmony accessors that are built once during static
 * initialization. A missing field logs one warning and leaves a null accessor. Each helper then
 * returns null, leaves the object unchanged, or falls back to GetComponent or
 * Carcass.InteractMask, both when its accessor is null and when the accessor throws. Callers must
 * therefore handle null results.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain;

internal static class Reflect
{
    /// <summary>
    /// Turns a missing or mismatched field into a null accessor plus one logged message, so the
    /// type initializer does not fail.
    /// </summary>
    private static AccessTools.FieldRef<TObject, TField> Make<TObject, TField>(string field)
        where TObject : class
    {
        try
        {
            return AccessTools.FieldRefAccess<TObject, TField>(field);
        }
        catch (Exception exception)
        {
            Plugin.LogOnce(
                "field-" + typeof(TObject).Name + "." + field,
                "The Dead Remain: field " + typeof(TObject).Name + "." + field + " not found ("
                + exception.Message + "); using a fallback.");
            return null;
        }
    }

    private static readonly AccessTools.FieldRef<Character, ZNetView> CharacterNViewRef = Make<Character, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<Ragdoll, Rigidbody[]> RagdollBodiesRef = Make<Ragdoll, Rigidbody[]>("m_bodies");
    private static readonly AccessTools.FieldRef<Ragdoll, ZNetView> RagdollNViewRef = Make<Ragdoll, ZNetView>("m_nview");
    private static readonly AccessTools.FieldRef<ZDOMan, List<ZDO>[]> ObjectsBySectorRef = Make<ZDOMan, List<ZDO>[]>("m_objectsBySector");
    private static readonly AccessTools.FieldRef<Player, int> PlayerInteractMaskRef = Make<Player, int>("m_interactMask");
    private static readonly AccessTools.FieldRef<Player, bool> PlayerCrouchToggledRef = Make<Player, bool>("m_crouchToggled");

    /// <summary>
    /// Accepts only a static field; an instance field of the same name is treated as missing.
    /// </summary>
    private static FieldInfo FindStatic(Type type, string field)
    {
        var info = AccessTools.Field(type, field);
        if (info == null || !info.IsStatic)
        {
            Plugin.LogOnce(
                "field-" + type.Name + "." + field,
                "The Dead Remain: field " + type.Name + "." + field + " not found; wards are not checked.");
            return null;
        }

        return info;
    }

    private static readonly FieldInfo AllWardsField = FindStatic(typeof(PrivateArea), "m_allAreas");

    /// <summary>
    /// Unlike the ragdoll overload, a null value read from the field is returned as-is without
    /// trying GetComponent.
    /// </summary>
    internal static ZNetView NView(Character character)
    {
        if (character == null)
        {
            return null;
        }

        if (CharacterNViewRef != null)
        {
            try
            {
                return CharacterNViewRef(character);
            }
            catch
            {
            }
        }

        return character.GetComponent<ZNetView>();
    }

    internal static ZNetView NView(Ragdoll ragdoll)
    {
        if (ragdoll == null)
        {
            return null;
        }

        // Here the component lookup also runs when the field exists but holds null.
        if (RagdollNViewRef != null)
        {
            try
            {
                var view = RagdollNViewRef(ragdoll);
                if (view != null)
                {
                    return view;
                }
            }
            catch
            {
            }
        }

        return ragdoll.GetComponent<ZNetView>();
    }

    internal static Rigidbody[] Bodies(Ragdoll ragdoll)
    {
        if (ragdoll == null || RagdollBodiesRef == null)
        {
            return null;
        }

        try
        {
            return RagdollBodiesRef(ragdoll);
        }
        catch
        {
            return null;
        }
    }

    internal static int InteractMask(Player player)
    {
        if (player != null && PlayerInteractMaskRef != null)
        {
            try
            {
                return PlayerInteractMaskRef(player);
            }
            catch
            {
            }
        }

        // Used when the player is null or the field cannot be read.
        return Carcass.InteractMask;
    }

    internal static void Uncrouch(Player player)
    {
        if (player == null || PlayerCrouchToggledRef == null)
        {
            return;
        }

        try
        {
            // Writes straight into the player's field through the returned reference.
            PlayerCrouchToggledRef(player) = false;
        }
        catch
        {
        }
    }

    internal static List<ZDO>[] ObjectsBySector()
    {
        if (ZDOMan.instance == null || ObjectsBySectorRef == null)
        {
            return null;
        }

        try
        {
            return ObjectsBySectorRef(ZDOMan.instance);
        }
        catch
        {
            return null;
        }
    }

    internal static List<PrivateArea> AllWards()
    {
        if (AllWardsField == null)
        {
            return null;
        }

        try
        {
            // The 'as' cast yields null if the field holds a different list type.
            return AllWardsField.GetValue(null) as List<PrivateArea>;
        }
        catch
        {
            return null;
        }
    }
}
