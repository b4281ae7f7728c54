// The host's part and no more: the game's world, the plug-in loader, Jotunn's events in the game's order, a player
// who builds a Lumber Camp and a chest and assigns the chest from the camp's panel, then a few minutes of game time.
using System;
using System.Linq;
using BepInEx.Bootstrap;
using Jotunn.Managers;
using LumberCampMod;
using UnityEngine;
using UnityEngine.UI;

BepInEx.Logging.Logger.Echo = true;
GameHost.StartWorld();
Player player = GameHost.SpawnPlayer(new Vector3(0f, 0f, -5f));
GameHost.Spawn("piece_workbench", new Vector3(3f, 0f, -6f), Quaternion.identity);
foreach (var (tree, x, z) in new[] { ("Beech1", 7f, 5f), ("Beech1", -6f, 8f), ("Beech1", 4f, -12f), ("Oak1", -9f, -4f) })
{
    GameHost.Spawn(tree, new Vector3(x, 0f, z), Quaternion.identity);
}
foreach (var (item, amount) in new[] { ("Wood", 30), ("Stone", 10), ("Resin", 5) })
{
    player.PickupPrefab(ObjectDB.instance.GetItemPrefab(item), amount, false);
}

Chainloader.LoadPlugins(typeof(LumberCamp).Assembly);
PrefabManager.Instance.RaiseVanillaPrefabsAvailable();
PieceManager.Instance.RaisePiecesRegistered();

Console.WriteLine("== The player builds a Lumber Camp and a chest");
player.PlacePiece(ZNetScene.instance.GetPrefab("piece_lumbercamp").GetComponent<Piece>(), Vector3.zero, Quaternion.identity);
player.PlacePiece(ZNetScene.instance.GetPrefab("piece_chest_wood").GetComponent<Piece>(), new Vector3(3f, 0f, 2f), Quaternion.identity);
Engine.Step(0.1f);
LumberCamp camp = LumberCamp.Instances.Single();
Container chest = UnityEngine.Object.FindObjectsOfType<Container>().Single();
Console.WriteLine("Player's inventory after paying: " + player.GetInventory().NrOfItems() + " stacks");

Console.WriteLine("== " + camp.GetHoverText().Replace("\n", " | "));
player.Interact(camp.gameObject, false, false);
GUIManager.CustomGUIFront.GetComponentsInChildren<Button>()
    .Single(b => b.GetComponentInChildren<Text>().text == "Add nearest chest").Press();
Engine.Step(0.1f);

// Each lumberjack's status, as the mod sets it, is printed when it changes; the camp's summary every 30 s.
var seen = new System.Collections.Generic.Dictionary<LumberWorker, string>();
int told = 0;
for (int frame = 1; frame <= 900; frame++)
{
    Engine.Step(0.1f);
    foreach (LumberWorker worker in camp.Workers())
    {
        if (seen.TryGetValue(worker, out string last) && last == worker.Status) continue;
        seen[worker] = worker.Status;
        Console.WriteLine($"{Time.time,6:0.0} s  lumberjack: {worker.Status}");
    }
    for (; told < player.m_messages.Count; told++) Console.WriteLine("Message: " + player.m_messages[told]);
    if (frame % 300 == 0) Console.WriteLine($"== After {Time.time:0} s:\n{camp.StatusSummary()}");
}

Console.WriteLine("== The chest holds: " + string.Join(", ",
    chest.GetInventory().GetAllItems().Select(i => Localization.instance.Localize(i.m_shared.m_name) + " x" + i.m_stack)));
Console.WriteLine("Saplings planted: " + UnityEngine.Object.FindObjectsOfType<Plant>().Length);
