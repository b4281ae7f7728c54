using System;
using System.Collections.Generic;
using System.Globalization;
using System.Text;
using UnityEngine;

namespace LumberCampMod
{
    /// <summary>
    /// Behaviour on the built piece. All shared state lives on its ZDO, so the camp has the
    /// same answer on every machine that can see it.
    ///
    /// The network model:
    ///   * The owner of the camp's ZDO is authoritative.
    ///   * Settings changed by a client travel as an RPC to the owner, which writes the ZDO.
    ///   * Lumberjack spawning and chest bookkeeping happen on the owner only.
    /// </summary>
    public class LumberCamp : MonoBehaviour, Hoverable, Interactable
    {
        // ---- ZDO keys ------------------------------------------------------

        private const string ZdoPaused = "lc_paused";
        private const string ZdoRadius = "lc_radius";
        private const string ZdoReplant = "lc_replant";
        private const string ZdoDisabled = "lc_disabled";
        private const string ZdoChests = "lc_chests";
        private const string ZdoDeposit = "lc_deposit";
        private const string ZdoSpawned = "lc_spawned";
        private const string ZdoKey = "lc_key";

        // ---- RPCs ----------------------------------------------------------

        private const string RpcSetPaused = "LC_SetPaused";
        private const string RpcSetRadius = "LC_SetRadius";
        private const string RpcSetReplant = "LC_SetReplant";
        private const string RpcSetFamily = "LC_SetFamily";
        private const string RpcAddWorker = "LC_AddWorker";
        private const string RpcRemoveWorker = "LC_RemoveWorker";
        private const string RpcAddChest = "LC_AddChest";
        private const string RpcClearChests = "LC_ClearChests";
        private const string RpcDepositNow = "LC_DepositNow";
        private const string RpcMessage = "LC_Message";

        private ZNetView m_nview;
        private WearNTear m_wear;
        private bool m_ready;
        private string m_disabledRaw;
        private readonly HashSet<string> m_disabled =
            new HashSet<string>(StringComparer.OrdinalIgnoreCase);
        /// <summary>Instance ids of chests already stripped of creature gear.</summary>
        private readonly HashSet<int> m_chestsChecked = new HashSet<int>();
        private float m_nextSweep;

        /// <summary>A stored entry matches a chest within this many metres.</summary>
        private const float ChestMatchRadius = 0.6f;

        /// <summary>Drop an assignment only <em>after</em> the chest has been seen gone for
        /// this long, and only while its area is loaded, so a brief despawn never loses one.</summary>
        private const float ChestPruneSeconds = 30f;

        /// <summary>Position-matched, cached across frames for each worker and the UI.</summary>
        private readonly List<KeyValuePair<Vector3, Container>> m_chestCache =
            new List<KeyValuePair<Vector3, Container>>();

        /// <summary>When each assigned position was first found without a live chest.</summary>
        private readonly Dictionary<Vector3, float> m_chestMissingSince =
            new Dictionary<Vector3, float>();

        /// <summary>Positions currently throttled out of a fresh lookup.</summary>
        private readonly Dictionary<Vector3, float> m_chestNextLookup =
            new Dictionary<Vector3, float>();

        /// <summary>Floating a hover window above the log pile, in metres.</summary>
        [Tooltip("Metres above the piece origin to float the hover text.")]
        public float m_hoverOffset = 0.6f;

        // ---- Identity ------------------------------------------------------

        public static readonly List<LumberCamp> Instances = new List<LumberCamp>();

        /// <summary>An instance not yet written or destroyed.</summary>
        public bool IsValid => m_ready && m_nview != null && m_nview.IsValid();

        /// <summary>Unique per camp. 0 before the owner has written it.</summary>
        public long Key =>
            IsValid ? Zdo.GetLong(ZdoKey, 0L) : 0L;

        private ZDO Zdo => m_nview.GetZDO();

