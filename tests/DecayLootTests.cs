/*
 * Tests for decay over game time, the visuals of each stage, loot in Harvest and Vanilla modes,
 * the stage and age commands, and the butcher keys. Boar builds a fresh world with one settled
 * Boar carcass under a chosen loot mode. Days moves network time forward and then waits long
 * enough for one decay tick to apply the jump. Stored reads back the drop list the ragdoll wrote
 * to its ZDO, and Items totals dropped stacks, so loot can be checked item by item. Private
 * members are reached by reflection with the Any flags.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Bootstrap;
using BepInEx.Configuration;
using UnityEngine;
using Xunit;

namespace TheDeadRemain.Tests
{
    public class DecayLootTests
    {
        /// <summary>
        /// Covers public and private, static and instance members, for the reflection lookups
        /// below.
        /// </summary>
        private const BindingFlags Any = BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Static | BindingFlags.Instance;

        /// <summary>A new world with a Boar killed 4 m ahead of the player, its carcass settled.</summary>
        private static Carcass Boar(LootMode mode = LootMode.Harvest)
        {
            Host.NewWorld();
            TdrConfig.Loot.Value = mode;
            TdrConfig.LogEvents.Value = true;
            GameWorld.Spawn("Boar");
            GameWorld.KillNearest();
            GameWorld.Wait(2f);
            // Single also asserts that exactly one carcass exists after the kill.
            return CarcassRegistry.Loaded.Single();
        }

        /// <summary>Game time jumps ahead (as when sleeping), then the next one-second tick runs.</summary>
        private static void Days(double days)
        {
            // Days are converted to seconds through the day length. For example, 0.5 days moves
            // the net time by half of m_dayLengthSec.
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + days * EnvMan.instance.m_dayLengthSec);
            // Waiting 1.1 s makes sure at least one one-second tick runs after the jump.
            GameWorld.Wait(1.1f);
        }

        /// <summary>
        /// Sums m_stack, not object counts. The empty prefix matches every item, and StartsWith
        /// also matches names carrying a clone suffix.
        /// </summary>
        private static int Items(string prefab = "") =>
            ItemDrop.s_instances.Where(i => i.name.StartsWith(prefab)).Sum(i => i.m_itemData.m_stack);

        /// <summary>The drop list the ragdoll stored: prefab name -> amount.</summary>
        private static Dictionary<string, int> Stored(Carcass c)
        {
            ZDO zdo = c.NView.GetZDO();
            var list = new Dictionary<string, int>();
            // The ZDO holds a count under s_drops and, for each index i, a prefab hash and an
            // amount under keys suffixed with i.
            for (int i = 0; i < zdo.GetInt(ZDOVars.s_drops, 0); i++)
                list[ZNetScene.instance.GetPrefab(zdo.GetInt("drop_hash" + i, 0)).name] = zdo.GetInt("drop_amount" + i, 0);
            return list;
        }

        private static string Console(string line) => string.Join("\n", GameWorld.RunConsole(line));

        // ---------------------------------------------------------------- jobs

        [Fact]
        public void Decay_GameTimeTakesTheCarcassThroughPickedAndBones_ThenItGoesWithItsRemoveEffect()
        {
            Carcass c = Boar();
            Renderer[] renderers = c.GetComponentsInChildren<Renderer>();
            // Every renderer shares one material with a known _Color, so the stage tint can be
            // checked exactly.
            var material = new Material(Shader.Find("Placeholder"));
            material.SetColor("_Color", new Color(0.8f, 0.6f, 0.4f, 1f));
            foreach (Renderer r in renderers) r.sharedMaterial = material;
            var fx = new GameObject("tdr_test_remove_fx");
            // The effect prefab is put under the world's Prefabs so the remove effect can
            // instantiate it, and its clone then shows that the effect played.
            fx.transform.SetParent(GameWorld.Root.transform.Find("Prefabs"), false);
            c.Ragdoll.m_removeEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } } };
            var seen = new List<int>();
            Action<Carcass> onStage = x => seen.Add(x.Stage);
            CarcassEvents.StageChanged += onStage;
            try
            {
                // 0.99 days leaves the carcass Fresh, since default decay is one stage per game
                // day.
                Days(0.99);
                Assert.Equal(0, c.Stage);
                // The extra 0.01 reaches a full day, so the carcass becomes Picked.
                Days(0.01);
                ZDO zdo = c.NView.GetZDO();
                Assert.Equal(1, c.Stage);
                Assert.Equal(1, zdo.GetInt(ZdoKeys.Stage, 0));
                // The owner writes FeedProgress, Stage and LastUpdate back to the ZDO on the same
                // tick.
                Assert.Equal(c.FeedProgress, zdo.GetFloat(ZdoKeys.FeedProgress, -1f));
                Assert.Equal(GameTime.NowDay, zdo.GetFloat(ZdoKeys.LastUpdate, 0f), 2);
                Assert.Contains(" -> Picked P=1.0", Host.LogLine("[tdr] stage Boar"));
                var block = new MaterialPropertyBlock();
                foreach (Renderer r in renderers)
                {
                    r.GetPropertyBlock(block);
                    // The Picked tint scales the 0.8, 0.6, 0.4 base to 0.48, 0.30, 0.20, that is
                    // by 0.6, 0.5 and 0.5.
                    Assert.Equal("RGBA(0.480, 0.300, 0.200, 1.000)", block.GetColor("_Color").ToString());
                }

                // A second day gives Bones. The body's renderers and colliders are switched off
                // and bone props with their own meshes take its place.
                Days(1.0);
                Assert.Equal(2, c.Stage);
                Assert.All(renderers, r => Assert.False(r.enabled));
                Assert.All(c.GetComponentsInChildren<Collider>(true), col => Assert.False(col.enabled));
                Assert.NotEmpty(c.Visual.Props);
                Assert.All(c.Visual.Props, p => Assert.NotNull(p.GetComponentInChildren<MeshRenderer>()));

                // A third day removes the carcass. The StageChanged handler has then seen 1, 2 and
                // 3.
                Days(1.0);
                Assert.True(c == null);
                Assert.Equal(new[] { 1, 2, 3 }, seen);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "tdr_test_remove_fx(Clone)");
                // In Harvest mode a carcass that goes drops nothing.
                Assert.Equal(0, Items());
            }
            finally
            {
                // The handler is removed so the static event does not collect stages in later
                // tests.
                CarcassEvents.StageChanged -= onStage;
            }
        }

        [Fact]
        public void Butcher_EOnTheHoveredCarcassDropsItsWholeLootOnce()
        {
            Carcass c = Boar();
            // The player's hover target belongs to this carcass, so E acts on it.
            Assert.Same(c, GameWorld.LocalPlayer.GetHoverObject().GetComponentInParent<Carcass>());
            string hover = c.GetHoverText();
            Assert.StartsWith("boar carcass (Fresh)\n", hover);
            Assert.Contains("<b>E</b></color>/<color=yellow><b>B</b></color>] Butcher", hover);
            Assert.Contains("<b>LeftShift + E</b></color>/<color=yellow><b>P</b></color>] Pick up", hover);
            // The drop list is read before butchering, so it can be compared with what falls.
            Dictionary<string, int> stored = Stored(c);

            GameWorld.PressKey(KeyCode.E);
            // Each stored item drops in its full stored amount.
            foreach (var drop in stored) Assert.Equal(drop.Value, Items(drop.Key));
            Assert.Equal(1, c.NView.GetZDO().GetInt(ZdoKeys.Looted, 0));
            Assert.StartsWith("boar carcass (picked clean)", c.GetHoverText());
            // A second press finds the Looted flag set and drops nothing more, so the total still
            // equals the stored sum.
            GameWorld.PressKey(KeyCode.E);
            Assert.Equal(stored.Values.Sum(), Items());
        }

        [Fact]
        public void VanillaLoot_DropsBesideTheBodyAtTheRagdollsTtl_AndTheBodyStays()
        {
            Carcass c = Boar(LootMode.Vanilla);
            int total = Stored(c).Values.Sum();
            // Boar already waited 2 s, so after 5 s more the vanilla ttl has not yet passed and
            // nothing has dropped.
            GameWorld.Wait(5f);
            Assert.Equal(0, Items());
            // Vanilla mode offers no Butcher prompt.
            Assert.DoesNotContain("Butcher", c.GetHoverText());
            GameWorld.Wait(2f);
            Assert.Equal(total, Items());
            // Loot falls within 2 m of the carcass's LootPoint.
            Assert.All(ItemDrop.s_instances, i => Assert.True(Vector3.Distance(i.transform.position, c.LootPoint) < 2f));
            // After the drop the body stays in place.
            GameWorld.Wait(10f);
            Assert.True(c != null && c.IsValid);
            Assert.Equal(total, Items());
        }

        [Fact]
        public void Commands_StageAndAgeTheNearestCarcass_AndAnswerBadInput()
        {
            Carcass c = Boar();
            // At one stage per day, 1.2 days takes P from 0.00 to 1.20, which is in Picked.
            Assert.EndsWith("aged 1.2 days: P 0.00 -> 1.20 (Picked).", Console("tdr_age 1.2"));
            Assert.Contains("Boar  Picked  P=1.20", Console("tdr_list"));
            // tdr_stage sets P to the stage number, so stage 2 gives P=2.00.
            Assert.EndsWith(" set to Bones.", Console("tdr_stage 2"));
            Assert.Contains("Boar  Bones  P=2.00", Console("tdr_list"));
            Assert.EndsWith(" is Gone.", Console("tdr_stage 3"));
            // The Gone carcass is destroyed by the next frame.
            GameWorld.Wait(0.1f);
            Assert.True(c == null);
            Assert.StartsWith("No loaded carcass within 60 m", Console("tdr_list"));
            // With no carcass left, both commands answer with the 15 m search radius.
            Assert.Equal("No carcass within 15 m.", Console("tdr_stage 1"));
            Assert.Equal("No carcass within 15 m.", Console("tdr_age 1"));
            // Out of range, missing and non-integer arguments all get the usage line.
            foreach (string bad in new[] { "tdr_stage 9", "tdr_stage", "tdr_stage 1.0" })
                Assert.StartsWith("Usage: tdr_stage <0|1|2|3>", Console(bad));
            foreach (string bad in new[] { "tdr_age", "tdr_age x", "tdr_age -1" })
                Assert.Equal("Usage: tdr_age <days>", Console(bad));

            c = Boar();
            // Any session id other than this one makes another player the owner. Both commands
            // then refuse, and the stage stays at 0.
            c.NView.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            Assert.Equal("Refused: another player owns this carcass.", Console("tdr_stage 2"));
            Assert.Equal("Refused: another player owns this carcass.", Console("tdr_age 2"));
            Assert.Equal(0, c.Stage);
        }
    

        // ---------------------------------------------------------------- rules

        /// <summary>Stages per day the owner's one-second ticks add over about three seconds.</summary>
        private static double Rate(Carcass c)
        {
            // t0 at -1 marks that no change has been seen yet.
            double t0 = -1, p0 = 0, t1 = 0, p1 = 0;
            float last = c.Progress;
            // 160 frames give about three seconds, enough for several one-second ticks.
            for (int i = 0; i < 160; i++)
            {
                Frames.Step();
                // Frames without a tick leave Progress unchanged and are skipped.
                if (c.Progress == last) continue;
                last = c.Progress;
                if (t0 < 0) { t0 = GameTime.NowDay; p0 = last; }
                else { t1 = GameTime.NowDay; p1 = last; }
            }
            // The slope between the first and last observed ticks, in stages per game day.
            return (p1 - p0) / (t1 - t0);
        }

        [Fact]
        public void Decay_FeedersAndLandedBirdsAddTheirRateOnTopOfTime()
        {
            Host.NewWorld();
            // Scavengers are off so no creature starts feeding on its own and changes the rate.
            TdrConfig.EnableScavengers.Value = false;
            GameWorld.Spawn("Boar");
            GameWorld.KillNearest();
            // Moving the player 40 m away keeps the birds landed rather than scared off.
            GameWorld.LocalPlayer.transform.position = new Vector3(0f, GameWorld.GroundY, -40f); // away, so the birds stay down
            GameWorld.Wait(3f);
            Carcass c = CarcassRegistry.Loaded.Single();
            Assert.Equal(1.0, Rate(c), 3); // LifespanDays 3: one stage a day

            // The flock for this carcass is found by carcass Id in BirdFlocks' private ById map.
            var flock = ((IDictionary)typeof(BirdFlocks).GetField("ById", Any).GetValue(null))[c.Id];
            var birds = (IList)flock.GetType().GetField("Birds", Any).GetValue(flock);
            MethodInfo land = typeof(Bird).GetMethod("Land", Any);
            // Land is invoked directly on two birds instead of waiting for them to land.
            land.Invoke(birds[0], new[] { flock });
            land.Invoke(birds[1], new[] { flock });
            Assert.Equal(2, BirdFlocks.LandedBirdCount(c));
            // Two landed birds raise the rate from 1.0 to 1.45.
            Assert.Equal(1.0 + 2 * 0.15 * 1.5, Rate(c), 3);
            // With BirdsAffectDecay off, landed birds add nothing.
            TdrConfig.BirdsAffectDecay.Value = false;
            Assert.Equal(1.0, Rate(c), 3);

            Character deer = GameWorld.Spawn("Deer", 44.5f);
            // Claiming a feeding slot makes the Deer a feeder, which adds 1.5 for a rate of 2.5.
            Assert.True(FeedingSlots.Claim(c, deer));
            Assert.Equal(1.0 + 1.5, Rate(c), 3);
            Assert.Equal(1, c.NView.GetZDO().GetInt(ZdoKeys.FeederCount, 0));
        }

        [Fact]
        public void Decay_UsesTheBiomeMultiplierFixedAtCreation_AndAPeerThatDoesNotOwnItFollowsTheZdo()
        {
            Host.NewWorld();
            // The multiplier in force at creation is stored with the carcass.
            TdrConfig.BiomeDecayMultipliers.Value = "Meadows:2";
            GameWorld.Spawn("Boar");
            GameWorld.KillNearest();
            GameWorld.Wait(2f);
            Carcass c = CarcassRegistry.Loaded.Single();
            TdrConfig.BiomeDecayMultipliers.Value = "Meadows:0.5";
            // Half a day at the stored 2 reaches stage 1. Changing the setting to 0.5 afterwards
            // had no effect.
            Days(0.5);
            Assert.Equal(1, c.Stage);

            ZDO zdo = c.NView.GetZDO();
            // Giving ownership to another session turns this peer into a reader of the ZDO.
            zdo.SetOwner(ZDOMan.GetSessionID() + 1);
            zdo.Set(ZdoKeys.Stage, 2, false);
            zdo.Set(ZdoKeys.FeedProgress, 0.5f);
            zdo.Set(ZdoKeys.LastUpdate, (float)GameTime.NowDay);
            // A non-owner takes Stage and progress from the ZDO on its next tick, and switches to
            // the bone visuals.
            GameWorld.Wait(1.1f);
            Assert.Equal(2, c.Stage);
            Assert.True(c.Visual.Bones);
            Days(1.0);
            // A full day later the non-owner still neither advances nor removes the carcass.
            Assert.True(c != null && c.Stage == 2); // only the owner removes it
            Assert.Equal(2, zdo.GetInt(ZdoKeys.Stage, 0));
        }

        [Fact]
        public void Visuals_EachStageShowsAndGoingBackUndoesIt()
        {
            Carcass c = Boar();
            Renderer[] renderers = c.GetComponentsInChildren<Renderer>();
            Collider[] colliders = c.GetComponentsInChildren<Collider>(true);
            var hsv = new Material(Shader.Find("Placeholder"));
            // Renderer 0 uses an HSV material, to check the _Value and _Saturation darkening.
            hsv.SetFloat("_Value", 0.5f);
            hsv.SetFloat("_Saturation", 0.4f);
            renderers[0].sharedMaterial = hsv;
            var colour = new Material(Shader.Find("Placeholder"));
            colour.SetColor("_Color", Color.white);
            renderers[1].sharedMaterial = colour;
            var block = new MaterialPropertyBlock();
            // Renderer 1 uses a colour material with an existing block override of mid grey.
            block.SetColor("_Color", new Color(0.5f, 0.5f, 0.5f, 1f)); // an override set elsewhere: the tint starts from it
            renderers[1].SetPropertyBlock(block);

            Console("tdr_stage 1");
            renderers[0].GetPropertyBlock(block);
            // Picked lowers _Value from 0.5 to 0.42 and _Saturation from 0.4 to 0.25.
            Assert.Equal(0.42f, block.GetFloat("_Value"), 4);
            Assert.Equal(0.25f, block.GetFloat("_Saturation"), 4);
            renderers[1].GetPropertyBlock(block);
            // The 0.5 grey is scaled by 0.6, 0.5 and 0.5 to give 0.30, 0.25, 0.25.
            Assert.Equal("RGBA(0.300, 0.250, 0.250, 1.000)", block.GetColor("_Color").ToString());
            Assert.False(renderers[2].HasPropertyBlock()); // a material without those properties is left alone

            Console("tdr_stage 2");
            Assert.All(renderers, r => Assert.False(r.enabled));
            Assert.All(colliders, col => Assert.False(col.enabled));
            List<GameObject> props = c.Visual.Props.ToList();
            Assert.Equal(2, props.Count); // size 1: two chunks
            // The bottom of each prop sits 0.02 below the ground.
            Assert.All(props, p => Assert.Equal(GameWorld.GroundY - 0.02f, p.GetComponentInChildren<Renderer>().bounds.min.y, 3));

            // Going back to stage 0 must undo all of this: props destroyed, renderers and
            // colliders back on, and the original values restored, including the earlier grey
            // override.
            Console("tdr_stage 0");
            GameWorld.Wait(0.1f);
            Assert.All(props, p => Assert.True(p == null));
            Assert.All(renderers, r => Assert.True(r.enabled));
            Assert.All(colliders, col => Assert.True(col.enabled));
            renderers[0].GetPropertyBlock(block);
            Assert.Equal(0.5f, block.GetFloat("_Value"), 4);
            Assert.Equal(0.4f, block.GetFloat("_Saturation"), 4);
            renderers[1].GetPropertyBlock(block);
            Assert.Equal("RGBA(0.500, 0.500, 0.500, 1.000)", block.GetColor("_Color").ToString());
        }

        [Fact]
        public void Loot_PickedGivesItsShareRoundedEitherWay_BonesNothing_AndAnUnsettledCarcassWaits()
        {
            Carcass picked = Boar();
            // Picked keeps half of each stored amount.
            TdrConfig.PickedLootFactor.Value = 0.5f;
            Console("tdr_stage 1");
            ZDO zdo = picked.NView.GetZDO();
            zdo.Set("drop_amount0", 101); // RawMeat: 50.5 rounds either way
            zdo.Set("drop_amount1", 40);  // LeatherScraps: exactly 20
            // B is the other Butcher key shown in the hover text.
            GameWorld.PressKey(KeyCode.B);
            Assert.InRange(Items("RawMeat"), 50, 51);
            Assert.Equal(20, Items("LeatherScraps"));
            Assert.Equal(1, zdo.GetInt(ZdoKeys.Looted, 0));
            MethodInfo scale = typeof(CarcassLoot).GetMethod("Scale", Any);
            // Scale rounds up or down at random per call, so 1000 calls of Scale(1, 0.5) sum near
            // 500 rather than exactly 0 or 1000.
            Assert.InRange(Enumerable.Range(0, 1000).Sum(i => (int)scale.Invoke(null, new object[] { 1, 0.5f })), 450, 550); // the expected 1000 × 0.5

            Carcass bones = Boar();
            Console("tdr_stage 2");
            Assert.Equal("boar carcass (Bones)", bones.GetHoverText());
            // A Bones carcass refuses both interaction and butchering, and drops nothing.
            Assert.False(bones.Interact(GameWorld.LocalPlayer, false, false));
            Assert.False(CarcassLoot.Butcher(bones));
            Assert.Equal(0, Items());

            Host.NewWorld();
            GameWorld.Spawn("Boar");
            GameWorld.KillNearest();
            Carcass loose = CarcassRegistry.Loaded.Single();
            Assert.False(loose.Settled);
            int total = Stored(loose).Values.Sum();
            // A press on a still-loose carcass drops nothing at once. The loot falls after it
            // settles.
            GameWorld.PressKey(KeyCode.E); // hovered while loose (CarcassHover), butchered once it lies still
            Assert.Equal(0, Items());
            GameWorld.Wait(2f);
            Assert.True(loose.Settled);
            Assert.Equal(total, Items());
        }

        [Fact]
        public void VanillaLoot_GoneDropsWhatIsLeftByStage_ButNeverTwice_AndHarvestGoneDropsNothing()
        {
            Carcass fresh = Boar(LootMode.Vanilla);
            int total = Stored(fresh).Values.Sum();
            // Vanilla mode refuses interaction, so butchering is not possible.
            Assert.False(fresh.Interact(GameWorld.LocalPlayer, false, false));
            Console("tdr_stage 3");
            // A Fresh carcass that goes in Vanilla mode drops its whole stored loot.
            Assert.Equal(total, Items());

            Carcass picked = Boar(LootMode.Vanilla);
            // A Picked share of 0 leaves nothing to drop when it goes.
            TdrConfig.PickedLootFactor.Value = 0f;
            Console("tdr_stage 1");
            Console("tdr_stage 3");
            Assert.Equal(0, Items());

            Carcass late = Boar(LootMode.Vanilla);
            total = Stored(late).Values.Sum();
            // Waiting 7 s lets the vanilla ttl drop the loot, so going afterwards must not drop it
            // a second time.
            GameWorld.Wait(7f);
            Console("tdr_stage 3");
            Assert.Equal(total, Items());

            // Harvest mode is used here: going drops nothing, since loot only comes from
            // butchering.
            Boar();
            Console("tdr_stage 3");
            Assert.Equal(0, Items());
        }

        [Fact]
        public void Keys_DoNothingWhileAWindowOrInputHoldsThem_AndNeedTheirModifiers()
        {
            Carcass c = Boar();
            int total = Stored(c).Values.Sum();
            // Adding Chat creates the Chat.instance that the chat focus setter below uses.
            GameWorld.Root.AddComponent<Chat>();
            FieldInfo bound = typeof(CarcassKeys).GetField("configManagerBound", Any);
            var cm = (ConfigurationManager.ConfigManagerPlugin)Chainloader.LoadPlugin(typeof(ConfigurationManager.ConfigManagerPlugin));
            // The private flag is cleared so the mod looks up the configuration manager again and
            // finds the one just loaded.
            bound.SetValue(null, false); // as at a start with it installed: the mod looks it up once
            try
            {
                var blocks = new (string, Action<bool>)[]
                {
                    ("console", v => global::Console.s_visible = v), ("menu", v => Menu.s_visible = v),
                    ("inventory", v => InventoryGui.s_visible = v), ("map", v => Minimap.s_visible = v),
                    ("text input", v => TextInput.s_visible = v), ("chat", v => Chat.instance.m_hasFocus = v),
                    ("configuration manager", v => cm.DisplayingWindow = v),
                };
                // Each window or input is shown in turn, B is pressed, and then it is hidden
                // again. No loot may drop while any of them is open.
                foreach (var (name, set) in blocks)
                {
                    set(true);
                    try { GameWorld.PressKey(KeyCode.B); }
                    finally { set(false); }
                    Assert.True(Items() == 0, name);
                }

                // The shortcut now needs LeftControl held, so a bare B does nothing.
                TdrConfig.ButcherKey.Value = new KeyboardShortcut(KeyCode.B, KeyCode.LeftControl);
                GameWorld.PressKey(KeyCode.B);
                Assert.Equal(0, Items());
                // With LeftControl held, B butchers and the full loot drops.
                Input.SetHeld(KeyCode.LeftControl, true);
                try { GameWorld.PressKey(KeyCode.B); }
                finally { Input.SetHeld(KeyCode.LeftControl, false); }
                Assert.Equal(total, Items());
            }
            finally
            {
                // The plugin is unloaded and the flag cleared so later tests start without the
                // configuration manager.
                Chainloader.UnloadPlugin("com.bepis.bepinex.configurationmanager");
                bound.SetValue(null, false);
            }
        }
    }
}
