using System.Collections.Generic;
using UnityEngine;
using static LumberCampMod.LumberCampConfig;

namespace LumberCampMod
{
    /// <summary>
    /// A hired lumberjack: a Humanoid bound to a camp, carrying the materials
    /// she gathered in her inventory. The bag is saved to her ZDO by the owner.
    /// </summary>
    public class LumberWorker : MonoBehaviour
    {
        /// <summary>ZDO keys.</summary>
        public const string ZdoCamp = "lc_campkey";

        /// <summary>
        /// These keys are read on every client, so renaming one orphans data already saved under
        /// the old name.
        /// </summary>
        public const string ZdoHome = "lc_home";
        public const string ZdoBag = "lc_bag";
        public const string ZdoStatus = "lc_status";
        public const string ZdoJob = "lc_job";
        public const string GroupName = "lumbercamp";

        /// <summary>The pouch is 8x8.</summary>
        public const int BagWidth = 8;

        public const int BagHeight = 8;

        /// <summary>
        /// Static registry of live workers; added in Awake and removed in OnDestroy, so entries may
        /// be invalid but are never stale objects.
        /// </summary>
        public static readonly List<LumberWorker> Instances = new List<LumberWorker>();

        private ZNetView m_nview;
        private Humanoid m_humanoid;
        private LumberCamp m_camp;
        private float m_nextCampLookup;
        private int m_suppressSave;
        private bool m_bagLoaded;
        private string m_status;

        public Humanoid Humanoid { get { return m_humanoid; } }
        public ZNetView NetView { get { return m_nview; } }
        public bool IsValid { get { return m_nview != null && m_nview.IsValid(); } }

        private void Awake()
        {
            m_nview = GetComponent<ZNetView>();
            m_humanoid = GetComponent<Humanoid>();
            // Added before the validity check so OnDestroy's removal always has a matching entry.
            Instances.Add(this);
            if (!IsValid || m_humanoid == null)
            {
                return;
            }
            Inventory inventory = m_humanoid.GetInventory();
            if (inventory != null)
            {
                // Every change to the inventory triggers a save unless m_suppressSave is above
                // zero.
                inventory.m_onChanged += OnInventoryChanged;
            }
            // Runs again in Start in case the inventory was not fully set up yet.
            EnsureBagRoom();
        }

        private void Start()
        {
            EnsureBagRoom();
            if (IsValid && m_nview.IsOwner())
            {
                // Only the owner rebuilds the bag; proxies read the ZDO instead.
                LoadBag();
            }
        }

        /// <summary>
        /// Grows the worker's inventory to at least the bag's size.
        /// Idempotent, and run from Awake and Start both.
        /// </summary>
        private void EnsureBagRoom()
        {
            Inventory inventory = m_humanoid != null ? m_humanoid.GetInventory() : null;
            if (inventory == null)
            {
                return;
            }
            if (inventory.m_width < BagWidth)
            {
                // Grows the grid but never shrinks it, so items already placed keep their slots.
                inventory.m_width = BagWidth;
            }
            if (inventory.m_height < BagHeight)
            {
                inventory.m_height = BagHeight;
            }
        }

        private void OnDestroy()
        {
            Instances.Remove(this);
        }

        public static bool Is(Character character)
        {
            return character != null && character.GetComponent<LumberWorker>() != null;
        }

        public static int CountAll()
        {
            int n = 0;
            foreach (LumberWorker worker in Instances)
            {
                if (worker != null && worker.IsValid)
                {
                    n++;
                }
            }
            return n;
        }

        public static List<LumberWorker> ForCamp(long campKey)
        {
            List<LumberWorker> list = new List<LumberWorker>();
            // Zero means unbound, so an unbound camp never claims the unbound workers.
            if (campKey == 0)
            {
                return list;
            }
            foreach (LumberWorker worker in Instances)
            {
                if (worker != null && worker.IsValid && worker.CampKey == campKey)
                {
                    list.Add(worker);
                }
            }
            return list;
        }

