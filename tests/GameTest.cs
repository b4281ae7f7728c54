// Each test starts as the game does: a fresh world with a player beside a workbench, the plug-in created by the
// loader, and Jotunn's events raised in the game's order.
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using LumberCampMod;
using UnityEngine;
using Xunit;

[assembly: CollectionBehavior(DisableTestParallelization = true)]

namespace LumberCampTests
{
    /// <summary>
    /// xUnit builds a new instance for each test, so this constructor runs before every test and
    /// Dispose after it; parallel runs are turned off for the assembly because GameHost, Jotunn and
    /// the logger hold static state that all tests share.
    /// </summary>
    public abstract class GameTest : IDisposable
    {
        protected readonly Player Player;

        protected GameTest(bool raiseEvents = true)
        {
            // Shutting down and resetting first means a world or registrations left over from an
            // earlier test cannot leak into this one.
            GameHost.Shutdown();
            Jotunn.Main.Reset();
            BepInEx.Logging.Logger.Reset();
            GameHost.StartWorld();
            Player = GameHost.SpawnPlayer(new Vector3(0f, 0f, -5f));
            GameHost.Spawn("piece_workbench", new Vector3(3f, 0f, -6f), Quaternion.identity);
            // The plug-in is loaded only after the world, the player and the workbench exist, and
            // before any Jotunn event is raised.
            Chainloader.LoadPlugins(typeof(LumberCamp).Assembly);
            // Passing false lets a test change the prefabs first and call RaiseEvents itself.
            if (raiseEvents) RaiseEvents();
        }

        public void Dispose()
        {
            GameHost.Shutdown();
            Jotunn.Main.Reset();
        }

        protected static void RaiseEvents()
        {
            PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
            PieceManager.Instance.RaisePiecesRegistered();
        }

        protected static List<string> Log => BepInEx.Logging.Logger.Lines;

        protected static void Step(float seconds)
        {
            // The engine always advances in 0.1 s ticks, and the seconds are rounded to a tick
            // count: Step(0.5f) runs five ticks.
            for (int i = 0; i < Mathf.RoundToInt(seconds * 10f); i++) Engine.Step(0.1f);
        }

        protected static T Prefab<T>(string name) => ZNetScene.instance.GetPrefab(name).GetComponent<T>();

        protected void Give(Inventory inventory, string item, int amount)
        {
            // The stack size is set on a clone rather than on the prefab's own item data.
            ItemDrop.ItemData data = ObjectDB.instance.GetItemPrefab(item).GetComponent<ItemDrop>().m_itemData.Clone();
            data.m_stack = amount;
            // The drop prefab is set so that Count can find this stack by the prefab's name.
            data.m_dropPrefab = ObjectDB.instance.GetItemPrefab(item);
            inventory.AddItem(data);
        }

        /// <summary>
        /// Gives exactly the camp's default cost, places it in front of the player, and runs one
        /// tick. Returns null when the placement is refused.
        /// </summary>
        protected LumberCamp PlaceCamp(Vector3 at)
        {
            Give(Player.GetInventory(), "Wood", 20);
            Give(Player.GetInventory(), "Stone", 10);
            Give(Player.GetInventory(), "Resin", 5);
            GameObject camp = Player.PlacePiece(Prefab<Piece>("piece_lumbercamp"), at, Quaternion.identity);
            Engine.Step(0.1f);
            return camp != null ? camp.GetComponent<LumberCamp>() : null;
        }

        protected Container PlaceChest(Vector3 at)
        {
            // Gives ten wood, the amount this chest placement is expected to cost.
            Give(Player.GetInventory(), "Wood", 10);
            return Player.PlacePiece(Prefab<Piece>("piece_chest_wood"), at, Quaternion.identity).GetComponent<Container>();
        }

        protected static int Count(Inventory inventory, string item) =>
            inventory.GetAllItems().Where(i => i.m_dropPrefab != null && i.m_dropPrefab.name == item).Sum(i => i.m_stack);

        protected static T[] Live<T>() where T : UnityEngine.Object => UnityEngine.Object.FindObjectsOfType<T>();
    }

    // A camp built at the origin, with the lumberjack it hired at work.
    public abstract class CampTest : GameTest
    {
        protected readonly LumberCamp Camp;
        protected readonly LumberWorker Worker;

        /// <summary>
        /// Half a second of ticks lets the hired lumberjack begin working before the test body
        /// runs.
        /// </summary>
        protected CampTest()
        {
            Camp = PlaceCamp(Vector3.zero);
            Worker = Camp.Workers().Single();
            Step(0.5f);
        }
    }
}
