/*
 * Finds choppable tree material, tree drops and storage chests around a point, and sorts each tree
 * into a family. TreeFamilies maps cleaned prefab names to families by the first matching prefix.
 * It also lazily builds two tables from the ZNetScene prefab list: one sapling per family, and the
 * item names dropped by trees, logs and tree-typed or stump-named destructibles. WorldQuery runs
 * physics overlaps, walks each collider up to a TreeBase, TreeLog or Destructible, and wraps the
 * hit in a Choppable carrying target, network view, family and tool tier. The tables stay empty
 * until ZNetScene exists, and Reset clears them so the next lookup rebuilds. Both scans share one
 * collider buffer and one seen-set, and each clears the set before use.
 */
using System;
using System.Collections.Generic;
using UnityEngine;

namespace LumberCampMod
{
    /// <summary>
    /// Kind follows the component that was found: TreeBase gives Tree, TreeLog gives Log, and a
    /// qualifying Destructible gives Stump. Whether the object is really a stump is decided from
    /// its name and stored separately in Choppable.IsStump.
    /// </summary>
    internal enum ChopKind
    {
        Log = 0,
        Stump = 1,
        Tree = 2,
    }

    /// <summary>
    /// One place where tree names, seeds, drops and families are worked out. Everything that
    /// needs to know what kind of tree it is looking at asks this class, so the job board,
    /// the replanting and the pickup sweeps can never disagree about what counts as a tree.
    /// </summary>
    internal static class TreeFamilies
    {
        /// <summary>
        /// Fallback family for null objects and for names that match no prefix; it is also the last
        /// entry of All.
        /// </summary>
        public const string Other = "Other";

        // Prefab names are matched most-specific-first; "FirTree" has to beat the generic "Fir*".
        private static readonly KeyValuePair<string, string>[] Prefixes =
        {
            new KeyValuePair<string, string>("Beech", "Beech"),
            new KeyValuePair<string, string>("Birch", "Birch"),
            new KeyValuePair<string, string>("FirTree", "Fir"),
            new KeyValuePair<string, string>("Fir_", "Fir"),
            new KeyValuePair<string, string>("Pinetree", "Pine"),
            new KeyValuePair<string, string>("PineTree", "Pine"),
            new KeyValuePair<string, string>("Pine_", "Pine"),
            new KeyValuePair<string, string>("Oak", "Oak"),
            new KeyValuePair<string, string>("SwampTree", "Ancient"),
            new KeyValuePair<string, string>("Ancient", "Ancient"),
            new KeyValuePair<string, string>("YggaShoot", "Yggdrasil"),
            new KeyValuePair<string, string>("Ygga", "Yggdrasil"),
            new KeyValuePair<string, string>("ShootStump", "Yggdrasil"),
            new KeyValuePair<string, string>("AshlandsTree", "Ashwood"),
            new KeyValuePair<string, string>("Ashwood", "Ashwood"),
        };

        /// <summary>
        /// Every value that Prefixes can produce appears here, plus Other.
        /// </summary>
        public static readonly string[] All =
        {
            "Beech", "Birch", "Fir", "Pine", "Oak", "Ancient", "Yggdrasil", "Ashwood", Other
        };

        /// <summary>
        /// Keyed by family, ignoring case, with at most one sapling per family; filled only by
        /// Build.
        /// </summary>
        private static readonly Dictionary<string, SaplingInfo> Saplings =
            new Dictionary<string, SaplingInfo>(StringComparer.OrdinalIgnoreCase);
        /// <summary>
        /// Shared item-name tokens (m_shared.m_name), compared exactly, not prefab names.
        /// </summary>
        private static readonly HashSet<string> TreeDrops = new HashSet<string>(StringComparer.Ordinal);

        /// <summary>
        /// Set only after a Build that found ZNetScene; EnsureBuilt retries until then.
        /// </summary>
        private static bool s_built;

        public static string DisplayName(string family)
        {
            // Unknown families are returned unchanged, so "Beech" displays as "Beech".
            switch (family)
            {
                case "Ancient": return "Ancient (swamp)";
                case "Yggdrasil": return "Yggdrasil shoot";
                case Other: return "Other trees";
                default: return family;
            }
        }