        // ---- Unity lifecycle ----------------------------------------------

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            if (m_nview == null || !m_nview.IsValid()) return;
            m_ready = true;

            Instances.Add(this);

            m_nview.Register<bool>(RpcSetPaused, RPC_SetPaused);
            m_nview.Register<float>(RpcSetRadius, RPC_SetRadius);
            m_nview.Register<bool>(RpcSetReplant, RPC_SetReplant);
            m_nview.Register<string, bool>(RpcSetFamily, RPC_SetFamily);
            m_nview.Register(RpcAddWorker, RPC_AddWorker);
            m_nview.Register(RpcRemoveWorker, RPC_RemoveWorker);
            m_nview.Register<Vector3>(RpcAddChest, RPC_AddChest);
            m_nview.Register(RpcClearChests, RPC_ClearChests);
            m_nview.Register(RpcDepositNow, RPC_DepositNow);
            m_nview.Register<string>(RpcMessage, RPC_Message);

            m_wear = GetComponent<WearNTear>();
            if (m_wear != null) m_wear.m_onDestroyed += OnPieceDestroyed;
        }

        private void Start()
        {
            if (!IsValid || !m_nview.IsOwner()) return;

            EnsureKey();

            // The ZdoSpawned flag is persisted, so reloads and ownership changes never hire the
            // first worker or reset settings a second time.
            if (Zdo.GetBool(ZdoSpawned, false)) return;
            // The flag is set before spawning, so it is never spawned twice even when SpawnWorker
            // fails.
            Zdo.Set(ZdoSpawned, true);

            // Only on first placement.
            Zdo.Set(ZdoRadius, LumberCampConfig.DefaultWorkRadius.Value);
            Zdo.Set(ZdoReplant, LumberCampConfig.DefaultReplant.Value);

            SpawnWorker();
        }

        private void Update()
        {
            if (!m_ready || !m_nview.IsValid() || !m_nview.IsOwner()) return;
            // If the owner changes after Start ran on another machine, the new owner still ends up
            // writing a key.
            if (Key == 0L) EnsureKey();

            if (Time.time >= m_nextSweep)
            {
                // The sweep runs on a three-second cadence, because it walks every ItemDrop in the
                // scene.
                m_nextSweep = Time.time + 3f;
                SweepStrayGear();
            }
        }

        // ---- Stray gear cleanup (at the camp, not in the wild) -------------

        /// <summary>
        /// Removes dropped Dvergr creature gear lying within a fixed reach around this camp.
        /// </summary>
        private void SweepStrayGear()
        {
            if (ZNetScene.instance == null) return;
            // The reach is the chest range plus 40 m, so gear dropped by workers around assigned
            // chests is also covered.
            float range = LumberCampConfig.ChestAssignRange.Value + 40f;

            List<ItemDrop> stray = null;
            foreach (ItemDrop t in ItemDrop.s_instances)
            {
                if (t == null || t.m_nview == null || !t.m_nview.IsValid()) continue;
                // Both a name prefix and the creature-gear test must match, so ordinary player
                // items lying nearby are left alone.
                if (!t.gameObject.name.StartsWith("Dverger", StringComparison.Ordinal)) continue;
                if (!IsCreatureGear(t.m_itemData)) continue;
                if (Utils.DistanceXZ(t.transform.position, transform.position) > range) continue;

                (stray ?? (stray = new List<ItemDrop>())).Add(t);
            }

            if (stray == null) return;

            foreach (ItemDrop t in stray)
            {
                // Ownership is claimed first, so the destroy acts on an object this machine
                // controls.
                if (!t.m_nview.IsOwner()) t.m_nview.ClaimOwnership();
                ZNetScene.instance.Destroy(t.gameObject);
            }

            LumberCampPlugin.Log.LogInfo(
                $"Cleared {stray.Count} stray piece(s) of Dvergr gear near a lumber camp " +
                $"(first at {stray[0].transform.position}).");
        }

