/*
 * Runs at most one local carcass drag through two static slots, pending and active, that move
 * forward in step. Ask checks the grab locally and records a pending request, then either starts
 * the drag at once when this machine owns the carcass or sends TDR_Drag to the owner. Tick runs
 * every frame: it reads the keys, then advances the active hold or the pending request, or hands
 * the keys to CarcassKeys.Dispatch when neither exists. Begin builds the anchor, joint and shared
 * speed flags that DragAnchor and other code read. End undoes all of it and stamps the frame so
 * the same key press cannot grab again.
 */
using System;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;

namespace TheDeadRemain
{
    // A carcass dragged behind the player. The carcass's own Rigidbody is
    // held on a ConfigurableJoint with breakForce = infinity that leads a
    // kinematic anchor, and the anchor is moved toward the hand in
    // FixedUpdate (DragAnchor).
    //
    // A drag needs ownership of the carcass: a machine that is not the owner
    // asks the owner for it, and the pending request is both retried and
    // timed out.
    internal static class DragSession
    {
        // How long the owning machine has to answer TDR_Drag before the
        // request is dropped.
        private const float AnswerSeconds  = 3f;
        // How often the carcass's owner is re-checked while waiting.
        private const float ResendSeconds  = 1f;
        // How long the grip must stay overstretched before the carcass is
        // reported as snagged.
        private const float SnagSeconds    = 0.5f;
        // How far the player may be from the grip before the hold ends.
        private const float TooFarMetres   = 6f;
        // The anchor's floor speed.
        private const float AnchorMinSpeed = 3f;
        // The joint's stiffness and damping per kilogram of carried mass.
        private const float JointSpring  = 600f;
        /// <summary>
        /// With 40 kg carried, Begin gives each drive a spring of 24000 and a damper of 1400, with
        /// a force limit of 2400 N from PullPerKg.
        /// </summary>
        private const float JointDamper = 35f;
        // Newtons per kilogram of carried mass: the joint's force limit.
        private const float PullPerKg = 60f;

        /// <summary>
        /// A grab waiting for ownership. The body is kept as an index into AllBodies and the grip
        /// in that body's local space, so Begin can resolve both again however long the answer
        /// takes and whatever the body did meanwhile.
        /// </summary>
        private sealed class Request
        {
            internal Carcass Carcass;
            internal ZDOID Id;
            /// <summary>
            /// Array.IndexOf gives -1 when the picked body is not in AllBodies; Begin treats any
            /// out-of-range index as a body that is gone.
            /// </summary>
            internal int BodyIndex;
            internal Vector3 Grip;
            internal Source Source;
            /// <summary>
            /// Time.time deadline, fixed when asked and never extended by a resend, so a request
            /// always expires three seconds after it was made.
            /// </summary>
            internal float Until;
            internal float NextResend;
            /// <summary>
            /// The owner session that was sent TDR_Drag; UpdatePending compares it with the current
            /// owner to notice a hand-over and ask again.
            /// </summary>
            internal long AskedOwner;
            /// <summary>
            /// The frame the request was made; toggle mode ignores a release press on this frame,
            /// since that press is the one that asked.
            /// </summary>
            internal int Frame;
        }

        // One hold.
        private sealed class Hold
        {
            internal Carcass Carcass;
            internal Player  Player;
            /// <summary>
            /// The carcass body the joint sits on; UpdateActive ends the hold if it is destroyed.
            /// </summary>
            internal Rigidbody Body;
            /// <summary>
            /// Index of Body in AllBodies, written to the player's ZDO so other machines can find
            /// the same body.
            /// </summary>
            internal int BodyIndex;
            internal Vector3 Grip;          // body-local
            internal ConfigurableJoint Joint;
            internal GameObject AnchorObject;
            internal Rigidbody Anchor;
            internal DragAnchor Driver;
            internal Source Source;
            internal int StartFrame;
            /// <summary>
            /// World position of the grip at the start, used only by the drop log line to report
            /// the distance covered.
            /// </summary>
            internal Vector3 From;
            internal float  Since;
            /// <summary>
            /// Time.time when the grip first overstretched, or -1 while it is within the break
            /// distance.
            /// </summary>
            internal float  SnagSince = -1f;
        }

        /// <summary>
        /// Which control asked for the hold. In Hold mode the hold lasts only while that same
        /// control stays down; Use is logged as Shift+E.
        /// </summary>
        private enum Source
        {
            Use = 0,
            Key = 1,
            Console = 2,
        }

        internal static bool Active { get { return active != null; } }
        internal static Carcass Held { get { return active == null ? null : active.Carcass; } }
        /// <summary>
        /// True only while a request for that carcass awaits its owner's answer.
        /// </summary>
        internal static bool IsPendingFor(ZDOID id) { return pending != null && pending.Id == id; }
        // Whether a drag ended on this frame, so the key that let go cannot
        // also pick up whatever it was aimed at.
        internal static bool EndedThisFrame { get { return Time.frameCount == lastEndFrame; } }