        /// <summary>The camp this worker serves, read live from the ZDO.</summary>
        public long CampKey
        {
            get { return IsValid ? m_nview.GetZDO().GetLong(ZdoCamp, 0L) : 0L; }
        }

        /// <summary>
        /// Binds a worker to a camp, and records the camp's position as her home.
        /// </summary>
        public void BindCamp(LumberCamp camp)
        {
            if (!IsValid || camp == null || camp.Key == 0)
            {
                return;
            }
            m_nview.GetZDO().Set(ZdoCamp, camp.Key);
            m_nview.GetZDO().Set(ZdoHome, camp.transform.position);
            m_camp = camp;
        }

        /// <summary>Where her camp was when she was bound to it.</summary>
        public Vector3 HomePosition
        {
            get { return IsValid ? m_nview.GetZDO().GetVec3(ZdoHome, transform.position) : transform.position; }
        }

        /// <summary>
        /// The camp she serves, or null while it is not in view. Looked up at
        /// most once a second. A worker with no camp key binds to a camp
        /// standing at her home position.
        /// </summary>
        public LumberCamp ResolveCamp()
        {
            if (m_camp != null && m_camp.IsValid)
            {
                return m_camp;
            }
            m_camp = null;
            // Throttle: while her camp is missing, the instance scans run at most once a second.
            if (Time.time < m_nextCampLookup)
            {
                return null;
            }
            m_nextCampLookup = Time.time + 1f;

            long key = CampKey;
            if (key != 0)
            {
                foreach (LumberCamp candidate in LumberCamp.Instances)
                {
                    if (candidate != null && candidate.IsValid && candidate.Key == key)
                    {
                        m_camp = candidate;
                        return m_camp;
                    }
                }
                // A bound worker never rebinds to a nearby camp, even if her own camp is gone for
                // good.
                return null;
            }

            Vector3 home = HomePosition;
            foreach (LumberCamp candidate in LumberCamp.Instances)
            {
                // 3 m tolerance around the saved home, so a camp rebuilt on the same spot is
                // adopted.
                if (candidate != null && candidate.IsValid && candidate.Key != 0
                    && Vector3.Distance(candidate.transform.position, home) < 3f)
                {
                    // Only the owner writes the binding; a proxy just uses the camp locally.
                    if (m_nview.IsOwner())
                    {
                        BindCamp(candidate);
                    }
                    m_camp = candidate;
                    return m_camp;
                }
            }
            return null;
        }

        /// <summary>
        /// True only when this worker's camp is missing while its area is
        /// loaded. An unloaded area proves nothing.
        /// </summary>
        public bool CampIsGone()
        {
            if (ResolveCamp() != null)
            {
                return false;
            }
            // Without a scene the answer is false, so a missing scene never counts as the camp
            // being gone.
            return ZNetScene.instance != null && !ZNetScene.instance.OutsideActiveArea(HomePosition);
        }

        /// <summary>Worker cargo is any unequipped material.</summary>
        public static bool IsCargo(ItemDrop.ItemData item)
        {
            return item?.m_shared != null && !item.m_equipped
                && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material;
        }

        private readonly List<ItemDrop.ItemData> m_bagScratch = new List<ItemDrop.ItemData>();

        /// <summary>
        /// The pouch's contents — the cargo in her inventory, never the axe.
        /// The list is reused between calls, so callers must not hold it.
        /// </summary>
        public List<ItemDrop.ItemData> BagItems()
        {
            m_bagScratch.Clear();
            Inventory inventory = m_humanoid != null ? m_humanoid.GetInventory() : null;
            if (inventory == null)
            {
                return m_bagScratch;
            }
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                // The axe may count as a material, so it is excluded by name as well.
                if (IsCargo(item) && !LumberAxe.IsAxe(item))
                {
                    m_bagScratch.Add(item);
                }
            }
            return m_bagScratch;
        }

        public int BagCount
        {
            get { return BagItems().Count; }
        }