        // ---- Creature gear in a chest the player put away -----------------

        /// <summary>
        /// Whether an item is creature gear: anything that is not a material and has no icon.
        /// </summary>
        public static bool IsCreatureGear(ItemDrop.ItemData item)
        {
            // A null item or missing shared data is never treated as gear.
            return item?.m_shared != null
                && item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material
                && (item.m_shared.m_icons == null || item.m_shared.m_icons.Length == 0);
        }

        /// <summary>
        /// Takes every piece of creature gear out of a container.
        /// </summary>
        public static int RemoveCreatureGear(Container chest)
        {
            var inv = chest != null ? chest.GetInventory() : null;
            if (inv == null || chest.m_nview == null || !chest.m_nview.IsValid()) return 0;

            // Matches are gathered first and removed afterwards, so the inventory is not modified
            // while its items are being enumerated.
            List<ItemDrop.ItemData> doomed = null;
            foreach (ItemDrop.ItemData item in inv.GetAllItems())
            {
                if (!IsCreatureGear(item)) continue;
                (doomed ?? (doomed = new List<ItemDrop.ItemData>())).Add(item);
            }

            if (doomed == null) return 0;

            // Ownership is claimed only when something will change, so looking into a chest does
            // not take it from its holder.
            if (!chest.m_nview.IsOwner()) chest.m_nview.ClaimOwnership();
            foreach (ItemDrop.ItemData item in doomed) inv.RemoveItem(item);

            LumberCampPlugin.Log.LogInfo($"Removed {doomed.Count} piece(s) of creature gear from a chest a lumberjack had used.");
            return doomed.Count;
        }

        private void EnsureKey()
        {
            if (Key != 0L) return;

            // Only the ZDO owner writes, so two clients never improvise different keys.
            // A non-zero value avoids colliding with an unset ZDO reading back as 0.
            long key;
            // Looping until the value is non-zero keeps 0 free to mean "not yet written", which
            // Key and callers rely on.
            do
            {
                // The high 32 bits come from one random int, the low 32 from another cast to uint
                // so its sign does not fill the high half, and the clock ticks are folded in to
                // vary the result between sessions.
                key = ((long)UnityEngine.Random.Range(int.MinValue, int.MaxValue) << 32)
                    ^ (uint)UnityEngine.Random.Range(int.MinValue, int.MaxValue)
                    ^ DateTime.UtcNow.Ticks;
            }
            while (key == 0L);

            Zdo.Set(ZdoKey, key);
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
            if (CampPanel.Current == this) CampPanel.Hide();
        }

        // ---- Config --------------------------------------------------------

        public bool Paused => IsValid && Zdo.GetBool(ZdoPaused, false);

        /// <summary>
        /// Clamping on read keeps values from older saves or a changed MaxWorkRadius within 10 m to
        /// the current maximum.
        /// </summary>
        public float Radius => ClampRadius(IsValid ? Zdo.GetFloat(ZdoRadius, LumberCampConfig.DefaultWorkRadius.Value)
                                      : LumberCampConfig.DefaultWorkRadius.Value);

        public bool Replant => IsValid && Zdo.GetBool(ZdoReplant, LumberCampConfig.DefaultReplant.Value);

        /// <summary>Incrementing counter: only the change is meaningful.</summary>
        public int DepositRequest => IsValid ? Zdo.GetInt(ZdoDeposit, 0) : 0;

        public static float ClampRadius(float r) =>
            Mathf.Clamp(r, 10f, LumberCampConfig.MaxWorkRadius.Value);

        /// <summary>
        /// A family must be both checked and unlocked by its boss. A null family counts as "Other"
        /// in both places.
        /// </summary>
        public bool IsFamilyEnabled(string family) =>
            IsFamilyChecked(family) && LumberCampConfig.BossDefeated(family ?? "Other");

        /// <summary>What is <em>checked</em>, independent of whether the boss has been beaten.</summary>
        public bool IsFamilyChecked(string family) =>
            !DisabledFamilies().Contains(family ?? "Other");