        /// <summary>
        /// A single slot: a new request cancels the old one, and Tick handles it only while no hold
        /// is active.
        /// </summary>
        private static Request pending;
        private static Hold    active;
        /// <summary>
        /// Starts well in the past so neither EndedThisFrame nor Ask's frame check blocks anything
        /// on the first frames: at frame 0 the gap is 10.
        /// </summary>
        private static int     lastEndFrame = -10;

        // Set around a key-driven grab, so the request is attributed to the
        // key rather than to the use button.
        internal static bool KeyRequest;
        /// <summary>
        /// Reason of the last refusal; cleared at the start of every Ask and reported by
        /// ConsoleGrab.
        /// </summary>
        private  static string lastRefusal;

        // The speed cap of the running drag, and whether it applies.
        internal static float SpeedCap = float.MaxValue;
        internal static bool  Capping;
        /// <summary>
        /// Set by Begin and cleared by End and Reset, so it is non-null only while a hold runs.
        /// </summary>
        internal static SEMan LocalSEMan;
        // The carry pose is forced while a drag runs.
        internal static bool ForcesEncumbered;
        internal static ZSyncAnimation LocalZanim;
        /// <summary>
        /// Read by DragAnchor each FixedUpdate as the anchor's metres per second; Begin sets it
        /// just above the speed cap and End puts it back to the floor.
        /// </summary>
        internal static float AnchorSpeed = AnchorMinSpeed;
        /// <summary>
        /// Null until bound, and stays null when the method is not found.
        /// </summary>
        private static Func<bool> dismembermentCarrying;
        /// <summary>
        /// Set before the first lookup, so a failed binding is attempted only once per session.
        /// </summary>
        private static bool dismembermentBound;

        // The drag speed cap for a size and the share of the carcass on the
        // grip: Drag speed at the small end, the large-carcass speed at the
        // largest draggable size.
        internal static float SpeedCapFor(float size, float share)
        {
            // The size is scaled by 0.6 to 1.0 by share and placed between 1 and DragMaxSize. With
            // DragMaxSize 3, size 2 and share 0.5: 2 × 0.8 = 1.6, giving along = 0.6 / 2 = 0.3.
            // The Max keeps the range from collapsing when DragMaxSize is 1 or less, and
            // InverseLerp clamps smaller sizes to 0.
            float along = Mathf.InverseLerp(1f, Mathf.Max(1.01f, TdrConfig.DragMaxSize.Value), size
                * Mathf.Lerp(0.6f, 1f, Mathf.Clamp01(share)));
            // Continuing the example, along 0.3 gives a cap 30% of the way from DragSpeedSmall to
            // DragSpeedLarge.
            return Mathf.Lerp(TdrConfig.DragSpeedSmall.Value, TdrConfig.DragSpeedLarge.Value, along);
        }

        // ---------------------------------------------------------------
        // Starting
        // ---------------------------------------------------------------

        internal static bool RequestDrag(Carcass carcass, Player player)
        {
            try
            {
                // A key-driven grab that misses with the ray falls back to the nearest body; a
                // use-button grab falls back to the hovered body's centre of mass.
                return Ask(carcass, player, KeyRequest ? Source.Key : Source.Use, KeyRequest);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-request", "The Dead Remain: a drag request threw (" + e.GetType().Name
                    + ": " + e.Message + ").\n" + e.StackTrace);
                // A request left half-made would keep Tick in UpdatePending and stop new key
                // actions, so it is dropped.
                pending = null;
                return false;
            }
        }

        // tdr_drag with no id: the carcass nearest the player, or nothing.
        internal static string ConsoleGrab(float range)
        {
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                return "No local player.";
            }
            if (active != null)
            {
                return "Already dragging " + active.Carcass.Species + " "
                    + active.Carcass.Id + " (tdr_drop lets go).";
            }
            Carcass carcass = CarcassRegistry.FindNearest(player.transform.position, range, null);
            if (carcass == null)
            {
                return "No carcass within " + range.ToString("0.#", CultureInfo.InvariantCulture) + " m.";
            }
            // Checked after the search so a disabled setting is reported only when there was a
            // carcass to grab.
            if (!TdrConfig.EnableDragging.Value)
            {
                return "Dragging is off (7 - Dragging, EnableDragging).";
            }
            // Afterwards, active set means the drag started here at once; true without active
            // means the RPC went out and the owner has not yet answered.
            bool ok = Ask(carcass, player, Source.Console, true);
            if (active != null)
            {
                return "Dragging " + carcass.Species + " " + carcass.Id + ".";
            }
            if (ok)
            {
                return "Asked the owner of " + carcass.Species + " " + carcass.Id + " for it.";
            }
            // Ask can return false without calling Refuse, for example for an invalid carcass, so
            // lastRefusal may be null.
            return "Refused: " + (lastRefusal ?? "?") + ".";
        }