        /// <summary>Whether this worker keeps planting. Admin config overrules.</summary>
        public bool KeepSeeds
        {
            get
            {
                if (FreeReplant.Value)
                {
                    return false;
                }
                LumberCamp camp = ResolveCamp();
                return camp == null || camp.Replant;
            }
        }

        /// <summary>Slots in use for goods only — kept seeds are never counted.</summary>
        public bool BagFull
        {
            // Counts stacks, not items. For example, with BagSlots at 10, ten partial stacks of
            // wood make her full.
            get { return DepositableItems(KeepSeeds).Count >= BagSlots.Value; }
        }

        /// <summary>
        /// The bag's contents minus the seeds she keeps aside for replanting:
        /// one stack of each kind of seed stays, the rest is delivered.
        /// </summary>
        public List<ItemDrop.ItemData> DepositableItems(bool keepSeeds)
        {
            List<ItemDrop.ItemData> items = new List<ItemDrop.ItemData>(BagItems());
            if (!keepSeeds)
            {
                return items;
            }
            HashSet<string> keep = new HashSet<string>();
            // Walking backwards lets RemoveAt run without skipping entries; the last stack of each
            // seed kind is the one kept.
            for (int i = items.Count - 1; i >= 0; i--)
            {
                ItemDrop.ItemData item = items[i];
                if (TreeFamilies.IsSeed(item) && keep.Add(item.m_shared.m_name))
                {
                    items.RemoveAt(i);
                }
            }
            return items;
        }

        /// <summary>
        /// Stacks carried, owner or proxy. The owner counts the live bag; any
        /// other client reads the ZDO, and counts nothing when it is empty.
        /// </summary>
        public int CarriedStacks()
        {
            if (!IsValid)
            {
                return 0;
            }
            if (m_nview.IsOwner())
            {
                return BagCount;
            }
            byte[] data = m_nview.GetZDO().GetByteArray(ZdoBag);
            if (data == null || data.Length == 0)
            {
                return 0;
            }
            // A throwaway inventory of the bag's size lets a proxy decode the saved bytes without
            // touching the live one.
            Inventory scratch = new Inventory(ZdoBag, null, BagWidth, BagHeight);
            scratch.Load(new ZPackage(data));
            return scratch.NrOfItems();
        }

        /// <summary>
        /// Whether she can take this item: always while the bag has room,
        /// otherwise only onto a stack that still has space.
        /// </summary>
        public bool CanCarry(ItemDrop.ItemData item)
        {
            if (item?.m_shared == null)
            {
                return false;
            }
            if (!BagFull)
            {
                return true;
            }
            Inventory inventory = m_humanoid.GetInventory();
            // When full, she can still top up a partial stack of the same item and world level.
            return inventory != null && inventory.FindFreeStackSpace(item.m_shared.m_name, item.m_worldLevel) > 0;
        }

        private void OnInventoryChanged()
        {
            // Suppressed during LoadBag and EnsureGear, whose bulk edits would otherwise save a
            // half-built bag.
            if (m_suppressSave == 0)
            {
                SaveBag();
            }
        }

        /// <summary>Writes the bag's goods to the ZDO. Owner only.</summary>
        public void SaveBag()
        {
            // m_bagLoaded blocks saves before LoadBag, which would wipe the stored bag with an
            // empty one.
            if (!IsValid || !m_nview.IsOwner() || !m_bagLoaded)
            {
                return;
            }
            Inventory scratch = new Inventory(ZdoBag, null, BagWidth, BagHeight);
            foreach (ItemDrop.ItemData item in BagItems())
            {
                // Clones are saved, so writing the snapshot never moves the live items.
                scratch.AddItem(item.Clone());
            }
            ZPackage pkg = new ZPackage();
            scratch.Save(pkg);
            m_nview.GetZDO().Set(ZdoBag, pkg.GetArray());
        }