        private HashSet<string> DisabledFamilies()
        {
            // The value is comma-separated and parsed again only when it changes.
            string raw = IsValid ? Zdo.GetString(ZdoDisabled, string.Empty) : string.Empty;
            if (raw != m_disabledRaw)
            {
                m_disabledRaw = raw;
                m_disabled.Clear();
                // An empty string splits into one empty part, which the length check skips, so
                // nothing is disabled.
                foreach (string p in raw.Split(','))
                    if (p.Trim().Length > 0) m_disabled.Add(p.Trim());
            }
            return m_disabled;
        }

        // ---- Crew queries (local view, read-only) --------------------------

        public List<LumberWorker> Workers() => LumberWorker.ForCamp(Key);

        public int WorkerCount => Workers().Count;

        public List<Vector3> ChestPositions()
        {
            var list = new List<Vector3>();
            string raw = IsValid ? Zdo.GetString(ZdoChests, string.Empty) : string.Empty;
            // Entries are separated by ';', and each holds x,y,z. Any prefix up to an '@' is
            // skipped, and an entry that does not parse as three floats, including the empty
            // string, is ignored.
            foreach (string entry in raw.Split(';'))
            {
                string at = entry;
                int atSign = entry.IndexOf('@');
                if (atSign >= 0) at = entry.Substring(atSign + 1);

                string[] parts = at.Split(',');
                if (parts.Length == 3
                    && float.TryParse(parts[0], NumberStyles.Float, CultureInfo.InvariantCulture, out float x)
                    && float.TryParse(parts[1], NumberStyles.Float, CultureInfo.InvariantCulture, out float y)
                    && float.TryParse(parts[2], NumberStyles.Float, CultureInfo.InvariantCulture, out float z))
                {
                    list.Add(new Vector3(x, y, z));
                }
            }
            return list;
        }

