/*
 * Drives the lumberjack's work loop: it spawns trees, stumps, items and chests at fixed spots,
 * advances simulated time, and then checks what is left in the world, what chests and bags hold,
 * the worker's status line and the log. Config values and camp requests are changed partway
 * through tests to switch one behaviour at a time. AssignedChest gives tests a chest the camp
 * already uses.
 */
using System.Linq;
using LumberCampMod;
using UnityEngine;
using Xunit;

namespace LumberCampTests
{
    public class WorkTests : CampTest
    {
        private static GameObject Spawn(string prefab, float x, float z) => GameHost.Spawn(prefab, new Vector3(x, 0f, z), Quaternion.identity);

        private Container AssignedChest()
        {
            // The chest stands 5 m out, well inside the 20 m range for "Add nearest chest", so the
            // request assigns this chest.
            Container chest = PlaceChest(new Vector3(4f, 0f, 3f));
            Camp.RequestAddChest();
            return chest;
        }

        [Fact]
        public void Work_FellsSplitsClearsPicksUpStoresAndReplants()
        {
            Container chest = AssignedChest();
            GameObject tree = Spawn("Beech1", 8f, 6f);
            // In 60 s the full cycle must finish: the tree is felled, the logs split, the stump
            // cleared, the wood stored with the bag emptied, and a sapling planted within 0.5 m of
            // where the tree stood.
            Step(60f);
            Assert.True(tree == null);
            Assert.Empty(Live<TreeLog>());
            Assert.DoesNotContain(Live<Destructible>(), d => d.name.StartsWith("Beech_Stub"));
            Assert.True(Count(chest.GetInventory(), "Wood") > 0);
            Assert.Equal(0, Worker.CarriedStacks());
            Plant sapling = Live<Plant>().Single();
            Assert.True(Utils.DistanceXZ(sapling.transform.position, new Vector3(8f, 0f, 6f)) < 0.5f);
            Assert.Equal("Nothing left to cut", Worker.Status);
        }

        [Fact]
        public void Work_LeavesUntickedLockedAndTooHardTreesStanding_AndStandsByWhilePaused()
        {
            GameObject beech = Spawn("Beech1", 8f, 6f);
            GameObject oak = Spawn("Oak1", -6f, 5f);
            // Beech is unticked and Oak still locked with no boss key set, so neither is cut and
            // the worker reports nothing to do.
            Camp.RequestSetFamily("Beech", false);
            Step(20f);
            Assert.True(beech != null && oak != null);
            Assert.Equal("Nothing left to cut", Worker.Status);

            ZoneSystem.instance.SetGlobalKey("defeated_gdking");
            // The key unlocks Oak, but at tool tier 1 the oak is too hard and stays standing.
            LumberCampConfig.ToolTier.Value = 1;
            Step(20f);
            Assert.True(oak != null);

            // Paused, he cuts nothing even after Beech is ticked again and the tier raised, and he
            // stands within 4 m of the camp.
            Camp.RequestSetPaused(true);
            Camp.RequestSetFamily("Beech", true);
            LumberCampConfig.ToolTier.Value = 2;
            Step(20f);
            Assert.True(beech != null && oak != null);
            Assert.Equal("Paused", Worker.Status);
            Assert.True(Utils.DistanceXZ(Worker.transform.position, Camp.transform.position) <= 4f);

            Camp.RequestSetPaused(false);
            Step(60f);
            Assert.True(beech == null && oak == null);
        }

        [Fact]
        public void Work_AfterSwingsThatDoNotLand_TheDirectHitFellsTheTree()
        {
            // Debug logging is turned on so that the fallback's log line is written.
            LumberCampConfig.DebugLogging.Value = true;
            // Shrinking every axe's reach to 0.1 with no ray width makes the swings miss, so the
            // tree can only fall through the direct-chop fallback.
            foreach (ItemDrop.ItemData item in Worker.Humanoid.GetInventory().GetAllItems().Where(LumberAxe.IsAxe))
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
            // A stump with 1e9 health cannot be finished. Within 95 s he logs that he is setting
            // it aside for 120 s and goes back to idle.
            Spawn("Beech_Stub", 6f, 4f).GetComponent<Destructible>().m_health = 1e9f;
            Step(95f);
            Assert.Contains(Log, l => l.Contains("could not finish target") && l.Contains("ignoring it for 120s"));
            Assert.Equal("Nothing left to cut", Worker.Status);
        }

        [Fact]
        public void Pickup_TakesOnlyTreeDropsUnlessTold_AndAFullBagWithNoChestGoesHome()
        {
            // By default loose stone is left alone. Turning off PickupOnlyTreeDrops makes him take
            // it as one stack.
            GameObject stone = Spawn("Stone", 5f, 5f);
            Step(10f);
            Assert.True(stone != null);
            LumberCampConfig.PickupOnlyTreeDrops.Value = false;
            Step(10f);
            Assert.True(stone == null);
            Assert.Equal(1, Worker.CarriedStacks());

            // The single bag slot is already filled with the stone, so the beech's drops cannot
            // fit, and with no chest assigned he stops on that status.
            LumberCampConfig.BagSlots.Value = 1;
            Spawn("Beech1", 8f, 6f);
            Step(10f);
            Assert.Equal("Bag full and no chest assigned", Worker.Status);
        }

