/*
 * BepInEx plugin entry point. Awake binds the settings, applies the Harmony patches, adds the map
 * marker component and subscribes to Jotunn events. When the vanilla prefabs become available, it
 * clones a Dverger into the lumberjack prefab and a workbench into the camp piece, and keeps
 * retrying on later raises until both exist. The camp cost, crafting station and axe stats are
 * copied onto the prefabs by ApplyBakedSettings: once the pieces are registered, again whenever
 * any of those four settings changes, and again after a server's config arrives. OnDestroy removes
 * every subscription and the patches.
 */
using BepInEx;
using HarmonyLib;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using Jotunn.Utils;
using System.Collections.Generic;
using System.Linq;
using System.Reflection;
using UnityEngine;

namespace LumberCampMod
{
    // A lumber camp you build, with Dvergr lumberjacks that cut down the trees
    // around it, split the wood, clear the stumps and carry the wood to storage.

    [BepInPlugin(PluginGuid, PluginName, PluginVersion)]
    [BepInDependency(Jotunn.Main.ModGuid)]
    [NetworkCompatibility(CompatibilityLevel.EveryoneMustHaveMod, VersionStrictness.Minor)]
    internal class LumberCampPlugin : BaseUnityPlugin
    {
        /// <summary>
        /// Also used as the Harmony id, so UnpatchSelf removes only the patches made under this id.
        /// With Minor strictness, Jotunn requires the major and minor parts of this version to
        /// match between client and server.
        /// </summary>
        public const string PluginGuid = "com.example.lumbercamp";
        public const string PluginName = "LumberCamp";
        public const string PluginVersion = "1.0.1";

        /// <summary>
        /// Worlds save objects by prefab name, so changing either of these names strands camps and
        /// lumberjacks that are already built or hired.
        /// </summary>
        public const string CampPrefabName = "piece_lumbercamp";
        public const string WorkerPrefabName = "lumbercamp_worker";
        private const string WorkerSource = "Dverger";

        // What the camp is cloned from, in order of preference.
        private static readonly string[] CampSources = { "piece_workbench_ext1", "piece_workbench" };

        internal static BepInEx.Logging.ManualLogSource Log;

        private Harmony m_harmony;
        /// <summary>
        /// Set once both prefabs exist; it stops RegisterPrefabs from doing any work after that,
        /// even if the event is raised again.
        /// </summary>
        private bool m_registered;

        private void Awake()
        {
            // Assigned first because Bind's boss-key warnings and ParseCost log through it.
            Log = Logger;

            LumberCampConfig.Bind(Config);
            AddLocalizations();

            m_harmony = new Harmony(PluginGuid);
            // Patches every Harmony-annotated class in this assembly.
            m_harmony.PatchAll(typeof(LumberCampPlugin).Assembly);

            gameObject.AddComponent<MapMarkers>();

            // May be raised more than once; RegisterPrefabs unsubscribes only after it succeeds.
            PrefabManager.OnVanillaPrefabsAvailable += RegisterPrefabs;
            PieceManager.OnPiecesRegistered += VerifyRegistration;

            // Gameplay settings follow the server.
            SynchronizationManager.OnConfigurationSynchronized += OnConfigurationSynchronized;

            // Changing any one of these four reruns the whole reapply, not just the part for that
            // setting.
            LumberCampConfig.BuildCost.SettingChanged += OnBakedSettingChanged;
            LumberCampConfig.CraftingStation.SettingChanged += OnBakedSettingChanged;
            LumberCampConfig.ChopDamage.SettingChanged += OnBakedSettingChanged;
            LumberCampConfig.ToolTier.SettingChanged += OnBakedSettingChanged;

            Log.LogInfo(PluginName + " " + PluginVersion + " loaded.");
        }

        /// <summary>
        /// The Jotunn and config events are static and would otherwise keep calling into this
        /// destroyed component.
        /// </summary>
        private void OnDestroy()
        {
            PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            PieceManager.OnPiecesRegistered -= VerifyRegistration;
            SynchronizationManager.OnConfigurationSynchronized -= OnConfigurationSynchronized;

            LumberCampConfig.BuildCost.SettingChanged -= OnBakedSettingChanged;
            LumberCampConfig.CraftingStation.SettingChanged -= OnBakedSettingChanged;
            LumberCampConfig.ChopDamage.SettingChanged -= OnBakedSettingChanged;
            LumberCampConfig.ToolTier.SettingChanged -= OnBakedSettingChanged;

            m_harmony?.UnpatchSelf();
        }

