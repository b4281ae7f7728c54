/*
 * Checks what the plug-in does at load and at registration. Loading binds the settings, adds the
 * texts, puts one Harmony prefix on Character.Damage and attaches MapMarkers beside the plug-in,
 * and destroying the plug-in's object removes the prefix. Registration builds the lumberjack from
 * the Dverger, with its own axe, and adds the camp piece to the hammer menu. A registration that
 * fails is retried on the next raise of the events. Later setting changes, whether made locally or
 * synced from a server, are written straight onto the prefabs. Other tests cover how build costs
 * are parsed and how boss keys gate trees.
 */
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using BepInEx.Configuration;
using HarmonyLib;
using Jotunn.Managers;
using LumberCampMod;
using UnityEngine;
using Xunit;

namespace LumberCampTests
{
    public class LoadAndRegisterTests : GameTest
    {
        [Fact]
        public void Load_BindsSettingsAddsTextsPatchesAndMarkers_AndOnDestroyTakesThePatchesOff()
        {
            // Log lines carry the level padded inside brackets with the source name, so the exact
            // text matters.
            Assert.Contains("[Info   :LumberCamp] LumberCamp 1.0.1 loaded.", Log);
            Assert.Equal("Wood:20,Stone:10,Resin:5", LumberCampConfig.BuildCost.Value);
            Assert.Equal("defeated_gdking", LumberCampConfig.BossFor("oak"));
            Assert.Equal("Lumber Camp", Localization.instance.Localize("$piece_lumbercamp"));

            MethodInfo damage = AccessTools.Method(typeof(Character), nameof(Character.Damage));
            Assert.Single(Harmony.GetPatchInfo(damage).Prefixes);
            // MapMarkers sits on the plug-in's own GameObject, so destroying that object tears
            // down the plug-in as well.
            var plugin = Live<MapMarkers>().Single().GetComponent<BepInEx.BaseUnityPlugin>();
            Assert.NotNull(plugin);

            Object.DestroyImmediate(plugin.gameObject);
            // GetPatchInfo may give null once no patch is left, so either outcome counts as
            // removed.
            Assert.True(Harmony.GetPatchInfo(damage) == null || Harmony.GetPatchInfo(damage).Prefixes.Count == 0);
        }

        [Fact]
        public void Register_MakesTheLumberjackAndTheCampAndPutsTheCampInTheHammerMenu()
        {
            GameObject worker = ZNetScene.instance.GetPrefab(LumberCampPlugin.WorkerPrefabName);
            Assert.NotNull(worker.GetComponent<LumberAI>());
            Assert.NotNull(worker.GetComponent<LumberWorker>());
            // The lumberjack starts from the Dverger but has no MonsterAI, NpcTalk or
            // CharacterDrop.
            Assert.Null(worker.GetComponent<MonsterAI>());
            Assert.Null(worker.GetComponent<NpcTalk>());
            Assert.Null(worker.GetComponent<CharacterDrop>());
            // Passing true also finds inactive children, which is needed because the crossbow is
            // expected to be hidden.
            Assert.False(worker.GetComponentsInChildren<Transform>(true).Single(t => t.name == "Crossbow").gameObject.activeSelf);
            Assert.True(worker.GetComponent<ZNetView>().m_persistent);
            var items = worker.GetComponent<Humanoid>().m_defaultItems.Select(i => i.name).ToList();
            // The default items are exactly the armor and then the lumber axe, in that order.
            Assert.Equal(new[] { "DvergerArmor", LumberAxe.PrefabName }, items);

            // The axe is a copy of the Dverger's mace: changing it leaves the mace alone.
            var mace = Prefab<ItemDrop>("DvergerMace").m_itemData.m_shared;
            var axe = LumberAxe.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;
            Assert.Equal("$item_dvergermace", mace.m_name);
            Assert.Equal(LumberCampConfig.ChopDamage.Value, axe.m_damages.m_chop);
            // The mace's chop damage stays 0 while the axe carries the configured value.
            Assert.Equal(0f, mace.m_damages.m_chop);

            Piece camp = Prefab<Piece>(LumberCampPlugin.CampPrefabName);
            Assert.Null(camp.GetComponent<CraftingStation>());
            Assert.Null(camp.GetComponent<StationExtension>());
            Assert.Equal(Piece.PieceCategory.Misc, camp.m_category);
            // The resources follow the order of the BuildCost string, which is
            // "Wood:20,Stone:10,Resin:5" by default.
            Assert.Equal(new[] { "Wood 20", "Stone 10", "Resin 5" }, camp.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount));
            Assert.Equal("$piece_workbench", camp.m_craftingStation.m_name);
            Assert.Contains(camp.gameObject, PieceManager.Instance.GetPieceTable("Hammer").m_pieces);
            Assert.Contains("[Info   :LumberCamp] Lumber Camp is in the hammer menu.", Log);
        }

        public class WithoutTheDverger : GameTest
        {
            /// <summary>
            /// Events are not raised in the constructor, so the Dverger can be removed before the
            /// first registration.
            /// </summary>
            public WithoutTheDverger() : base(raiseEvents: false) { }

