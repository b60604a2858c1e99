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
            return CarcassRegistry.Loaded.Single();
        }

        /// <summary>Game time jumps ahead (as when sleeping), then the next one-second tick runs.</summary>
        private static void Days(double days)
        {
            ZNet.instance.SetNetTime(ZNet.instance.GetTimeSeconds() + days * EnvMan.instance.m_dayLengthSec);
            GameWorld.Wait(1.1f);
        }

        private static int Items(string prefab = "") =>
            ItemDrop.s_instances.Where(i => i.name.StartsWith(prefab)).Sum(i => i.m_itemData.m_stack);

        /// <summary>The drop list the ragdoll stored: prefab name -> amount.</summary>
        private static Dictionary<string, int> Stored(Carcass c)
        {
            ZDO zdo = c.NView.GetZDO();
            var list = new Dictionary<string, int>();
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
            var material = new Material(Shader.Find("Placeholder"));
            material.SetColor("_Color", new Color(0.8f, 0.6f, 0.4f, 1f));
            foreach (Renderer r in renderers) r.sharedMaterial = material;
            var fx = new GameObject("tdr_test_remove_fx");
            fx.transform.SetParent(GameWorld.Root.transform.Find("Prefabs"), false);
            c.Ragdoll.m_removeEffect = new EffectList { m_effectPrefabs = new[] { new EffectList.EffectData { m_prefab = fx, m_enabled = true } } };
            var seen = new List<int>();
            Action<Carcass> onStage = x => seen.Add(x.Stage);
            CarcassEvents.StageChanged += onStage;
            try
            {
                Days(1.0);
                ZDO zdo = c.NView.GetZDO();
                Assert.Equal(1, c.Stage);
                Assert.Equal(1, zdo.GetInt(ZdoKeys.Stage, 0));
                Assert.Equal(c.FeedProgress, zdo.GetFloat(ZdoKeys.FeedProgress, -1f));
                Assert.Equal(GameTime.NowDay, zdo.GetFloat(ZdoKeys.LastUpdate, 0f), 2);
                Assert.Contains(" -> Picked P=1.0", Host.LogLine("[tdr] stage Boar"));
                var block = new MaterialPropertyBlock();
                foreach (Renderer r in renderers)
                {
                    r.GetPropertyBlock(block);
                    Assert.Equal("RGBA(0.480, 0.300, 0.200, 1.000)", block.GetColor("_Color").ToString());
                }

                Days(1.0);
                Assert.Equal(2, c.Stage);
                Assert.All(renderers, r => Assert.False(r.enabled));
                Assert.All(c.GetComponentsInChildren<Collider>(true), col => Assert.False(col.enabled));
                Assert.NotEmpty(c.Visual.Props);
                Assert.All(c.Visual.Props, p => Assert.NotNull(p.GetComponentInChildren<MeshRenderer>()));

                Days(1.0);
                Assert.True(c == null);
                Assert.Equal(new[] { 1, 2, 3 }, seen);
                Assert.Contains(UnityEngine.Object.FindObjectsOfType<GameObject>(), g => g.name == "tdr_test_remove_fx(Clone)");
                Assert.Equal(0, Items());
            }
            finally
            {
                CarcassEvents.StageChanged -= onStage;
            }
        }

        [Fact]
        public void Butcher_EOnTheHoveredCarcassDropsItsWholeLootOnce()
        {
            Carcass c = Boar();
            Assert.Same(c, GameWorld.LocalPlayer.GetHoverObject().GetComponentInParent<Carcass>());
            string hover = c.GetHoverText();
            Assert.StartsWith("boar carcass (Fresh)\n", hover);
            Assert.Contains("<b>E</b></color>/<color=yellow><b>B</b></color>] Butcher", hover);
            Assert.Contains("<b>LeftShift + E</b></color>/<color=yellow><b>P</b></color>] Pick up", hover);
            Dictionary<string, int> stored = Stored(c);

            GameWorld.PressKey(KeyCode.E);
            foreach (var drop in stored) Assert.Equal(drop.Value, Items(drop.Key));
            Assert.Equal(1, c.NView.GetZDO().GetInt(ZdoKeys.Looted, 0));
            Assert.StartsWith("boar carcass (picked clean)", c.GetHoverText());
            GameWorld.PressKey(KeyCode.E);
            Assert.Equal(stored.Values.Sum(), Items());
        }

        [Fact]
        public void VanillaLoot_DropsBesideTheBodyAtTheRagdollsTtl_AndTheBodyStays()
        {
            Carcass c = Boar(LootMode.Vanilla);
            int total = Stored(c).Values.Sum();
            GameWorld.Wait(5f);
            Assert.Equal(0, Items());
            Assert.DoesNotContain("Butcher", c.GetHoverText());
            GameWorld.Wait(2f);
            Assert.Equal(total, Items());
            Assert.All(ItemDrop.s_instances, i => Assert.True(Vector3.Distance(i.transform.position, c.LootPoint) < 2f));
            GameWorld.Wait(10f);
            Assert.True(c != null && c.IsValid);
            Assert.Equal(total, Items());
        }

        [Fact]
        public void Keys_ButcherKeyButchersTheHoveredCarcass()
        {
            Carcass c = Boar();
            int total = Stored(c).Values.Sum();
            GameWorld.PressKey(KeyCode.B);
            Assert.Equal(total, Items());
            Assert.Contains("butcher Boar", Host.LogLine("[tdr] butcher"));
        }

        [Fact]
        public void Commands_StageAndAgeTheNearestCarcass_AndAnswerBadInput()
        {
            Carcass c = Boar();
            Assert.EndsWith("aged 1.2 days: P 0.00 -> 1.20 (Picked).", Console("tdr_age 1.2"));
            Assert.Contains("Boar  Picked  P=1.20", Console("tdr_list"));
            Assert.EndsWith(" set to Bones.", Console("tdr_stage 2"));
            Assert.Contains("Boar  Bones  P=2.00", Console("tdr_list"));
            Assert.EndsWith(" is Gone.", Console("tdr_stage 3"));
            GameWorld.Wait(0.1f);
            Assert.True(c == null);
            Assert.StartsWith("No loaded carcass within 60 m", Console("tdr_list"));
            Assert.Equal("No carcass within 15 m.", Console("tdr_stage 1"));
            Assert.Equal("No carcass within 15 m.", Console("tdr_age 1"));
            foreach (string bad in new[] { "tdr_stage 9", "tdr_stage", "tdr_stage 1.0" })
                Assert.StartsWith("Usage: tdr_stage <0|1|2|3>", Console(bad));
            foreach (string bad in new[] { "tdr_age", "tdr_age x", "tdr_age -1" })
                Assert.Equal("Usage: tdr_age <days>", Console(bad));

            c = Boar();
            c.NView.GetZDO().SetOwner(ZDOMan.GetSessionID() + 1);
            Assert.Equal("Refused: another player owns this carcass.", Console("tdr_stage 2"));
            Assert.Equal("Refused: another player owns this carcass.", Console("tdr_age 2"));
            Assert.Equal(0, c.Stage);
        }
    }
}
