using System.Collections.Generic;

using UnityEngine;

namespace TheDeadRemain;

// What a bird gives when a player shoots it: the death effect, its drops, the flock scattering, and
// the tally.
internal static class BirdKills
{
    // The item every bird drops at least a few of.
    private const string FeatherPrefab = "Feathers";

    // A kill further than 6 m from a bird gets a puff of its own there.
    private const float OwnPuffDistanceSqr = 36f;

    // Tally behind the debug probe's bird line.
    internal static int KilledHere;
    internal static int KilledElsewhere;

    // One shot, one bird: the effect and drops here, and the carcass's tally, which every flock reads
    // on every client.
    internal static void KillLocal(Flock flock, Bird bird, Transform t, Character attacker)
    {
        var position = t.position;
        var rotation = t.rotation;
        var kind = flock.Kind;

        // Effect and drops are guarded separately, so a failing one still lets the bird vanish and
        // the kill be recorded.
        try
        {
            if (kind.Death != null && kind.Death.HasEffects())
                kind.Death.Create(position, rotation, null, 1f, -1,
                    attacker != null ? attacker.GetZDOID() : ZDOID.None);
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("bird-death-fx", "The Dead Remain: a bird's death effect threw (" + e.Message + ").");
        }

        int dropped = 0;
        try
        {
            dropped = DropLoot(flock, kind, position, attacker);
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("bird-drop", "The Dead Remain: a bird's drop threw (" + e.Message + ").");
        }

        bird.Vanish();
        flock.Alarm(position);
        KilledHere++;

        var carcass = flock.Carcass;
        // A flock that has let go of its carcass finds it again by its own id.
        if (carcass == null || !carcass.IsValid) carcass = Find(flock.Id);

        bool recorded = false;
        if (carcass != null && carcass.IsValid && !carcass.Removing && carcass.Stage < Stages.Bones)
        {
            var zdo = carcass.NView.GetZDO();
            if (!flock.SeenKills.TryGetValue(carcass.Id, out int seen))
                seen = zdo.GetInt(ZdoKeys.BirdKills, 0);
            // The local kill counts as seen here, so when the carcass tally rises by one,
            // ApplyKills finds nothing new and does not take the bird off twice.
            flock.SeenKills[carcass.Id] = seen + 1;

            // Two clients can shoot at once; an ownerless ZDO ignores the write.
            if (!zdo.HasOwner()) carcass.NView.ClaimOwnership();
            // The kill carries its spot and the flock's starting size.
            carcass.NView.InvokeRPC("TDR_BirdKill", position, flock.StartCount);
            recorded = true;
        }

        if (Plugin.LogEvents)
            Plugin.Event("bird killed: " + kind.Name + " over " + flock.SpeciesName + " "
                + flock.Id + " by " + Utils.GetPrefabName(attacker.gameObject)
                + ", " + dropped + " drop(s), " + flock.AliveCount + " left in the flock here"
                + (recorded ? "" : " (not recorded: its carcass is gone or bones)"));
    }

    // The carcass a flock was over, looked up by the flock's own id.
    private static Carcass Find(ZDOID id)
    {
        if (ZNetScene.instance == null || id.IsNone()) return null;
        var zdo = ZDOMan.instance != null ? ZDOMan.instance.GetZDO(id) : null;
        var view = zdo != null ? ZNetScene.instance.FindInstance(zdo) : null;
        return view != null ? view.GetComponent<Carcass>() : null;
    }

    // The kind's drop table, topped up with feathers to the configured minimum, dropped a little
    // scattered above the kill; a kill over deep liquid drops at the carcass instead.
    private static int DropLoot(Flock flock, BirdKind kind, Vector3 position, Character attacker)
    {
        var drops = kind.Drops != null ? kind.Drops.GetDropList() : new List<GameObject>();

        int grants = 0;
        for (int i = 0; i < drops.Count; i++)
            if (drops[i] != null && drops[i].name == FeatherPrefab) grants++;
        // At least one feather always; a kind without a drop table gets at least 3. With a minimum
        // of 2 and one feather from the table, one more is added.
        int required = Mathf.Max(1, TdrConfig.MinFeathersPerBird.Value);
        if (kind.Drops == null) required = Mathf.Max(required, 3);
        if (grants < required)
        {
            var item = ObjectDB.instance != null ? ObjectDB.instance.GetItemPrefab(FeatherPrefab) : null;
            if (item == null && ZNetScene.instance != null) item = ZNetScene.instance.GetPrefab(FeatherPrefab);
            for (int i = grants; i < required && item != null; i++) drops.Add(item);
        }
        if (drops.Count == 0) return 0;

        if (ZoneSystem.instance != null)
        {
            float ground = ZoneSystem.instance.GetGroundHeight(position);
            // A kill point below the terrain is lifted to 0.1 m above it.
            if (position.y < ground) position.y = ground + 0.1f;

            // Liquid more than 0.3 m over the ground sends the drops to 0.3 m above the flock's
            // centre instead.
            if (Floating.GetLiquidLevel(new Vector3(position.x, ground, position.z), 1f, LiquidType.All) > ground + 0.3f)
                position = flock.Center + Vector3.up * 0.3f;
        }

        var player = attacker as Player;
        bool cheated = player != null && player.GetInventory() != null
            && player.GetInventory().CheatedDamagingItemEquipped() && !PlayerProfile.s_bypassCheatChecks;

        int placed = 0;
        for (int i = 0; i < drops.Count; i++)
        {
            if (drops[i] == null) continue;

            var scatter = Random.insideUnitCircle * 0.5f;
            // Each drop goes DropYStep higher than the one before, with up to 0.5 m of sideways
            // scatter.
            var fall = position + Vector3.up * kind.DropYOffset
                       + new Vector3(scatter.x, kind.DropYStep * i, scatter.y);

            ItemDrop.OnCreateNew(Object.Instantiate(drops[i], fall,
                Quaternion.Euler(0f, Random.Range(0, 360), 0f)), cheated);
            placed++;
        }

        return placed;
    }

    // The death puff, made locally from the kind's effect prefabs without their network views;
    // sound effects are left out.
    internal static void LocalPuff(BirdKind kind, Transform t)
    {
        if (kind == null || kind.Death == null
            || kind.Death.m_effectPrefabs == null || t == null) return;

        // Keeps the cloned prefabs' network views from initialising; reset in finally so it is
        // never left on.
        ZNetView.m_forceDisableInit = true;
        try
        {
            foreach (var effect in kind.Death.m_effectPrefabs)
            {
                // Prefabs with a ZSFX are skipped, so the puff makes no sound.
                if (effect == null || !effect.m_enabled || effect.m_prefab == null
                    || effect.m_prefab.GetComponentInChildren<ZSFX>(true) != null) continue;

                Object.Instantiate(effect.m_prefab, t.position, t.rotation);
            }
        }
        catch (System.Exception e)
        {
            Plugin.LogOnce("bird-puff", "The Dead Remain: a bird's local puff threw (" + e.Message + ").");
        }
        finally
        {
            ZNetView.m_forceDisableInit = false;
        }
    }

    // Whether a received kill should leave a puff of its own at this bird.
    internal static bool OwnPuff(Vector3 bird, Vector3 killedAt)
        => (bird - killedAt).sqrMagnitude > OwnPuffDistanceSqr;
}