        private void RegisterPrefabs()
        {
            if (m_registered) return;

            try
            {
                // A prefab registered on an earlier raise is not cloned again, since Jotunn refuses a
                // name already taken.
                bool worker = ZNetScene.instance.GetPrefab(WorkerPrefabName) != null || RegisterWorker();
                bool camp = ZNetScene.instance.GetPrefab(CampPrefabName) != null || RegisterCamp();
                // Both must succeed. If either fails, the handler stays subscribed and the next
                // raise tries again.
                m_registered = worker && camp;
            }
            catch (System.Exception e)
            {
                // An exception also leaves m_registered false, so the handler stays subscribed and
                // the next raise retries.
                Log.LogError($"Registration failed: {e}");
            }

            if (m_registered)
            {
                PrefabManager.OnVanillaPrefabsAvailable -= RegisterPrefabs;
            }
        }

        // ---------- lumberjack ----------

        private static bool RegisterWorker()
        {
            GameObject worker = PrefabManager.Instance.CreateClonedPrefab(WorkerPrefabName, WorkerSource);
            if (worker == null)
            {
                Log.LogError($"Vanilla prefab '{WorkerSource}' not found; no lumberjack can be hired.");
                return false;
            }

            var humanoid = worker.GetComponent<Humanoid>();
            if (humanoid == null)
            {
                Log.LogError($"'{WorkerSource}' is not a Humanoid; cannot make a lumberjack of it.");
                return false;
            }

            // The new brain takes over the clone's MonsterAI settings before the
            // old brain is destroyed.
            MonsterAI prototype = worker.GetComponent<MonsterAI>();
            // Added before the MonsterAI is destroyed, because CopyBaseAiFields needs both
            // components alive at once.
            LumberAI ai = worker.AddComponent<LumberAI>();

            if (prototype != null)
            {
                CopyBaseAiFields(prototype, ai);
                // Removed immediately rather than at frame end, so the prefab never carries two
                // brains when it is registered.
                Object.DestroyImmediate(prototype);
            }

            // Passive: he neither hunts players nor can be aggravated.
            ai.m_huntPlayer = false;
            ai.m_aggravatable = false;
            ai.m_passiveAggresive = false;

            // Strip searches the whole hierarchy, inactive children included.
            Strip<NpcTalk>(worker);
            Strip<CharacterDrop>(worker);
            Strip<Tameable>(worker);
            HideBakedWeapons(worker);

            humanoid.m_name = "$lc_worker";
            humanoid.m_faction = Character.Faction.Players;
            humanoid.m_group = LumberWorker.GroupName;
            humanoid.m_boss = false;

            GameObject axe = LumberAxe.Build(LumberAxe.FindMeleeTemplate(humanoid));
            // Returning false leaves the lumberjack unregistered, so RegisterPrefabs keeps its
            // handler and tries again.
            if (axe == null) return false;

            // The axe is appended after weapons and shields are filtered out, so it is the only
            // weapon left in the default items.
            List<GameObject> items = new List<GameObject>(WithoutWeapons(humanoid.m_defaultItems)) { axe };
            humanoid.m_defaultItems = items.ToArray();

            // The random lists lose their weapons too, so he is never dressed with
            // a random weapon.
            humanoid.m_randomWeapon = new GameObject[0];
            humanoid.m_randomShield = new GameObject[0];
            humanoid.m_randomItems = new Humanoid.RandomItem[0];
            if (humanoid.m_randomSets != null)
            {
                foreach (var set in humanoid.m_randomSets)
                {
                    if (set != null) set.m_items = WithoutWeapons(set.m_items).ToArray();
                }
            }

            // A hired lumberjack is saved with the world.
            ZNetView view = worker.GetComponent<ZNetView>();
            if (view != null)
            {
                view.m_persistent = true;
                // Not flagged as distant, so the game handles him like ordinary nearby objects.
                view.m_distant = false;
            }

            // Added last, on the finished prefab.
            worker.AddComponent<LumberWorker>();

            // Once Jotunn adds it, ZNetScene.GetPrefab finds this name, which is how
            // RegisterPrefabs skips an existing lumberjack on a later raise.
            PrefabManager.Instance.AddPrefab(worker);
            Log.LogInfo($"Lumberjack registered as '{WorkerPrefabName}' (a {WorkerSource}).");
            return true;
        }