        /// <summary>The boss key that opens the family by default; "--" when none is needed.</summary>
        public static string DefaultBoss(string family)
        {
            // Beech and any unlisted family, Other included, need no boss.
            switch (family)
            {
                case "Beech": return "--";
                case "Birch": return "defeated_eikthyr";
                case "Fir": return "defeated_eikthyr";
                case "Pine": return "defeated_eikthyr";
                case "Oak": return "defeated_gdking";
                case "Ancient": return "defeated_gdking";
                case "Yggdrasil": return "defeated_goblinking";
                case "Ashwood": return "defeated_queen";
                default: return "--";
            }
        }

        /// <summary>Cloned spawnables are named "Foo(Clone)"; all name matching ignores that suffix.</summary>
        public static string CleanName(string name)
        {
            // Null and empty both give an empty string, so callers can always call StartsWith or
            // IndexOf on the result.
            if (string.IsNullOrEmpty(name))
            {
                return string.Empty;
            }
            int clone = name.IndexOf("(Clone)", StringComparison.Ordinal);
            // Everything from the first "(Clone)" on is dropped, then whitespace is trimmed:
            // "Oak1(Clone) " becomes "Oak1".
            return (clone < 0 ? name : name.Substring(0, clone)).Trim();
        }

        public static string FamilyOf(GameObject go)
        {
            return go == null ? Other : FamilyOfName(go.name);
        }

        public static string FamilyOfName(string prefabName)
        {
            // The first prefix in table order wins, ignoring case: "SwampTree1(Clone)" cleans to
            // "SwampTree1" and maps to Ancient.
            string clean = CleanName(prefabName);
            foreach (KeyValuePair<string, string> pair in Prefixes)
            {
                if (clean.StartsWith(pair.Key, StringComparison.OrdinalIgnoreCase))
                {
                    return pair.Value;
                }
            }
            return Other;
        }

        public static bool IsStumpName(string prefabName)
        {
            string clean = CleanName(prefabName);
            // Plain substring test anywhere in the cleaned name, ignoring case, so "Pine_Stub" and
            // "stumpX" both count.
            return clean.IndexOf("stub", StringComparison.OrdinalIgnoreCase) >= 0 ||
                   clean.IndexOf("stump", StringComparison.OrdinalIgnoreCase) >= 0;
        }

        public static SaplingInfo SaplingFor(string family)
        {
            EnsureBuilt();
            // Null family returns null instead of throwing from the dictionary lookup.
            return family != null && Saplings.TryGetValue(family, out SaplingInfo info) ? info : null;
        }

        public static bool IsSeed(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }
            EnsureBuilt();
            // Linear scan over at most one entry per family, comparing the item's name token
            // exactly against each sapling's SeedToken.
            foreach (SaplingInfo info in Saplings.Values)
            {
                if (info.SeedToken == item.m_shared.m_name)
                {
                    return true;
                }
            }
            return false;
        }