        [Fact]
        public void Deposit_WaitsWhileTheChestIsOpen_ThenGivesUp_AndStoreNowSendsHimWithAPartialLoad()
        {
            Container chest = AssignedChest();
            Spawn("Beech1", 8f, 6f);
            Spawn("Beech1", -8f, 6f);
            // The two trees keep him busy, and the resin is a partial load that "store now" should
            // carry off at once.
            Give(Worker.Humanoid.GetInventory(), "Resin", 3);
            Camp.RequestDepositNow();
            Step(0.5f);
            Assert.Equal("Carrying wood to a chest", Worker.Status);
            // While the chest is in use he waits at it. After about 30 s more he gives up, and
            // nothing is put into the chest.
            chest.SetInUse(true);
            Step(5f);
            Assert.Equal("Waiting for someone to close the chest", Worker.Status);
            Step(30f);
            Assert.NotEqual("Waiting for someone to close the chest", Worker.Status);
            Assert.Equal(0, chest.GetInventory().NrOfItems());

            chest.SetInUse(false);
            // With the chest free, a second request delivers all 3 resin.
            Camp.RequestDepositNow();
            Step(60f);
            Assert.Equal(3, Count(chest.GetInventory(), "Resin"));
        }

        [Fact]
        public void Replant_FreeOrForASeedFromTheBag_AndNotWhenTheCampSaysNo()
        {
            // With free replant off and no seeds, he clears the stump, plants nothing and logs
            // why.
            LumberCampConfig.FreeReplant.Value = false;
            Spawn("Beech_Stub", 6f, 4f);
            Step(20f);
            Assert.Empty(Live<Plant>());
            Assert.Contains("[Info   :LumberCamp] Lumberjack cleared a beech stump but carries no Beech seeds to replant it.", Log);

            // With two seeds he plants one sapling and spends one seed.
            Give(Worker.Humanoid.GetInventory(), "BeechSeeds", 2);
            Spawn("Beech_Stub", -6f, 4f);
            Step(20f);
            Assert.Single(Live<Plant>());
            Assert.Equal(1, Count(Worker.Humanoid.GetInventory(), "BeechSeeds"));

            // With replant off, a cleared stump adds no plant, and the count stays at one.
            Camp.RequestSetReplant(false);
            Spawn("Beech_Stub", 0f, 8f);
            Step(20f);
            Assert.Single(Live<Plant>());
        }

        [Fact]
        public void Bag_IsSavedWithHim_ComesBackAfterAReload_AndIsDroppedWhenHeIsSentHome()
        {
            // The resin is saved with the worker and is back after the world reloads, and the
            // camp's summary counts it as one carried stack.
            Give(Worker.Humanoid.GetInventory(), "Resin", 7);
            Step(1f);
            GameHost.ReloadWorld();
            Step(1f);
            LumberWorker worker = LumberWorker.Instances.Single();
            Assert.Equal(7, Count(worker.Humanoid.GetInventory(), "Resin"));
            Assert.Contains("Nothing left to cut; holding wood (carrying 1 stack)", LumberCamp.Instances.Single().StatusSummary());

            // CarriedStacks still reports the stack while another peer owns the ZDO. Ownership is
            // then claimed back so the local removal below can run.
            worker.NetView.GetZDO().SetOwner(42L);
            Assert.Equal(1, worker.CarriedStacks());
            worker.NetView.ClaimOwnership();

            // When he is sent home, all 7 resin are dropped as one item within 1 m of where he
            // stood.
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
            Assert.Contains("Chests: 1 assigned, 10 empty slots", Camp.StatusSummary());
            // The chest is destroyed while the player is 500 m away. Four rounds of 15 s add up to
            // 60 s missing, yet the chest is kept because its area was never loaded.
            ZNetScene.instance.Destroy(chest.gameObject);
            Player.transform.position = new Vector3(500f, 0f, 0f);
            for (int i = 0; i < 4; i++) { Step(15f); Camp.Containers(); }
            Assert.Equal(1, Camp.ChestCount);

            // Back in range, only loaded time counts: after 29 s the chest is kept, and after 31 s
            // it is pruned.
            Player.transform.position = new Vector3(0f, 0f, -5f);
            Camp.Containers();
            Step(29f);
            Camp.Containers();
            Assert.Equal(1, Camp.ChestCount);
            Step(2f);
            Camp.Containers();
            Assert.Equal(0, Camp.ChestCount);
        }
    }
}