        /// <summary>
        /// Rebuilds the live inventory from the ZDO. Owner only. Saving stays
        /// off until this has run, so an unloaded bag never overwrites the
        /// saved one.
        /// </summary>
        public void LoadBag()
        {
            if (!IsValid || !m_nview.IsOwner() || m_humanoid == null)
            {
                return;
            }
            Inventory inventory = m_humanoid.GetInventory();
            if (inventory == null)
            {
                return;
            }
            byte[] data = m_nview.GetZDO().GetByteArray(ZdoBag);
            m_suppressSave++;
            try
            {
                // Copied first because BagItems returns the shared scratch list, and removing
                // items changes the inventory being read.
                foreach (ItemDrop.ItemData item in new List<ItemDrop.ItemData>(BagItems()))
                {
                    inventory.RemoveItem(item);
                }
                if (data != null && data.Length != 0)
                {
                    Inventory scratch = new Inventory(ZdoBag, null, BagWidth, BagHeight);
                    scratch.Load(new ZPackage(data));
                    foreach (ItemDrop.ItemData item in scratch.GetAllItems())
                    {
                        // Only materials are restored, so gear can never come back through the
                        // bag.
                        if (item.m_shared != null && item.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Material)
                        {
                            inventory.AddItem(item.Clone());
                        }
                    }
                }
            }
            finally
            {
                m_suppressSave--;
            }
            // Set after the rebuild, so the first save reflects the loaded contents.
            m_bagLoaded = true;
        }

        /// <summary>Marks the bag as not loaded, so it is not saved until reloaded.</summary>
        public void ForgetBag()
        {
            m_bagLoaded = false;
        }