        internal static string ConsoleDrop()
        {
            if (active != null)
            {
                string what = active.Carcass != null
                    ? active.Carcass.Species + " " + active.Carcass.Id
                    : "carcass";
                End("console");
                return "Let go of " + what + ".";
            }
            // With no hold, a pending request is what the console drop command cancels.
            if (pending != null)
            {
                Cancel("console");
                return "Request cancelled.";
            }
            return "Not dragging anything.";
        }

        // The ownership exchange. A machine without ownership asks the owner
        // via RPC; a machine that is the owner already starts at once. The
        // pending request is retried and expires.
        private static bool Ask(Carcass carcass, Player player, Source source, bool nearestIfMissed)
        {
            // Cleared first so ConsoleGrab never reports a reason left over from an earlier grab.
            lastRefusal = null;
            // Only the local player may drag, and never a carcass that is invalid or being
            // removed.
            if (player == null || player != Player.m_localPlayer || carcass == null
                || !carcass.IsValid || carcass.Removing)
            {
                return false;
            }
            if (!TdrConfig.EnableDragging.Value)
            {
                return false;
            }
            // A second grab while holding lets go and reports false, although the call did change
            // state.
            if (active != null)
            {
                // A second grab while holding one lets go.
                End("let go");
                return false;
            }
            // Blocks the frame of End and the one after it; a console grab is typed, so it is
            // exempt.
            if (source != Source.Console && Time.frameCount - lastEndFrame <= 1)
            {
                // The key that let go is still held; do not pick up again
                // next frame.
                return false;
            }
            if (pending != null)
            {
                // Toggling the same carcass twice just cancels; another
                // carcass replaces the pending request.
                bool sameAgain = pending.Id == carcass.Id;
                // A new press always drops the old request first; only a different carcass goes on
                // to ask again.
                Cancel("asked again");
                if (sameAgain)
                {
                    return false;
                }
            }
            // Cheap local checks run before any ownership traffic, so a doomed grab sends no RPC.
            string refusal = LocalRefusal(carcass, player);
            if (refusal != null)
            {
                Refuse(carcass, player, refusal);
                return false;
            }
            Rigidbody picked;
            Vector3 pickedGrip;
            // The grip is chosen now, at the moment of the press, not when ownership arrives.
            PickGrip(carcass, player, nearestIfMissed, out picked, out pickedGrip);
            if (picked == null)
            {
                Refuse(carcass, player, "nothing to hold on to");
                return false;
            }
            float now = Time.time;
            // Stored before the ownership branch, because OnGranted accepts only a pending request
            // with the same carcass id.
            pending = new Request
            {
                Carcass = carcass, Id = carcass.Id, BodyIndex = Array.IndexOf(carcass.AllBodies, picked),
                Grip = picked.transform.InverseTransformPoint(pickedGrip), Source = source,
                Until = now + AnswerSeconds, NextResend = now + ResendSeconds,
                Frame = Time.frameCount,
            };
            ZNetView view = carcass.NView;
            ZDO zdo = view.GetZDO();
            // Claiming an unowned carcass lets this machine take the owner path just below instead
            // of asking nobody.
            if (!zdo.HasOwner())
            {
                view.ClaimOwnership();
            }
            if (view.IsOwner())
            {
                // On the owner path this machine answers its own request; a non-null result is the
                // refusal reason.
                string reason = carcass.OwnerAcceptDrag(ZDOMan.GetSessionID());
                if (reason != null)
                {
                    pending = null;
                    Refuse(carcass, player, reason);
                    return false;
                }
                return OnGranted(carcass);
            }
            // Remembered so UpdatePending can tell when ownership moves to a different machine.
            pending.AskedOwner = zdo.GetOwner();
            // From here the answer comes through OnDenied or OnGranted, or through UpdatePending
            // seeing this machine become the owner.
            view.InvokeRPC("TDR_Drag", Array.Empty<object>());
            if (Plugin.LogEvents)
            {
                Plugin.Event("drag asked " + carcass.Species + " " + carcass.Id
                    + " of owner " + pending.AskedOwner);
            }
            // True means a request is outstanding, not that a drag has started.
            return true;
        }

        /// <summary>
        /// Returns the first reason that applies, or null when the grab may go ahead; the order
        /// decides which message the player sees.
        /// </summary>
        private static string LocalRefusal(Carcass carcass, Player player)
        {
            if (player.IsDead() || player.IsTeleporting())
            {
                return "not now";
            }
            if (player.IsSwimming())
            {
                return "not while swimming";
            }
            if (player.InPlaceMode())
            {
                return "not while building";
            }
            if (player.IsAttached() || player.IsAttachedToShip() || player.GetDoodadController() != null)
            {
                return "not now";
            }
            if (LocalPlayerCarriesLimb())
            {
                return "your hands are full";
            }
            if (carcass.Stage >= Stages.Bones || carcass.Visual.Bones)
            {
                return "nothing left but bones";
            }
            if (carcass.Size > TdrConfig.DragMaxSize.Value)
            {
                return "too heavy to drag";
            }
            if (carcass.DraggedByOther)
            {
                return "someone else is dragging it";
            }
            // A carcass that has neither settled nor is moving must have been loaded for a minimum
            // time before it can be grabbed.
            if (!carcass.Settled && !carcass.Moving && carcass.SecondsLoaded < Carcass.MinSecondsLoadedToDrag)
            {
                return "wait until it lies still";
            }
            if (carcass.CutBraking)
            {
                return "wait until it lies still";
            }
            return null;
        }