        // ---------- camp ----------

        private static bool RegisterCamp()
        {
            string sourceName = null;
            GameObject camp = null;

            // The first candidate that exists is cloned and the loop stops. If Jotunn refuses that
            // clone, the next candidate is not tried.
            foreach (string candidate in CampSources)
            {
                if (PrefabManager.Instance.GetPrefab(candidate) == null) continue;
                sourceName = candidate;
                camp = PrefabManager.Instance.CreateClonedPrefab(CampPrefabName, candidate);
                break;
            }

            if (sourceName == null)
            {
                Log.LogError($"None of '{string.Join("', '", CampSources)}' exist; the camp cannot be built.");
                return false;
            }

            // CreateClonedPrefab() returns null when Jotunn refuses, and its own
            // warning says why.
            if (camp == null)
            {
                Log.LogError($"Jotunn refused to clone '{sourceName}' as '{CampPrefabName}'; its warning above says why.");
                return false;
            }

            // Removing these keeps the camp from working as a crafting bench or attaching to one
            // as an extension.
            Strip<StationExtension>(camp);
            Strip<CraftingStation>(camp);

            Piece piece = camp.GetComponent<Piece>();
            if (piece == null)
            {
                Log.LogError($"'{sourceName}' has no Piece component; the camp cannot be built.");
                return false;
            }

            piece.m_name = "$piece_lumbercamp";
            piece.m_description = "$piece_lumbercamp_desc";
            piece.m_category = Piece.PieceCategory.Misc;

            var nview = camp.GetComponent<ZNetView>();
            if (nview == null) nview = camp.AddComponent<ZNetView>();
            nview.m_persistent = true;

            camp.AddComponent<LumberCamp>();

            // Built from the setting as it stands now; ApplyBakedSettings later overwrites the
            // piece's resources and station from the current settings.
            var config = new PieceConfig
            {
                Name = "$piece_lumbercamp",
                Description = "$piece_lumbercamp_desc",
                PieceTable = PieceTables.Hammer,
                Category = PieceCategories.Misc,
                Requirements = LumberCampConfig.ParseCost(LumberCampConfig.BuildCost.Value),
            };

            string station = LumberCampConfig.CraftingStation.Value?.Trim();
            if (!string.IsNullOrEmpty(station))
            {
                config.CraftingStation = station;
            }

            // Empty when BuildCost is blank or every entry in it is malformed.
            if (config.Requirements.Length == 0)
            {
                Log.LogWarning("BuildCost is empty; the camp will be free to build.");
            }

            if (!PieceManager.Instance.AddPiece(new CustomPiece(camp, false, config)))
            {
                Log.LogError("PieceManager refused the camp; the Jotunn error above says why.");
                return false;
            }

            Log.LogInfo($"Camp registered as '{CampPrefabName}' (a {sourceName}), cost {LumberCampConfig.BuildCost.Value}, station {(string.IsNullOrEmpty(station) ? "none" : station)}.");
            return true;
        }

        private void VerifyRegistration()
        {
            // Runs before the settings are baked and before the hammer check. The check below only
            // logs; a missing camp is not registered again from here.
            TreeFamilies.Reset();
            ApplyBakedSettings();

            PieceTable hammer = PieceManager.Instance.GetPieceTable(PieceTables.Hammer);
            if (hammer == null)
            {
                Log.LogError("Hammer piece table not found; the camp will not be buildable.");
                return;
            }

            if (hammer.m_pieces.Any(go => go != null && go.name == CampPrefabName))
            {
                Log.LogInfo("Lumber Camp is in the hammer menu.");
            }
            else
            {
                Log.LogError("Lumber Camp is NOT in the hammer menu although it was registered.");
            }
        }

        // ---------- server synchronization ----------

        // Fires once the server's config has been applied.
        private static void OnConfigurationSynchronized(object sender, ConfigurationSynchronizationEventArgs args)
        {
            ApplyBakedSettings();
        }

        // A changed setting is copied onto the prefabs right away.
        private static void OnBakedSettingChanged(object sender, System.EventArgs args)
        {
            ApplyBakedSettings();
        }

