/*
 * Tests for how a kill becomes a carcass and what happens to it afterwards. A kill either becomes
 * a persistent marked carcass or is refused back to the vanilla ragdoll. The tests also cover the
 * zone and world caps, settling, freezing and reverting, reloading from the ZDO, the server index,
 * removals on remote owners, and the console commands. Each test starts a fresh world, sets
 * TdrConfig values before the action they govern, and then advances time with GameWorld.Wait so
 * ticks, ttls, scans and sweeps can run. Log checks take Mark before an action and search only the
 * lines written after it.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class CarcassTests
    {
        // ---------------------------------------------------------------- helpers

        private static void World()
        {
            // A fresh world per test keeps carcasses, ZDOs and config from leaking between tests.
            Host.NewWorld();
            // Event logging must be on, or none of the Logged assertions can pass.
            TdrConfig.LogEvents.Value = true;
        }

        /// <summary>Spawns the creature, kills it and returns the carcass its death made (null when none).</summary>
        private static Carcass Kill(string prefab, float metres = 4f, bool boss = false)
        {
            // A copied snapshot of what was loaded before the death. The new carcass is then the
            // first loaded one not in it.
            var before = CarcassRegistry.Loaded.ToList();
            // The boss flag is set on the spawned creature before it dies, so the refusal check
            // sees it at death.
            GameWorld.Spawn(prefab, metres).m_boss = boss;
            GameWorld.KillNearest();
            // Destroyed Unity objects compare equal to null, so they are filtered out here.
            return CarcassRegistry.Loaded.FirstOrDefault(c => c != null && !before.Contains(c));
        }

        /// <summary>
        /// Only lines appended after mark are searched, so earlier lines from the same test cannot
        /// satisfy a later check. Matching is by substring.
        /// </summary>
        private static bool Logged(int mark, string text) => BepInEx.Logging.Logger.Lines.Skip(mark).Any(l => l.Contains(text));
        private static int Mark => BepInEx.Logging.Logger.Lines.Count;
        /// <summary>
        /// Counts live dropped item objects, not their stack sizes.
        /// </summary>
        private static int Items => ItemDrop.s_instances.Count(i => i != null);
        /// <summary>
        /// Console output is joined with newlines so multi-line replies can be matched with
        /// Contains or a regex.
        /// </summary>
        private static string Run(string line) => string.Join("\n", GameWorld.RunConsole(line));
        /// <summary>
        /// A ZDO counts as alive only while ZDOMan still returns it by its uid.
        /// </summary>
        private static bool Alive(ZDO zdo) => ZDOMan.instance.GetZDO(zdo.m_uid) != null;

        /// <summary>A carcass ZDO with no object loaded (a zone nobody is in), as a save holds it.</summary>
        private static ZDO Stored(Vector3 at, float deathDay)
        {
            // Only a ZDO with the ragdoll prefab hash is created, with no GameObject. The caps,
            // scans and decay sweeps must therefore work from ZDO fields alone.
            ZDO zdo = ZDOMan.instance.CreateNewZDO(at, "Boar_ragdoll".GetStableHashCode());
            zdo.Persistent = true;
            zdo.Set(ZdoKeys.Marker, 1, false);
            zdo.Set(ZdoKeys.Species, "Boar");
            zdo.Set(ZdoKeys.DeathDay, deathDay);
            // LastUpdate is set to now so the stored carcass has not decayed unless a test
            // backdates it.
            zdo.Set(ZdoKeys.LastUpdate, (float)GameTime.NowDay);
            return zdo;
        }

        private static PrivateArea Ward(bool enabled)
        {
            // A guard stone with its ZNetView. SetEnabled decides whether its area blocks
            // carcasses.
            var go = new GameObject("guard_stone");
            go.AddComponent<ZNetView>();
            PrivateArea ward = go.AddComponent<PrivateArea>();
            ward.SetEnabled(enabled);
            return ward;
        }

        // ---------------------------------------------------------------- 1. a death makes a carcass

        [Fact]
        public void ADeathLeavesAPersistentMarkedCarcass_AnnouncedRaisedAndLogged()
        {
            World();
            // Taking the mark before the kill keeps the create line in the searched range.
            int mark = Mark, raised = 0;
            System.Action<CarcassHandle> count = h => raised++;
            DeadRemainApi.CarcassCreated += count;
            Carcass carcass;
            // The handler is removed in finally so the static event does not keep counting in
            // later tests.
            try { carcass = Kill("Boar"); }
            finally { DeadRemainApi.CarcassCreated -= count; }

            Assert.NotNull(carcass);
            ZDO zdo = carcass.NView.GetZDO();
            Assert.True(zdo.Persistent);
            Assert.Equal(1, zdo.GetInt(ZdoKeys.Marker, 0));
            Assert.Equal("Boar", zdo.GetString(ZdoKeys.Species, ""));
            // The death day must match the current game day to two decimal places.
            Assert.Equal((float)GameTime.NowDay, zdo.GetFloat(ZdoKeys.DeathDay, 0f), 2);
            Assert.Equal(1f, zdo.GetFloat(ZdoKeys.Size, 0f), 3);
            // -1 is the absent value here, so this only checks that each key was written.
            foreach (int key in new[] { ZdoKeys.FeedProgress, ZdoKeys.LastUpdate, ZdoKeys.BiomeMultiplier })
                Assert.NotEqual(-1f, zdo.GetFloat(key, -1f));
            // A new carcass starts at stage 0, which the commands show as Fresh.
            Assert.Equal(0, zdo.GetInt(ZdoKeys.Stage, -1));
            Assert.Equal(1, ServerCarcassIndex.Count);
            Assert.Equal(1, raised);
            // The create line carries the species, the carcass Id, the cause and the biome the
            // death happened in.
            Assert.True(Logged(mark, "[tdr] create Boar " + carcass.Id + " (death) biome=Meadows"));
        }

        [Fact]
        public void EachRefusalLeavesTheVanillaRagdoll_WithItsReasonLogged()
        {
            World();
            int mark = Mark;
            // With the mod disabled every death falls back to the vanilla ragdoll.
            TdrConfig.Enabled.Value = false;
            int ragdolls = Object.FindObjectsOfType<Ragdoll>().Length, items = Items;
            Assert.Null(Kill("Boar"));
            Assert.True(Logged(mark, "vanilla Boar (disabled)"));
            GameWorld.Wait(9f); // the vanilla ragdoll goes at its ttl and drops the loot
            // The ragdoll count returning to its start shows the vanilla body went away, and the
            // item count rising shows it left its loot.
            Assert.Equal(ragdolls, Object.FindObjectsOfType<Ragdoll>().Length);
            Assert.True(Items > items);

            TdrConfig.Enabled.Value = true;
            // A boss is always refused, whatever the species lists say.
            Assert.Null(Kill("Boar", boss: true));
            Assert.True(Logged(mark, "vanilla Boar (player or boss)"));
            // Hare is refused because it is not on the default carcass species list.
            Assert.Null(Kill("Hare"));
            Assert.True(Logged(mark, "vanilla Hare (species list)"));

            // An enabled ward refuses carcasses, unless CarcassesInWards is on.
            PrivateArea ward = Ward(true);
            Assert.Null(Kill("Boar"));
            Assert.True(Logged(mark, "vanilla Boar (ward)"));
            TdrConfig.CarcassesInWards.Value = true;
            Assert.NotNull(Kill("Boar"));
            TdrConfig.CarcassesInWards.Value = false;
            // A disabled ward no longer refuses, so the Deer gets a carcass.
            ward.SetEnabled(false);
            Assert.NotNull(Kill("Deer"));
        }

        [Fact]
        public void TheCreatureLists_MatchStarsAndCase_AndNeverCarcassWins()
        {
            World();
            // Entries are trimmed and matched without case, and a star may match nothing. So
            // "Grling" matches Gr*ling and "Reed" matches *ee*.
            TdrConfig.CarcassCreatures.Value = " boar , Gr*ling, *olf, Troll*, *ee*, **";
            // Troll* would accept Troll_Summoned, but a NeverCarcass match wins, again without
            // regard to case.
            TdrConfig.NeverCarcass.Value = "TROLL_summoned, ab*ba";
            foreach (string yes in new[] { "Boar", "BOAR", "Greyling", "Grling", "Wolf", "Troll", "Deer", "Reed" })
                Assert.True(Species.IsCarcassSpecies(yes), yes);
            // A pattern must match the whole name. "Boarx" fails boar and "Grlin" fails Gr*ling,
            // and the empty name matches nothing.
            foreach (string no in new[] { "Boarx", "Grlin", "Wolfx", "Troll_Summoned", "Hare", "" })
                Assert.False(Species.IsCarcassSpecies(no), no);
            Assert.Equal(5, Species.CarcassPatternCount);

            TdrConfig.CarcassCreatures.Value = "*";
            Assert.True(Species.IsCarcassSpecies("Anything"));
            Assert.True(Species.IsCarcassSpecies("aba"));   // "ab*ba" needs both ends apart
            Assert.False(Species.IsCarcassSpecies("abba"));
            Assert.False(Species.IsCarcassSpecies("Troll_Summoned"));
        }

        // ---------------------------------------------------------------- 2. zone cap

        [Fact]
        public void APastTheZoneCapCarcass_SendsTheEarliestDeathInThatZoneToGone_ItsLootFirst()
        {
            World();
            // With a cap of 2, the third carcass in a zone forces one out.
            TdrConfig.MaxPerZone.Value = 2;
            int mark = Mark;
            // This stored carcass is the oldest of all, but being in another zone keeps it outside
            // this cap.
            ZDO elsewhere = Stored(new Vector3(200f, 32f, 0f), 0f); // the oldest, but in another zone
            Carcass first = Kill("Boar");
            Carcass second = Kill("Deer");
            // Moving the Deer's death half a day before the Boar's makes it the zone's earliest.
            // Choice goes by DeathDay, not by spawn order.
            second.NView.GetZDO().Set(ZdoKeys.DeathDay, first.DeathDay - 0.5f); // died earlier than the first
            int items = Items;
            Kill("Wolf");
            Assert.True(Logged(mark, "gone Deer " + second.Id + " (cap-zone)"));
            // The evicted carcass drops its loot before it goes.
            Assert.True(Items > items);
            Assert.Equal(new[] { "Boar", "Wolf" }, CarcassRegistry.Loaded.Where(c => c != null).Select(c => c.Species).OrderBy(s => s));
            Assert.True(Alive(elsewhere));
        }

        [Fact]
        public void TheZoneCapLeavesACarcassBeingDragged()
        {
            Host.NewWorld();
            TdrConfig.MaxPerZone.Value = 1;
            // Killed 3 m away so the carcass is within reach of tdr_drag.
            GameWorld.Spawn("Boar", 3f);
            GameWorld.KillNearest();
            // The 30 s wait lets the body settle before the drag starts.
            GameWorld.Wait(30f);
            Assert.StartsWith("Dragging", GameWorld.RunConsole("tdr_drag")[0]);
            // The Deer is the nearest creature left alive, so KillNearest kills it.
            GameWorld.Spawn("Deer", 8f);
            GameWorld.KillNearest();
            GameWorld.Wait(1f);
            // Both carcasses stay although the cap is 1, because the dragged one is never evicted.
            Assert.Equal(2, CarcassRegistry.Count);
            Assert.StartsWith("Let go", GameWorld.RunConsole("tdr_drop")[0]);
        }

        // ---------------------------------------------------------------- 3. settle, freeze or revert

        [Fact]
        public void AStillCarcassFreezes_OnTheItemLayer_WithItsPoseWritten()
        {
            World();
            Carcass carcass = Kill("Boar");
            // Three seconds is long enough for an undisturbed carcass to lie still and freeze.
            GameWorld.Wait(3f);
            Assert.True(carcass.Settled);
            // Frozen means every body is kinematic, every collider is on the item layer, the pose
            // is stored in the ZDO and the registry reports it frozen.
            Assert.All(carcass.AllBodies, b => Assert.True(b.isKinematic));
            Assert.All(carcass.GetComponentsInChildren<Collider>(), c => Assert.Equal(LayerMask.NameToLayer("item"), c.gameObject.layer));
            Assert.NotNull(carcass.NView.GetZDO().GetByteArray(ZdoKeys.Pose, null));
            Assert.True(CarcassRegistry.IsFrozen(carcass.Ragdoll));
        }

        [Fact]
        public void ACarcassStillMovingFreezesAtTheSettleTimeout()
        {
            World();
            // The timeout is shortened to 3 s so the freeze can be forced within the test.
            TdrConfig.SettleTimeoutSeconds.Value = 3f;
            int mark = Mark;
            Carcass carcass = Kill("Boar");
            // Sliding bodies never become still, so only the timeout can freeze them.
            foreach (Rigidbody body in carcass.AllBodies) body.linearVelocity = new Vector3(5f, 0f, 0f); // sliding away
            // At 2.5 s the carcass is still loose, and at 3.5 s it has been frozen by the timeout.
            GameWorld.Wait(2.5f);
            Assert.False(carcass.Settled);
            GameWorld.Wait(1f);
            Assert.True(carcass.Settled);
            // "after 3." matches the start of the logged seconds, whatever decimals follow.
            Assert.True(Logged(mark, "settled Boar " + carcass.Id + " after 3."));
        }

        [Fact]
        public void ACarcassUnderwaterFloatingOrOnAShipReverts_LootDroppedBodyRemoved()
        {
            World();
            int mark = Mark;
            // A water level of 40 puts the ground, and the carcass on it, under water.
            ZoneSystem.instance.m_waterLevel = 40f;
            Revert("underwater", mark);

            ZoneSystem.instance.m_waterLevel = 32f;
            GameWorld.Ground.transform.position = new Vector3(0f, -10f, 0f); // at the surface of 10 m of water
            Revert("floating", mark);

            // The water level is dropped below the ground so only the deck can cause the next
            // revert.
            ZoneSystem.instance.m_waterLevel = 30f;

            GameWorld.Ground.transform.position = Vector3.zero;
            // The deck is on the vehicle layer, the one a ship's hull uses.
            var deck = new GameObject("deck") { layer = LayerMask.NameToLayer("vehicle") };
            deck.transform.SetParent(GameWorld.Root.transform); // gone with the world
            deck.AddComponent<BoxCollider>().size = new Vector3(6f, 0.5f, 6f);
            deck.transform.position = new Vector3(0f, 31.75f, 4f); // level with the ground
            Revert("ship", mark);
        }

        [Fact]
        public void ACarcassDraggedIntoAWardReverts_WhenDragIntoWardsIsOff()
        {
            World();
            // With DragIntoWards off, a carcass dropped inside a ward has to revert.
            TdrConfig.DragIntoWards.Value = false;
            // The ward sits 40 m behind the player, outside where the kill happens.
            Ward(true).transform.position = new Vector3(0f, 32f, -40f);
            int mark = Mark;
            // Killed 2 m away so the drag can start without moving.
            Carcass carcass = Kill("Boar", 2f);
            GameWorld.Wait(2f);
            Assert.StartsWith("Dragging Boar", Run("tdr_drag"));
            GameWorld.Walk(-15f); // backwards, into the ward
            Run("tdr_drop");
            GameWorld.Wait(3f);
            Assert.True(Logged(mark, "revert Boar " + carcass.Id + " (dragged into a ward)"));
        }

        private static void Revert(string reason, int mark)
        {
            // The loot baseline is taken before the kill, so the revert's drop shows as a rise.
            int items = Items;
            Carcass carcass = Kill("Boar");
            ZDO zdo = carcass.NView.GetZDO();
            // 21 s is enough time for the carcass to settle and for the revert check to run.
            GameWorld.Wait(21f);
            // The ZDO uid is kept as the id because the carcass object is destroyed by the time
            // the log is checked.
            Assert.True(Logged(mark, "revert Boar " + zdo.m_uid + " (" + reason + ")"), reason);
            // The carcass object is destroyed and its ZDO is removed, not just hidden.
            Assert.True(carcass == null && !Alive(zdo), reason);
            Assert.True(Items > items, reason);
        }

        // ---------------------------------------------------------------- 4. kept and reloaded

        [Fact]
        public void ACarcassOutlivesItsRagdollTtl_AndLoadsBackFromItsZdoFrozenInPose()
        {
            World();
            Carcass carcass = Kill("Boar");
            // Knocking the bodies aside gives a pose that differs from the spawn pose, so the
            // reload has to restore the saved one.
            foreach (Rigidbody body in carcass.AllBodies) body.transform.position += Vector3.right; // knocked aside
            // Waiting 30 s lets the vanilla ragdoll ttl pass, proving the carcass outlives it.
            GameWorld.Wait(30f);
            Assert.True(carcass != null && carcass.Settled);
            ZDO zdo = carcass.NView.GetZDO();
            // Body positions are recorded in AllBodies order, and the reload is compared in the
            // same order.
            Vector3[] pose = carcass.AllBodies.Select(b => b.position).ToArray();

            ZNetScene.instance.Unload(carcass.NView);
            GameWorld.Wait(0.1f);
            // Unloading the object takes it out of the loaded registry, while its ZDO stays.
            Assert.Equal(0, CarcassRegistry.Count);
            GameObject loaded = ZNetScene.instance.Load(zdo);
            Carcass again = loaded.GetComponent<Carcass>();
            Assert.NotNull(again);
            // A reloaded carcass comes back already settled, because it is restored from its
            // stored pose.
            Assert.True(again.Settled);
            GameWorld.Wait(10f); // past the ttl the ragdoll's Awake set again
            Assert.True(again != null && again.IsValid);
            // Each body must sit within 1 mm of where it was saved.
            for (int i = 0; i < pose.Length; i++) Assert.True(Vector3.Distance(pose[i], again.AllBodies[i].position) < 0.001f);
            Assert.All(again.AllBodies, b => Assert.True(b.isKinematic));
        }

        // ---------------------------------------------------------------- 5. server index and caps

        [Fact]
        public void TheServerIndexTakesAnnouncesRegistersAndItsScan_AndSweepsTheDecayed()
        {
            World();
            // Count logging is turned on so the final counts line is written.
            TdrConfig.LogCarcassCounts.Value = true;
            int mark = Mark;
            Kill("Boar");
            Assert.Equal(1, ServerCarcassIndex.Count);
            ZDO routed = Stored(new Vector3(100f, 32f, 0f), (float)GameTime.NowDay);
            // A carcass stored with no object reaches the index through the TDR_Register routed
            // RPC.
            ZRoutedRpc.instance.InvokeRoutedRPC("TDR_Register", routed.m_uid); // as a client announces it
            Assert.Equal(2, ServerCarcassIndex.Count);
            // Death day 0 and a LastUpdate four days back make this carcass decayed past its end.
            ZDO decayed = Stored(new Vector3(-100f, 32f, 0f), 0f);
            decayed.Set(ZdoKeys.LastUpdate, (float)GameTime.NowDay - 4f);
            GameWorld.Wait(11f);
            // The decayed carcass was never registered, so only the server's periodic scan can
            // have added it.
            Assert.Equal(3, ServerCarcassIndex.Count); // found by the scan
            GameWorld.Wait(30f);
            // A later sweep removes the decayed one without loading it. The fresh routed one
            // stays.
            Assert.False(Alive(decayed));
            Assert.True(Alive(routed));
            Assert.Equal(2, ServerCarcassIndex.Count);
            Assert.True(Logged(mark, "gone Boar " + decayed.m_uid + " (decayed, not loaded)"));
            Assert.True(Logged(mark, "[tdr] counts loaded 1, server index"));
        }

        [Fact]
        public void ASweepRemovesAtMost50_NeverADraggedOne_ThenTheOldestPastTheWorldCap()
        {
            World();
            // A zone cap of 1 puts all 54 stored carcasses past it except one.
            TdrConfig.MaxPerZone.Value = 1;
            var zone = new List<ZDO>();
            // All sit at one point, one zone. Death days rise strictly with i, for example 0,
            // 1.01, 2.02, so zone[0] is the oldest.
            for (int i = 0; i < 55; i++) zone.Add(Stored(new Vector3(0f, 32f, 10f), i + 0.01f * i));
            // Setting Drag to this session marks zone[0] as being dragged, so sweeps must skip it.
            zone[0].Set(ZdoKeys.Drag, ZDOMan.GetSessionID()); // the oldest is being dragged by its owner
            GameWorld.Wait(41f);
            // One sweep removes at most 50, even though more are over the cap.
            Assert.Equal(50, zone.Count(z => !Alive(z)));
            Assert.True(Alive(zone[0]));
            GameWorld.Wait(30f);
            // The next sweep removes the remaining four removable carcasses. Only the dragged one
            // is left, still over the cap.
            Assert.Equal(new[] { zone[0] }, zone.Where(Alive));

            TdrConfig.MaxPerZone.Value = 64;
            // With the zone cap out of the way, three live carcasses against a world cap of 2
            // forces one removal.
            TdrConfig.MaxWorld.Value = 2;
            ZDO older = Stored(new Vector3(100f, 32f, 0f), 60f), newer = Stored(new Vector3(200f, 32f, 0f), 61f);
            ZRoutedRpc.instance.InvokeRoutedRPC("TDR_Register", older.m_uid);
            ZRoutedRpc.instance.InvokeRoutedRPC("TDR_Register", newer.m_uid);
            GameWorld.Wait(30f);
            Assert.True(Alive(zone[0]) && Alive(newer));
            // The oldest by death day is the dragged zone[0], so the next oldest is removed
            // instead.
            Assert.False(Alive(older));
        }

        [Fact]
        public void ARemovalOnARemoteOwnerIsAskedAgain_ThenDoneHereWhenItLeavesIsSilentOrHandsItBack()
        {
            World();
            // Fake remote peers that will own carcasses, so removal has to be asked of them.
            ZNet.instance.AddPeer(2002L, "left");
            ZNet.instance.AddPeer(2003L, "silent");
            int mark = Mark;
            Carcass left = Kill("Boar"), silent = Kill("Deer"), handed = Kill("Wolf");
            left.NView.GetZDO().SetOwner(2002L);
            silent.NView.GetZDO().SetOwner(2003L);
            handed.NView.GetZDO().SetOwner(2003L);
            foreach (Carcass c in new[] { left, silent, handed })
                Assert.True(CarcassFactory.ForceGone(c.NView.GetZDO(), "cap-zone", true));
            // A second request for a carcass already going returns false.
            Assert.False(CarcassFactory.ForceGone(left.NView.GetZDO(), "cap-zone", true)); // already going
            GameWorld.Wait(1f);
            // After one second all three still exist, because removal waits on the remote owners.
            Assert.True(left.IsValid && silent.IsValid && handed.IsValid); // the owners hold them

            // Removing the peer makes the first carcass's owner leave. Returning ownership here
            // hands the third carcass back.
            ZNet.instance.RemovePeer(2002L);
            handed.NView.GetZDO().SetOwner(ZDOMan.GetSessionID());
            // Within 6 s both of those are removed locally, each with its own reason in the log.
            GameWorld.Wait(6f);
            Assert.True(Logged(mark, "gone Boar " + left.Id + " (cap-zone, owner left)"));
            Assert.True(Logged(mark, "gone Wolf " + handed.Id + " (cap-zone, handed here)"));
            Assert.True(silent.IsValid);
            // The carcass whose owner stays connected but never answers is removed only after a
            // longer wait.
            GameWorld.Wait(30f);
            Assert.True(Logged(mark, "gone Deer " + silent.Id + " (cap-zone, owner silent)"));
            Assert.Equal(0, CarcassRegistry.Count);
        }

        // ---------------------------------------------------------------- 6. commands

        [Fact]
        public void TheCommandsShowSpawnClearAndReload()
        {
            World();
            // Killed at 8 m so the Deer spawned later by tdr_spawn can be the nearer one.
            Kill("Boar", 8f);
            GameWorld.Wait(3f);
            Assert.Contains("Counts: loaded 1, server index 1", Run("tdr_status"));
            Assert.Contains("Boar  Fresh  P=0.00  feeders 0  birds 0  owner yes  settled yes", Run("tdr_list"));
            Assert.StartsWith("Made a Deer carcass ", Run("tdr_spawn Deer"));
            // tdr_list is ordered nearest first. The just-made Deer has not settled yet.
            Assert.Matches("\nDeer .+  owner yes  settled no.*\nBoar ", Run("tdr_list")); // the nearest first
            Assert.Equal("Refused: unknown prefab Nothing.", Run("tdr_spawn Nothing"));
            Assert.Equal("Refused: Crow has no ragdoll.", Run("tdr_spawn Crow"));
            Assert.StartsWith("Usage: tdr_spawn", Run("tdr_spawn"));
            // tdr_clear removes every loaded carcass this client owns and reports how many owned
            // by others it skipped.
            Assert.Equal("Removed 2 carcass(es) (0 owned by others left alone).", Run("tdr_clear"));
            Assert.StartsWith("No loaded carcass within 60 m", Run("tdr_list"));

            TdrConfig.CarcassCreatures.Value = "Boar, Deer*";
            // "carcass 2" counts the two patterns just set.
            Assert.StartsWith("Reloaded: carcass 2, never 27,", Run("tdr_reload"));
        }
    }
}