        // The hovered body and the point the ray hit on it; without a hit,
        // the hovered body's centre of mass, or the body nearest the hand.
        private static void PickGrip(Carcass carcass, Player player, bool nearestIfMissed,
                                     out Rigidbody body, out Vector3 grip)
        {
            // Both outputs start empty so that a null body is what every caller checks.
            body = null;
            grip = Vector3.zero;
            GameObject hover = player.GetHoverObject();
            // A hovered body counts only if the hovered object belongs to this same carcass.
            Rigidbody hovered = hover != null && hover.GetComponentInParent<Carcass>() == carcass
                ? hover.GetComponentInParent<Rigidbody>() : null;
            if (carcass.IsLiveBody(hovered))
            {
                // A ray hit gives the exact point under the crosshair.
                if (carcass.RayGrip(hovered, out grip))
                {
                    body = hovered;
                    return;
                }
                // Without a hit, a use-button grab still holds the hovered body, at its centre of
                // mass.
                if (!nearestIfMissed)
                {
                    body = hovered;
                    grip = hovered.worldCenterOfMass;
                    return;
                }
            }
            // Key and console grabs, and any grab without a live hovered body, take the body
            // nearest the hand; this may be null, which Ask refuses.
            body = carcass.NearestBody(HandTarget(player), out grip);
        }

        private static void Refuse(Carcass carcass, Player player, string why)
        {
            // Kept for ConsoleGrab, shown to the player, and logged when event logging is on.
            lastRefusal = why;
            Tell(player, why);
            if (Plugin.LogEvents && carcass != null)
            {
                Plugin.Event("denied drag of " + carcass.Species + " " + carcass.Id + " (" + why + ")");
            }
        }

        /// <summary>
        /// Drops the request silently for the player; only the event log records why.
        /// </summary>
        private static void Cancel(string why)
        {
            Request cancelled = pending;
            pending = null;
            if (cancelled != null && Plugin.LogEvents)
            {
                Plugin.Event("drag request for " + cancelled.Id + " dropped (" + why + ")");
            }
        }

        // The owner's answer to a pending request.
        internal static void OnDenied(Carcass carcass, string reason)
        {
            // A late or stale answer for a carcass no longer pending is ignored.
            if (pending == null || carcass == null || pending.Id != carcass.Id)
            {
                return;
            }
            pending = null;
            // An empty reason from the owner still gives the player a message.
            Refuse(carcass, Player.m_localPlayer, string.IsNullOrEmpty(reason) ? "refused" : reason);
        }

        /// <summary>
        /// Also called on the owner path by Ask and UpdatePending, so the same request check guards
        /// every route into Begin.
        /// </summary>
        internal static bool OnGranted(Carcass carcass)
        {
            if (pending == null || carcass == null || pending.Id != carcass.Id)
            {
                return false;
            }
            Request request = pending;
            // Cleared before Begin so a throw below cannot leave the request behind.
            pending = null;
            Player player = Player.m_localPlayer;
            if (player == null || player.IsDead())
            {
                return false;
            }
            try
            {
                Begin(carcass, player, request);
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-begin", "The Dead Remain: starting a drag threw (" + e.GetType().Name
                    + ": " + e.Message + ").\n" + e.StackTrace);
                // If Begin got as far as setting active, End undoes everything; otherwise only the
                // owner move begun in Begin is undone, since Begin removes its own joint and
                // anchor before rethrowing.
                if (active != null)
                {
                    End("failed");
                }
                else
                {
                    carcass.EndOwnerMove();
                }
            }
            // False also when Begin refused for want of a body.
            return active != null;
        }

