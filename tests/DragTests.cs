/*
 * Checks carcass dragging in the running game. Each test builds a world with a carcass at rest 3 m
 * ahead, then acts through keys, console commands or direct field and ZDO writes. It then reads
 * DragSession, the ZDO keys, HUD messages and "[tdr]" log lines. Multiplayer cases add a peer and
 * move ZDO ownership by hand, playing the other side of the ask, grant and pose-sync exchange.
 * GameWorld.Wait runs frames, so checks that follow a key press or a ZDO write wait first.
 */
using System;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using CrimsonBlood;
using Dismemberment;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class DragTests
    {
        /// <summary>
        /// Absent is never added as a peer, so an ask sent to it goes unanswered; Peer is added
        /// where an answer is wanted.
        /// </summary>
        private const long Peer = 2002L, Absent = 3003L;

        // A new world with a settled carcass 3 m ahead of the player (the commands reach 3 m); drag events logged.
        private static Carcass Settled(string prefab = "Boar", float metres = 3f)
        {
            Host.NewWorld();
            // Event logging on, so drop and heal reasons reach the log lines the tests read.
            TdrConfig.LogEvents.Value = true;
            GameWorld.Spawn(prefab, metres);
            GameWorld.KillNearest();
            // Thirty seconds lets the ragdoll come to rest; a carcass that is still moving is
            // refused.
            GameWorld.Wait(30f);
            return Nearest();
        }

        /// <summary>
        /// Searches 60 m, well past the 3 m command reach, so the carcass is found again after the
        /// player walks off or it reloads.
        /// </summary>
        private static Carcass Nearest() => CarcassRegistry.FindNearest(GameWorld.LocalPlayer.transform.position, 60f, null);
        /// <summary>
        /// Joining the answer lines lets one-line answers be compared exactly and longer ones
        /// searched.
        /// </summary>
        private static string Say(string line) => string.Join("\n", GameWorld.RunConsole(line));
        private static string Hud => GameWorld.LocalPlayer.m_messages.LastOrDefault();
        /// <summary>
        /// The drop reason sits in parentheses inside this line, as "(let go)".
        /// </summary>
        private static string DropReason => Host.LogLine("[tdr] drop ");
        /// <summary>
        /// The dragger's ZDO names what it holds: DragCarcass is the carcass id and DragBody is the
        /// gripped body's index in AllBodies.
        /// </summary>
        private static ZDO PlayerZdo => GameWorld.LocalPlayer.GetComponent<ZNetView>().GetZDO();
        private static ZDO Zdo(Carcass c) => c.NView.GetZDO();

        // A pose as the mod stores it (version 1, body count, world position and rotation per body), each body moved.
        private static byte[] Pose(Carcass c, Func<Rigidbody, Vector3> at)
        {
            var pkg = new ZPackage();
            pkg.Write(1);
            pkg.Write(c.AllBodies.Length);
            // Records follow AllBodies order; only the position comes from at, and the rotation is
            // the body's own.
            foreach (Rigidbody b in c.AllBodies) { pkg.Write(at(b)); pkg.Write(b.transform.rotation); }
            return pkg.GetArray();
        }

        /// <summary>
        /// Reads the stored Pose back in the layout Pose writes, skipping the leading int, the
        /// count and every rotation, and returns the "Head" position, or Vector3.zero when no body
        /// has that name.
        /// </summary>
        private static Vector3 StoredHead(Carcass c)
        {
            var pkg = new ZPackage(Zdo(c).GetByteArray(ZdoKeys.Pose));
            pkg.ReadInt(); pkg.ReadInt();
            Vector3 at = Vector3.zero;
            foreach (Rigidbody b in c.AllBodies) { Vector3 p = pkg.ReadVector3(); pkg.ReadQuaternion(); if (b.name == "Head") at = p; }
            return at;
        }

        [Fact]
        public void PickUpKey_GripsTheCarcass_AndBeginsTheDrag()
        {
            Carcass boar = Settled();
            Player player = GameWorld.LocalPlayer;
            player.SetCrouchToggle(true);
            GameWorld.Wait(0.1f);
            Assert.True(player.IsCrouching());
            // The body under the cursor, or null; the grip joint must land on this very body.
            Rigidbody looked = player.GetHoverObject() != null ? player.GetHoverObject().GetComponentInParent<Rigidbody>() : null;

            GameWorld.PressKey(KeyCode.P);
            Assert.Same(boar, DragSession.Held);
            // The grip is a ConfigurableJoint on that body whose connected body is kinematic and
            // carries a DragAnchor.
            ConfigurableJoint joint = boar.GetComponentInChildren<ConfigurableJoint>();
            Assert.True(joint.connectedBody.isKinematic);
            Assert.NotNull(joint.connectedBody.GetComponent<DragAnchor>());
            Assert.Same(looked, joint.GetComponent<Rigidbody>());
            // DragSpeedLarge bounds the cap from below and DragSpeedSmall from above.
            Assert.InRange(DragSession.SpeedCap, TdrConfig.DragSpeedLarge.Value, TdrConfig.DragSpeedSmall.Value);
            GameWorld.Wait(0.1f);
            // Grabbing stands the crouching player up and sets the encumbered animator flag.
            Assert.False(player.IsCrouching());
            Assert.True(player.GetZAnim().GetBool(DragHooks.EncumberedHash));
            Assert.Equal(boar.Id, PlayerZdo.GetZDOID(ZdoKeys.DragCarcass));
            // -1 is the fallback for an unset key, so a missing body index fails here.
            Assert.Equal(Array.IndexOf(boar.AllBodies, looked), PlayerZdo.GetInt(ZdoKeys.DragBody, -1));

            GameWorld.Walk(3f); // over it and on: now it trails the hand
            float from = boar.Center.z;
            GameWorld.Walk(3f);
            // The second 3 m walk must move the centre 2.7 to 3.3 m, showing that it follows
            // rather than lying behind.
            Assert.InRange(boar.Center.z - from, 2.7f, 3.3f);
        }

        [Fact]
        public void Grab_EachRefusalAnswersWithItsMessage()
        {
            Carcass boar = Settled();
            Player player = GameWorld.LocalPlayer;
            // Sets one blocking condition, expects the answer to name it and no drag to start,
            // then undoes it so the next case starts clean.
            void Refused(string why, Action set, Action clear)
            {
                set();
                Assert.Contains(why, Say("tdr_drag"));
                Assert.False(DragSession.Active);
                clear();
            }
            TdrConfig.EnableDragging.Value = false;
            Assert.Contains("Dragging is off", Say("tdr_drag"));
            GameWorld.PressKey(KeyCode.P);
            Assert.False(DragSession.Active);
            TdrConfig.EnableDragging.Value = true;
            Refused("not while swimming", () => player.m_swimming = true, () => player.m_swimming = false);
            Assert.Equal("Not while swimming", Hud);
            Refused("not while building", () => player.m_placeMode = true, () => player.m_placeMode = false);
            Refused("your hands are full", () => DismembermentApi.Carrying = true, () => DismembermentApi.Carrying = false);
            // A carcass owned by Peer with Drag naming Peer reads as held by someone else; the
            // undo clears Drag and takes ownership back.
            Refused("someone else is dragging it", () => { Zdo(boar).SetOwner(Peer); Zdo(boar).Set(ZdoKeys.Drag, Peer); },
                () => { Zdo(boar).Set(ZdoKeys.Drag, 0L); Zdo(boar).SetOwner(ZDOMan.GetSessionID()); });
            Refused("nothing left but bones", () => Say("tdr_stage 2"), () => { });

            Settled("Troll", 2f);
            Assert.Equal("Refused: too heavy to drag.", Say("tdr_drag"));
            // Built without the settling wait, so the freshly killed boar is still moving.
            Host.NewWorld();
            GameWorld.Spawn("Boar", 2f);
            GameWorld.KillNearest();
            Assert.Equal("Refused: wait until it lies still.", Say("tdr_drag"));
        }

        [Fact]
        public void WhileDragging_NoRunJumpOrCrouch_SpeedCapped_Encumbered()
        {
            Settled();
            Player player = GameWorld.LocalPlayer;
            Say("tdr_drag");
            // Run, crouch and jump are all asked for during the drag, and each must be blocked.
            player.SetRun(true);
            player.SetCrouchToggle(true);
            player.Jump();
            float start = Time.time;
            GameWorld.Walk(2f);
            // Elapsed time times the cap is the distance, so about 2 m means the player moved at
            // the cap.
            Assert.InRange((Time.time - start) * DragSession.SpeedCap, 1.9f, 2.2f); // walked at the cap, not at a run
            Assert.False(player.IsRunning());
            Assert.False(player.IsCrouching());
            Assert.Equal(0, player.m_jumpCount);
            Assert.True(player.GetZAnim().GetBool(DragHooks.EncumberedHash));
            Say("tdr_drop");
            GameWorld.Wait(0.1f);
            // After the drop the flag clears and a jump counts again.
            Assert.False(player.GetZAnim().GetBool(DragHooks.EncumberedHash));
            player.Jump();
            Assert.Equal(1, player.m_jumpCount);
        }

        [Fact]
        public void WhileDragging_EachEndCondition_LetsGo_AndItSettlesAgain()
        {
            Carcass boar = Settled();
            Player player = GameWorld.LocalPlayer;
            // m_dead is private on Character, so reflection marks the player dead without killing
            // it.
            FieldInfo dead = typeof(Character).GetField("m_dead", BindingFlags.Instance | BindingFlags.NonPublic);
            GameObject shipObject = new GameObject("ship");
            // Each entry holds the reason expected in the drop log line, an action that causes it,
            // and an undo run before the next round grabs the same carcass again.
            var ends = new (string why, Action set, Action clear)[]
            {
                ("attack", () => player.StartAttack(null, false), () => GameWorld.Wait(1f)),
                ("teleport", () => player.TeleportTo(player.transform.position, player.transform.rotation, false), () => { }),
                ("console", () => Say("tdr_drop"), () => { }),
                ("too far", () => player.transform.position += Vector3.back * 8f, () => player.transform.position += Vector3.forward * 8f),
                ("snagged", () => { boar.GetComponentInChildren<ConfigurableJoint>().GetComponent<Rigidbody>().isKinematic = true; GameWorld.Walk(-2f); },
                    () => GameWorld.Walk(2f)),
                ("death", () => dead.SetValue(player, true), () => dead.SetValue(player, false)),
                ("swimming", () => player.m_swimming = true, () => player.m_swimming = false),
                ("on a ship", () => player.m_standingOnShip = shipObject.AddComponent<Ship>(), () => player.m_standingOnShip = null),
                ("dodge", () => player.m_dodging = true, () => player.m_dodging = false),
                ("sleep", () => player.m_inBed = true, () => player.m_inBed = false),
            };
            foreach (var (why, set, clear) in ends)
            {
                Assert.StartsWith("Dragging Boar", Say("tdr_drag"));
                // Each round drags for 0.2 s, then gives the session 0.6 s to notice the condition
                // and let go.
                GameWorld.Wait(0.2f);
                set();
                GameWorld.Wait(0.6f);
                Assert.False(DragSession.Active, why);
                Assert.Contains("(" + why + ")", DropReason);
                clear();
            }
            // After every round the carcass must come to rest again within 10 s.
            GameWorld.Wait(10f);
            Assert.True(boar.Settled && !boar.Moving);
        }

        [Fact]
        public void ToggleLetsGoOnTheNextPress_HoldOnTheKeyLetGo()
        {
            Settled();
            // One press of P grabs and the next press lets go, logged as "(let go)".
            GameWorld.PressKey(KeyCode.P);
            GameWorld.Wait(0.5f);
            Assert.True(DragSession.Active);
            GameWorld.PressKey(KeyCode.P);
            Assert.False(DragSession.Active);
            Assert.Contains("(let go)", DropReason);
            GameWorld.Wait(10f);
            GameWorld.Walk(-3f); // it lay at the hand: step back to look at it

            // Shift with E is a second way to grab; a plain E press then lets go.
            Input.SetHeld(KeyCode.LeftShift, true); // Shift+E
            GameWorld.PressKey(KeyCode.E);
            Input.SetHeld(KeyCode.LeftShift, false);
            GameWorld.Wait(0.5f);
            Assert.True(DragSession.Active);
            GameWorld.PressKey(KeyCode.E);
            Assert.False(DragSession.Active);
            GameWorld.Wait(10f);

            // In Hold mode the drag lasts while P is held and ends on release, again logged as
            // "(let go)".
            TdrConfig.Drag.Value = DragMode.Hold;
            Input.SetHeld(KeyCode.P, true);
            GameWorld.Wait(1f);
            Assert.True(DragSession.Active);
            Input.SetHeld(KeyCode.P, false);
            GameWorld.Wait(0.1f);
            Assert.False(DragSession.Active);
            Assert.Contains("(let go)", DropReason);
        }

        [Fact]
        public void AskingTheOwner_GrantsOrDenies_AndAnUnansweredAskTimesOut()
        {
            Carcass boar = Settled();
            ZDO zdo = Zdo(boar);
            ZNet.instance.AddPeer(Peer, "Other");
            zdo.SetOwner(Peer);
            GameWorld.Wait(0.1f);
            // Another peer owns the carcass, so the command asks it instead of grabbing.
            Assert.StartsWith("Asked the owner", Say("tdr_drag"));
            Assert.Equal(ZDOMan.GetSessionID(), zdo.GetLong(ZdoKeys.Drag, 0L)); // granted: "tdr_drag" set, ownership handed over
            Assert.True(zdo.IsOwner());
            GameWorld.Wait(0.1f);
            Assert.Same(boar, DragSession.Held);
            Say("tdr_drop");
            GameWorld.Wait(10f);

            zdo.SetOwner(Absent); // asked of an owner that never answers...
            Assert.StartsWith("Asked the owner", Say("tdr_drag"));
            zdo.SetOwner(Peer); // ...then ownership moves to one that drags it itself, and it denies
            zdo.Set(ZdoKeys.Drag, Peer);
            // The denial lands within 1.5 s, well inside the 3.5 s the unanswered ask below needs
            // to time out.
            GameWorld.Wait(1.5f);
            Assert.Equal("Someone else is dragging it", Hud);
            Assert.False(DragSession.Active);

            zdo.Set(ZdoKeys.Drag, 0L);
            zdo.SetOwner(Absent);
            Assert.StartsWith("Asked the owner", Say("tdr_drag"));
            Assert.StartsWith("waiting for the owner", DragSession.StatusLine());
            // With no answer the ask is dropped: "No answer" shows on the HUD and the status goes
            // back to "not dragging".
            GameWorld.Wait(3.5f);
            Assert.Equal("No answer", Hud);
            Assert.StartsWith("not dragging", DragSession.StatusLine());
        }

        [Fact]
        public void PoseSync_AFollowerPuppetsTheDraggersPose_AndTheHandReachesForTheGrip()
        {
            Carcass boar = Settled();
            ZDO zdo = Zdo(boar);
            ZNet.instance.AddPeer(Peer, "Other");
            zdo.SetOwner(Peer); // the other peer drags it and sends its pose
            zdo.Set(ZdoKeys.Drag, Peer);
            Vector3 shift = new Vector3(2f, 0f, 0f);
            // Every body is shifted 2 m along x; target is where the first body should end up.
            byte[] moved = Pose(boar, b => b.transform.position + shift);
            Vector3 target = boar.AllBodies[0].transform.position + shift;
            zdo.Set(ZdoKeys.LivePose, moved);
            zdo.Set(ZdoKeys.PoseRev, zdo.GetInt(ZdoKeys.PoseRev) + 1, false);
            GameWorld.Wait(0.1f);
            // A live pose from the dragging peer makes this copy moving, unsettled and marked as
            // dragged by another.
            Assert.True(boar.Moving && !boar.Settled && boar.DraggedByOther);
            // After 0.1 s the first body is still 0.5 to 1.95 m short of the 2 m move, so it eases
            // in; a second later it has arrived.
            Assert.InRange(Vector3.Distance(boar.AllBodies[0].transform.position, target), 0.5f, 1.95f); // easing in
            GameWorld.Wait(1f);
            Assert.True(Vector3.Distance(boar.AllBodies[0].transform.position, target) < 0.01f);
            zdo.Set(ZdoKeys.Drag, 0L); // let go: the final pose and an empty live one
            zdo.Set(ZdoKeys.Pose, moved);
            zdo.Set(ZdoKeys.LivePose, new byte[0]);
            zdo.Set(ZdoKeys.PoseRev, zdo.GetInt(ZdoKeys.PoseRev) + 1, false);
            GameWorld.Wait(0.5f);
            // With the claim cleared and the live pose empty, the carcass settles at the final
            // pose.
            Assert.True(boar.Settled && !boar.Moving);

            zdo.SetOwner(ZDOMan.GetSessionID());
            // Taken before the drag, so the count below covers only revisions raised while walking
            // 2 m.
            int revision = zdo.GetInt(ZdoKeys.PoseRev);
            Say("tdr_drag");
            GameWorld.Walk(-2f);
            Assert.InRange(zdo.GetInt(ZdoKeys.PoseRev) - revision, 6, 10); // streamed at DragSyncHz while it moves
            Animator animator = GameWorld.LocalPlayer.GetComponentInChildren<Animator>();
            // While dragging, a HandIk sits on the player's animator and the right hand is fully
            // weighted, its target 0.1 to 0.63 m from the shoulder; dropping sets the weight back
            // to zero.
            Assert.NotNull(animator.GetComponent<HandIk>());
            Assert.Equal(1f, animator.GetIKPositionWeight(AvatarIKGoal.RightHand));
            Transform shoulder = animator.GetBoneTransform(HumanBodyBones.RightUpperArm);
            Assert.InRange(Vector3.Distance(animator.GetIKPosition(AvatarIKGoal.RightHand), shoulder.position), 0.1f, 0.63f);
            Say("tdr_drop");
            GameWorld.Wait(0.5f);
            Assert.Equal(0f, animator.GetIKPositionWeight(AvatarIKGoal.RightHand));
        }

        [Fact]
        public void BloodTrail_WithCrimsonBlood_UpToTheMaxDrops_NoneWhenOffOrMissing()
        {
            // The private static flag that records whether the blood link has bound; clearing it
            // lets the link bind again when the plug-in loads.
            FieldInfo bound = typeof(Plugin).Assembly.GetType("TheDeadRemain.CrimsonBloodLink")
                .GetField("bound", BindingFlags.Static | BindingFlags.NonPublic);
            // Drags for walk metres, drops, waits 10 s and returns how many splats the blood API
            // recorded.
            int Trail(int walk)
            {
                CrimsonBloodApi.Splats.Clear();
                Say("tdr_drag");
                GameWorld.Walk(walk);
                Say("tdr_drop");
                GameWorld.Wait(10f);
                return CrimsonBloodApi.Splats.Count;
            }
            Settled();
            Assert.Equal(0, Trail(6)); // no such plug-in
            bound.SetValue(null, false); // the link binds once, as at a game start with the plug-in installed
            Chainloader.LoadPlugin(typeof(CrimsonBloodPlugin));
            try
            {
                Assert.Contains("Crimson Blood bound", Say("tdr_status"));
                // With at most 2 drops exactly 2 appear; with 40, an 8 m drag leaves 4 to 40.
                TdrConfig.DragBloodMaxDrops.Value = 2;
                Assert.Equal(2, Trail(-6));
                TdrConfig.DragBloodMaxDrops.Value = 40;
                Assert.InRange(Trail(8), 4, 40);
                TdrConfig.DragBloodTrail.Value = false;
                Assert.Equal(0, Trail(-6));
            }
            finally
            {
                // Unloading the plug-in and clearing the flag leave later tests with no blood
                // plug-in.
                Chainloader.UnloadPlugin(CrimsonBloodPlugin.Guid);
                bound.SetValue(null, false);
            }
        }

        [Fact]
        public void Joints_HealedOnGrabAndLoad_UnlessADismembermentCutIsNotApplied()
        {
            Carcass boar = Settled();
            ZDO zdo = Zdo(boar);
            Vector3 head = StoredHead(boar);
            // The stored pose with only the head lifted 0.3 m, which opens one joint gap of 0.3 m.
            byte[] stretched = Pose(boar, b => b.transform.position + (b.name == "Head" ? Vector3.up * 0.3f : Vector3.zero));
            zdo.Set(ZdoKeys.Pose, stretched);
            zdo.Set(ZdoKeys.PoseRev, zdo.GetInt(ZdoKeys.PoseRev) + 1, false);
            Say("tdr_drag");
            Assert.Contains("(grab): 1 joint(s), largest 0.3", Host.LogLine("[tdr] heal "));
            Say("tdr_drop");
            GameWorld.Wait(10f);

            // Writes the stretched pose again, applies mark, then unloads and reloads the carcass
            // from its ZDO so the load path runs.
            Carcass Reload(Action mark)
            {
                zdo.Set(ZdoKeys.Pose, stretched);
                mark();
                ZNetScene.instance.Unload(Nearest().NView);
                ZNetScene.instance.Load(zdo);
                GameWorld.Wait(1f);
                return Nearest();
            }
            boar = Reload(() => { });
            Assert.Contains("largest gap 0.000", Say("tdr_joints"));
            Assert.True(Vector3.Distance(StoredHead(boar), head) < 0.05f); // the healed pose is stored
            // With a cut normal set, the healed pose is not stored and the head stays over 0.25 m
            // up; a cut bone named "Head" has the same effect.
            boar = Reload(() => zdo.Set(ZdoKeys.DismembermentCutNormal, Vector3.up));
            Assert.Contains("not stored", Host.LogLine("[tdr] heal "));
            Assert.True(StoredHead(boar).y - head.y > 0.25f);
            zdo.Set(ZdoKeys.DismembermentCutNormal, Vector3.zero);
            boar = Reload(() => zdo.Set(ZdoKeys.DismembermentBone, "Head"));
            Assert.True(StoredHead(boar).y - head.y > 0.25f);
        }

        [Fact]
        public void Commands_DragDropAndJoints()
        {
            Carcass boar = Settled();
            Assert.Equal("Not dragging anything.", Say("tdr_drop"));
            Assert.Contains("largest gap 0.000 m", Say("tdr_joints"));
            Assert.Equal("Dragging Boar " + boar.Id + ".", Say("tdr_drag"));
            Assert.Contains("Already dragging", Say("tdr_drag"));
            Assert.Contains("Boar " + boar.Id + ": ", Say("tdr_joints"));
            Assert.Equal("Let go of Boar " + boar.Id + ".", Say("tdr_drop"));
            // Four metres back puts the carcass outside the 3 m reach.
            GameWorld.Walk(-4f);
            Assert.Equal("No carcass within 3 m.", Say("tdr_drag"));
        }
    }
}
