// Stand-in for the game's own content: its prefabs and words, built in code under an inactive root so no prefab ever wakes.
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using ItemType = ItemDrop.ItemData.ItemType;

internal sealed class GameContent
{
    private readonly GameObject m_root;
    private readonly ZNetScene m_scene;
    private readonly ObjectDB m_db;

    private GameContent(ZNetScene scene, ObjectDB db)
    {
        m_scene = scene;
        m_db = db;
        m_root = new GameObject("_GamePrefabs");
        m_root.SetActive(false);
    }

    internal static void Build(ZNetScene scene, ObjectDB db, Localization localization)
    {
        new GameContent(scene, db).BuildAll();
        AddWords(localization);
    }

    private void BuildAll()
    {
        ItemDrop wood = Item("Wood", "$item_wood", ItemType.Material, 50, true);
        Item("Stone", "$item_stone", ItemType.Material, 50, true);
        Item("Resin", "$item_resin", ItemType.Material, 50, true);
        ItemDrop beechSeeds = Item("BeechSeeds", "$item_beechseeds", ItemType.Material, 100, true);
        ItemDrop acorn = Item("Acorn", "$item_acorn", ItemType.Material, 100, true);

        ItemDrop axe = Item("AxeIron", "$item_axe_iron", ItemType.OneHandedWeapon, 1, true);
        Weapon(axe, new HitData.DamageTypes { m_slash = 20f, m_chop = 40f }, 2, Skills.SkillType.Axes, 1f, 30f);

        ItemDrop armor = Item("DvergerArmor", "$item_dvergerarmor", ItemType.Chest, 1, false);
        ItemDrop mace = Item("DvergerMace", "$item_dvergermace", ItemType.OneHandedWeapon, 1, false);
        Weapon(mace, new HitData.DamageTypes { m_blunt = 30f }, 0, Skills.SkillType.Clubs, 1f, 30f);

        CraftingStation workbench = BuildPiece("piece_workbench", "$piece_workbench", Piece.PieceCategory.Crafting, new Vector3(2f, 1f, 1f), null, (wood, 10))
            .gameObject.AddComponent<CraftingStation>();
        workbench.m_name = "$piece_workbench";
        workbench.m_rangeBuild = 20f;
        Piece extension = BuildPiece("piece_workbench_ext1", "$piece_workbench_ext1", Piece.PieceCategory.Crafting, new Vector3(1f, 1f, 1f), workbench, (wood, 5));
        extension.gameObject.AddComponent<StationExtension>();
        Piece chest = BuildPiece("piece_chest_wood", "$piece_chest_wood", Piece.PieceCategory.Furniture, new Vector3(1.5f, 0.8f, 0.8f), workbench, (wood, 10));
        Container container = chest.gameObject.AddComponent<Container>();
        container.m_name = "$piece_chest_wood";
        container.m_width = 5;
        container.m_height = 2;

        ItemDrop hammer = Item("Hammer", "$item_hammer", ItemType.Tool, 1, true);
        // The hammer's piece table holds only these three pieces, whereas the game's hammer lists
        // all of its building pieces.
        hammer.gameObject.AddComponent<PieceTable>().m_pieces.AddRange(new[] { workbench.gameObject, extension.gameObject, chest.gameObject });

        TreeFamily("Beech1", "BeechLog", "Beech_Stub", "Beech_Sapling", "$piece_sapling_beech", 80f, 60f, 0, wood, beechSeeds);
        TreeFamily("Oak1", "OakLog", "Oak_Stub", "Oak_Sapling", "$piece_sapling_oak", 200f, 120f, 2, wood, acorn);

        GameObject dverger = Body("Dverger", true, "Crossbow");
        Humanoid dvergr = dverger.AddComponent<Humanoid>();
        dvergr.m_name = "$enemy_dverger";
        dvergr.m_faction = Character.Faction.Dverger;
        dvergr.m_group = "dverger";
        dvergr.m_health = 200f;
        dvergr.m_walkSpeed = 2f;
        dvergr.m_runSpeed = 5f;
        dvergr.m_defaultItems = new[] { armor.gameObject, mace.gameObject };
        dverger.AddComponent<MonsterAI>();
        dverger.AddComponent<NpcTalk>();
        dverger.AddComponent<CharacterDrop>();

        Player player = Body("Player", false, null).AddComponent<Player>();
        player.m_name = "$player";
        player.m_faction = Character.Faction.Players;
        player.m_health = 100f;
        player.m_walkSpeed = 3f;
        player.m_runSpeed = 6f;
    }

