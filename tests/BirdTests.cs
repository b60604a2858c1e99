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
            GameWorld.Spawn("Boar", metres);
            GameWorld.KillNearest();
            GameWorld.Wait(2f);
            return CarcassRegistry.Loaded.Last();
        }

        // The birds drawn now, as the game's weapons find them: by their hitboxes.
        private static List<BirdHitbox> Hitboxes() =>
            UnityEngine.Object.FindObjectsOfType<BirdHitbox>().Where(h => h.Flock != null).ToList();

        private static Flock FlockOver(Carcass carcass) => Hitboxes().Select(h => h.Flock).FirstOrDefault(f => f.Id == carcass.Id);

        private static bool WaitFor(Func<bool> done, float seconds)
        {
            for (float t = 0f; t < seconds && !done(); t += 0.5f) GameWorld.Wait(0.5f);
            return done();
        }

        private static string Status() => GameWorld.RunConsole("tdr_status").First(l => l.StartsWith("Birds: "));

        private static HitData Hit(float damage, Character attacker)
        {
            var hit = new HitData();
            hit.m_damage.m_pierce = damage;
            hit.SetAttacker(attacker);
            return hit;
        }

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

        [Fact]
        public void AHitKillsABird_DropsFeathers_AndTheCarcassTalliesTheKill()
        {
            Host.NewWorld();
            Carcass carcass = DeadBoar(30f);
            GameWorld.Wait(30f);
            BirdHitbox box = Hitboxes()[0];
            Flock flock = box.Flock;
            int alive = flock.AliveCount;
            Vector3 at = box.transform.position;

            box.Damage(Hit(10f, GameWorld.LocalPlayer));
            Frames.Step();

            Assert.Equal(alive - 1, flock.AliveCount);
            Assert.True(flock.AlarmLeft > 0f);
            Assert.InRange(ItemDrop.s_instances.Count(d => d.name == "Feathers(Clone)"), TdrConfig.MinFeathersPerBird.Value, 10);
            Assert.Single(UnityEngine.Object.FindObjectsOfType<ZSFX>(), fx => fx.name == "vfx_crow_death(Clone)");
            ZDO zdo = carcass.NView.GetZDO();
            Assert.Equal(1, zdo.GetInt("tdr_bk".GetStableHashCode(), 0));
            Assert.Equal(flock.StartCount, zdo.GetInt("tdr_bn".GetStableHashCode(), 0));
            Assert.True(Vector3.Distance(at, zdo.GetVec3("tdr_bkp".GetStableHashCode(), Vector3.zero)) < 0.01f);
            Assert.Contains("killed here 1, by other players 0", Status());
            GameWorld.Wait(2f);
            Assert.Equal(alive - 1, flock.AliveCount); // the tally is not taken off the flock a second time
        }
    }
}