        private static void Begin(Carcass carcass, Player player, Request request)
        {
            // Every path out of Begin that does not leave a hold must call EndOwnerMove to match
            // this.
            carcass.BeginOwnerMove();
            Rigidbody[] bodies = carcass.AllBodies;
            // A negative or stale index yields null and is treated as a missing body.
            Rigidbody body = request.BodyIndex >= 0 && request.BodyIndex < bodies.Length ? bodies[request.BodyIndex] : null;
            Vector3 grip = request.Grip;
            // The picked body may have been removed while ownership was being handed over.
            if (!carcass.IsLiveBody(body))
            {
                // The picked body is gone: hold the nearest one instead.
                body = carcass.NearestBody(HandTarget(player), out Vector3 moved);
                if (body != null)
                {
                    // The replacement grip is stored body-local, like the original one.
                    grip = body.transform.InverseTransformPoint(moved);
                }
            }
            if (body == null)
            {
                carcass.EndOwnerMove();
                Refuse(carcass, player, "nothing to hold on to");
                return;
            }
            carcass.SetHeldBody(body);
            float share;
            // carrierMass sizes the joint's drives; share feeds the speed cap.
            float carrierMass = carcass.IslandMass(body, out share);
            float speedCap = SpeedCapFor(carcass.Size, share);

            // ---- the hold -------------------------------------------------
            Vector3 point = body.transform.TransformPoint(grip);
            GameObject anchorObject = null;
            ConfigurableJoint joint = null;
            Hold hold;
            try
            {
                // The anchor is a kinematic body driven toward the hand every
                // FixedUpdate by DragAnchor.
                anchorObject = new GameObject("TDR_DragAnchor");
                anchorObject.transform.position = point;
                Rigidbody anchor = anchorObject.AddComponent<Rigidbody>();
                anchor.isKinematic = true;
                anchor.useGravity = false;
                anchor.interpolation = RigidbodyInterpolation.Interpolate;
                // The Rigidbody position is set as well as the transform's, so the physics body
                // starts at the grip.
                anchor.position = point;
                DragAnchor driver = anchorObject.AddComponent<DragAnchor>();
                driver.Player = player;
                driver.Body = anchor;
                driver.Carcass = carcass;

                // A plain ConfigurableJoint between the body and the anchor,
                // free on every axis and pulled by drives sized to the
                // carried mass; it never breaks.
                joint = body.gameObject.AddComponent<ConfigurableJoint>();
                // With auto-configuration off, a connectedAnchor of zero pins the joint to the
                // anchor's own origin.
                joint.autoConfigureConnectedAnchor = false;
                joint.connectedBody = anchor;
                // The joint's anchor is given in the body's local space, which is how Grip is
                // already kept.
                joint.anchor = grip;
                joint.connectedAnchor = Vector3.zero;
                joint.xMotion = ConfigurableJointMotion.Free;
                joint.yMotion = ConfigurableJointMotion.Free;
                joint.zMotion = ConfigurableJointMotion.Free;
                joint.angularXMotion = ConfigurableJointMotion.Free;
                joint.angularYMotion = ConfigurableJointMotion.Free;
                joint.angularZMotion = ConfigurableJointMotion.Free;
                // All three linear drives share one JointDrive; with 40 kg carried the force limit
                // is 2400 N.
                JointDrive attraction = new JointDrive
                {
                    positionSpring  = JointSpring * carrierMass,
                    positionDamper  = JointDamper * carrierMass,
                    maximumForce    = PullPerKg  * carrierMass,
                };
                joint.xDrive = attraction;
                joint.yDrive = attraction;
                joint.zDrive = attraction;
                // A target of zero makes the drives pull the grip point onto the anchor.
                joint.targetPosition = Vector3.zero;
                joint.breakForce  = float.PositiveInfinity;
                joint.breakTorque = float.PositiveInfinity;
                joint.enablePreprocessing = false;

                hold = new Hold
                {
                    Carcass = carcass, Player = player, Body = body, BodyIndex = Array.IndexOf(bodies, body),
                    Grip = grip, Joint = joint, AnchorObject = anchorObject, Anchor = anchor, Driver = driver,
                    Source = request.Source, StartFrame = Time.frameCount, From = point, Since = Time.time,
                };
            }
            catch
            {
                // A failure part way through removes whatever was already built before rethrowing
                // to OnGranted.
                if (joint != null)
                {
                    UnityEngine.Object.Destroy(joint);
                }
                if (anchorObject != null)
                {
                    UnityEngine.Object.Destroy(anchorObject);
                }
                throw;
            }
            // Set only after the joint and anchor both exist, so End never sees a half-built hold.
            active = hold;

            SpeedCap = speedCap;
            // With a cap of 2 m/s the anchor moves at 2.6 m/s; a cap of 1 m/s gives the 3 m/s
            // floor.
            AnchorSpeed = Mathf.Max(AnchorMinSpeed, speedCap + 0.6f);
            LocalSEMan = player.GetSEMan();
            LocalZanim = player.GetZAnim();
            Capping = true;
            ForcesEncumbered = true;
            Reflect.Uncrouch(player);
            if (LocalZanim != null)
            {
                // The encumbered carry pose is switched on for the local player at once; End
                // restores the player's real state.
                LocalZanim.SetBool(DragHooks.EncumberedHash, true);
            }

            // Published on the player's ZDO so other machines can show the hold.
            WriteHand(player, carcass.Id, hold.BodyIndex, grip);

            if (Plugin.LogEvents)
            {
                Plugin.Event("grab " + carcass.Species + " " + carcass.Id
                    + " by " + body.name + " (" + (request.Source == Source.Key ? "key"
                    : request.Source == Source.Use ? "Shift+E" : "console") + ", " + TdrConfig.Drag.Value + "), size "
                    + carcass.Size.ToString("0.00", CultureInfo.InvariantCulture) + ", piece "
                    + (share * 100f).ToString("0", CultureInfo.InvariantCulture)
                    + "%, speed cap " + SpeedCap.ToString("0.0", CultureInfo.InvariantCulture) + " m/s");
            }
        }

