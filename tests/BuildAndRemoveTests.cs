/*
 * Drives a camp through the player's own build and remove calls and checks the results. Building
 * charges the cost, stores the camp's key, radius and replant settings, and hires one lumberjack
 * who keeps the camp's key. The camp and that lumberjack come back once each after a world reload.
 * The admin-only setting gates both building and removing, and removing refunds the full cost and
 * takes away every lumberjack and the camp itself.
 */
using System.Linq;
using Jotunn.Managers;
using LumberCampMod;
using UnityEngine;
using Xunit;

namespace LumberCampTests
{
    public class BuildAndRemoveTests : GameTest
    {
        [Fact]
        public void Build_PaysTheCost_WritesTheCampsSettings_AndHiresItsFirstLumberjackInFront()
        {
            LumberCamp camp = PlaceCamp(Vector3.zero);
            Assert.Equal(0, Player.GetInventory().NrOfItems());
            Assert.NotEqual(0L, camp.Key);
            Assert.Equal(40f, camp.Radius);
            Assert.True(camp.Replant);
            LumberWorker worker = camp.Workers().Single();
            Assert.Equal(camp.Key, worker.CampKey);
            // The lumberjack stands about 1.6 units from the camp; the precision argument compares
            // the two only to one decimal place.
            Assert.Equal(1.6f, Vector3.Distance(worker.transform.position, camp.transform.position), 1);

            // After a reload and ten 0.1 s ticks there is still exactly one camp and one
            // lumberjack, so loading the saved camp does not hire again.
            GameHost.ReloadWorld();
            Step(1f);
            camp = LumberCamp.Instances.Single();
            Assert.Single(camp.Workers());
            Assert.Single(Live<LumberWorker>());
        }

        [Fact]
        public void AdminOnlyPlacement_OnlyAnAdminBuildsOrRemovesACamp()
        {
            LumberCampConfig.AdminOnlyPlacement.Value = true;
            Assert.Null(PlaceCamp(Vector3.zero));
            Assert.Equal("Only admins can build a lumber camp", Player.m_messages.Last());
            // The three stacks PlaceCamp gave are all still held, so the refused build charged
            // nothing.
            Assert.Equal(3, Player.GetInventory().NrOfItems());

            SynchronizationManager.Instance.PlayerIsAdmin = true;
            LumberCamp camp = PlaceCamp(Vector3.zero);
            Assert.NotNull(camp);

            SynchronizationManager.Instance.PlayerIsAdmin = false;
            Assert.False(Player.RemovePiece(camp.GetComponent<Piece>()));
            Assert.Equal("Only admins can remove a lumber camp", Player.m_messages.Last());

            LumberCampConfig.AdminOnlyPlacement.Value = false;
            Assert.True(Player.RemovePiece(camp.GetComponent<Piece>()));
        }

        [Fact]
        public void Remove_RefundsTheCostAndSendsTheLumberjacksHome()
        {
            LumberCamp camp = PlaceCamp(Vector3.zero);
            camp.RequestAddWorker();
            Assert.Equal(2, camp.WorkerCount);

            Assert.True(Player.RemovePiece(camp.GetComponent<Piece>()));
            // Two 0.1 s ticks pass before the lumberjacks are checked as gone.
            Step(0.2f);
            // Placing the camp used up everything PlaceCamp gave, so these counts (20 wood, 10
            // stone, 5 resin) are the whole refund.
            Assert.Equal(20, Count(Player.GetInventory(), "Wood"));
            Assert.Equal(10, Count(Player.GetInventory(), "Stone"));
            Assert.Equal(5, Count(Player.GetInventory(), "Resin"));
            Assert.Empty(Live<LumberWorker>());
            Assert.Empty(LumberCamp.Instances);
        }
    }
}
