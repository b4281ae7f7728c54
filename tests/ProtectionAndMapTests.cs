/*
 * Checks how lumberjacks relate to other things in the world: they take no damage and their hits
 * land only on tree material, no creature counts them as an enemy, stray Dvergr gear near the camp
 * is cleared, a worker whose camp is gone goes home after a delay, and each lumberjack shows as an
 * arrow on the minimap. Health reads the synced health value, and Hit builds one fixed mixed hit
 * credited to a given attacker, so every damage check compares the same hit against different
 * targets.
 */
using System.Linq;
using LumberCampMod;
using UnityEngine;
using Xunit;

namespace LumberCampTests
{
    public class ProtectionAndMapTests : CampTest
    {
        /// <summary>
        /// The fallback is returned while the ZDO has no health value stored yet, so a before/after
        /// comparison holds even if nothing has been hurt.
        /// </summary>
        private static float Health(Component c, float unhurt = -1f) => c.GetComponent<ZNetView>().GetZDO().GetFloat(ZDOVars.s_health, unhurt);

        private HitData Hit(Character attacker)
        {
            var hit = new HitData();
            // The hit carries both blunt and chop damage, so a target can be hurt by one kind
            // without the other.
            hit.m_damage.m_blunt = 10f;
            hit.m_damage.m_chop = 20f;
            hit.SetAttacker(attacker);
            return hit;
        }

