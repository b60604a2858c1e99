/*
 * Network and player entry points for a carcass. The RPC handlers act only on the owner and cover
 * butchering, removal, contest time and bird kills. The Hoverable and Interactable members supply
 * hover text and handle use. Interact either asks DragSession for a drag or sends the butcher RPC,
 * which the owner runs at once or defers until the carcass has settled. Each handler rechecks
 * ownership and Removing itself, because RPCs can arrive after ownership has moved or removal has
 * begun.
 */
using System;
using BepInEx.Configuration;
using UnityEngine;

namespace TheDeadRemain
{
    internal sealed partial class Carcass
    {
        /// <summary>
        /// Owner-side butcher. It refuses while the carcass moves. While unsettled it sets
        /// butcherPending, so Settle butchers once the carcass lies still, and it forces Settle at
        /// once if ReadyToButcher already holds.
        /// </summary>
        private void RPC_Butcher(long sender)
        {
            try
            {
                if (!IsOwner || Removing)
                {
                    return;
                }
                if (Moving)
                {
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("butcher " + Species + " " + Id + " refused while it moves");
                    }
                    return;
                }
                if (!Settled)
                {
                    butcherPending = true;
                    if (ReadyToButcher())
                    {
                        Settle();
                    }
                    else if (Plugin.LogEvents)
                    {
                        Plugin.Event("butcher " + Species + " " + Id + " waits until it lies still");
                    }
                    return;
                }
                // Reached only when the carcass is settled, still and owned here.
                CarcassLoot.Butcher(this);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("rpc-butcher", "The Dead Remain: butchering threw (" + ex.Message + ").");
            }
        }

        private void RPC_Gone(long sender, string reason, bool dropLoot)
        {
            try
            {
                if (!IsOwner || Removing)
                {
                    return;
                }
                // A removal whose reason starts with "cap" is refused while the carcass is
                // dragged, judged from the local Dragging flag or from the ZDO's drag field. Any
                // other reason goes straight to Gone.
                if (reason != null && reason.StartsWith("cap", StringComparison.Ordinal) && (Dragging || DragActive(NView.GetZDO())))
                {
                    if (Plugin.LogEvents)
                    {
                        Plugin.Event("cap " + Species + " " + Id + " (" + reason + ") refused: being dragged");
                    }
                    return;
                }
                Gone(reason, dropLoot);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("rpc-gone", "The Dead Remain: removing a carcass on request threw (" + ex.Message + ").");
            }
        }

        private void RPC_Contest(long sender)
        {
            if (!IsOwner || Removing)
            {
                return;
            }
            // Stored as a float day; LastContestDay reads it back with -1000 as the default.
            NView.GetZDO().Set(ZdoKeys.LastContest, (float)GameTime.NowDay);
            if (Plugin.LogEvents)
            {
                Plugin.Event("contest " + Species + " " + Id);
            }
        }

        /// <summary>
        /// The owner increments the stored kill count, capped at MaxBirdKills, so 13 stays 13. It
        /// records the latest kill position and raises the stored flock size only when the reported
        /// size is larger, also capped.
        /// </summary>
        private void RPC_BirdKill(long sender, Vector3 at, int flockSize)
        {
            try
            {
                if (!IsOwner || Removing)
                {
                    return;
                }
                ZDO zdo = NView.GetZDO();
                int kills = Mathf.Min(zdo.GetInt(ZdoKeys.BirdKills, 0) + 1, MaxBirdKills);
                zdo.Set(ZdoKeys.BirdKills, kills, false);
                zdo.Set(ZdoKeys.BirdKillAt, at);
                if (flockSize > zdo.GetInt(ZdoKeys.BirdFlockSize, 0))
                {
                    zdo.Set(ZdoKeys.BirdFlockSize, Mathf.Min(flockSize, MaxBirdKills), false);
                }
                if (Plugin.LogEvents)
                {
                    Plugin.Event("bird kill " + kills + " recorded on " + Species + " " + Id + " (from " + sender + ")");
                }
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("rpc-birdkill", "The Dead Remain: recording a bird kill threw (" + ex.Message + ").");
            }
        }