        // The right hand's position, or, with no hand, a point in front of
        // and above the player's feet.
        internal static Vector3 HandTarget(Player player)
        {
            // Used both for the grip search and, through DragAnchor, as the point the anchor moves
            // toward.
            VisEquipment visEquipment = player.GetVisEquipment();
            if (visEquipment != null && visEquipment.m_rightHand != null)
            {
                return visEquipment.m_rightHand.position;
            }
            Transform tf = player.transform;
            // Fallback: 1.1 m above the player's position and 0.5 m ahead.
            return tf.position + Vector3.up * 1.1f + tf.forward * 0.5f;
        }

        // ---------------------------------------------------------------
        // Holding
        // ---------------------------------------------------------------

        internal static void Tick()
        {
            // Without a local player there is nothing to drag for, so both the hold and the
            // request are dropped.
            Player player = Player.m_localPlayer;
            if (player == null)
            {
                if (active != null)
                {
                    End("no player");
                }
                pending = null;
                return;
            }
            // Key state is read before anything below checks it this frame.
            CarcassKeys.Read();
            if (active != null)
            {
                UpdateActive(player);
                return;
            }
            if (pending != null)
            {
                UpdatePending(player);
                return;
            }
            // Keys start new carcass actions only when neither a hold nor a request is running.
            CarcassKeys.Dispatch(player);
        }

        private static void UpdatePending(Player player)
        {
            Request request = pending;
            Carcass carcass = request.Carcass;
            float now = Time.time;
            // The request is dropped without a player message when the carcass goes away.
            if (carcass == null || !carcass.IsValid || carcass.Removing)
            {
                Cancel("carcass gone");
                return;
            }
            // Expiry is checked before the release and ownership checks, so a late answer after
            // the deadline is refused as "no answer".
            if (now > request.Until)
            {
                pending = null;
                Refuse(carcass, player, "no answer");
                return;
            }
            // Hold mode cancels as soon as the asking control is up; toggle mode cancels on a
            // fresh release press, ignoring the frame the request was made.
            if (TdrConfig.Drag.Value == DragMode.Hold
                ? !SourceHeld(request.Source)
                : Time.frameCount > request.Frame && ReleasePressed(player))
            {
                Cancel("let go before it was handed over");
                return;
            }
            // Ownership has reached this machine, through the owner's hand-over or a claim.
            if (carcass.IsOwner)
            {
                // The Drag key already holding this session's id means the drag is already granted
                // to this machine.
                if (carcass.NView.GetZDO().GetLong(ZdoKeys.Drag, 0L) == ZDOMan.GetSessionID())
                {
                    OnGranted(carcass);
                    return;
                }
                // Otherwise this machine, now the owner, decides on the request itself.
                string reason = carcass.OwnerAcceptDrag(ZDOMan.GetSessionID());
                if (reason == null)
                {
                    OnGranted(carcass);
                    return;
                }
                pending = null;
                Refuse(carcass, player, reason);
                return;
            }
            // Asked at t = 10, the owner is re-checked at 11 and 12, and the request expires after
            // 13.
            if (now >= request.NextResend)
            {
                request.NextResend = now + ResendSeconds;
                long owner = carcass.NView.GetZDO().GetOwner();
                // The RPC is sent again only when the owner has changed; an unchanged owner is
                // left to answer.
                if (owner != request.AskedOwner)
                {
                    // Another machine holds it now: ask the new one.
                    request.AskedOwner = owner;
                    if (owner == 0)
                    {
                        // No owner now: claiming lets the owner branch above take over on a later
                        // frame.
                        carcass.NView.ClaimOwnership();
                        return;
                    }
                    carcass.NView.InvokeRPC("TDR_Drag", Array.Empty<object>());
                }
            }
        }

        private static void UpdateActive(Player player)
        {
            // The first matching reason ends the hold, so the order decides which reason is
            // logged.
            Hold hold = active;
            Carcass carcass = hold.Carcass;
            string reason = null;
            if (player != hold.Player)
            {
                reason = "no player";
            }
            else if (carcass == null || !carcass.IsValid || carcass.Removing)
            {
                reason = "carcass gone";
            }
            else if (!carcass.IsOwner)
            {
                reason = "ownership lost";
            }
            else if (!carcass.Dragging)
            {
                // The carcass stopped counting as dragged on its own side; bones are told apart
                // from any other stop.
                reason = carcass.Stage >= Stages.Bones ? "bones" : "frozen";
            }
            else if (hold.Joint == null || hold.Body == null || hold.Anchor == null)
            {
                reason = "grip broke";
            }
            else if (player.IsDead())
            {
                reason = "death";
            }
            else if (player.IsTeleporting())
            {
                reason = "teleport";
            }
            else if (player.IsSwimming())
            {
                reason = "swimming";
            }
            else if (player.IsAttached() || player.IsAttachedToShip() || player.GetDoodadController() != null)
            {
                reason = "attached";
            }
            else if (player.GetStandingOnShip() != null)
            {
                reason = "on a ship";
            }
            else if (player.InPlaceMode())
            {
                reason = "place mode";
            }
            else if (player.InDodge())
            {
                reason = "dodge";
            }
            else if (player.IsSleeping() || player.InBed())
            {
                reason = "sleep";
            }
            else if (player.InAttack())
            {
                reason = "attack";
            }
            else if (Time.frameCount > hold.StartFrame && Released(player, hold))
            {
                reason = "let go";
            }
            else
            {
                // Only a hold that passed every check above reaches the distance and snag tests.
                reason = SnagCheck(player, hold);
            }
            if (reason != null)
            {
                End(reason);
            }
        }

