/*
 * Tests the scavenger birds drawn over carcasses: flocks forming over a settled carcass, circling,
 * landing to feed and leaving at bones or when the carcass goes. It also covers flushing by a
 * walking or crouching player, faster decay from feeding birds, bird kills with their drops and
 * tallies, the kind chosen by biome, water, night and the visible distance. Flocks are reached the
 * way weapons reach them, through BirdHitbox objects, and matched to a carcass by a shared Id.
 * Private state is read by reflection where no hitbox exists or a value is not exposed. Kill
 * counts are checked both in the carcass's ZDO and in the session-wide status line, and kills from
 * other players arrive through the TDR_BirdKill RPC.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class BirdTests
    {
        // A boar killed that far ahead of the player; its carcass once it has settled.
        private static Carcass DeadBoar(float metres)
        {
            // Two seconds lets the carcass settle. The newest carcass is taken to be the last
            // entry in CarcassRegistry.Loaded.
            GameWorld.Spawn("Boar", metres);
            GameWorld.KillNearest();
            GameWorld.Wait(2f);
            return CarcassRegistry.Loaded.Last();
        }

        // The birds drawn now, as the game's weapons find them: by their hitboxes.
        private static List<BirdHitbox> Hitboxes() =>
            UnityEngine.Object.FindObjectsOfType<BirdHitbox>().Where(h => h.Flock != null).ToList();

        /// <summary>
        /// A flock carries the Id of its carcass. A flock past the visible distance has no
        /// hitboxes, so this returns null for it.
        /// </summary>
        private static Flock FlockOver(Carcass carcass) => Hitboxes().Select(h => h.Flock).FirstOrDefault(f => f.Id == carcass.Id);

        /// <summary>
        /// Polls every half second of game time until done holds or the time runs out, then checks
        /// once more. For example, 60 s allows up to 120 waits.
        /// </summary>
        private static bool WaitFor(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.5f) GameWorld.Wait(0.5f);
            return done();
        }

        /// <summary>
        /// Runs tdr_status and keeps only the line starting "Birds: ", which the tests match
        /// against the flock, bird and tally text.
        /// </summary>
        private static string Status() => GameWorld.RunConsole("tdr_status").First(l => l.StartsWith("Birds: "));

        // The status line's tally, which runs for the whole session.
        private static string Killed(int here, int elsewhere) =>
            "killed here " + (BirdKills.KilledHere + here) + ", by other players " + (BirdKills.KilledElsewhere + elsewhere);

        /// <summary>
        /// Pierce damage from the given attacker. A zero amount or a null attacker is used to show
        /// that such hits do not kill.
        /// </summary>
        private static HitData Hit(float damage, Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_pierce = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

        /// <summary>
        /// A boar killed 30 m off gets a crow flock of 4 to 6 birds within a minute. The flock
        /// circles at the configured height and radius, with 8 m of slack on each, and lands birds
        /// 1 to 3 m from the centre. Progress 2 makes it leave within one frame with nobody landed,
        /// and within a minute it is gone from the status line.
        /// </summary>
        [Fact]
        public void AFlockFormsOverASettledCarcass_CirclesLandsToFeed_AndLeavesAtBones()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(60f);

            Flock flock = FlockOver(carcass);
            Assert.NotNull(flock);
            Assert.Equal("Crow", flock.Kind.Name);
            Assert.InRange(flock.Birds.Count, 4, 6);
            Assert.Contains("flocks 1 (1 shown), birds " + flock.Birds.Count, Status());
            Assert.True(WaitFor(() => flock.LandedCount > 0, 60f));
            Assert.Contains("  birds " + flock.LandedCount + "  ", string.Join("\n", GameWorld.RunConsole("tdr_list")));
            Vector3 c = carcass.Center;
            Assert.Contains(flock.Birds, b => b.State == BirdState.Circling
                && Mathf.Abs(b.Pos.y - c.y - TdrConfig.CircleHeight.Value) < 8f
                && Mathf.Abs(Utils.DistanceXZ(b.Pos, c) - TdrConfig.CircleRadius.Value) < 8f);
            Assert.All(flock.Birds.Where(b => b.State == BirdState.Feeding), b => Assert.InRange(Utils.DistanceXZ(b.Spot, c), 1f, 3f));

            carcass.SetProgress(2f, "test");
            Frames.Step();
            Assert.True(flock.Leaving);
            Assert.Equal(0, BirdFlocks.LandedBirdCount(carcass));
            GameWorld.Wait(60f);
            Assert.Contains("flocks 0 (0 shown), birds 0", Status());
        }

        /// <summary>
        /// Steps 7500 frames and checks the private vertical speed of every ascending bird against
        /// 3.5 with 0.001 of slack. The final count makes sure at least one climb was seen, so the
        /// loop cannot pass with nothing checked.
        /// </summary>
        [Fact]
        public void ABirdTakingOffClimbsNoFasterThanItsClimbLimit()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(10f);
            Flock flock = FlockOver(carcass);
            var vy = typeof(Bird).GetField("vy", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Instance);
            int ascending = 0;
            for (int i = 0; i < 7500; i++)
            {
                Frames.Step();
                foreach (Bird b in flock.Birds.Where(b => b.State == BirdState.Ascending))
                {
                    ascending++;
                    Assert.True((float)vy.GetValue(b) <= 3.5f + 1e-3f);
                }
            }
            Assert.True(ascending > 0);
        }

        /// <summary>
        /// Walking 20 m toward a carcass 30 m off brings the player to 10 m from it. That flushes
        /// the birds at once: none stay landed, some scatter and the alarm timer runs. A minute
        /// later no bird is left down.
        /// </summary>
        [Fact]
        public void WalkingWithinFlushRange_ScattersTheFeedingBirds_AndStopsLandings()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(10f);
            Flock flock = FlockOver(carcass);
            Assert.True(WaitFor(() => flock.LandedCount > 0, 120f));

            GameWorld.Walk(20f);
            Assert.Equal(0, flock.LandedCount);
            Assert.Contains(flock.Birds, b => b.State == BirdState.Scatter);
            Assert.True(flock.AlarmLeft > 0f);
            GameWorld.Wait(60f);
            Assert.DoesNotContain(flock.Birds, b => b.IsDown);
        }

        /// <summary>
        /// Crouched at 10 m, the birds keep feeding and no alarm starts. Walking on to 2 m short of
        /// the carcass's centre puts the player within the sneak flush range, and the flock takes
        /// off.
        /// </summary>
        [Fact]
        public void AFlockStaysAwayFromACrouchingPlayer_UntilWithinSneakFlushRange()
        {
            Host.NewWorld();
            GameWorld.LocalPlayer.SetCrouchToggle(true);
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(10f);
            Flock flock = FlockOver(carcass);
            Assert.True(WaitFor(() => flock.LandedCount > 0, 120f));

            GameWorld.Walk(20f); // 10 m off: inside FlushRange, outside SneakFlushRange
            GameWorld.Wait(1f);
            Assert.True(flock.LandedCount > 0);
            Assert.Equal(0f, flock.AlarmLeft);

            GameWorld.Walk(Utils.DistanceXZ(GameWorld.LocalPlayer.transform.position, carcass.Center) - 2f);
            GameWorld.Wait(1f);
            Assert.Equal(0, flock.LandedCount);
            Assert.True(flock.AlarmLeft > 0f);
        }

        /// <summary>
        /// Both carcasses age the same way except for the birds, so the gap between their progress
        /// values can only grow from birds feeding on the far one. The near boar, with the player
        /// beside it, is shown to have none.
        /// </summary>
        [Fact]
        public void LandedBirdsSpeedTheirCarcassDecay()
        {
            Host.NewWorld();
            Carcass near = DeadBoar(4f);  // the player stands by it: no bird lands
            Carcass far = DeadBoar(40f);
            GameWorld.Wait(10f);
            Flock flock = FlockOver(far);
            Assert.True(WaitFor(() => flock.LandedCount > 0, 120f));
            float before = far.Progress - near.Progress;
            GameWorld.Wait(30f);
            Assert.Equal(0, BirdFlocks.LandedBirdCount(near));
            Assert.True(far.Progress - near.Progress > before + 0.001f, (far.Progress - near.Progress - before).ToString());
        }

        /// <summary>
        /// After 30 s a bird is up with a hitbox. The session tally and the count of death effects
        /// are read before the hit, so one kill must add exactly one to each.
        /// </summary>
        [Fact]
        public void AHitKillsABird_DropsFeathers_AndTheCarcassTalliesTheKill()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(30f);
            BirdHitbox box = Hitboxes()[0];
            Flock flock = box.Flock;
            int alive = flock.AliveCount;
            string tally = Killed(1, 0);
            Vector3 at = box.transform.position;
            int puffs = UnityEngine.Object.FindObjectsOfType<ZSFX>().Count(fx => fx.name == "vfx_crow_death(Clone)");

            box.Damage(Hit(10f, GameWorld.LocalPlayer));
            Frames.Step();

            Assert.Equal(alive - 1, flock.AliveCount);
            Assert.True(flock.AlarmLeft > 0f);
            // Between the configured minimum and 10 feathers dropped.
            Assert.InRange(ItemDrop.s_instances.Count(d => d.name == "Feathers(Clone)"), TdrConfig.MinFeathersPerBird.Value, 10);
            Assert.Equal(puffs + 1, UnityEngine.Object.FindObjectsOfType<ZSFX>().Count(fx => fx.name == "vfx_crow_death(Clone)"));
            ZDO zdo = carcass.NView.GetZDO();
            // The carcass's ZDO holds 1 kill, the flock's start count and the kill position to
            // within 1 cm.
            Assert.Equal(1, zdo.GetInt("tdr_bk".GetStableHashCode(), 0));
            Assert.Equal(flock.StartCount, zdo.GetInt("tdr_bn".GetStableHashCode(), 0));
            Assert.True(Vector3.Distance(at, zdo.GetVec3("tdr_bkp".GetStableHashCode(), Vector3.zero)) < 0.01f);
            Assert.Contains(tally, Status());
            GameWorld.Wait(2f);
            // Two seconds later the count has not dropped again, so the owner reading back the
            // kill recorded in the ZDO does not take a second bird off this flock.
            Assert.Equal(alive - 1, flock.AliveCount); // the tally is not taken off the flock a second time
        }

        /// <summary>
        /// The biome changes every 30 m along z: Ashlands below 45, ocean to 75, swamp to 105 and
        /// meadows beyond. The carcasses at 30, 60, 90 and 120 m each fall in one band and expect
        /// the kind listed with them. The finally block restores the generator functions for later
        /// tests.
        /// </summary>
        [Fact]
        public void TheKindFollowsTheBiome_AndACarcassInWaterGetsNoFlock()
        {
            WorldGenerator.BiomeFunc = p => p.z < 45f ? Heightmap.Biome.AshLands : p.z < 75f ? Heightmap.Biome.Ocean
                : p.z < 105f ? Heightmap.Biome.Swamp : Heightmap.Biome.Meadows;
            WorldGenerator.HeightFunc = (x, z) => z < 15f || z >= 45f && z < 75f ? 32f : 31f;
            try
            {
                Host.NewWorld();
                var kinds = new Dictionary<float, string> { [30f] = "AshCrow", [60f] = "Seagal", [90f] = "Crow", [120f] = "Seagal" };
                var carcasses = kinds.Keys.Select(DeadBoar).ToList();
                GameWorld.Spawn("Boar", 150f);
                GameWorld.KillNearest();
                // Raised after the first four carcasses are made. The fifth, at 150 m, lies on 31
                // m ground, under this 31.8 m surface, and is expected to settle with no flock,
                // leaving 4 flocks for 5 carcasses.
                ZoneSystem.instance.m_waterLevel = 31.8f; // shallow water rises over the new carcass (0.5 m over its centre)
                GameWorld.Wait(30f);

                for (int i = 0; i < kinds.Count; i++)
                    Assert.Equal(kinds.Values.ElementAt(i), FlockOver(carcasses[i])?.Kind.Name);
                Assert.Equal(5, CarcassRegistry.Count);
                Assert.True(CarcassRegistry.Loaded.Last().Settled);
                Assert.Contains("flocks 4 (4 shown)", Status());
            }
            finally { WorldGenerator.ResetFuncs(); }
        }

        /// <summary>
        /// Night keeps flocks away until BirdsAtNight is on. Turning it off again does not send the
        /// flock off at once: it is still staying after 3 s and leaving by 6 s.
        /// </summary>
        [Fact]
        public void NoFlockAtNight_UnlessBirdsAtNight_AndNightfallSendsItAway()
        {
            Host.NewWorld();
            ZNet.instance.SetNetTime(EnvMan.instance.m_dayLengthSec * 1.9); // night
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(10f);
            Assert.Contains("flocks 0 (0 shown), birds 0, feeding 0, birds away (night or off)", Status());

            TdrConfig.BirdsAtNight.Value = true;
            GameWorld.Wait(10f);
            Flock flock = FlockOver(carcass);
            Assert.NotNull(flock);

            TdrConfig.BirdsAtNight.Value = false;
            GameWorld.Wait(3f);
            Assert.False(flock.Leaving); // the grace after nightfall
            GameWorld.Wait(3f);
            Assert.True(flock.Leaving);
        }

        /// <summary>
        /// With a 30 m visible distance, a carcass 50 m away still gets a flock, but it has no
        /// birds drawn and its clock stays at 0. Such a flock has no hitbox, so it is read from the
        /// private static Flocks list. At 25 m it shows and its clock runs. Progress 3 sends it
        /// away.
        /// </summary>
        [Fact]
        public void AFlockPastTheVisibleDistanceIsHiddenAndStill_AndLeavesWhenItsCarcassGoes()
        {
            Host.NewWorld();
            TdrConfig.BirdsVisibleDistance.Value = 30f;
            Carcass carcass = DeadBoar(50f);
            GameWorld.Wait(10f);
            Assert.Contains("flocks 1 (0 shown), birds 0", Status());
            var flocks = (List<Flock>)typeof(BirdFlocks).GetField("Flocks", System.Reflection.BindingFlags.NonPublic | System.Reflection.BindingFlags.Static).GetValue(null);
            Flock flock = flocks.Single();
            Assert.False(flock.Visible);
            Assert.Equal(0f, flock.Clock);

            GameWorld.Walk(25f);
            GameWorld.Wait(1f);
            Assert.True(flock.Visible);
            Assert.True(flock.Clock > 0f);

            carcass.SetProgress(3f, "test");
            Frames.Step();
            Assert.True(flock.Leaving);
            GameWorld.Wait(60f);
            Assert.Contains("flocks 0 (0 shown), birds 0", Status());
        }

        /// <summary>
        /// A zero-damage hit, a hit with no attacker and a hit with BirdsKillable off all leave the
        /// flock and the ZDO kill count unchanged. Only a damaging hit from an attacker counts,
        /// once per bird. The expected tally is one kill here and one by other players.
        /// </summary>
        [Fact]
        public void OnlyADamagingHitFromAnAttackerKills_AndKillsFromElsewhereComeOffTheFlock()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(30f);
            BirdHitbox box = Hitboxes()[0];
            Flock flock = box.Flock;
            int alive = flock.AliveCount;
            ZDO zdo = carcass.NView.GetZDO();
            int kills = "tdr_bk".GetStableHashCode();
            string tally = Killed(1, 1);

            box.Damage(Hit(0f, GameWorld.LocalPlayer));
            box.Damage(Hit(10f, null));
            TdrConfig.BirdsKillable.Value = false;
            box.Damage(Hit(10f, GameWorld.LocalPlayer));
            TdrConfig.BirdsKillable.Value = true;
            Assert.Equal(alive, flock.AliveCount);
            Assert.Equal(0, zdo.GetInt(kills, 0));

            box.Damage(Hit(10f, GameWorld.LocalPlayer));
            box.Damage(Hit(10f, GameWorld.LocalPlayer)); // the same bird, already dead
            Assert.Equal(1, zdo.GetInt(kills, 0));

            // Another player's kill reaches the owner through the RPC; this client's flock loses a bird for it.
            carcass.NView.InvokeRPC("TDR_BirdKill", flock.Center, 9);
            GameWorld.Wait(1f);
            Assert.Equal(2, zdo.GetInt(kills, 0));
            Assert.Equal(9, zdo.GetInt("tdr_bn".GetStableHashCode(), 0));
            Assert.Equal(alive - 2, flock.AliveCount);
            Assert.Contains(tally, Status());

            // Twenty more reports, each giving 3 as the start count, leave the kill count at 13
            // instead of 22 and the recorded start count at 9.
            for (int i = 0; i < 20; i++) carcass.NView.InvokeRPC("TDR_BirdKill", flock.Center, 3);
            Assert.Equal(13, zdo.GetInt(kills, 0));
            Assert.Equal(9, zdo.GetInt("tdr_bn".GetStableHashCode(), 0));
        }

        /// <summary>
        /// A flock rebuilt after birds are switched off and on keeps its old start count but has
        /// one bird fewer, because the killed bird is not brought back.
        /// </summary>
        [Fact]
        public void ABirdKilledOverACarcassNeverReturnsToIt()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(30f);
            BirdHitbox box = Hitboxes()[0];
            int start = box.Flock.StartCount;
            box.Damage(Hit(10f, GameWorld.LocalPlayer));

            TdrConfig.EnableBirds.Value = false;
            GameWorld.Wait(60f);
            Assert.Contains("flocks 0 (0 shown)", Status());
            TdrConfig.EnableBirds.Value = true;
            GameWorld.Wait(30f);
            Flock flock = FlockOver(carcass);
            Assert.Equal(start, flock.StartCount);
            Assert.Equal(start - 1, flock.Birds.Count);
        }

        [Fact]
        public void ASittingBirdIsASmallerTarget_AndNoBirdIsATargetWithBirdsKillableOff()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(10f);
            Flock flock = FlockOver(carcass);
            // Waits for a bird feeding and a drawn bird circling, so both target sizes can be
            // probed in the same frame.
            Assert.True(WaitFor(() => flock.LandedCount > 0 && flock.Birds.Any(b => b.State == BirdState.Circling && b.View != null), 120f));
            int mask = LayerMask.GetMask("hitbox");
            // A weapon's ray straight down, 0.6 m beside the bird's sphere: it meets a flying bird (0.75 m), not a sitting one.
            bool Beside(Bird b) => Physics.Raycast(b.View.Hitbox.Collider.bounds.center + new Vector3(0.6f, 5f, 0f), Vector3.down, 10f, mask);
            Assert.False(Beside(flock.Birds.First(b => b.State == BirdState.Feeding)));
            Bird flying = flock.Birds.First(b => b.State == BirdState.Circling && b.View != null);
            Assert.True(Beside(flying));

            TdrConfig.BirdsKillable.Value = false;
            Frames.Step();
            // With BirdsKillable off, a ray through the centre of the flying bird's sphere still
            // meets no hitbox once a frame has passed.
            Assert.False(Physics.Raycast(flying.View.Hitbox.Collider.bounds.center + Vector3.up * 5f, Vector3.down, 10f, mask));
        }
    }
}