        [Fact]
        public void Lumberjack_TakesNoDamage_AndHisHitsLandOnlyOnTreeMaterial()
        {
            Character dverger = GameHost.Spawn("Dverger", new Vector3(-5f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            float full = Health(Worker);
            // Both the direct Damage call and the RPC path must leave the lumberjack's health
            // unchanged.
            Worker.Humanoid.Damage(Hit(dverger));
            Worker.Humanoid.RPC_Damage(0L, Hit(dverger));
            Assert.Equal(full, Health(Worker));

            float player = Health(Player);
            Player.Damage(Hit(Worker.Humanoid));
            Assert.Equal(player, Health(Player));
            WearNTear bench = Live<CraftingStation>().Single().GetComponent<WearNTear>();
            bench.Damage(Hit(Worker.Humanoid));
            // The bench passes 1000 as its fallback, so a bench that never stored a health value
            // still reads 1000 after the hit.
            Assert.Equal(1000f, Health(bench, 1000f), 0);
            Destructible sapling = GameHost.Spawn("Beech_Sapling", new Vector3(30f, 0f, 30f), Quaternion.identity).GetComponent<Destructible>();
            sapling.Damage(Hit(Worker.Humanoid));
            // The sapling must survive a lumberjack's hit. Unity's overloaded != is used because a
            // destroyed object compares equal to null.
            Assert.True(sapling != null);

            Destructible stump = GameHost.Spawn("Beech_Stub", new Vector3(30f, 0f, -30f), Quaternion.identity).GetComponent<Destructible>();
            stump.Damage(Hit(Worker.Humanoid));
            Assert.Equal(10f, Health(stump), 0);
            // Control case: the same hit from the dverger does hurt the player, so the earlier
            // unchanged reading comes from the attacker being a lumberjack.
            Player.Damage(Hit(dverger));
            Assert.True(Health(Player) < player);
        }

        [Fact]
        public void Lumberjack_IsNobodysEnemy_ShowsWhatHeDoes_AndAnItemWithNoIconDrawsAsNone()
        {
            Character dverger = GameHost.Spawn("Dverger", new Vector3(-5f, 0f, 0f), Quaternion.identity).GetComponent<Character>();
            // Neither side sees the other as an enemy, while the dverger still treats the player
            // as one.
            Assert.False(BaseAI.IsEnemy(Worker.Humanoid, dverger));
            Assert.False(BaseAI.IsEnemy(dverger, Worker.Humanoid));
            Assert.True(BaseAI.IsEnemy(dverger, Player));

            Assert.Equal("Lumberjack\nNothing left to cut", Worker.Humanoid.GetHoverText());
            // Other creatures keep their plain localized name as hover text.
            Assert.Equal(Localization.instance.Localize(dverger.m_name), dverger.GetHoverText());

            ItemDrop.ItemData armour = Prefab<ItemDrop>("DvergerArmor").m_itemData;
            // An item with no icon yields null rather than throwing.
            Assert.Null(armour.GetIcon());
            // The prefab's item data is cloned so that changing the variant below leaves the
            // shared prefab untouched. Variant 3 has no wood icon, so GetIcon gives null.
            ItemDrop.ItemData wood = Prefab<ItemDrop>("Wood").m_itemData.Clone();
            Assert.NotNull(wood.GetIcon());
            wood.m_variant = 3;
            Assert.Null(wood.GetIcon());
        }

        [Fact]
        public void Orphan_GoesHomeOnceTheCampHasBeenGoneFor30s_ButWaitsWhileItIsOnlyUnloaded()
        {
            // ZNetScene.Destroy removes the camp from the world. At 29 s the worker still waits,
            // and by 32 s it has passed the 30 s limit and been sent home.
            ZNetScene.instance.Destroy(Camp.gameObject);
            Step(29f);
            Assert.Equal("Waiting for its camp", Worker.Status);
            Step(3f);
            Assert.True(Worker == null);
            Assert.Contains("[Info   :LumberCamp] A lumberjack's camp no longer exists; sending it home.", Log);

            LumberWorker worker = PlaceCamp(Vector3.zero).Workers().Single();
            // With the player 500 m away, Object.Destroy removes only the local camp object, as an
            // unload does, so even 40 s later the worker keeps waiting.
            Player.transform.position = new Vector3(500f, 0f, 0f);
            Object.Destroy(LumberCamp.Instances.Single().gameObject);
            Step(40f);
            Assert.True(worker != null);
            Assert.Equal("Waiting for its camp", worker.Status);
        }

        [Fact]
        public void Gear_DvergrGearNearTheCampIsCleared_AndCreatureGearIsTakenOutOfItsChestsOnce()
        {
            // The near mace lies about 28.3 m from the origin and is cleared within 3.5 s. The one
            // 200 m away stays.
            GameObject mace = GameHost.Spawn("DvergerMace", new Vector3(20f, 0f, 20f), Quaternion.identity);
            GameObject farMace = GameHost.Spawn("DvergerMace", new Vector3(200f, 0f, 0f), Quaternion.identity);
            Step(3.5f);
            Assert.True(mace == null && farMace != null);

            Container chest = PlaceChest(new Vector3(4f, 0f, 3f));
            Give(chest.GetInventory(), "DvergerArmor", 1);
            Give(chest.GetInventory(), "Stone", 5);
            // Calling Containers after the chest is assigned removes the creature armour and
            // leaves the stone. A second armour added later survives, so each chest is cleared
            // only once.
            Camp.RequestAddChest();
            Camp.Containers();
            Assert.Equal(new[] { "$item_stone" }, chest.GetInventory().GetAllItems().Select(i => i.m_shared.m_name));
            Give(chest.GetInventory(), "DvergerArmor", 1);
            Camp.Containers();
            Assert.Equal(2, chest.GetInventory().NrOfItems());
        }

        [Fact]
        public void MapMarkers_DrawEachLumberjackOnceAsAnArrowTheWayHeFaces_OnlyWhereTheMapShows()
        {
            // The turn to 90° yaw must show as a marker rotation of 270° about z, so one of the
            // two arrows has to carry that angle.
            Camp.RequestAddWorker();
            Worker.transform.rotation = Quaternion.Euler(0f, 90f, 0f);
            Step(0.5f);
            RectTransform[] arrows = Markers();
            Assert.Equal(2, arrows.Length);
            Assert.Contains(arrows, a => Mathf.Approximately(a.rotation.eulerAngles.z, 270f));

            // In large-map mode both markers must sit under the large map's pin root.
            Minimap.instance.m_mode = Minimap.MapMode.Large;
            Step(0.2f);
            Assert.Equal(2, Markers().Count(a => a.parent == Minimap.instance.m_pinRootLarge));

            // One only known by his ZDO is drawn where it says; one outside the visible part is not drawn.
            Minimap.instance.m_mode = Minimap.MapMode.Small;
            // Destroying only the GameObject leaves the worker known through its ZDO, so it is
            // still drawn and the count stays at 2.
            Object.Destroy(Worker.gameObject);
            Step(0.5f);
            Assert.Equal(2, Markers().Length);
            // Moved 400 m out, the remaining worker falls outside the small map's view, and its
            // marker goes.
            Camp.Workers().Single().transform.position = new Vector3(400f, 0f, 0f);
            Step(0.2f);
            Assert.Single(Markers());

            // Turning the setting off removes all markers within 0.2 s.
            LumberCampConfig.MapMarkers.Value = false;
            Step(0.2f);
            Assert.Empty(Markers());
        }

        /// <summary>
        /// Markers are found by object name among all live RectTransforms.
        /// </summary>
        private static RectTransform[] Markers() =>
            Live<RectTransform>().Where(r => r.name == "LumberCampMarker").ToArray();
    }
}