        private static string SnagCheck(Player player, Hold hold)
        {
            // The grip's current world position on the held body.
            Vector3 grip = hold.Body.transform.TransformPoint(hold.Grip);
            // Measured from the player's position, not the hand.
            if (Vector3.Distance(player.transform.position, grip) > TooFarMetres)
            {
                return "too far";
            }
            // An anchor within the break distance of the grip clears any running snag timer.
            if (Vector3.Distance(hold.Anchor.position, grip) <= TdrConfig.DragBreakDistance.Value)
            {
                hold.SnagSince = -1f;
                return null;
            }
            if (hold.SnagSince < 0f)
            {
                hold.SnagSince = Time.time;
            }
            // Overstretched at t = 5 and never back within range, the hold ends as snagged on the
            // first tick at or after t = 5.5.
            if (Time.time - hold.SnagSince < SnagSeconds)
            {
                return null;
            }
            return "snagged";
        }

        private static bool Released(Player player, Hold hold)
        {
            if (TdrConfig.Drag.Value == DragMode.Hold)
            {
                return !SourceHeld(hold.Source);
            }
            return ReleasePressed(player);
        }

        // Pressing pick-up or use again lets go in toggle mode.
        private static bool ReleasePressed(Player player)
        {
            // CanAct must also allow it, so a press the player cannot act on does not let go.
            return (CarcassKeys.PickUpDown || CarcassKeys.UseDown) && CarcassKeys.CanAct(player);
        }

        // In Hold mode the control that asked for the hold keeps it while it
        // is held down; a console grab has no control and always holds.
        private static bool SourceHeld(Source source)
        {
            // A console grab has no control to release, so in Hold mode it lasts until another end
            // condition or tdr_drop.
            if (source == Source.Console)
            {
                return true;
            }
            return source == Source.Key ? CarcassKeys.PickUpHeld : CarcassKeys.UseHeld;
        }

        // ---------------------------------------------------------------
        // Ending
        // ---------------------------------------------------------------

