using System.Linq;
using LumberCampMod;
using UnityEngine;
using Xunit;

namespace LumberCampTests
{
    public class WorkTests : GameTest
    {
        private readonly LumberCamp m_camp;
        private readonly LumberWorker m_worker;

        public WorkTests()
        {
            m_camp = PlaceCamp(Vector3.zero);
            m_worker = m_camp.Workers().Single();
            Step(0.5f);
        }

        private static GameObject Spawn(string prefab, float x, float z) => GameHost.Spawn(prefab, new Vector3(x, 0f, z), Quaternion.identity);

        private Container AssignedChest()
        {
            Container chest = PlaceChest(new Vector3(4f, 0f, 3f));
            m_camp.RequestAddChest();
            return chest;
        }

        [Fact]
        public void Work_FellsSplitsClearsPicksUpStoresAndReplants()
        {
            Container chest = AssignedChest();
            GameObject tree = Spawn("Beech1", 8f, 6f);
            Step(60f);
            Assert.True(tree == null);
            Assert.Empty(Live<TreeLog>());
            Assert.DoesNotContain(Live<Destructible>(), d => d.name.StartsWith("Beech_Stub"));
            Assert.True(Count(chest.GetInventory(), "Wood") > 0);
            Assert.Equal(0, m_worker.CarriedStacks());
            Plant sapling = Live<Plant>().Single();
            Assert.True(Utils.DistanceXZ(sapling.transform.position, new Vector3(8f, 0f, 6f)) < 0.5f);
            Assert.Equal("Nothing left to cut", m_worker.Status);
        }

        [Fact]
        public void Work_LeavesUntickedLockedAndTooHardTreesStanding_AndStandsByWhilePaused()
        {
            GameObject beech = Spawn("Beech1", 8f, 6f);
            GameObject oak = Spawn("Oak1", -6f, 5f);
            m_camp.RequestSetFamily("Beech", false);
            Step(20f);
            Assert.True(beech != null && oak != null);
            Assert.Equal("Nothing left to cut", m_worker.Status);

            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            LumberCampConfig.ToolTier.Value = 1;
            Step(20f);
            Assert.True(oak != null);

            m_camp.RequestSetPaused(true);
            m_camp.RequestSetFamily("Beech", true);
            LumberCampConfig.ToolTier.Value = 2;
            Step(20f);
            Assert.True(beech != null && oak != null);
            Assert.Equal("Paused", m_worker.Status);
            Assert.True(Utils.DistanceXZ(m_worker.transform.position, m_camp.transform.position) <= 4f);

            m_camp.RequestSetPaused(false);
            Step(60f);
            Assert.True(beech == null && oak == null);
        }

        [Fact]
        public void Work_AfterSwingsThatDoNotLand_TheDirectHitFellsTheTree()
        {
            LumberCampConfig.DebugLogging.Value = true;
            foreach (ItemDrop.ItemData item in m_worker.Humanoid.GetInventory().GetAllItems().Where(LumberAxe.IsAxe))
            {
                item.m_shared.m_attack.m_attackRange = 0.1f;
                item.m_shared.m_attack.m_attackRayWidth = 0f;
            }
            GameObject tree = Spawn("Beech1", 8f, 6f);
            Step(40f);
            Assert.True(tree == null);
            Assert.Contains(Log, l => l.Contains("swing did not register on Beech1; chopped it directly"));
        }

        [Fact]
        public void Work_AJobThatWillNotFinishIsPutAside()
        {
            LumberCampConfig.DebugLogging.Value = true;
            Spawn("Beech_Stub", 6f, 4f).GetComponent<Destructible>().m_health = 1e9f;
            Step(95f);
            Assert.Contains(Log, l => l.Contains("could not finish target") && l.Contains("ignoring it for 120s"));
            Assert.Equal("Nothing left to cut", m_worker.Status);
        }

        [Fact]
        public void Pickup_TakesOnlyTreeDropsUnlessTold_AndAFullBagWithNoChestGoesHome()
        {
            GameObject stone = Spawn("Stone", 5f, 5f);
            Step(10f);
            Assert.True(stone != null);
            LumberCampConfig.PickupOnlyTreeDrops.Value = false;
            Step(10f);
            Assert.True(stone == null);
            Assert.Equal(1, m_worker.CarriedStacks());

            LumberCampConfig.BagSlots.Value = 1;
            Spawn("Beech1", 8f, 6f);
            Step(10f);
            Assert.Equal("Bag full and no chest assigned", m_worker.Status);
        }