        /// <summary>Logs, stumps and seeds. Pickups are filtered through this so replanting never grabs rocks.</summary>
        public static bool IsTreeDrop(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }
            EnsureBuilt();
            // Seeds are checked separately because a sapling's seed need not appear in any tree
            // drop table.
            return TreeDrops.Contains(item.m_shared.m_name) || IsSeed(item);
        }

        private static void EnsureBuilt()
        {
            // While ZNetScene is missing, Build returns false without setting the flag, so every
            // call tries again.
            if (!s_built)
            {
                Build();
            }
        }

        /// <summary>
        /// Walks the prefab table. Everything is derived from prefab components, so mod-added
        /// trees are picked up as well.
        /// </summary>
        public static bool Build()
        {
            // Returning before the clears leaves any earlier tables untouched when the scene is
            // gone.
            if (ZNetScene.instance == null)
            {
                return false;
            }

            Saplings.Clear();
            TreeDrops.Clear();

            foreach (GameObject prefab in ZNetScene.instance.m_prefabs)
            {
                if (prefab == null)
                {
                    continue;
                }

                // Drops are gathered from every prefab, before the sapling filter below skips most
                // of them.
                CollectDrops(prefab);

                Plant plant = prefab.GetComponent<Plant>();
                Piece piece = prefab.GetComponent<Piece>();
                // A sapling must be a Plant and a Piece with at least one resource and a
                // grown-prefab list.
                if (plant == null || piece == null || piece.m_resources == null || piece.m_resources.Length == 0 ||
                    plant.m_grownPrefabs == null)
                {
                    continue;
                }

                // The first build requirement is taken as the seed item.
                Piece.Requirement requirement = piece.m_resources[0];
                if (requirement == null || requirement.m_resItem == null)
                {
                    continue;
                }

                // Family of the thing it grows into, tree-ness checked instead of trusting the prefab name.
                string family = null;
                foreach (GameObject grown in plant.m_grownPrefabs)
                {
                    if (grown == null)
                    {
                        continue;
                    }
                    // The first grown prefab with a TreeBase, on itself or in any child including
                    // inactive ones, or a tree-typed Destructible, decides the family; plants that
                    // grow into anything else are skipped.
                    if (grown.GetComponent<TreeBase>() != null || grown.GetComponentInChildren<TreeBase>(true) != null ||
                        IsTreeDestructible(grown.GetComponent<Destructible>()))
                    {
                        family = FamilyOf(grown);
                        break;
                    }
                }

                if (family == null)
                {
                    continue;
                }

                // When two saplings share a family, the shorter prefab name wins: a 12-character
                // name replaces a 15-character one, while equal lengths keep the first found.
                if (!Saplings.TryGetValue(family, out SaplingInfo existing) || existing.SaplingPrefab.Length > prefab.name.Length)
                {
                    Saplings[family] = new SaplingInfo
                    {
                        Family = family,
                        SaplingPrefab = prefab.name,
                        SeedPrefab = requirement.m_resItem.gameObject.name,
                        SeedToken = requirement.m_resItem.m_itemData?.m_shared?.m_name ?? requirement.m_resItem.gameObject.name,
                    };
                }
            }

            // Set before logging, so the tables count as built even when no sapling was found.
            s_built = true;

            List<string> found = new List<string>();
            foreach (SaplingInfo info in Saplings.Values)
            {
                found.Add($"{info.Family} <- {info.SaplingPrefab} ({info.SeedPrefab})");
            }
            LumberCampPlugin.Log.LogInfo(found.Count > 0
                ? "Saplings discovered: " + string.Join(", ", found)
                : "No plantable tree saplings found; replanting is unavailable.");
            LumberCampPlugin.Log.LogInfo($"Tree drops recognised: {TreeDrops.Count} item kinds.");
            return true;
        }

        private static void CollectDrops(GameObject prefab)
        {
            // Live trees and logs contribute their own drop tables.
            TreeBase live = prefab.GetComponent<TreeBase>();
            if (live != null)
            {
                AddDrops(live.m_dropWhenDestroyed);
            }
            TreeLog log = prefab.GetComponent<TreeLog>();
            if (log != null)
            {
                AddDrops(log.m_dropWhenDestroyed);
            }
            Destructible destructible = prefab.GetComponent<Destructible>();
            // Other destructibles count only when tree-typed or stump-named, and then only through
            // a DropOnDestroyed on the same object.
            if (destructible != null && (IsTreeDestructible(destructible) || IsStumpName(prefab.name)))
            {
                DropOnDestroyed drop = prefab.GetComponent<DropOnDestroyed>();
                if (drop != null)
                {
                    AddDrops(drop.m_dropWhenDestroyed);
                }
            }
        }

        private static void AddDrops(DropTable table)
        {
            if (table?.m_drops == null)
            {
                return;
            }
            foreach (DropTable.DropData drop in table.m_drops)
            {
                // Entries with no item, no ItemDrop or no shared name are skipped; the set ignores
                // duplicates.
                ItemDrop item = drop.m_item != null ? drop.m_item.GetComponent<ItemDrop>() : null;
                string name = item?.m_itemData?.m_shared?.m_name;
                if (!string.IsNullOrEmpty(name))
                {
                    TreeDrops.Add(name);
                }
            }
        }

        /// <summary>Forces a rebuild on next use.</summary>
        public static void Reset()
        {
            // Clears everything so the next lookup through EnsureBuilt runs Build again.
            s_built = false;
            Saplings.Clear();
            TreeDrops.Clear();
        }

        public static bool IsTreeDestructible(Destructible d)
        {
            return d != null && d.m_destructibleType == DestructibleType.Tree;
        }
    }

    /// <summary>
    /// A chop target resolved onto the components that lose health in Damage(). The Collider
    /// that found it is tracked separately from the Target.
    /// </summary>
    internal class Choppable
    {
        /// <summary>
        /// The TreeBase, TreeLog or Destructible whose object carries the health, which may be a
        /// parent of Collider.
        /// </summary>
        public Component Target;
        public ZNetView NetView;
        /// <summary>
        /// The collider the overlap query hit; used only as a fallback in ClosestPoint.
        /// </summary>
        public Collider Collider;
        public ChopKind Kind;
        public string Family;
        public string Name;
        public int MinToolTier;
        public bool IsStump;
        /// <summary>
        /// All colliders under Target, inactive ones included, gathered on first use and cached for
        /// this instance.
        /// </summary>
        private Collider[] m_parts;

        /// <summary>
        /// False once the target is destroyed or its network object is no longer valid.
        /// </summary>
        public bool IsAlive => Target != null && NetView != null && NetView.IsValid();
        public Vector3 Position => Target != null ? Target.transform.position : Vector3.zero;

        /// <summary>
        /// 0 when the target is gone; otherwise matches the id used for de-duplication during
        /// scanning.
        /// </summary>
        public int Id => Target != null ? Target.GetInstanceID() : 0;

        /// <summary>
        /// The nearest point on any solid collider of the tree, in world space.
        /// Non-convex mesh colliders are answered from their bounds, since Collider.ClosestPoint
        /// does not support them. Falls back to the tree's position when no collider qualifies.
        /// </summary>
        public Vector3 ClosestPoint(Vector3 from)
        {
            Vector3 best = Position;
            float bestDistance = float.MaxValue;
            foreach (Collider collider in Parts())
            {
                // Disabled colliders, triggers, inactive objects and colliders off the solid
                // layers are ignored, and inactive ones are rechecked on every call.
                if (collider == null || !collider.enabled || collider.isTrigger)
                {
                    continue;
                }
                GameObject go = collider.gameObject;
                if (!go.activeInHierarchy || !WorldQuery.IsSolidLayer(go.layer))
                {
                    continue;
                }
                Vector3 point = PointOn(collider, from);
                // Squared distance is enough for comparison and avoids a square root.
                float d = (point - from).sqrMagnitude;
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = point;
                }
            }
            // No active solid collider found at all:
            // fall back to whatever was recorded when the tree was scanned.
            if (bestDistance == float.MaxValue && Collider != null)
            {
                best = PointOn(Collider, from);
            }
            return best;
        }

        private static Vector3 PointOn(Collider c, Vector3 from)
        {
            // Non-convex mesh colliders are answered from their axis-aligned bounds, so the point
            // may lie off the actual mesh.
            if (c is MeshCollider mesh && !mesh.convex)
            {
                return c.bounds.ClosestPoint(from);
            }
            return c.ClosestPoint(from);
        }

        private Collider[] Parts()
        {
            if (m_parts == null)
            {
                // Passing true includes inactive children, so colliders that become active later
                // are already in the cache.
                m_parts = Target != null ? Target.GetComponentsInChildren<Collider>(true) : Array.Empty<Collider>();
            }
            return m_parts;
        }

        /// <summary>Remaining hit points from the network object, or -1 when it is gone.</summary>
        public float Health(float fallback)
        {
            ZDO zdo = NetView != null && NetView.IsValid() ? NetView.GetZDO() : null;
            // When the health key is missing the caller's fallback is returned; -1 always means
            // the object is gone.
            return zdo == null ? -1f : zdo.GetFloat(ZDOVars.s_health, fallback);
        }

        public string Describe()
        {
            // Order matters: a Log is always "log", and a stump name beats Kind. A Stump-kind
            // destructible without a stump name is called a "small tree". For example, Ancient
            // with Tree gives "ancient (swamp) tree".
            string kind = Kind == ChopKind.Log ? "log" : IsStump ? "stump" : Kind == ChopKind.Stump ? "small tree" : "tree";
            return TreeFamilies.DisplayName(Family).ToLowerInvariant() + " " + kind;
        }
    }

    /// <summary>Spatial queries the rest of the mod is built from.</summary>
    internal static class WorldQuery
    {
        /// <summary>
        /// Shared by FindChoppables and FindContainers; grows only in FindChoppables, doubling when
        /// a query fills it.
        /// </summary>
        private static Collider[] s_colliders = new Collider[4096];
        private static int s_solidMask;
        private static bool s_warnedOverflow;
        /// <summary>
        /// Instance ids already added in the current scan; each scan clears it first.
        /// </summary>
        private static readonly HashSet<int> s_seen = new HashSet<int>();

        private static int SolidMask
        {
            get
            {
                if (s_solidMask == 0)
                {
                    // Computed on first use and reused afterwards.
                    s_solidMask = LayerMask.GetMask("Default", "static_solid", "Default_small");
                }
                return s_solidMask;
            }
        }

        public static bool IsSolidLayer(int layer)
        {
            // Layer index n is tested as bit n of the solid mask.
            return ((1 << layer) & SolidMask) != 0;
        }

        /// <summary>True while someone has the chest open. For chests owned elsewhere the shared
        /// in-use flag counts as well.</summary>
        public static bool ChestInUse(Container chest)
        {
            if (chest == null || chest.m_nview == null || !chest.m_nview.IsValid())
            {
                return false;
            }
            // The owner relies on its local state; other clients also read the shared in-use
            // integer from the ZDO.
            if (chest.m_nview.IsOwner())
            {
                return chest.IsInUse();
            }
            return chest.IsInUse() || chest.m_nview.GetZDO().GetInt(ZDOVars.s_inUse, 0) == 1;
        }

        /// <summary>Ground height under a point.</summary>
        public static Vector3 SnapToGround(Vector3 p)
        {
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGroundHeight(p, out float height))
            {
                p.y = height;
            }
            return p;
        }

        public static float CleanupRadius(float radius)
        {
            // The overshoot percentage is clamped to 0..100: radius 20 with 25% gives 25, and with
            // 150% the cap of 100% gives 40.
            float pct = Mathf.Clamp(LumberCampConfig.CleanupOvershootPercent.Value, 0f, 100f);
            return radius * (1f + pct / 100f);
        }

        /// <summary>
        /// Every cuttable, in range, not yet claimed.
        ///
        /// Live trees and small trees are held to the work radius; logs and stumps reach out
        /// to the larger cleanup radius.
        /// </summary>
        public static void FindChoppables(Vector3 center, float radius, List<Choppable> into)
        {
            into.Clear();
            s_seen.Clear();
            float cleanup = CleanupRadius(radius);

            Collider[] found = s_colliders;
            // The sphere uses the larger cleanup radius so logs and stumps beyond the work radius
            // are caught; Add then trims each kind by horizontal distance.
            int count = Physics.OverlapSphereNonAlloc(center, cleanup, found, SolidMask, QueryTriggerInteraction.Ignore);
            // A full buffer means results may be cut off. The buffer is doubled for later calls,
            // while this call keeps reading the old array through found, and the warning is logged
            // only once.
            if (count >= s_colliders.Length)
            {
                if (!s_warnedOverflow)
                {
                    s_warnedOverflow = true;
                    LumberCampPlugin.Log.LogWarning($"More than {s_colliders.Length} colliders inside a work radius; " +
                        "some trees will be skipped until the buffer grows.");
                }
                s_colliders = new Collider[s_colliders.Length * 2];
            }

            for (int i = 0; i < count; i++)
            {
                Collider collider = found[i];
                if (collider == null)
                {
                    continue;
                }

                // Checked in order TreeBase, TreeLog, Destructible, each searched upward from the
                // collider; the first match decides the kind.
                TreeBase tree = collider.GetComponentInParent<TreeBase>();
                if (tree != null)
                {
                    Add(into, tree, tree.m_nview, collider, ChopKind.Tree, tree.m_minToolTier, center, radius, cleanup);
                    continue;
                }

                TreeLog log = collider.GetComponentInParent<TreeLog>();
                if (log != null)
                {
                    Add(into, log, log.m_nview, collider, ChopKind.Log, log.m_minToolTier, center, radius, cleanup);
                    continue;
                }

                Destructible d = collider.GetComponentInParent<Destructible>();
                if (d != null && IsChoppableDestructible(d))
                {
                    Add(into, d, d.m_nview, collider, ChopKind.Stump, d.m_minToolTier, center, radius, cleanup);
                }
            }
        }

        private static void Add(List<Choppable> into, Component target, ZNetView nview, Collider collider,
            ChopKind kind, int minToolTier, Vector3 center, float radius, float cleanup)
        {
            // Invalid network objects are dropped, and the seen-set keeps one entry per target
            // when several of its colliders were hit.
            if (nview == null || !nview.IsValid() || !s_seen.Add(target.GetInstanceID()))
            {
                return;
            }

            string prefabName = target.gameObject.name;
            bool isStump = TreeFamilies.IsStumpName(prefabName);

            // Logs and stumps out to the cleanup overrun; live trees stay inside the board radius.
            float permitted = kind == ChopKind.Log || isStump ? cleanup : radius;
            // Horizontal distance only, so height difference never excludes a target.
            if (Utils.DistanceXZ(target.transform.position, center) > permitted)
            {
                return;
            }

            into.Add(new Choppable
            {
                Target = target,
                NetView = nview,
                Collider = collider,
                Kind = kind,
                Family = TreeFamilies.FamilyOf(target.gameObject),
                Name = TreeFamilies.CleanName(prefabName),
                MinToolTier = minToolTier,
                IsStump = isStump,
            });
        }

        /// <summary>Destructibles that count as tree material: tree-typed ones and stumps, but not
        /// plants, pickables or pieces that already carry a tree or log component.</summary>
        private static bool IsChoppableDestructible(Destructible d)
        {
            // Only components on the Destructible's own object are checked.
            if (d.GetComponent<Plant>() != null || d.GetComponent<Pickable>() != null ||
                d.GetComponent<TreeBase>() != null || d.GetComponent<TreeLog>() != null)
            {
                return false;
            }
            return TreeFamilies.IsTreeDestructible(d) || TreeFamilies.IsStumpName(d.gameObject.name);
        }

        /// <summary>
        /// The closest item drop in range that passes the filter, measured from a specific point
        /// rather than the search centre.
        /// </summary>
        public static ItemDrop FindNearestDrop(Vector3 center, float radius, Vector3 from, Func<ItemDrop, bool> accept)
        {
            ItemDrop best = null;
            float bestDistance = float.MaxValue;
            bool treeOnly = LumberCampConfig.PickupOnlyTreeDrops.Value;

            // Scans every live ItemDrop instance, not a physics query, so no collider is needed.
            foreach (ItemDrop drop in ItemDrop.s_instances)
            {
                if (drop == null || drop.m_nview == null || !drop.m_nview.IsValid())
                {
                    continue;
                }
                Vector3 p = drop.transform.position;
                // The range test is horizontal around center, but ranking uses full 3D distance
                // from from.
                if (Utils.DistanceXZ(p, center) > radius)
                {
                    continue;
                }
                // Drops flagged as pieces in their ZDO are skipped.
                if (drop.m_nview.GetZDO().GetBool(ZDOVars.s_piece, false))
                {
                    continue;
                }
                // With the tree-only setting on, only known tree drops and seeds pass, and that
                // first use may build the tables.
                if (treeOnly && !TreeFamilies.IsTreeDrop(drop.m_itemData))
                {
                    continue;
                }
                if (accept != null && !accept(drop))
                {
                    continue;
                }
                float d = Vector3.Distance(p, from);
                if (d < bestDistance)
                {
                    bestDistance = d;
                    best = drop;
                }
            }
            // Null when nothing passes every filter.
            return best;
        }

        /// <summary>
        /// Every storage chest in range, nearest the centre first.
        /// </summary>
        public static List<Container> FindContainers(Vector3 center, float radius)
        {
            List<Container> found = new List<Container>();
            // Clears the seen-set that FindChoppables also uses.
            s_seen.Clear();

            // Triggers are included, and the piece layers are added to the solid ones. The buffer
            // is not grown here, so at most its current length is returned.
            int count = Physics.OverlapSphereNonAlloc(center, radius, s_colliders,
                LayerMask.GetMask("piece", "piece_nonsolid", "Default", "static_solid", "Default_small"),
                QueryTriggerInteraction.Collide);
            for (int i = 0; i < count && i < s_colliders.Length; i++)
            {
                Collider collider = s_colliders[i];
                if (collider == null)
                {
                    continue;
                }
                Container container = collider.GetComponentInParent<Container>();
                // Every chest is counted once, however many of its colliders were hit.
                if (container == null || !s_seen.Add(container.GetInstanceID()) || !IsAssignableChest(container))
                {
                    continue;
                }
                if (Utils.DistanceXZ(container.transform.position, center) > radius)
                {
                    continue; // OverlapSphere is 3D; chests on a platform above the machine are not "in range"
                }
                found.Add(container);
            }

            // Sorted by 3D distance to center, nearest first; a new list is returned each call.
            found.Sort((a, b) => Vector3.Distance(a.transform.position, center).CompareTo(
                Vector3.Distance(b.transform.position, center)));
            return found;
        }

        /// <summary>A player-built chest: it has an inventory, is not a cart, and is a piece.</summary>
        public static bool IsAssignableChest(Container container)
        {
            if (container == null || container.m_nview == null || !container.m_nview.IsValid())
            {
                return false;
            }
            // Containers without an inventory or attached to a wagon are rejected.
            if (container.GetInventory() == null || container.m_wagon != null)
            {
                return false;
            }
            // Either a Piece component on the same object or an m_piece reference qualifies.
            return container.GetComponent<Piece>() != null || container.m_piece != null;
        }
    }
}