        // Everything the hold owns goes, whatever ended it: the joint and
        // the anchor, the owner move, the hand written to the player's ZDO
        // and the carry pose on the local player. Idempotent.
        internal static void End(string why)
        {
            // Returns at once when there is no hold, which is what makes repeated calls harmless.
            Hold hold = active;
            if (hold == null)
            {
                return;
            }
            // Cleared first, so any call back into End during cleanup returns at once.
            active = null;
            // Read by Ask and EndedThisFrame to keep the same key press from grabbing again.
            lastEndFrame = Time.frameCount;
            Capping = false;
            ForcesEncumbered = false;
            SpeedCap = float.MaxValue;
            AnchorSpeed = AnchorMinSpeed;
            // Each cleanup step has its own try, so a failure in one still lets the rest run.
            try
            {
                if (hold.Joint != null)
                {
                    UnityEngine.Object.Destroy(hold.Joint);
                }
                if (hold.AnchorObject != null)
                {
                    UnityEngine.Object.Destroy(hold.AnchorObject);
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-end-joint", "The Dead Remain: removing the drag joint threw (" + e.Message + ").");
            }
            Carcass carcass = hold.Carcass;
            try
            {
                if (carcass != null && carcass.IsValid)
                {
                    // Pairs with BeginOwnerMove from Begin.
                    carcass.EndOwnerMove();
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-end-carcass", "The Dead Remain: ending a carcass's drag threw (" + e.Message + ").");
            }
            Player player = hold.Player;
            try
            {
                if (player != null)
                {
                    // ZDOID.None with body -1 tells other machines the hand is empty.
                    WriteHand(player, ZDOID.None, -1, Vector3.zero);
                    ZSyncAnimation zanim = player.GetZAnim();
                    if (zanim != null)
                    {
                        // The pose goes back to the player's real encumbered state rather than to
                        // false.
                        zanim.SetBool(DragHooks.EncumberedHash, player.IsEncumbered());
                    }
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-end-player", "The Dead Remain: resetting the player after a drag threw ("
                    + e.Message + ").");
            }
            LocalSEMan = null;
            LocalZanim = null;
            if (Plugin.LogEvents)
            {
                string what = carcass != null ? carcass.Species + " " + carcass.Id : "a carcass";
                // Falls back to the starting point if the body is gone, which reports 0 m.
                Vector3 at = hold.Body != null ? hold.Body.transform.TransformPoint(hold.Grip) : hold.From;
                DragAnchor driver = hold.Driver;
                Plugin.Event("drop " + what + " (" + why + ") after "
                    + Vector3.Distance(hold.From, at).ToString("0.0", CultureInfo.InvariantCulture) + " m, "
                    + (Time.time - hold.Since).ToString("0.0", CultureInfo.InvariantCulture)
                    + " s; largest joint gap while held "
                    + (driver != null ? driver.WorstGap.ToString("0.000", CultureInfo.InvariantCulture) + " m"
                        + (driver.WorstGapAt != null ? " (" + driver.WorstGapAt + ")" : "") : "?"));
            }
        }

        // The hold as other machines read it, on the player's own ZDO.
        private static void WriteHand(Player player, ZDOID carcass, int body, Vector3 grip)
        {
            // Only the machine that owns the player's ZDO writes the hold to it.
            ZNetView view = Reflect.NView(player);
            if (view == null || !view.IsValid() || !view.IsOwner())
            {
                return;
            }
            ZDO zdo = view.GetZDO();
            zdo.Set(ZdoKeys.DragCarcass, carcass);
            zdo.Set(ZdoKeys.DragBody, body, false);
            zdo.Set(ZdoKeys.DragGrip, grip);
        }

        private static void Tell(Player player, string text)
        {
            if (player == null || string.IsNullOrEmpty(text))
            {
                return;
            }
            // The first letter is capitalised for the centre message; empty text is skipped above
            // because of the text[0] access.
            player.Message(MessageHud.MessageType.Center,
                char.ToUpperInvariant(text[0]) + text.Substring(1));
        }

        // ---------------------------------------------------------------
        // Held-limb refusal
        // ---------------------------------------------------------------

        // Dismemberment's IsLocalPlayerCarrying, bound once; absent when that
        // mod is not installed.
        private static bool LocalPlayerCarriesLimb()
        {
            // Lookup happens on first use, not at load, and only once.
            if (!dismembermentBound)
            {
                dismembermentBound = true;
                try
                {
                    Type api = AccessTools.TypeByName("Dismemberment.DismembermentApi");
                    MethodInfo m = api != null ? AccessTools.Method(api, "IsLocalPlayerCarrying", Type.EmptyTypes) : null;
                    // Only a static, parameterless method returning bool can become a Func<bool>.
                    if (m != null && m.IsStatic && m.ReturnType == typeof(bool))
                    {
                        dismembermentCarrying = (Func<bool>)Delegate.CreateDelegate(
                            typeof(Func<bool>), m);
                    }
                    Plugin.Verbose("The Dead Remain: Dismemberment's IsLocalPlayerCarrying "
                        + (dismembermentCarrying != null ? "bound." : "not found."));
                }
                catch (Exception e)
                {
                    Plugin.LogOnce("bind-dismemberment-carry", "The Dead Remain: could not bind Dismemberment's IsLocalPlayerCarrying (" + e.Message + ").");
                }
            }
            if (dismembermentCarrying == null)
            {
                return false;
            }
            try
            {
                // An exception from the bound method counts as not carrying, so it never blocks a
                // grab.
                return dismembermentCarrying();
            }
            catch
            {
                return false;
            }
        }

        // ---------------------------------------------------------------
        // State
        // ---------------------------------------------------------------

        // One line for tdr_status.
        internal static string StatusLine()
        {
            // A hold takes priority over a pending request in the status line.
            if (active != null)
            {
                Carcass held = active.Carcass;
                return "dragging " + (held != null ? held.Species + " " + held.Id : "?")
                    + " by " + (active.Body != null ? active.Body.name : "?")
                    + ", cap " + SpeedCap.ToString("0.0", CultureInfo.InvariantCulture) + " m/s, "
                    + TdrConfig.Drag.Value;
            }
            if (pending != null)
            {
                return "waiting for the owner of " + pending.Id;
            }
            return "not dragging (" + TdrConfig.Drag.Value + ", keys " + TdrConfig.ButcherKey.Value
                + " / " + TdrConfig.PickUpKey.Value + ")";
        }

        // World change: the hold ends and every flag is cleared.
        internal static void Reset()
        {
            // End runs inside a try so the fields below are cleared even if it throws.
            try
            {
                if (active != null)
                {
                    End("world reset");
                }
            }
            catch (Exception e)
            {
                Plugin.LogOnce("drag-reset", "The Dead Remain: clearing the drag threw (" + e.Message + ").");
            }
            // Cleared again here because End may have thrown before clearing them.
            active = null;
            pending = null;
            // Back to the far-past value so the first frames of the new world are not blocked.
            lastEndFrame = -10;
            // A key request left set across worlds would attribute the next grab to the key.
            KeyRequest = false;
            Capping = false;
            ForcesEncumbered = false;
            LocalSEMan = null;
            LocalZanim = null;
        }
    }
}