    private GameObject New(string name, string layer, bool persistent = true)
    {
        var go = new GameObject(name);
        go.transform.SetParent(m_root.transform, false);
        go.layer = LayerMask.NameToLayer(layer);
        go.AddComponent<ZNetView>().m_persistent = persistent;
        m_scene.m_prefabs.Add(go);
        return go;
    }

    private static void Box(GameObject go, Vector3 size)
    {
        var box = go.AddComponent<BoxCollider>();
        box.size = size;
        box.center = new Vector3(0f, size.y / 2f, 0f);
    }

    private ItemDrop Item(string name, string token, ItemType type, int maxStack, bool icon)
    {
        GameObject go = New(name, "item");
        var collider = go.AddComponent<SphereCollider>();
        collider.radius = 0.2f;
        collider.center = new Vector3(0f, 0.2f, 0f);
        ItemDrop drop = go.AddComponent<ItemDrop>();
        ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
        shared.m_name = token;
        shared.m_itemType = type;
        shared.m_maxStackSize = maxStack;
        shared.m_icons = icon ? new[] { Sprite.Create(new Texture2D(32, 32) { name = name }, new Rect(0f, 0f, 32f, 32f), new Vector2(0.5f, 0.5f), 100f) } : new Sprite[0];
        m_db.m_items.Add(go);
        return drop;
    }

    private static void Weapon(ItemDrop item, HitData.DamageTypes damages, int toolTier, Skills.SkillType skill, float aiInterval, float aiMaxAngle)
    {
        ItemDrop.ItemData.SharedData shared = item.m_itemData.m_shared;
        shared.m_damages = damages;
        shared.m_toolTier = toolTier;
        shared.m_skillType = skill;
        shared.m_animationState = ItemDrop.ItemData.AnimationState.OneHanded;
        shared.m_attack = new Attack { m_attackType = Attack.AttackType.Horizontal, m_attackAnimation = "swing_axe", m_attackRange = 2.5f, m_attackRayWidth = 0.3f, m_attackHeight = 1f };
        // Neither the axe nor the mace gets a secondary attack here, whereas the game's axes and
        // maces have one.
        shared.m_secondaryAttack = new Attack { m_attackType = Attack.AttackType.None };
        shared.m_aiAttackRange = 2.5f;
        shared.m_aiAttackInterval = aiInterval;
        shared.m_aiAttackMaxAngle = aiMaxAngle;
    }

    private Piece BuildPiece(string name, string token, Piece.PieceCategory category, Vector3 size, CraftingStation station, params (ItemDrop item, int amount)[] cost)
    {
        GameObject go = New(name, "piece");
        Piece piece = go.AddComponent<Piece>();
        piece.m_name = token;
        piece.m_category = category;
        piece.m_craftingStation = station;
        piece.m_resources = cost.Select(c => new Piece.Requirement { m_resItem = c.item, m_amount = c.amount }).ToArray();
        go.AddComponent<WearNTear>().m_health = 1000f;
        Box(go, size);
        return piece;
    }

