/*
 * Tests the mod's public API for other mods, DeadRemainApi, from the caller's side: registering
 * carcasses from live creatures or prefab names, querying them by range, nearest and stage,
 * claiming feeding slots, tying objects to a carcass, and the created and stage-changed events.
 * Each test starts from Host.NewWorld and moves time with GameWorld.Wait or console commands such
 * as tdr_age, tdr_stage and tdr_clear. Results are checked against the mod's own state,
 * CarcassRegistry, FeedingSlots and TiedObjects, so the API and the mod are shown to share one set
 * of carcasses and slots. One test patches Ragdoll.Setup through Harmony to call the API in the
 * middle of a death, passing the dying creature and the result through static fields.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using HarmonyLib;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class ApiTests
    {
        // Another mod's hook on the death's ragdoll, after the mod's own: it registers the dying creature there.
        private static Character s_dying;
        /// <summary>
        /// Handle returned by the register call made inside the ragdoll hook, read back by the
        /// test; a null here after a kill means the hook ran and was refused.
        /// </summary>
        private static CarcassHandle s_registered;
        /// <summary>
        /// Clears s_dying before anything else, so a later Ragdoll.Setup with no creature queued
        /// does nothing. It switches the mod back on before registering, so a null result can only
        /// come from the death having left no carcass, not from the off switch.
        /// </summary>
        private static void AfterRagdollSetup()
        {
            Character c = s_dying;
            s_dying = null;
            if (c == null) return;
            TdrConfig.Enabled.Value = true;
            s_registered = DeadRemainApi.RegisterCarcass(c);
        }

        /// <summary>
        /// Blunt damage 1000 above the creature's current health, so the single Damage call is
        /// expected to kill it.
        /// </summary>
        private static void Kill(Character c)
        {
            var hit = new HitData { m_point = c.transform.position };
            hit.m_damage.m_blunt = c.GetHealth() + 1000f;
            c.Damage(hit);
        }

        /// <summary>
        /// One pass through a carcass's life as an API caller sees it: created from a live boar,
        /// found by range, fed on, tied to, then aged twice by console. The handler reads the stage
        /// during the event, so the heard list [1, 2] shows one event per step, each raised after
        /// the new stage is set.
        /// </summary>
        [Fact]
        public void ACaller_RegistersFindsAgesClaimsHearsAndTies()
        {
            Host.NewWorld();
            Character boar = GameWorld.Spawn("Boar");
            Character wolf = GameWorld.Spawn("Wolf", 6f);
            var heard = new List<int>();
            Action<CarcassHandle> hear = h => heard.Add(DeadRemainApi.GetStage(h));
            DeadRemainApi.CarcassStageChanged += hear;
            try
            {
                CarcassHandle h = DeadRemainApi.RegisterCarcass(boar);
                Assert.NotNull(h);
                // Three seconds lets the carcass settle. The feeding test shows that a claim made
                // before settling is refused.
                GameWorld.Wait(3f);
                Assert.Equal(new[] { h }, DeadRemainApi.GetCarcassesInRange(boar.transform.position, 5f));
                Assert.Equal(DeadRemainApi.StageFresh, DeadRemainApi.GetStage(h));

                Assert.True(DeadRemainApi.ClaimFeedingSlot(h, wolf));
                DeadRemainApi.ReleaseFeedingSlot(h, wolf);

                var banner = new GameObject("banner");
                Assert.True(DeadRemainApi.TieToCarcass(banner, boar.transform.position, 5f));

                GameWorld.RunConsole("tdr_age 1");
                Assert.Equal(DeadRemainApi.StagePicked, DeadRemainApi.GetStage(h));
                GameWorld.RunConsole("tdr_age 1");
                Assert.Equal(DeadRemainApi.StageBones, DeadRemainApi.GetStage(h));
                Assert.Equal(new[] { 1, 2 }, heard);
                GameWorld.Wait(1f);
                // The banner was tied at fresh, and the bones stage removes it within a second. A
                // destroyed Unity object compares equal to null.
                Assert.True(banner == null);
            }
            finally { DeadRemainApi.CarcassStageChanged -= hear; }
        }

        /// <summary>
        /// With no world every call is refused. With a world, registering during a death returns
        /// the carcass that death made, a creature owned by another peer gets back only that peer's
        /// carcass, and prefab and live registrations add exactly one carcass each.
        /// </summary>
        [Fact]
        public void Register_RefusedWithoutAWorld_DeduplicatedAgainstADeath_AndByPrefab()
        {
            Host.NewWorld();
            // Leaves the world but keeps the mod loaded and enabled, so the refusals come from the
            // missing world alone.
            GameWorld.Leave(); // loaded and enabled, but no world
            Assert.Null(DeadRemainApi.RegisterCarcass("Boar", Vector3.zero, Quaternion.identity));
            Assert.Empty(DeadRemainApi.GetCarcassesInRange(Vector3.zero, 100f));
            Assert.False(DeadRemainApi.TieToCarcass(new GameObject("early"), Vector3.zero, 100f));

            Host.NewWorld();
            var caller = new Harmony("tests.api.caller");
            // A postfix on Ragdoll.Setup runs after the mod's own hook on it, so the carcass of
            // the death already exists when AfterRagdollSetup registers.
            caller.Patch(AccessTools.Method(typeof(Ragdoll), "Setup"), postfix: new HarmonyMethod(typeof(ApiTests), nameof(AfterRagdollSetup)));
            try
            {
                Kill(s_dying = GameWorld.Spawn("Deer"));
                Assert.Equal(1, CarcassRegistry.Count);
                // The hook's handle has the Id of the only carcass, so the death was not counted
                // twice.
                Assert.Equal(CarcassRegistry.Loaded[0].Id, s_registered?.Id);

                // A death that left no carcass (the mod was off) is not made into one afterwards.
                TdrConfig.Enabled.Value = false;
                Kill(s_dying = GameWorld.Spawn("Boar", 8f));
                // s_registered held the deer's handle. Null now shows that the hook ran for the
                // boar and was refused, and the count stays 1.
                Assert.Null(s_registered);
                Assert.Equal(1, CarcassRegistry.Count);
            }
            finally { caller.UnpatchAll(caller.Id); }

            // A creature another peer owns only gets back that peer's carcass of it, never a new one.
            Character wolf = GameWorld.Spawn("Wolf", 12f);
            // Owner 77 stands for another peer owning the live wolf.
            wolf.GetComponent<ZNetView>().GetZDO().SetOwner(77L);
            // Registering by prefab name always makes a new carcass at the given place, owned
            // here. The count becomes 2: the deer and this one.
            CarcassHandle theirs = DeadRemainApi.RegisterCarcass("Wolf", wolf.transform.position, wolf.transform.rotation);
            Assert.Null(DeadRemainApi.RegisterCarcass(wolf)); // that carcass is still ours, not the owner's
            ZDOMan.instance.GetZDO(theirs.Id).SetOwner(77L);
            // Once the carcass near the wolf is handed to the wolf's owner, it is returned for the
            // wolf instead of null, and nothing new is made.
            Assert.Equal(theirs, DeadRemainApi.RegisterCarcass(wolf));
            Assert.Equal(2, CarcassRegistry.Count);

            // Ten metres from the player, clear of the wolf's carcass, so it is a new one and the
            // count reaches 3. An unknown prefab name gives null and leaves the count at 3.
            Vector3 at = GameWorld.LocalPlayer.transform.position + new Vector3(10f, 0f, 0f);
            Assert.NotNull(DeadRemainApi.RegisterCarcass("Wolf", at, Quaternion.identity));
            Assert.Null(DeadRemainApi.RegisterCarcass("NoSuchThing", at, Quaternion.identity));
            Assert.Equal(3, CarcassRegistry.Count);

            // The same live creature registered twice gets its one carcass back.
            Character boar = GameWorld.Spawn("Boar", 6f);
            CarcassHandle once = DeadRemainApi.RegisterCarcass(boar);
            Assert.Equal(once, DeadRemainApi.RegisterCarcass(boar));
            Assert.Equal(4, CarcassRegistry.Count);
        }
    
        /// <summary>
        /// Three carcasses ahead of the player at 2, 4 and 12 m. The closest is then staged to
        /// gone, and the test checks that gone carcasses drop out of every query and that handles
        /// compare by Id.
        /// </summary>
        [Fact]
        public void Queries_RangeAndNearestLeaveOutTheFarAndTheGone_AndHandlesCompareById()
        {
            Host.NewWorld();
            Vector3 p = GameWorld.LocalPlayer.transform.position;
            CarcassHandle near = DeadRemainApi.RegisterCarcass("Boar", p + new Vector3(0f, 0f, 4f), Quaternion.identity);
            CarcassHandle far = DeadRemainApi.RegisterCarcass("Deer", p + new Vector3(0f, 0f, 12f), Quaternion.identity);
            CarcassHandle gone = DeadRemainApi.RegisterCarcass("Wolf", p + new Vector3(0f, 0f, 2f), Quaternion.identity);
            GameWorld.Wait(3f);
            // The gone assertions below show this console command acted on the 2 m carcass, the
            // closest of the three to the player.
            GameWorld.RunConsole("tdr_stage 3");
            GameWorld.Wait(1f);

            // Within 8 m only the 4 m carcass remains, because the 2 m one is gone. At 20 m the 12
            // m one joins.
            Assert.Equal(new[] { near }, DeadRemainApi.GetCarcassesInRange(p, 8f));
            Assert.Equal(2, DeadRemainApi.GetCarcassesInRange(p, 20f).Count);
            Assert.Equal(near, DeadRemainApi.FindNearestCarcass(p, 20f));
            // From 20 m ahead the 12 m carcass lies 8 m away and the 4 m one 16 m. From 40 m ahead
            // the nearest lies 28 m off, beyond the 20 m limit, so the result is null.
            Assert.Equal(far, DeadRemainApi.FindNearestCarcass(p + new Vector3(0f, 0f, 20f), 20f));
            Assert.Null(DeadRemainApi.FindNearestCarcass(p + new Vector3(0f, 0f, 40f), 20f));

            Assert.Equal(DeadRemainApi.StageGone, DeadRemainApi.GetStage(gone));
            Assert.Equal(0f, DeadRemainApi.GetScentStrength(gone));
            Assert.False(DeadRemainApi.TryGetCarcassCenter(gone, out _));
            Assert.True(DeadRemainApi.TryGetCarcassCenter(near, out Vector3 center));
            // The centre is allowed 1.5 m of drift from where the carcass was placed. A fresh
            // carcass's scent is expected between 0.9 and 1.
            Assert.InRange(Vector3.Distance(center, p + new Vector3(0f, 0f, 4f)), 0f, 1.5f);
            Assert.InRange(DeadRemainApi.GetScentStrength(near), 0.9f, 1f);

            // Each query makes a new handle object, so equality, the hash code and HashSet
            // membership must all follow the carcass Id, not the reference.
            CarcassHandle same = DeadRemainApi.GetCarcassesInRange(p, 8f)[0];
            Assert.False(ReferenceEquals(near, same));
            Assert.True(near == same && near.Equals((object)same) && near.GetHashCode() == same.GetHashCode());
            Assert.True(near != far && near != null && !near.Equals(null));
            Assert.Equal(2, new HashSet<CarcassHandle> { near, same, far }.Count);
        }

        /// <summary>
        /// With MaxFeeders at 2, a claim is refused before the carcass settles. A repeat claim by
        /// the same feeder takes no second slot. A release frees a slot for the next claimant, and
        /// FeedingSlots reports the same counts as the API.
        /// </summary>
        [Fact]
        public void FeedingSlots_ClaimsStopAtMaxFeeders_SharedWithTheModsOwnScavengers()
        {
            Host.NewWorld();
            TdrConfig.MaxFeeders.Value = 2;
            CarcassHandle h = DeadRemainApi.RegisterCarcass(GameWorld.Spawn("Boar"));
            Assert.False(DeadRemainApi.ClaimFeedingSlot(h, GameWorld.Spawn("Wolf", 5f))); // not settled yet
            GameWorld.Wait(3f);
            Character a = GameWorld.Spawn("Wolf", 5f), b = GameWorld.Spawn("Wolf", 5f), c = GameWorld.Spawn("Wolf", 5f);
            CarcassRegistry.TryGet(h.Id, out Carcass carcass);

            Assert.True(DeadRemainApi.ClaimFeedingSlot(h, a));
            Assert.True(DeadRemainApi.ClaimFeedingSlot(h, a)); // already feeding: counted once
            Assert.True(DeadRemainApi.IsFeedingSlotFree(h));
            Assert.True(DeadRemainApi.ClaimFeedingSlot(h, b));
            Assert.False(DeadRemainApi.IsFeedingSlotFree(h));
            Assert.False(FeedingSlots.IsSlotFree(carcass));
            Assert.False(DeadRemainApi.ClaimFeedingSlot(h, c));
            Assert.Equal(2, FeedingSlots.CountFeeders(carcass));

            DeadRemainApi.ReleaseFeedingSlot(h, a);
            Assert.True(FeedingSlots.IsSlotFree(carcass));
            Assert.True(DeadRemainApi.ClaimFeedingSlot(h, c));
            // The release at 279 dropped a, and c has since taken the freed slot, so a is now
            // refused like any third feeder.
            Assert.False(DeadRemainApi.ClaimFeedingSlot(h, a));
        }

        /// <summary>
        /// Each throwing handler is added ahead of a recording one, so the recording handler only
        /// runs if the mod catches and logs the exception and then goes on with the rest of the
        /// list.
        /// </summary>
        [Fact]
        public void Events_AThrowingHandlerIsLogged_AndTheRestStillRun()
        {
            Host.NewWorld();
            var created = new List<CarcassHandle>();
            var staged = new List<int>();
            Action<CarcassHandle> throwOnCreate = h => throw new InvalidOperationException("caller bug");
            Action<CarcassHandle> throwOnStage = h => throw new InvalidOperationException("caller bug 2");
            Action<CarcassHandle> onCreate = created.Add;
            Action<CarcassHandle> onStage = h => staged.Add(DeadRemainApi.GetStage(h));
            DeadRemainApi.CarcassCreated += throwOnCreate;
            DeadRemainApi.CarcassCreated += onCreate;
            DeadRemainApi.CarcassStageChanged += throwOnStage;
            DeadRemainApi.CarcassStageChanged += onStage;
            try
            {
                GameWorld.Spawn("Boar");
                // Kills the boar just spawned, so CarcassCreated fires for the mod's own carcass
                // as well as for API registrations.
                GameWorld.KillNearest();
                GameWorld.Wait(3f);
                Assert.Equal(CarcassRegistry.Loaded[0].Id, Assert.Single(created).Id);
                GameWorld.RunConsole("tdr_stage 1");
                Assert.Equal(new[] { 1 }, staged);
                // The closing parenthesis means only "caller bug" ending there passes, so a line
                // carrying "caller bug 2" would not satisfy this check.
                Assert.Contains("caller bug)", Host.LogLine("a CarcassCreated handler"));
                Assert.Contains("caller bug 2", Host.LogLine("a CarcassStageChanged handler"));
            }
            finally
            {
                DeadRemainApi.CarcassCreated -= throwOnCreate;
                DeadRemainApi.CarcassCreated -= onCreate;
                DeadRemainApi.CarcassStageChanged -= throwOnStage;
                DeadRemainApi.CarcassStageChanged -= onStage;
            }
        }

        /// <summary>
        /// A carcass holds at most 32 tied objects. The 33rd tie destroys the oldest within a
        /// second, and clearing the carcass destroys every tied object and empties TiedObjects.
        /// </summary>
        [Fact]
        public void Ties_AtMost32TheOldestMakingRoom_AndGoneWithTheCarcass()
        {
            Host.NewWorld();
            Vector3 p = GameWorld.LocalPlayer.transform.position + new Vector3(0f, 0f, 4f);
            DeadRemainApi.RegisterCarcass("Boar", p, Quaternion.identity);
            GameWorld.Wait(3f);
            GameObject[] tied = Enumerable.Range(0, 33).Select(i => new GameObject("tied" + i)).ToArray();
            // A tie 30 m from the carcass with a 5 m radius finds nothing and fails.
            // TieToCarcassOf fails for an object that is not part of a carcass, and succeeds for
            // the carcass's own rigidbody object.
            Assert.False(DeadRemainApi.TieToCarcass(tied[0], p + new Vector3(30f, 0f, 0f), 5f));
            Assert.False(DeadRemainApi.TieToCarcassOf(tied[0], tied[1]));
            Assert.True(DeadRemainApi.TieToCarcassOf(tied[0], CarcassRegistry.Loaded[0].GetComponentInChildren<Rigidbody>().gameObject));
            for (int i = 1; i < 33; i++) Assert.True(DeadRemainApi.TieToCarcass(tied[i], p, 5f));
            Assert.Equal(32, TiedObjects.Count);
            GameWorld.Wait(1f);
            // tied[0] was tied first, so it is the one removed when the 33rd tie exceeds 32.
            Assert.True(tied[0] == null);
            Assert.True(tied.Skip(1).All(go => go != null));

            GameWorld.RunConsole("tdr_clear");
            GameWorld.Wait(1f);
            Assert.True(tied.All(go => go == null));
            Assert.Equal(0, TiedObjects.Count);
        }
    }
}