        /// <summary>
        /// Equips loose gear in her inventory, and discards any piece that
        /// cannot be equipped or duplicates one already worn. Owner only.
        /// </summary>
        public void EnsureGear()
        {
            if (!IsValid || !m_nview.IsOwner() || m_humanoid == null)
            {
                return;
            }
            EnsureBagRoom();
            Inventory inventory = m_humanoid.GetInventory();
            if (inventory == null)
            {
                return;
            }
            List<ItemDrop.ItemData> stray = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (item.m_equipped || IsCargo(item) || LumberAxe.IsAxe(item) || item.m_shared == null)
                {
                    continue;
                }
                // An item with the same name already equipped is treated as a duplicate and is
                // discarded rather than equipped.
                bool duplicate = false;
                foreach (ItemDrop.ItemData worn in inventory.GetAllItems())
                {
                    if (worn != item && worn.m_equipped && worn.m_shared != null
                        && worn.m_shared.m_name == item.m_shared.m_name)
                    {
                        duplicate = true;
                        break;
                    }
                }
                // An item that fails to equip also ends up discarded.
                if (!duplicate && m_humanoid.EquipItem(item, false))
                {
                    continue;
                }
                if (stray == null)
                {
                    stray = new List<ItemDrop.ItemData>();
                }
                stray.Add(item);
            }
            if (stray == null)
            {
                return;
            }
            // The removals are not saved; gear never belongs in the saved bag anyway.
            m_suppressSave++;
            try
            {
                foreach (ItemDrop.ItemData item in stray)
                {
                    inventory.RemoveItem(item);
                }
            }
            finally
            {
                m_suppressSave--;
            }
            if (DebugLogging.Value)
            {
                LumberCampPlugin.Log.LogInfo(string.Format("[lumberjack] discarded {0} stray piece(s) of gear from the inventory.", stray.Count));
            }
        }

        /// <summary>
        /// Makes sure the worker holds exactly one axe, giving her one when
        /// she has none, and wields it. Owner only.
        /// </summary>
        public void EnsureAxe()
        {
            if (!IsValid || !m_nview.IsOwner() || m_humanoid == null)
            {
                return;
            }
            Inventory inventory = m_humanoid.GetInventory();
            if (inventory == null)
            {
                return;
            }

            ItemDrop.ItemData axe = null;
            List<ItemDrop.ItemData> stale = null;
            foreach (ItemDrop.ItemData item in inventory.GetAllItems())
            {
                if (!LumberAxe.IsAxe(item))
                {
                    continue;
                }
                if (axe == null)
                {
                    axe = item;
                }
                else
                {
                    if (stale == null)
                    {
                        stale = new List<ItemDrop.ItemData>();
                    }
                    stale.Add(item);
                }
            }
            if (stale != null)
            {
                foreach (ItemDrop.ItemData item in stale)
                {
                    inventory.RemoveItem(item);
                }
            }

            if (axe == null && LumberAxe.Prefab != null)
            {
                // Only given when the prefab is registered; otherwise she goes on without one.
                axe = m_humanoid.PickupPrefab(LumberAxe.Prefab, 1, false);
            }
            if (axe == null)
            {
                return;
            }

            // Only switch when she is not already holding it and not mid-attack.
            if (m_humanoid.GetCurrentWeapon() != axe && !m_humanoid.InAttack())
            {
                m_humanoid.EquipItem(axe, false);
            }
        }

        /// <summary>What she is doing right now, readable on every client.</summary>
        public string Status
        {
            get { return IsValid ? m_nview.GetZDO().GetString(ZdoStatus, string.Empty) : string.Empty; }
        }

        public void SetStatus(string status)
        {
            // The last value is cached, so repeated calls with the same status write nothing to
            // the ZDO.
            if (!IsValid || !m_nview.IsOwner() || status == m_status)
            {
                return;
            }
            m_status = status;
            m_nview.GetZDO().Set(ZdoStatus, status ?? string.Empty);
        }

        /// <summary>
        /// Sends a worker away. The materials saved in her bag are dropped
        /// where she stood, the saved bag is cleared, and she is destroyed.
        /// </summary>
        public void Dismiss()
        {
            if (!IsValid)
            {
                Destroy(gameObject);
                return;
            }
            ZDO zdo = m_nview.GetZDO();
            // Drops what was saved, not the live inventory, so a proxy's view gives the same
            // result.
            byte[] data = zdo.GetByteArray(ZdoBag);
            Vector3 at = transform.position + Vector3.up * 0.5f;
            if (data != null && data.Length != 0)
            {
                Inventory scratch = new Inventory(ZdoBag, null, BagWidth, BagHeight);
                scratch.Load(new ZPackage(data));
                foreach (ItemDrop.ItemData item in scratch.GetAllItems())
                {
                    if (item.m_dropPrefab == null || item.m_stack <= 0 || item.m_shared == null
                        || item.m_shared.m_itemType != ItemDrop.ItemData.ItemType.Material)
                    {
                        continue;
                    }
                    // A random scatter of up to 0.4 m keeps the stacks from landing on one point.
                    Vector2 jitter = Random.insideUnitCircle * 0.4f;
                    ItemDrop.DropItem(item, item.m_stack, at + new Vector3(jitter.x, 0f, jitter.y), Quaternion.identity);
                }
            }
            // Cleared before destruction so the same load is never dropped twice.
            zdo.Set(ZdoBag, new byte[0]);
            // The owner must destroy a networked object, so ownership is taken first.
            m_nview.ClaimOwnership();
            ZNetScene.instance.Destroy(gameObject);
        }

        /// <summary>Point at her in the world to see what she is doing.</summary>
        public string HoverText()
        {
            string text = Localization.instance.Localize("$lc_worker");
            string status = Status;
            if (!string.IsNullOrEmpty(status))
            {
                text += "\n" + status;
            }
            return text;
        }

        /// <summary>
        /// The target she is working, shared so a second worker does not try
        /// the same one.
        /// </summary>
        public ZDOID Claim
        {
            get { return IsValid ? m_nview.GetZDO().GetZDOID(ZdoJob) : ZDOID.None; }
            set
            {
                if (IsValid && m_nview.IsOwner())
                {
                    m_nview.GetZDO().Set(ZdoJob, value);
                }
            }
        }

        public static bool IsClaimedByAnother(ZDOID target, LumberWorker me)
        {
            if (target.IsNone())
            {
                return false;
            }
            foreach (LumberWorker worker in Instances)
            {
                // Claims are read through the ZDO, so claims from workers owned by other clients
                // count too.
                if (worker != null && worker != me && worker.IsValid && worker.Claim == target)
                {
                    return true;
                }
            }
            return false;
        }
    }
}
