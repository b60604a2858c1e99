/*
 * Drives scavenger AI around a deer carcass. DeerCarcass builds the scene, At places creatures
 * with chosen health, and Until runs frames in quarter-second steps. The tests poll each
 * creature's FeedState phase in its ZDO, along with its leave and skip log lines. Config written
 * after DeerCarcass takes effect for that test's world.
 */
using System;
using System.Linq;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class ScavengerTests
    {
        // A fresh world with a deer carcass ahead of where the player stood, the player sent 50 m back (clear of it),
        // and every scavenger's visit rolled in unless a test says otherwise.
        private static Carcass DeerCarcass(string visits = "Meadows:100")
        {
            Host.NewWorld();
            TdrConfig.LogEvents.Value = true;
            TdrConfig.ScavengerVisitChance.Value = visits;
            GameWorld.Spawn("Deer");
            GameWorld.KillNearest();
            GameWorld.LocalPlayer.transform.position = new Vector3(0f, GameWorld.GroundY, -50f);
            // The deer is the only carcass in the new world, so it is entry 0.
            return CarcassRegistry.Loaded[0];
        }

        /// <summary>
        /// Spawns a creature, stands it on the ground at x, z, and sets both its health field and
        /// its current health to health.
        /// </summary>
        private static Character At(string prefab, float x, float z, float health = 10f)
        {
            Character c = GameWorld.Spawn(prefab);
            c.transform.position = new Vector3(x, GameWorld.GroundY, z);
            c.m_health = health;
            c.SetHealth(health);
            return c;
        }

        private static ZDO Zdo(Character c) => c.GetComponent<ZNetView>().GetZDO();
        /// <summary>
        /// The scavenging phase read from the creature's ZDO, or 0 when the key is unset.
        /// </summary>
        private static int Phase(Character c) => Zdo(c).GetInt(ZdoKeys.FeedState, 0);
        private static MonsterAI Ai(Character c) => (MonsterAI)c.GetBaseAI();
        /// <summary>
        /// The log line for this wolf leaving a carcass; it ends with the reason in parentheses.
        /// </summary>
        private static string Leave(Character c) => Host.LogLine("leave Wolf " + Zdo(c).m_uid + " ");

        // Runs frames a quarter second at a time until done holds (true) or the time runs out (false).
        private static bool Until(Func<bool> done, float seconds)
        {
            // done is checked before each quarter-second step, so this returns at most 0.25 s
            // after done holds; the final call gives the answer.
            for (float t = 0f; t < seconds && !done(); t += 0.25f) GameWorld.Wait(0.25f);
            return done();
        }

        private static bool FeedingAll(params Character[] all) => all.All(c => Phase(c) == Scavenging.Feeding);

        [Fact]
        public void AWolfWalksToACarcass_TakesASlot_AndFeedsWithDulledSenses()
        {
            Carcass carcass = DeerCarcass();
            Character wolf = At("Wolf", 15f, 4f);
            MonsterAI ai = Ai(wolf);

            // Twenty seconds to walk about 15 m and take a slot; the wolf's Feed key then holds
            // the carcass id.
            Assert.True(Until(() => FeedingAll(wolf), 20f));
            Assert.Equal(carcass.Id, Zdo(wolf).GetZDOID(ZdoKeys.Feed));
            Assert.True(Vector3.Distance(wolf.transform.position, carcass.Center) < carcass.Size + 1f);
            // While feeding, view and hearing ranges are cut to 0.35 of 50 and 20 m, that is 17.5
            // and 7 m.
            Assert.Equal(50f * 0.35f, ai.m_viewRange, 3);
            Assert.Equal(20f * 0.35f, ai.m_hearRange, 3);
            GameWorld.Wait(6f);
            // Six seconds in, the consume trigger has fired on its animator.
            Assert.Contains("consume", wolf.GetZAnim().m_triggers);
        }

        [Fact]
        public void TheVisitIsRolledOncePerScavengerAndCarcass()
        {
            DeerCarcass("Meadows:40");
            // The stand-in's ids are fixed: the pair rolls are 0.76 for the first wolf and 0.13 for the second.
            Character skips = At("Wolf", 15f, 4f), visits = At("Wolf", -15f, 4f);

            // One wolf comes to feed, and over 30 more seconds skips is not rolled again: it logs
            // a single skip line and stays idle.
            Assert.True(Until(() => FeedingAll(visits), 20f));
            GameWorld.Wait(30f); // several more searches
            Assert.Equal(Scavenging.Idle, Phase(skips));
            Assert.Single(BepInEx.Logging.Logger.Lines, l => l.Contains("skip Wolf " + Zdo(skips).m_uid));
            Assert.Equal(1, FeedingSlots.CountFeeders(CarcassRegistry.Loaded[0]));
        }

        [Fact]
        public void AHigherRankDisplacesAFeeder_WhichWaitsWithinWaitRadius_UntilItsTimeout()
        {
            Carcass carcass = DeerCarcass();
            // One slot, so a second scavenger must displace the first or wait.
            TdrConfig.MaxFeeders.Value = 1;
            TdrConfig.WaitRadius.Value = 4f;
            TdrConfig.WaitTimeoutSeconds.Value = 15f;
            Character boar = At("Boar", 10f, 4f);
            Assert.True(Until(() => FeedingAll(boar), 20f));

            Character wolf = At("Wolf", -10f, 4f);
            // The wolf outranks the boar, so the boar drops from feeding to Waiting.
            Assert.True(Until(() => Phase(boar) == Scavenging.Waiting, 20f));
            float since = Time.time, farthest = 0f;
            Assert.True(Until(() => FeedingAll(wolf) && Phase(boar) == Scavenging.Waiting, 5f));
            // Samples the boar's ground distance from the carcass every 0.25 s until it goes idle
            // or 20 s pass.
            while (Phase(boar) != Scavenging.Idle && Time.time - since < 20f)
            {
                GameWorld.Wait(0.25f);
                farthest = Mathf.Max(farthest, Utils.DistanceXZ(boar.transform.position, carcass.Center));
            }
            // It waits about the 15 s timeout and stays inside the 4 m wait radius, allowing half
            // a metre either way.
            Assert.InRange(Time.time - since, 14.5f, 15.5f);
            Assert.InRange(farthest, 0.5f, 4.5f);
            GameWorld.Wait(15f); // it gave up on this carcass
            Assert.Equal(Scavenging.Idle, Phase(boar));
        }

        [Fact]
        public void SlotsHoldMaxFeeders_ALowerRankAndAnEqualWithoutContestsWait_AndAFreedSlotIsTaken()
        {
            DeerCarcass();
            TdrConfig.MaxFeeders.Value = 2;
            // Without contests, equal wolves cannot fight for a slot, so the third wolf waits just
            // as the lower-ranked boar does.
            TdrConfig.EnableContests.Value = false;
            Character a = At("Wolf", 12f, 4f), b = At("Wolf", -12f, 4f);
            Assert.True(Until(() => FeedingAll(a, b), 20f));

            Character c = At("Wolf", 0f, 18f), boar = At("Boar", 10f, 14f);
            Assert.True(Until(() => Phase(c) == Scavenging.Waiting && Phase(boar) == Scavenging.Waiting, 25f));
            Assert.NotNull(Host.LogLine("(waits its turn)"));
            Assert.NotNull(Host.LogLine("(outranked)"));
            GameWorld.Wait(5f);
            Assert.Equal(2, FeedingSlots.CountFeeders(CarcassRegistry.Loaded[0]));

            // Killing a frees its slot; the equal wolf c takes it while the boar keeps waiting.
            var kill = new HitData();
            kill.m_damage.m_damage = 1000f;
            a.Damage(kill);
            Assert.True(Until(() => FeedingAll(b, c) && Phase(boar) == Scavenging.Waiting, 20f));
        }

        [Fact]
        public void EqualRanksAtAFullCarcassFight_WithScaledHits_ForFightSeconds_ThenStandDown()
        {
            DeerCarcass();
            TdrConfig.MaxFeeders.Value = 1;
            Character a = At("Wolf", 10f, 4f, 100f);
            Assert.True(Until(() => FeedingAll(a), 20f));
            Character b = At("Wolf", -10f, 4f, 100f);

            // With one slot, an equal-rank wolf arriving makes both fight.
            Assert.True(Until(() => Phase(a) == Scavenging.Fighting && Phase(b) == Scavenging.Fighting, 20f));
            float start = Time.time;
            Assert.True(Until(() => Phase(a) != Scavenging.Fighting && Phase(b) != Scavenging.Fighting, 15f));
            Assert.InRange(Time.time - start, 9f, 11f);
            // Each wolf's attack count is the number of hits it landed on the other.
            int hitsOnA = ((Humanoid)b).m_attackCount, hitsOnB = ((Humanoid)a).m_attackCount;
            Assert.True(hitsOnA > 2 && hitsOnB > 2);
            // Each hit takes 10 × 0.25 = 2.5 health, so four hits leave 100 − 10 = 90.
            Assert.Equal(100f - hitsOnA * 10f * 0.25f, a.GetHealth(), 3);
            Assert.Equal(100f - hitsOnB * 10f * 0.25f, b.GetHealth(), 3);
            Assert.False(BaseAI.IsEnemy(a, b));
            Assert.Null(Ai(a).GetTargetCreature());
            Assert.Null(Ai(b).GetTargetCreature());
        }

        [Fact]
        public void LateHitsFromTheLastOpponentAreIgnored_AndTheCooldownHoldsTheNextContest()
        {
            DeerCarcass();
            TdrConfig.MaxFeeders.Value = 1;
            // A short 4 s fight and a 40 s cooldown between contests.
            TdrConfig.FightSeconds.Value = 4f;
            TdrConfig.ContestCooldown.Value = 40f;
            Character a = At("Wolf", 10f, 4f, 100f);
            Assert.True(Until(() => FeedingAll(a), 20f));
            Character b = At("Wolf", -10f, 4f, 100f);
            Assert.True(Until(() => Phase(a) == Scavenging.Fighting, 20f));
            float contest = Time.time;
            Assert.True(Until(() => Phase(a) != Scavenging.Fighting && Phase(b) != Scavenging.Fighting, 10f));

            Character winner = Phase(a) != Scavenging.Idle ? a : b, loser = winner == a ? b : a;
            var late = new HitData();
            late.m_damage.m_damage = 5f;
            late.SetAttacker(loser);
            // A late hit from the loser must neither alert the winner nor give it a target, and
            // the winner goes back to feeding.
            winner.Damage(late);
            Assert.False(Ai(winner).IsAlerted());
            Assert.Null(Ai(winner).GetTargetCreature());
            Assert.True(Until(() => FeedingAll(winner), 10f));

            // A third wolf waits, and its contest starts only once 40 s have passed since the
            // first contest began, give or take 3 s.
            Character c = At("Wolf", 0f, 16f, 100f);
            Assert.True(Until(() => Phase(c) == Scavenging.Waiting, 20f));
            Assert.True(Until(() => Phase(c) == Scavenging.Fighting, 45f));
            Assert.InRange(Time.time - contest, 40f, 43f);
        }

        [Fact]
        public void APlayerWithinInterruptRangeMakesAFeederAttack()
        {
            DeerCarcass();
            Character wolf = At("Wolf", 15f, 4f);
            Assert.True(Until(() => FeedingAll(wolf), 20f));

            Player player = GameWorld.LocalPlayer;
            // Placing the player 7.5 m from the feeding wolf puts it inside the interrupt range:
            // the wolf stops feeding, targets and hurts the player, and gets back its full 50 m
            // view range.
            player.transform.position = wolf.transform.position + new Vector3(7.5f, 0f, 0f);
            GameWorld.Wait(0.5f);
            Assert.Equal(Scavenging.Idle, Phase(wolf));
            Assert.Same(player, Ai(wolf).GetTargetCreature());
            GameWorld.Wait(3f);
            Assert.True(player.GetHealth() <= 15f);
            Assert.Equal(50f, Ai(wolf).m_viewRange);
        }

        [Fact]
        public void BeingHurt_Alerted_GivenATarget_OrScavengersSwitchedOff_EachEndsTheMeal()
        {
            Carcass carcass = DeerCarcass();
            Character hurt = At("Wolf", 12f, 4f), alerted = At("Wolf", -12f, 4f), targeting = At("Wolf", 0f, 16f), last = At("Wolf", 0f, -8f);
            Assert.True(Until(() => FeedingAll(hurt, alerted, targeting, last), 25f));

            // Three different interruptions, one per wolf; each leave line ends with its reason,
            // and the fourth wolf keeps feeding.
            hurt.Damage(new HitData { m_damage = new HitData.DamageTypes { m_damage = 1f } });
            Ai(alerted).SetAlerted(true);
            Ai(targeting).SetTarget(GameWorld.LocalPlayer);
            GameWorld.Wait(0.5f);
            Assert.EndsWith("(hurt)", Leave(hurt));
            Assert.EndsWith("(alerted)", Leave(alerted));
            Assert.EndsWith("(enemy)", Leave(targeting));
            Assert.Equal(Scavenging.Feeding, Phase(last));

            // Switching scavengers off ends the last meal too, empties the slots and restores the
            // senses.
            TdrConfig.EnableScavengers.Value = false;
            GameWorld.Wait(0.5f);
            Assert.EndsWith("(scavengers disabled)", Leave(last));
            Assert.Equal(0, FeedingSlots.CountFeeders(carcass));
            Assert.Equal(50f, Ai(last).m_viewRange);
        }

        [Fact]
        public void StatusAndListShowTheFeeders()
        {
            DeerCarcass();
            Character wolf = At("Wolf", 15f, 4f);
            Assert.True(Until(() => FeedingAll(wolf), 20f));
            GameWorld.Wait(2f); // the carcass's next tick counts it

            // Both commands must count the one feeder: status by phase, and list on the deer's
            // line.
            Assert.Contains(GameWorld.RunConsole("tdr_status"), l => l.StartsWith("Scavengers: 1 owned here: 0 approaching, 1 feeding, 0 waiting"));
            Assert.Contains(GameWorld.RunConsole("tdr_list"), l => l.StartsWith("Deer  Fresh") && l.Contains("feeders 1"));
        }
    }
}