        private static string EncodeChests(List<Vector3> positions)
        {
            var sb = new StringBuilder();
            foreach (Vector3 p in positions)
            {
                if (sb.Length > 0) sb.Append(';');
                // Two decimals under the invariant culture, for example "12.35,30.00,-4.10". This
                // rounding stays well inside ChestMatchRadius, so a reloaded position still
                // matches its chest.
                sb.Append(p.x.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
                sb.Append(p.y.ToString("F2", CultureInfo.InvariantCulture)).Append(',');
                sb.Append(p.z.ToString("F2", CultureInfo.InvariantCulture));
            }
            return sb.ToString();
        }

        private static bool SamePlace(Vector3 a, Vector3 b) => Vector3.Distance(a, b) <= ChestMatchRadius;

        /// <summary>
        /// How many chest assignments this camp has stored.
        /// </summary>
        public int ChestCount => ChestPositions().Count;

        /// <summary>The live container for one assignment, or null. Fresh lookups are
        /// throttled to one per second per position.</summary>
        private Container ContainerAt(Vector3 pos)
        {
            for (int i = m_chestCache.Count - 1; i >= 0; i--)
            {
                KeyValuePair<Vector3, Container> e = m_chestCache[i];
                // Cache entries are matched on the exact stored position, which is the same parsed
                // Vector3 that callers pass in.
                if (e.Key != pos) continue;

                Container held = e.Value;
                if (held != null && held.m_nview != null && held.m_nview.IsValid()
                    && SamePlace(held.transform.position, pos))
                    return held;

                // A destroyed or moved chest falls out of the cache here, so the fresh lookup
                // below can find whatever is now at that place.
                m_chestCache.RemoveAt(i);
            }

            // A miss does not trigger a search every frame: at most one WorldQuery per position
            // per second, and during the wait the method returns null.
            if (m_chestNextLookup.TryGetValue(pos, out float next) && Time.time < next) return null;
            m_chestNextLookup[pos] = Time.time + 1f;

            foreach (Container c in WorldQuery.FindContainers(pos, 1.6f))
            {
                if (SamePlace(c.transform.position, pos))
                {
                    m_chestCache.Add(new KeyValuePair<Vector3, Container>(pos, c));
                    return c;
                }
            }
            return null;
        }

        public List<Container> Containers()
        {
            var list = new List<Vector3>(ChestPositions());
            var result = new List<Container>();
            bool changed = false;
            // The authoritative copy is the owner's; only the owner rewrites it.
            bool canPrune = IsValid && m_nview.IsOwner();

            // Walking backwards lets list.RemoveAt(i) drop an entry without shifting the ones
            // still to visit.
            for (int i = list.Count - 1; i >= 0; i--)
            {
                Vector3 pos = list[i];
                Container held = ContainerAt(pos);
                if (held != null)
                {
                    result.Add(held);
                    m_chestMissingSince.Remove(pos);

                    // Each chest is emptied of creature gear once, the first time it is found.
                    if (canPrune && m_chestsChecked.Add(held.GetInstanceID()))
                        RemoveCreatureGear(held);
                    continue;
                }
                if (!canPrune) continue;

                // Forgetting an assignment is permanent, so it is never done on a guess: a chest
                // outside the active area cannot be seen, so its clock is reset instead.
                bool areaKnown = ZNetScene.instance != null
                                 && !ZNetScene.instance.OutsideActiveArea(pos);
                // A chest outside the active area is not loaded here, so its absence proves
                // nothing; clearing the timestamp makes the full prune delay start over once the
                // area is loaded again.
                if (!areaKnown) { m_chestMissingSince.Remove(pos); continue; }

                // The first miss only records the time; the assignment is dropped on a later call
                // at least ChestPruneSeconds after it, so a single call never prunes.
                if (!m_chestMissingSince.TryGetValue(pos, out float missingSince))
                    m_chestMissingSince[pos] = Time.time;
                else if (Time.time - missingSince >= ChestPruneSeconds)
                {
                    m_chestMissingSince.Remove(pos);
                    list.RemoveAt(i);
                    changed = true;
                }
            }

            // The ZDO is written once, and only when something was pruned, to avoid a network
            // update on every call.
            if (changed) Zdo.Set(ZdoChests, EncodeChests(list));

            return result;
        }

        /// <summary>Empty slots across every assigned chest; shown in the panel so it is
        /// obvious whether the lumberjacks can have anywhere to store what they carry.</summary>
        public int ChestFreeSlots()
        {
            int free = 0;
            foreach (Container c in Containers())
            {
                Inventory inv = c.GetInventory();
                if (inv != null) free += inv.GetEmptySlots();
            }
            return free;
        }

        /// <summary>
        /// A chest a worker may store into right now: the nearest one, not in use and not
        /// blacklisted, that has room for at least one of the items. Null if none fits.
        /// </summary>
        public Container FindChestFor(List<ItemDrop.ItemData> items, Vector3 from,
                                      Func<int, bool> blacklisted)
        {
            Container any = null;
            float bestAny = float.MaxValue;

            foreach (Container c in Containers())
            {
                // Somebody is rummaging through it.
                if (WorldQuery.ChestInUse(c)) continue;
                // Blacklisting is by instance id, so a respawned chest at the same spot becomes
                // eligible again.
                if (blacklisted != null && blacklisted(c.GetInstanceID())) continue;

                Inventory inv = c.GetInventory();

                foreach (ItemDrop.ItemData item in items)
                {
                    // A chest qualifies once any single item fits, and the break moves on so each
                    // chest's distance is compared only once.
                    if (!inv.CanAddItem(item, item.m_stack)) continue;
                    float d = Vector3.Distance(from, c.transform.position);
                    if (d < bestAny) { bestAny = d; any = c; }
                    break;
                }
            }
            return any;
        }

        private bool IsAssigned(Vector3 pos)
        {
            foreach (Vector3 p in ChestPositions())
                if (SamePlace(p, pos)) return true;
            return false;
        }

        /// <summary>The first chest within range that this camp is not already using.</summary>
        private Container FindNearestUnassignedChest()
        {
            foreach (Container c in WorldQuery.FindContainers(transform.position,
                                                              LumberCampConfig.ChestAssignRange.Value))
            {
                // The first unassigned chest in WorldQuery's order is returned, without any
                // distance ranking here.
                if (!IsAssigned(c.transform.position)) return c;
            }
            return null;
        }

        // ---- Requests (any client may make one) ----------------------------

        private void Send(string rpc, params object[] args)
        {
            if (!IsValid) return;
            // InvokeRPC needs an owner; the local machine is a perfectly good one.
            if (!m_nview.HasOwner()) m_nview.ClaimOwnership();
            m_nview.InvokeRPC(rpc, args);
        }

        public void RequestSetPaused(bool paused) => Send(RpcSetPaused, paused);

        /// <summary>
        /// The value is clamped on the sender too, so the echoed message and the stored value
        /// agree; the handler clamps again to cover any sender.
        /// </summary>
        public void RequestSetRadius(float radius) => Send(RpcSetRadius, ClampRadius(radius));

        public void RequestSetReplant(bool replant) => Send(RpcSetReplant, replant);

        public void RequestSetFamily(string family, bool enabled) => Send(RpcSetFamily, family, enabled);

        public void RequestAddWorker() => Send(RpcAddWorker);

        public void RequestRemoveWorker() => Send(RpcRemoveWorker);

        public void RequestClearChests() => Send(RpcClearChests);

        public void RequestDepositNow() => Send(RpcDepositNow);

        public void RequestAddChest()
        {
            Container c = FindNearestUnassignedChest();
            if (c == null)
            {
                Notify($"No unassigned chest within {LumberCampConfig.ChestAssignRange.Value:0} m of the camp");
                return;
            }
            Send(RpcAddChest, c.transform.position);
        }

        // ---- Handlers (owner only) -----------------------------------------

        private bool Owner => IsValid && m_nview.IsOwner();

        private void RPC_SetPaused(long sender, bool paused)
        {
            // Every handler returns early off the owner, so a stray delivery never writes the ZDO
            // from two machines.
            if (!Owner) return;
            Zdo.Set(ZdoPaused, paused);
            Tell(sender, paused ? "Camp paused" : "Camp back at work");
        }

        private void RPC_SetRadius(long sender, float radius)
        {
            if (!Owner) return;
            // Clamped again here, because the value came over the network.
            radius = ClampRadius(radius);
            Zdo.Set(ZdoRadius, radius);
            Tell(sender, $"Work radius set to {radius:0} m");
        }

        private void RPC_SetReplant(long sender, bool replant)
        {
            if (!Owner) return;
            Zdo.Set(ZdoReplant, replant);
            Tell(sender, replant ? "Lumberjacks will replant saplings" : "Lumberjacks will leave stumps bare");
        }

        private void RPC_SetFamily(long sender, string family, bool enabled)
        {
            // An empty family name would add a blank token that parsing drops anyway, so it is
            // rejected outright.
            if (!Owner || string.IsNullOrEmpty(family)) return;
            // The copy is made with the same case-insensitive comparer, so "Birch" and "birch" are
            // one entry. Editing the cached set directly would leave it out of step with
            // m_disabledRaw.
            var set = new HashSet<string>(DisabledFamilies(), StringComparer.OrdinalIgnoreCase);
            if (enabled) set.Remove(family);
            else set.Add(family);
            // Joining an empty set writes an empty string, which reads back as no disabled
            // families.
            Zdo.Set(ZdoDisabled, string.Join(",", set));
        }

        private void RPC_AddWorker(long sender)
        {
            if (!Owner) return;
            // This counts only workers visible on the owner's machine, so the per-camp limit
            // applies to the local view.
            int current = WorkerCount;
            int max = LumberCampConfig.MaxWorkersPerCamp.Value;
            if (current >= max)
            {
                Tell(sender, max == 1 ? "This camp employs one lumberjack" : $"This camp employs at most {max} lumberjacks");
                return;
            }
            if (LumberWorker.CountAll() >= LumberCampConfig.MaxWorkersTotal.Value)
            {
                Tell(sender, "Every lumberjack in the world is already hired");
                return;
            }
            Tell(sender, SpawnWorker() ? $"Lumberjack hired ({current + 1} at this camp)" : "Could not hire a lumberjack; see the log");
        }

        private void RPC_RemoveWorker(long sender)
        {
            if (!Owner) return;
            var crew = Workers();
            if (crew.Count == 0)
            {
                Tell(sender, "No lumberjack to send home");
                return;
            }

            // The one furthest from the camp.
            LumberWorker leaver = crew[0];
            float worst = -1f;
            foreach (LumberWorker w in crew)
            {
                float d = Vector3.Distance(w.transform.position, transform.position);
                if (d > worst) { worst = d; leaver = w; }
            }

            leaver.Dismiss();
            // crew was gathered before Dismiss, so Count - 1 is the number left afterwards.
            Tell(sender, $"Lumberjack sent home ({crew.Count - 1} left). It dropped what it carried.");
        }

        private void RPC_AddChest(long sender, Vector3 pos)
        {
            if (!Owner) return;

            // The owner validates against its own world, where the chest is loaded, rather than
            // trusting a position that travelled over the network.
            Container found = null;
            foreach (Container c in WorldQuery.FindContainers(pos, 1.6f))
            {
                if (SamePlace(c.transform.position, pos)) { found = c; break; }
            }

            if (found == null) { Tell(sender, "That chest cannot be assigned"); return; }

            float dist = Vector3.Distance(found.transform.position, transform.position);
            // The extra metre tolerates the difference between the position the client measured
            // from and the one the owner finds here.
            if (dist > LumberCampConfig.ChestAssignRange.Value + 1f)
            {
                Tell(sender, "That chest is too far from the camp");
                return;
            }

            // This check is repeated on the owner because two clients may ask for the same chest
            // before either write arrives.
            if (IsAssigned(found.transform.position))
            {
                Tell(sender, "That chest is already assigned");
                return;
            }

            var list = ChestPositions();
            list.Add(found.transform.position);
            Zdo.Set(ZdoChests, EncodeChests(list));
            Tell(sender, $"Chest assigned ({list.Count} in use)");
        }

        private void RPC_ClearChests(long sender)
        {
            if (!Owner) return;
            // Chests are still in the world; only the designation is cleared.
            Zdo.Set(ZdoChests, string.Empty);
            Tell(sender, "Chest assignments cleared; nothing was taken out of them");
        }

        private void RPC_DepositNow(long sender)
        {
            if (!Owner) return;
            // Only a change in this counter matters to workers, so incrementing it is enough to
            // signal a new request even if earlier ones were never acted on.
            Zdo.Set(ZdoDeposit, DepositRequest + 1);
            Tell(sender, "Lumberjacks will store what they carry");
        }

        private void RPC_Message(long _, string message) => Notify(message);

        private void Tell(long peer, string message)
        {
            // The request came from this machine, so show the message here.
            if (ZRoutedRpc.instance == null || peer == ZRoutedRpc.instance.m_id)
            {
                Notify(message);
                return;
            }
            m_nview.InvokeRPC(peer, RpcMessage, message);
        }

        private static void Notify(string message)
        {
            if (Player.m_localPlayer != null && !string.IsNullOrEmpty(message))
                Player.m_localPlayer.Message(MessageHud.MessageType.Center, message);
        }

        // ---- Spawning ------------------------------------------------------

        private bool SpawnWorker()
        {
            GameObject prefab = ZNetScene.instance != null
                ? ZNetScene.instance.GetPrefab(LumberCampPlugin.WorkerPrefabName) : null;
            if (prefab == null)
            {
                LumberCampPlugin.Log.LogError("The lumberjack prefab is not registered; nothing can be hired.");
                return false;
            }

            // Lumberjacks are placed alternately to either side in front of the camp.
            int index = WorkerCount;
            // Worker index 0 stands at +0 m, 1 at -1.2, 2 at +1.2, 3 at -2.4, 4 at +2.4: the
            // integer division (index + 1) / 2 gives the distance step and the parity gives the
            // side.
            float side = (index % 2 == 0 ? 1f : -1f) * ((index + 1) / 2) * 1.2f;
            Vector3 pos = transform.position + transform.forward * 1.6f + transform.right * side;
            // The worker is lifted 0.1 m above the snapped ground so it does not spawn inside the
            // terrain.
            pos = WorldQuery.SnapToGround(pos) + Vector3.up * 0.1f;

            GameObject go = UnityEngine.Object.Instantiate(prefab, pos, transform.rotation);
            LumberWorker worker = go.GetComponent<LumberWorker>();
            if (worker == null)
            {
                LumberCampPlugin.Log.LogError("Spawned lumberjack has no LumberWorker component.");
                // The half-built object is destroyed, so an unbound worker is never left in the
                // world.
                ZNetScene.instance.Destroy(go);
                return false;
            }

            worker.BindCamp(this);
            return true;
        }

        private void OnPieceDestroyed()
        {
            // The workers were instantiated on their own, not as this piece's children, so
            // they are dismissed here.
            foreach (LumberWorker w in Workers()) w.Dismiss();
        }

        // ---- E to open -----------------------------------------------------

        public float GetHoverOffset() => m_hoverOffset;

        public string GetHoverName() => Localization.instance.Localize("$piece_lumbercamp");

        public string GetHoverText()
        {
            if (!IsValid) return string.Empty;
            var sb = new StringBuilder();
            sb.Append("$piece_lumbercamp\n");
            sb.Append(Paused ? "Paused" : "Working");
            sb.Append($" · Lumberjacks: {WorkerCount} · Chests: {ChestCount} · Radius: {Radius:0} m");
            sb.Append("\n[<color=yellow><b>$KEY_Use</b></color>] Open camp");
            return Localization.instance.Localize(sb.ToString());
        }

        public bool Interact(Humanoid user, bool hold, bool alt)
        {
            // Holding the use key does nothing; only a single press opens the panel.
            if (hold || !IsValid) return false;
            CampPanel.Show(this);
            return true;
        }

        public bool UseItem(Humanoid user, ItemDrop.ItemData item) => false;

        // ---- The same facts, for the camp's panel ---------------------------

        public string StatusSummary()
        {
            var sb = new StringBuilder();
            sb.Append(Paused ? "Paused." : "Working.");
            sb.Append($"  Radius {Radius:0} m.  Replanting {(Replant ? "on" : "off")}.\n");

            var crew = Workers();
            sb.Append($"Lumberjacks: {crew.Count} of {LumberCampConfig.MaxWorkersPerCamp.Value}");
            foreach (LumberWorker w in crew)
            {
                string status = w.Status;
                sb.Append("\n  • ");
                sb.Append(string.IsNullOrEmpty(status) ? "Idle" : status);

                int stacks = w.CarriedStacks();
                if (stacks > 0) sb.Append($" (carrying {stacks} stack{(stacks == 1 ? "" : "s")})");
            }

            int chests = ChestCount;
            sb.Append($"\nChests: {chests} assigned");
            // Free slots are counted only when chests exist. Containers() may prune on the owner,
            // so building this summary can also rewrite the chest list.
            if (chests > 0) sb.Append($", {ChestFreeSlots()} empty slots");
            return sb.ToString();
        }
    }
}
