/*
 * Declares the mod's settings and binds them into the BepInEx config file, with every gameplay
 * entry tagged admin-only through ConfigurationManagerAttributes; the map and debug entries carry
 * no such tag. Bind must run once before anything reads these entries, because the static
 * ConfigEntry fields stay null until then. The per-family boss keys it binds go into a
 * case-insensitive dictionary that BossFor and BossDefeated read when deciding whether a tree may
 * be cut. ParseCost turns the build-cost string into Jotunn requirements, and ApplyCost resolves
 * those names against the live game databases and writes the result onto a camp Piece.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Managers;
using UnityEngine;

namespace LumberCampMod
{
    /// <summary>
    /// A plain bag of nullable fields handed to BepInEx as the tag object of a ConfigDescription;
    /// tools that read config tags find these fields by name, so the names must stay as they are.
    /// In this code only IsAdminOnly is ever set, through Admin(); every other field stays null,
    /// which means the reader's default applies.
    /// </summary>
    internal class ConfigurationManagerAttributes
    {
        public bool? IsAdminOnly;
        public bool? Browsable;
        public bool? ReadOnly;
        public bool? IsAdvanced;
        public int? Order;
        public string Category;
        public string DispName;
        public string Description;
        public System.Action<ConfigEntryBase> CustomDrawer;
    }

    internal static class LumberCampConfig
    {
        public static ConfigEntry<bool> AdminOnlyPlacement;
        public static ConfigEntry<int> MaxWorkersPerCamp;
        public static ConfigEntry<int> MaxWorkersTotal;
        public static ConfigEntry<float> DefaultWorkRadius;
        public static ConfigEntry<float> MaxWorkRadius;
        public static ConfigEntry<float> CleanupOvershootPercent;
        public static ConfigEntry<float> ChestAssignRange;
        public static ConfigEntry<int> BagSlots;
        public static ConfigEntry<bool> DefaultReplant;
        public static ConfigEntry<bool> FreeReplant;
        public static ConfigEntry<bool> PickupOnlyTreeDrops;
        public static ConfigEntry<float> ChopDamage;
        public static ConfigEntry<int> ToolTier;
        public static ConfigEntry<float> ThinkInterval;
        public static ConfigEntry<string> BuildCost;
        public static ConfigEntry<string> CraftingStation;
        public static ConfigEntry<bool> BossGating;
        /// <summary>
        /// Keyed by tree family and filled only by Bind, one entry per family. Case-insensitive, so
        /// "Beech" and "beech" reach the same entry. Before Bind runs it is empty, and BossFor then
        /// answers "--" for every family.
        /// </summary>
        private static readonly Dictionary<string, ConfigEntry<string>> s_familyBoss =
            new Dictionary<string, ConfigEntry<string>>(StringComparer.OrdinalIgnoreCase);

        // The global keys the game sets when a boss dies. "--" means no boss is required.
        public static readonly string[] BossKeys =
        {
            "--",
            "defeated_eikthyr",
            "defeated_gdking",
            "defeated_bonemass",
            "defeated_dragon",
            "defeated_goblinking",
            "defeated_queen",
            "defeated_frozenking",
            "defeated_fader",
        };

        public static ConfigEntry<bool> MapMarkers;
        public static ConfigEntry<bool> DebugLogging;

        /// <summary>
        /// The section and key strings are the identifiers written to the config file, so renaming
        /// one makes players' saved values stop applying. Entries given an AcceptableValueRange
        /// have their values held to that range by BepInEx, so for example a BagSlots of 50 in the
        /// file is read as 30.
        /// </summary>
        public static void Bind(ConfigFile config)
        {
            AdminOnlyPlacement = config.Bind("General", "AdminOnlyPlacement", false,
                new ConfigDescription(
                    "Only server admins may build or remove a Lumber Camp. It is the only thing admin rights cover: a camp that "
                  + "exists is run by whoever walks up to it, so anyone can hire, pause, set the radius, pick the trees and "
                  + "move the chests about.",
                  null, Admin()));

            MaxWorkersPerCamp = config.Bind("General", "MaxWorkersPerCamp", 2,
                new ConfigDescription("How many lumberjacks one camp can employ.", new AcceptableValueRange<int>(1, 8), Admin()));

            MaxWorkersTotal = config.Bind("General", "MaxWorkersTotal", 8,
                new ConfigDescription(
                    "Hard cap on lumberjacks across the whole world. Counts the ones currently loaded, which is all of them for a single player.",
                    new AcceptableValueRange<int>(1, 64), Admin()));

            DefaultWorkRadius = config.Bind("Work", "DefaultWorkRadius", 40f,
                new ConfigDescription(
                    "Work radius in metres a new camp starts with. Each camp can change its own radius from the panel.",
                    new AcceptableValueRange<float>(10f, 100f), Admin()));

            MaxWorkRadius = config.Bind("Work", "MaxWorkRadius", 100f,
                new ConfigDescription(
                    "The largest work radius a camp's panel will allow.",
                    new AcceptableValueRange<float>(10f, 100f), Admin()));

            CleanupOvershootPercent = config.Bind("Work", "CleanupOvershootPercent", 25f,
                new ConfigDescription(
                    "How far past the work radius, as a percentage of it, a lumberjack will still finish a felled log or clear a stump. A tree on the edge falls outward, so its log lands outside; without this the mess is left there forever. Standing trees are never taken from outside the radius, whatever this is set to.",
                    new AcceptableValueRange<float>(0f, 100f), Admin()));

            ChestAssignRange = config.Bind("Work", "ChestAssignRange", 20f,
                new ConfigDescription(
                    "How far from the camp a chest may be for 'Add nearest chest' to pick it up.",
                    new AcceptableValueRange<float>(2f, 64f), Admin()));

            BagSlots = config.Bind("Work", "BagSlots", 6,
                new ConfigDescription(
                    "How many stacks a lumberjack carries before walking them to a chest. A stack of wood is 50. Cargo only: his axe, his suit and the seed stack he keeps back for replanting are none of them.",
                    new AcceptableValueRange<int>(1, 30), Admin()));

            DefaultReplant = config.Bind("Work", "DefaultReplant", true,
                new ConfigDescription(
                    "Whether a new camp replants saplings after clearing a stump. Unless FreeReplant is on, it needs the matching seed or cone in the lumberjack's bag. Each camp can toggle this.",
                    null, Admin()));

            FreeReplant = config.Bind("Work", "FreeReplant", true,
                new ConfigDescription(
                    "Replant without spending anything: a cleared stump gets its sapling whether or not the lumberjack carries the seed, and seeds are stored with the rest of the wood instead of kept in the bag. Off makes each sapling cost its seed or cone, as it would a player.",
                    null, Admin()));

            PickupOnlyTreeDrops = config.Bind("Work", "PickupOnlyTreeDrops", true,
                new ConfigDescription(
                    "Lumberjacks pick up only what trees, logs and stumps drop: wood, resin, feathers, seeds and cones. Off makes them gather any loose item inside the work radius, including things you dropped.",
                    null, Admin()));

            ChopDamage = config.Bind("Worker", "ChopDamage", 60f,
                new ConfigDescription(
                    "Chop damage per swing of the lumberjack's axe. A beech has 80 health, an oak 200, a fir 60. The axe does nothing but chop.",
                    new AcceptableValueRange<float>(10f, 1000f), Admin()));

            ToolTier = config.Bind("Worker", "ToolTier", 4,
                new ConfigDescription(
                    "Tool tier of the lumberjack's axe. 0 is a stone axe, 2 bronze, 3 iron and can fell oaks, 4 blackmetal and beyond.",
                    new AcceptableValueRange<int>(0, 6), Admin()));

            ThinkInterval = config.Bind("Worker", "ThinkInterval", 0.5f,
                new ConfigDescription("Seconds between a lumberjack's decisions. Lower is snappier and costs a little more CPU per lumberjack.",
                    new AcceptableValueRange<float>(0.1f, 5f), Admin()));

            // Kept as one string rather than separate entries; ParseCost splits it, and ApplyCost
            // resolves the names once the game's item database exists.
            BuildCost = config.Bind("Cost", "BuildCost", "Wood:20,Stone:10,Resin:5",
                new ConfigDescription("What the camp costs to build: item prefab and amount, comma separated.", null, Admin()));

            CraftingStation = config.Bind("Cost", "CraftingStation", "piece_workbench",
                new ConfigDescription("Crafting station that must be nearby to build a camp, by prefab name. Empty means none.", null, Admin()));

            BossGating = config.Bind("Progression", "BossGating", true,
                new ConfigDescription(
                    "Gate each kind of tree behind a boss. Until the boss that opens the tree's biome is dead, that tree cannot be ticked in a camp's panel and lumberjacks leave it standing. Out of the box a camp is always one biome ahead of the boss you last killed, because that is as far as you can walk to fetch a cone anyway. Off lets a camp cut everything from the day it is built.",
                    null, Admin()));

            // Adding a family to TreeFamilies.All adds a "<family>Boss" key under Progression,
            // with its default taken from TreeFamilies.DefaultBoss.
            foreach (string family in TreeFamilies.All)
            {
                s_familyBoss[family] = config.Bind("Progression", family + "Boss", TreeFamilies.DefaultBoss(family),
                    new ConfigDescription(
                        "Key of the boss that must be defeated before a camp will cut " + TreeFamilies.DisplayName(family)
                      + ". '--' means no boss is required. The vanilla keys, the same ones Portal Progression uses, are "
                      + string.Join(", ", VanillaBossKeys()) + "; a key another mod sets works too. Only read while BossGating is on.",
                        null, Admin()));
            }
            // Runs after the loop so every family entry already holds the value loaded from the
            // file. It runs only here, at bind time, so a key changed later in game or received
            // from a server is not checked.
            WarnAboutUnknownBossKeys();

            // Bound with a plain description string, so this entry carries no admin-only tag,
            // unlike the gameplay entries above.
            MapMarkers = config.Bind("Map", "MapMarkers", true,
                "Show every lumberjack on the minimap and the map as a blue arrow pointing the way he faces. Your own setting; a server does not change it.");

            DebugLogging = config.Bind("Debug", "DebugLogging", false,
                "Log every decision a lumberjack makes. Noisy; for bug reports.");
        }

        /// <summary>
        /// Gives the description text the real keys only, leaving out the "--" placeholder.
        /// </summary>
        private static string[] VanillaBossKeys()
        {
            var keys = new List<string>();
            foreach (var key in BossKeys)
            {
                if (key != "--") keys.Add(key);
            }
            return keys.ToArray();
        }

        // An unknown key does not crash anything: it just waits for a boss that
        // never dies. Say so. A mod may well set its own global key, so this is a
        // hint, not an error.
        private static void WarnAboutUnknownBossKeys()
        {
            // Case-insensitive and seeded with the whole BossKeys array, so "--" and a key that
            // differs only in capitals raise no warning.
            HashSet<string> known = new HashSet<string>(BossKeys, StringComparer.OrdinalIgnoreCase);
            foreach (KeyValuePair<string, ConfigEntry<string>> pair in s_familyBoss)
            {
                // A null or blank value is skipped here; BossFor treats it as "--".
                string key = pair.Value?.Value?.Trim();
                if (!string.IsNullOrEmpty(key) && !known.Contains(key))
                {
                    LumberCampPlugin.Log.LogWarning(pair.Key + "Boss is set to '" + key
                        + "', which is not one of the game's own boss keys. If no other mod sets that key, this kind of tree stays locked.");
                }
            }
        }

        /// <summary>
        /// A new instance per call, so every ConfigDescription owns its own tag object.
        /// </summary>
        private static ConfigurationManagerAttributes Admin()
        {
            return new ConfigurationManagerAttributes { IsAdminOnly = true };
        }

        // SynchronizationManager answers this on every client, not just in single player.
        public static bool LocalPlayerIsAdmin()
        {
            // Any exception while asking Jotunn counts as "not an admin", so an admin-only setting
            // refuses placement instead of throwing.
            try
            {
                return SynchronizationManager.Instance != null && SynchronizationManager.Instance.PlayerIsAdmin;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Short-circuits: with AdminOnlyPlacement off, admin status is never queried and everyone
        /// may place.
        /// </summary>
        public static bool CanPlaceCamp() => !AdminOnlyPlacement.Value || LocalPlayerIsAdmin();

        // The key the game sets when the boss for this tree's biome dies, or "--"
        // when nothing is required. An unrecognised tree family has no boss.
        public static string BossFor(string family)
        {
            if (family != null && s_familyBoss.TryGetValue(family, out ConfigEntry<string> entry))
            {
                // The value is trimmed, so " defeated_eikthyr " matches "defeated_eikthyr"; a
                // blank value drops through to "--".
                string key = entry?.Value?.Trim();
                if (!string.IsNullOrEmpty(key)) return key;
            }
            return "--";
        }

        /// <summary>
        /// True when gating is off or not yet bound (BossGating still null), and true for any
        /// family whose key is "--". Otherwise the world's global key is checked first and the
        /// local player's unique key second; with neither a ZoneSystem nor a local player
        /// available, a gated family reads as still locked.
        /// </summary>
        public static bool BossDefeated(string family)
        {
            if (BossGating == null || !BossGating.Value) return true;
            string key = BossFor(family);
            if (key == "--") return true;

            // The world's global keys hold the deaths; the local player's own
            // unique keys are checked as well.
            if (ZoneSystem.instance != null && ZoneSystem.instance.GetGlobalKey(key)) return true;

            Player player = Player.m_localPlayer;
            return player != null && player.HaveUniqueKey(key);
        }

        /// <summary>
        /// Only turns a boss key into a name to display. "--", keys set by other mods and any
        /// unknown text come back unchanged.
        /// </summary>
        public static string BossName(string key)
        {
            switch (key)
            {
                case "defeated_eikthyr": return "Eikthyr";
                case "defeated_gdking": return "The Elder";
                case "defeated_bonemass": return "Bonemass";
                case "defeated_dragon": return "Moder";
                case "defeated_goblinking": return "Yagluth";
                case "defeated_queen": return "The Queen";
                case "defeated_frozenking": return "the Deep North boss";
                case "defeated_fader": return "Fader";
                default: return key;
            }
        }

        // Item:amount, comma separated: "Wood:20,Stone:10,Resin:5" gives 3 requirements.
        public static RequirementConfig[] ParseCost(string cost)
        {
            // Blank parts are skipped silently, and malformed ones with a warning. For example,
            // "Wood:20, ,Stone:x,Resin:0" yields just Wood:20: the blank part is skipped, Stone
            // fails the int parse and Resin fails the amount <= 0 test. Item names are not checked
            // here; ApplyCost resolves them later.
            List<RequirementConfig> result = new List<RequirementConfig>();
            if (string.IsNullOrEmpty(cost)) return result.ToArray();

            foreach (string part in cost.Split(','))
            {
                string entry = part.Trim();
                if (entry.Length == 0) continue;

                // Exactly one colon is accepted, so "Wood:20:5" is rejected, and the amount must
                // be a positive integer.
                string[] pair = entry.Split(':');
                if (pair.Length != 2 || !int.TryParse(pair[1].Trim(), out int amount) || amount <= 0)
                {
                    LumberCampPlugin.Log.LogWarning($"BuildCost entry '{entry}' is not item:amount; ignored.");
                    continue;
                }

                // Amount per level 0 and recover true, so the fixed cost is refunded when the
                // piece is deconstructed.
                result.Add(new RequirementConfig(pair[0].Trim(), amount, 0, true));
            }
            return result.ToArray();
        }

        /// <summary>
        /// Needs ObjectDB.instance and ZNetScene.instance to exist, which ApplyBakedSettings checks
        /// before calling. It replaces m_resources outright on every call, so calling it again does
        /// not stack costs. If every named item fails to resolve, the piece ends up free to build.
        /// </summary>
        public static void ApplyCost(Piece piece, string cost, string station)
        {
            List<Piece.Requirement> requirements = new List<Piece.Requirement>();
            foreach (RequirementConfig req in ParseCost(cost))
            {
                ItemDrop item = ObjectDB.instance.GetItemPrefab(req.Item)?.GetComponent<ItemDrop>();
                if (item == null)
                {
                    LumberCampPlugin.Log.LogWarning($"BuildCost names '{req.Item}', which is not an item; ignored.");
                    continue;
                }
                requirements.Add(new Piece.Requirement { m_resItem = item, m_amount = req.Amount, m_recover = req.Recover });
            }
            piece.m_resources = requirements.ToArray();

            station = station?.Trim();
            // Cleared first, so emptying the setting removes a station set earlier, and an
            // unresolved name leaves no station rather than the previous one.
            piece.m_craftingStation = null;
            if (!string.IsNullOrEmpty(station))
            {
                piece.m_craftingStation = ZNetScene.instance.GetPrefab(station)?.GetComponent<CraftingStation>();
                if (piece.m_craftingStation == null)
                {
                    LumberCampPlugin.Log.LogWarning($"CraftingStation '{station}' is not a crafting station; the camp needs none.");
                }
            }
        }
    }
}