        [Fact]
        public void Deposit_WaitsWhileTheChestIsOpen_ThenGivesUp_AndStoreNowSendsHimWithAPartialLoad()
        {
            Container chest = AssignedChest();
            Spawn("Beech1", 8f, 6f);
            Spawn("Beech1", -8f, 6f);
            Give(m_worker.Humanoid.GetInventory(), "Resin", 3);
            m_camp.RequestDepositNow();
            Step(0.5f);
            Assert.Equal("Carrying wood to a chest", m_worker.Status);
            chest.SetInUse(true);
            Step(5f);
            Assert.Equal("Waiting for someone to close the chest", m_worker.Status);
            Step(30f);
            Assert.NotEqual("Waiting for someone to close the chest", m_worker.Status);
            Assert.Equal(0, chest.GetInventory().NrOfItems());

            chest.SetInUse(false);
            m_camp.RequestDepositNow();
            Step(60f);
            Assert.Equal(3, Count(chest.GetInventory(), "Resin"));
        }

        [Fact]
        public void Replant_FreeOrForASeedFromTheBag_AndNotWhenTheCampSaysNo()
        {
            LumberCampConfig.FreeReplant.Value = false;
            Spawn("Beech_Stub", 6f, 4f);
            Step(20f);
            Assert.Empty(Live<Plant>());
            Assert.Contains("[Info   :LumberCamp] Lumberjack cleared a beech stump but carries no Beech seeds to replant it.", Log);

            Give(m_worker.Humanoid.GetInventory(), "BeechSeeds", 2);
            Spawn("Beech_Stub", -6f, 4f);
            Step(20f);
            Assert.Single(Live<Plant>());
            Assert.Equal(1, Count(m_worker.Humanoid.GetInventory(), "BeechSeeds"));

            m_camp.RequestSetReplant(false);
            Spawn("Beech_Stub", 0f, 8f);
            Step(20f);
            Assert.Single(Live<Plant>());
        }

        [Fact]
        public void Bag_IsSavedWithHim_ComesBackAfterAReload_AndIsDroppedWhenHeIsSentHome()
        {
            Give(m_worker.Humanoid.GetInventory(), "Resin", 7);
            Step(1f);
            GameHost.ReloadWorld();
            Step(1f);
            LumberWorker worker = LumberWorker.Instances.Single();
            Assert.Equal(7, Count(worker.Humanoid.GetInventory(), "Resin"));
            Assert.Contains("Nothing left to cut; holding wood (carrying 1 stack)", LumberCamp.Instances.Single().StatusSummary());

            worker.NetView.GetZDO().SetOwner(42L);
            Assert.Equal(1, worker.CarriedStacks());
            worker.NetView.ClaimOwnership();

            Vector3 stood = worker.transform.position;
            LumberCamp.Instances.Single().RequestRemoveWorker();
            Step(0.2f);
            ItemDrop dropped = Live<ItemDrop>().Single(d => d.m_itemData.m_shared.m_name == "$item_resin");
            Assert.Equal(7, dropped.m_itemData.m_stack);
            Assert.True(Utils.DistanceXZ(dropped.transform.position, stood) < 1f);
        }

        [Fact]
        public void Chests_AGoneChestIsPrunedOnlyAfter30sMissingWhileItsAreaIsLoaded()
        {
            Container chest = AssignedChest();
            Assert.Contains("Chests: 1 assigned, 10 empty slots", m_camp.StatusSummary());
            ZNetScene.instance.Destroy(chest.gameObject);
            Player.transform.position = new Vector3(500f, 0f, 0f);
            for (int i = 0; i < 4; i++) { Step(15f); m_camp.Containers(); }
            Assert.Equal(1, m_camp.ChestCount);

            Player.transform.position = new Vector3(0f, 0f, -5f);
            m_camp.Containers();
            Step(29f);
            m_camp.Containers();
            Assert.Equal(1, m_camp.ChestCount);
            Step(2f);
            m_camp.Containers();
            Assert.Equal(0, m_camp.ChestCount);
        }
    }
}