            [Fact]
            public void Register_AFailedAttemptIsRetriedOnTheNextRaise_ASuccessIsNotRepeated()
            {
                GameObject dverger = ZNetScene.instance.GetPrefab("Dverger");
                ZNetScene.instance.m_prefabs.Remove(dverger);
                RaiseEvents();
                Assert.Contains("[Error  :LumberCamp] Vanilla prefab 'Dverger' not found; no lumberjack can be hired.", Log);
                Assert.Null(ZNetScene.instance.GetPrefab(LumberCampPlugin.WorkerPrefabName));

                ZNetScene.instance.m_prefabs.Add(dverger);
                RaiseEvents();
                // Raising twice after a success shows registration is not repeated; the single
                // "Error" line is the first failed attempt, which the retry does not log again.
                RaiseEvents();
                Assert.NotNull(ZNetScene.instance.GetPrefab(LumberCampPlugin.WorkerPrefabName));
                Assert.Single(Log, l => l.Contains("Lumberjack registered"));
                Assert.Single(Log, l => l.Contains("Camp registered"));
                Assert.Single(Log, l => l.Contains("Error"));
            }
        }

        [Fact]
        public void Settings_ChangedLocallyOrSyncedFromAServer_AreWrittenOntoThePrefabs()
        {
            Piece camp = Prefab<Piece>(LumberCampPlugin.CampPrefabName);
            var axe = LumberAxe.Prefab.GetComponent<ItemDrop>().m_itemData.m_shared;

            LumberCampConfig.BuildCost.Value = "Wood:3";
            // An empty CraftingStation clears the requirement, so m_craftingStation becomes null.
            LumberCampConfig.CraftingStation.Value = "";
            LumberCampConfig.ChopDamage.Value = 100f;
            LumberCampConfig.ToolTier.Value = 1;
            // The changes are written onto the prefabs at once, without any event being raised
            // again.
            Assert.Equal("Wood 3", string.Join(",", camp.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)));
            Assert.Null(camp.m_craftingStation);
            Assert.Equal(100f, axe.m_damages.m_chop);
            Assert.Equal(1, axe.m_toolTier);

            // Server keys are section and key joined by a dot; the synced values replace the ones
            // set locally above.
            Jotunn.Managers.SynchronizationManager.Instance.ApplyServerSettings(new Dictionary<string, object>
            {
                { "Cost.BuildCost", "Stone:2" }, { "Cost.CraftingStation", "piece_workbench" }, { "Worker.ToolTier", 3 },
            });
            Assert.Equal("Stone 2", string.Join(",", camp.m_resources.Select(r => r.m_resItem.name + " " + r.m_amount)));
            Assert.NotNull(camp.m_craftingStation);
            Assert.Equal(3, axe.m_toolTier);
        }

        [Fact]
        public void BuildCost_BadEntriesAndUnknownItemsAreWarnedOfAndSkipped()
        {
            // Traced: "Wood:20" is kept; " Stone " (no amount), "Wood:0", "a:b:c" and "Resin:x"
            // each give a "not item:amount" warning, four in all; "Resin:5" is kept, leaving Wood
            // and Resin.
            var cost = LumberCampConfig.ParseCost("Wood:20, Stone ,Wood:0,a:b:c,Resin:x,Resin:5");
            Assert.Equal(new[] { "Wood", "Resin" }, cost.Select(r => r.Item));
            Assert.Equal(4, Log.Count(l => l.Contains("is not item:amount; ignored.")));

            // Parsing accepts "Nothing:3", but writing the cost onto the piece warns about the
            // unknown item and drops it, leaving only stone.
            LumberCampConfig.BuildCost.Value = "Nothing:3,Stone:2";
            Assert.Contains("[Warning:LumberCamp] BuildCost names 'Nothing', which is not an item; ignored.", Log);
            Assert.Equal("Stone", Prefab<Piece>(LumberCampPlugin.CampPrefabName).m_resources.Single().m_resItem.name);
        }

        [Fact]
        public void BossKeys_AnUnknownKeyIsWarnedOfAtBind_AndGatingFollowsTheWorldsKeys()
        {
            // The file already holds an unknown OakBoss key, so binding keeps that value and warns
            // exactly once.
            var config = new ConfigFile();
            config.Bind("Progression", "OakBoss", "defeated_nobody");
            LumberCampConfig.Bind(config);
            Assert.Single(Log, l => l.Contains("OakBoss is set to 'defeated_nobody', which is not one of the game's own boss keys."));

            // A fresh file gives the defaults: beech needs no boss, oak needs the world key
            // "defeated_gdking", and birch needs "defeated_eikthyr", which the player's own unique
            // key also satisfies.
            LumberCampConfig.Bind(new ConfigFile());
            Assert.True(LumberCampConfig.BossDefeated("Beech"));
            Assert.False(LumberCampConfig.BossDefeated("Oak"));
            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            Assert.True(LumberCampConfig.BossDefeated("Oak"));
            Assert.False(LumberCampConfig.BossDefeated("Birch"));
            Player.AddUniqueKey("defeated_eikthyr");
            Assert.True(LumberCampConfig.BossDefeated("Birch"));
            // With gating off, every tree counts as unlocked, even one whose boss has not been
            // beaten.
            LumberCampConfig.BossGating.Value = false;
            Assert.True(LumberCampConfig.BossDefeated("Ashwood"));
        }
    }
}