    private void TreeFamily(string tree, string log, string stub, string sapling, string saplingToken, float health, float logHealth, int minToolTier,
        ItemDrop wood, ItemDrop seed)
    {
        GameObject stump = New(stub, "Default_small");
        Box(stump, new Vector3(0.8f, 0.8f, 0.8f));
        Destructible stumpPart = stump.AddComponent<Destructible>();
        stumpPart.m_destructibleType = DestructibleType.Tree;
        stumpPart.m_health = 40f;
        stumpPart.m_minToolTier = minToolTier;
        stump.AddComponent<DropOnDestroyed>().m_dropWhenDestroyed = Drops(1, 1, (wood, 1, 2, 1f));

        GameObject logGo = New(log, "Default");
        Box(logGo, new Vector3(1.2f, 1f, 1.2f));
        TreeLog treeLog = logGo.AddComponent<TreeLog>();
        treeLog.m_health = logHealth;
        treeLog.m_minToolTier = minToolTier;
        treeLog.m_dropWhenDestroyed = Drops(2, 2, (wood, 2, 3, 1f));

        GameObject treeGo = New(tree, "static_solid");
        var trunk = treeGo.AddComponent<CapsuleCollider>();
        trunk.radius = 0.4f;
        trunk.height = 8f;
        trunk.center = new Vector3(0f, 4f, 0f);
        TreeBase treeBase = treeGo.AddComponent<TreeBase>();
        treeBase.m_health = health;
        treeBase.m_minToolTier = minToolTier;
        treeBase.m_logPrefab = logGo;
        treeBase.m_stubPrefab = stump;
        treeBase.m_dropWhenDestroyed = Drops(1, 2, (wood, 1, 2, 2f), (seed, 1, 1, 1f));

        GameObject saplingGo = New(sapling, "piece_nonsolid");
        Box(saplingGo, new Vector3(0.3f, 0.8f, 0.3f));
        Piece piece = saplingGo.AddComponent<Piece>();
        piece.m_name = saplingToken;
        piece.m_resources = new[] { new Piece.Requirement { m_resItem = seed, m_amount = 1 } };
        saplingGo.AddComponent<Plant>().m_grownPrefabs = new[] { treeGo };
        saplingGo.AddComponent<Destructible>().m_health = 5f;
    }

    private static DropTable Drops(int min, int max, params (ItemDrop item, int stackMin, int stackMax, float weight)[] drops) => new DropTable
    {
        m_dropMin = min,
        m_dropMax = max,
        m_drops = drops.Select(d => new DropTable.DropData { m_item = d.item.gameObject, m_stackMin = d.stackMin, m_stackMax = d.stackMax, m_weight = d.weight }).ToList(),
    };

    // A character's body: a capsule on the character layer and a "Visual" model, with one named part on it.
    private GameObject Body(string name, bool persistent, string part)
    {
        GameObject go = New(name, "character", persistent);
        var capsule = go.AddComponent<CapsuleCollider>();
        capsule.radius = 0.5f;
        capsule.height = 1.8f;
        capsule.center = new Vector3(0f, 0.9f, 0f);
        var visual = new GameObject("Visual");
        visual.transform.SetParent(go.transform, false);
        if (part != null) new GameObject(part).transform.SetParent(visual.transform, false);
        return go;
    }

    // The map the player sees: a small one around them and a large one of the whole world, each with a root for pins.
    internal static void BuildMinimap()
    {
        Minimap map = new GameObject("_Minimap").AddComponent<Minimap>();
        map.m_mapImageSmall = MapImage("SmallMap", 256f, map.transform, out map.m_pinRootSmall);
        map.m_mapImageLarge = MapImage("LargeMap", 1024f, map.transform, out map.m_pinRootLarge);
        var pin = new GameObject("Pin", typeof(RectTransform), typeof(Image));
        pin.transform.SetParent(map.transform, false);
        pin.SetActive(false);
        map.m_pinPrefab = pin;
    }

    private static RawImage MapImage(string name, float size, Transform parent, out RectTransform pinRoot)
    {
        var image = new GameObject(name, typeof(RectTransform), typeof(RawImage));
        image.transform.SetParent(parent, false);
        ((RectTransform)image.transform).sizeDelta = new Vector2(size, size);
        var pins = new GameObject("Pins", typeof(RectTransform));
        pins.transform.SetParent(image.transform, false);
        pinRoot = (RectTransform)pins.transform;
        pinRoot.sizeDelta = new Vector2(size, size);
        return image.GetComponent<RawImage>();
    }

    private static void AddWords(Localization localization)
    {
        string[] words =
        {
            "item_wood", "Wood", "item_stone", "Stone", "item_resin", "Resin", "item_beechseeds", "Beech seeds", "item_acorn", "Acorn",
            "item_axe_iron", "Iron axe", "item_hammer", "Hammer", "item_dvergerarmor", "Dvergr armour", "item_dvergermace", "Dvergr mace",
            "piece_workbench", "Workbench", "piece_workbench_ext1", "Chopping block", "piece_chest_wood", "Chest",
            "piece_sapling_beech", "Beech sapling", "piece_sapling_oak", "Oak sapling", "enemy_dverger", "Dvergr", "player", "Player",
        };
        for (int i = 0; i < words.Length; i += 2) localization.AddWord(words[i], words[i + 1]);
    }
}