        // Overwrites the prefabs from the current settings. Called once the pieces
        // are registered and again whenever the settings change or come in from a
        // server. Idempotent, and a no-op before the game's own prefabs exist.
        private static void ApplyBakedSettings()
        {
            // Setting changes made while either database is missing are not queued; the next call
            // copies the settings as they are at that time.
            if (ObjectDB.instance == null || ZNetScene.instance == null) return;

            LumberAxe.ApplyStats();

            // Null if the camp never registered; the axe stats above are still applied.
            Piece camp = ZNetScene.instance.GetPrefab(CampPrefabName)?.GetComponent<Piece>();
            if (camp != null)
            {
                LumberCampConfig.ApplyCost(camp, LumberCampConfig.BuildCost.Value, LumberCampConfig.CraftingStation.Value);
            }
        }

        // ---------- helpers ----------

        // Copies every writable BaseAI field, so the vanilla settings carry over
        // to the new brain.
        private static void CopyBaseAiFields(BaseAI from, BaseAI to)
        {
            // DeclaredOnly limits the copy to fields declared on BaseAI itself, not MonsterAI's
            // own fields or Unity's base classes. Reference-typed fields end up shared with the
            // prototype, which the caller destroys right afterwards.
            const BindingFlags flags = BindingFlags.Public | BindingFlags.NonPublic
                                     | BindingFlags.Instance | BindingFlags.DeclaredOnly;
            foreach (FieldInfo field in typeof(BaseAI).GetFields(flags))
            {
                // Readonly and const fields cannot be set through reflection, so they are skipped.
                if (field.IsInitOnly || field.IsLiteral) continue;
                field.SetValue(to, field.GetValue(from));
            }
        }

        // Hides every child of the model whose name marks it as a crossbow or a staff.
        private static void HideBakedWeapons(GameObject prefab)
        {
            // Matching is on lowercased substrings, so a child named "Crossbow_R" or
            // "staff_holder" is hidden too. The inner loop stops at the first word that matches,
            // so each child is hidden and logged only once.
            string[] weapon = { "arbalest", "crossbow", "staff" };
            foreach (Transform t in prefab.GetComponentsInChildren<Transform>(true))
            {
                if (t == prefab.transform) continue;
                string name = t.name.ToLowerInvariant();
                foreach (string word in weapon)
                {
                    if (!name.Contains(word)) continue;
                    // Deactivated rather than destroyed, so the model's hierarchy keeps its shape.
                    t.gameObject.SetActive(false);
                    Log.LogInfo($"Hid baked-in '{t.name}' on the lumberjack model.");
                    break;
                }
            }
        }

        private static void Strip<T>(GameObject prefab) where T : Component
        {
            // Searches the whole hierarchy, inactive children included, and removes the components
            // at once so the prefab is clean before it is registered.
            foreach (T component in prefab.GetComponentsInChildren<T>(true))
            {
                Object.DestroyImmediate(component);
            }
        }

        // Drops every weapon and every shield from a list of items.
        private static IEnumerable<GameObject> WithoutWeapons(GameObject[] items)
        {
            // A null list yields nothing and null entries are dropped; an item without an ItemDrop
            // is kept, because it cannot be identified as a weapon.
            if (items == null) yield break;

            foreach (GameObject item in items)
            {
                if (item == null) continue;

                ItemDrop.ItemData data = item.GetComponent<ItemDrop>()?.m_itemData;
                if (data != null && (data.IsWeapon()
                    || data.m_shared.m_itemType == ItemDrop.ItemData.ItemType.Shield))
                {
                    continue;
                }

                yield return item;
            }
        }

        private static void AddLocalizations()
        {
            CustomLocalization loc = LocalizationManager.Instance.GetLocalization();
            // English only. The keys are written without the "$" that m_name, the piece fields and
            // the axe's texts use to refer to them.
            loc.AddTranslation("English", new Dictionary<string, string>
            {
                { "piece_lumbercamp", "Lumber Camp" },
                { "piece_lumbercamp_desc", "Hires a Dvergr lumberjack who fells the trees around the camp, splits the logs, clears the stumps and stores the wood in the chests you assign." },
                { "lc_worker", "Lumberjack" },
                { "lc_axe", "Lumberjack's tool" },
                { "lc_axe_desc", "Issued by a lumber camp. Good for trees and nothing else." },
            });
        }
    }
}