        /// <summary>
        /// Builds the hover line: display name and stage name, and nothing more at stage 2 or later
        /// or while another peer drags the carcass. In Harvest mode a looted carcass shows "picked
        /// clean". The butcher hint appears only when it is unlooted, still and has drops; the
        /// pick-up hint appears only when CanBeDragged. Any throw yields an empty string so
        /// hovering never fails.
        /// </summary>
        public string GetHoverText()
        {
            try
            {
                if (!IsValid || Removing)
                {
                    return "";
                }
                ZDO zdo = NView.GetZDO();
                string name = GetHoverName();
                string head = name + " (" + Stages.Name(Stage) + ")";
                if (Stage >= 2)
                {
                    return head;
                }
                if (DraggedByOther)
                {
                    return head + " (being dragged)";
                }
                bool harvest = TdrConfig.Loot.Value == LootMode.Harvest;
                bool looted = zdo.GetInt(ZdoKeys.Looted, 0) != 0;
                // The stage name is dropped once the carcass is looted.
                string result = harvest && looted ? name + " (picked clean)" : head;
                if (harvest && !looted && !Moving && CarcassLoot.DropCount(zdo) > 0)
                {
                    result += "\n[<color=yellow><b>$KEY_Use</b></color>" + KeyHint(TdrConfig.ButcherKey) + "] Butcher";
                }
                if (CanBeDragged)
                {
                    result += "\n[<color=yellow><b>$KEY_AltPlace + $KEY_Use</b></color>" + KeyHint(TdrConfig.PickUpKey) + "] Pick up";
                }
                // The game's localisation expands the $KEY_ tokens into the player's bound keys.
                return Localize(result);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("hover", "The Dead Remain: hover text threw (" + ex.Message + ").");
                return "";
            }
        }

        public string GetHoverName()
        {
            return CarcassFactory.DisplayName(Species) + " carcass";
        }

        public float GetHoverOffset()
        {
            return 0f;
        }

        /// <summary>
        /// Appends the configured extra shortcut after a slash. An absent entry, or one whose main
        /// key is None, adds nothing.
        /// </summary>
        private static string KeyHint(ConfigEntry<KeyboardShortcut> entry)
        {
            if (entry == null || entry.Value.MainKey == KeyCode.None)
            {
                return "";
            }
            return "/<color=yellow><b>" + entry.Value.ToString() + "</b></color>";
        }

        /// <summary>
        /// Ignores hold-repeat. An alt press or a key request asks for a drag when dragging is
        /// enabled. A key request never falls through to butchering, but a plain alt press with
        /// dragging off does. Returns true only when a drag request succeeded or the butcher RPC
        /// was sent.
        /// </summary>
        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            if (hold || !IsValid || Removing)
            {
                return false;
            }
            if (alt || DragSession.KeyRequest)
            {
                if (TdrConfig.EnableDragging.Value)
                {
                    return DragSession.RequestDrag(this, user as Player);
                }
            }
            if (DragSession.KeyRequest)
            {
                return false;
            }
            // These checks mirror the hover text, so the butcher prompt and the butcher action
            // agree.
            if (TdrConfig.Loot.Value != LootMode.Harvest || Stage >= 2 || Moving || DraggedByOther)
            {
                return false;
            }
            ZDO zdo = NView.GetZDO();
            if (zdo.GetInt(ZdoKeys.Looted, 0) != 0 || CarcassLoot.DropCount(zdo) <= 0)
            {
                return false;
            }
            // The owner repeats its own checks in RPC_Butcher, which may still refuse or defer.
            NView.InvokeRPC(RpcButcher);
            return true;
        }

        /// <summary>
        /// Items cannot be used on a carcass.
        /// </summary>
        public bool UseItem(Humanoid user, ItemDrop.ItemData item)
        {
            return false;
        }

        /// <summary>
        /// Falls back to the raw text when no localisation instance exists yet.
        /// </summary>
        private static string Localize(string text)
        {
            if (Localization.instance == null)
            {
                return text;
            }
            return Localization.instance.Localize(text);
        }

        /// <summary>
        /// Wraps the trail step so a failure in it never stops the rest of the move frame; the
        /// error is logged once with its stack.
        /// </summary>
        private void BloodTrailFrame(float now)
        {
            try
            {
                BloodTrailStep(now);
            }
            catch (Exception ex)
            {
                Plugin.LogOnce("blood-trail", "The Dead Remain: the drag blood trail threw (" + ex.GetType().Name + ": " + ex.Message + ").\n" + ex.StackTrace);
            }
        }
    }
}
