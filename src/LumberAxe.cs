/*
 * Builds and registers the lumberjack's axe item prefab and recognises it at run time.
 * FindMeleeTemplate searches a creature's item lists for a melee weapon with a swing attack. Build
 * clones that weapon, or an iron axe model when none is found, and copies the template's attack,
 * animation and AI fields. It then sets fixed item properties and registers the result with
 * Jotunn's item manager. Build stores the static Prefab before calling ApplyStats, because
 * ApplyStats reads it and returns without effect while it is null; ApplyStats can be called again
 * later to reapply the config values.
 */
using BepInEx.Configuration;
using Jotunn.Configs;
using Jotunn.Entities;
using Jotunn.Managers;
using System.Collections.Generic;
using UnityEngine;

namespace LumberCampMod
{
    /// <summary>
    /// The lumberjack's axe, with chop damage and tool tier taken from the config file.
    ///
    /// It is cloned from a melee weapon the source creature owns, so that the creature's
    /// animator can play its swing. Without such a weapon an iron axe model is used instead.
    /// </summary>
    internal static class LumberAxe
    {
        public const string NameToken = "$lc_axe";
        public const string PrefabName = "lumbercamp_axe";

        private const string VisualSource = "AxeIron";

        public static GameObject Prefab { get; private set; }

        public static bool IsAxe(ItemDrop.ItemData item)
        {
            // Items are matched by the shared name token, not by prefab, so every instance of the
            // axe matches; a null item or missing shared data gives false.
            return item?.m_shared != null && item.m_shared.m_name == NameToken;
        }

        public static ItemDrop FindMeleeTemplate(Humanoid humanoid)
        {
            // Default items come first, then random weapons, then every random set's items, and
            // the first match wins; if a default shield and a default club both exist, the club is
            // returned.
            List<GameObject> candidates = new List<GameObject>();
            if (humanoid.m_defaultItems != null)
                candidates.AddRange(humanoid.m_defaultItems);
            if (humanoid.m_randomWeapon != null)
                candidates.AddRange(humanoid.m_randomWeapon);
            if (humanoid.m_randomSets != null)
                foreach (Humanoid.ItemSet itemSet in humanoid.m_randomSets)
                    if (itemSet?.m_items != null)
                        candidates.AddRange(itemSet.m_items);

            foreach (GameObject candidate in candidates)
            {
                ItemDrop drop = candidate != null ? candidate.GetComponent<ItemDrop>() : null;
                ItemDrop.ItemData.SharedData shared = drop?.m_itemData?.m_shared;
                if (shared == null)
                    continue;

                bool melee = shared.m_itemType == ItemDrop.ItemData.ItemType.OneHandedWeapon
                             || shared.m_itemType == ItemDrop.ItemData.ItemType.TwoHandedWeapon;
                // Only horizontal or vertical attacks with a named animation count, so thrown,
                // projectile or area attacks are passed over even on a one-handed weapon.
                bool swings = shared.m_attack != null
                              && (shared.m_attack.m_attackType == Attack.AttackType.Horizontal
                                  || shared.m_attack.m_attackType == Attack.AttackType.Vertical)
                              && !string.IsNullOrEmpty(shared.m_attack.m_attackAnimation);
                if (melee && swings)
                    return drop;
            }

            return null;
        }

        public static GameObject Build(ItemDrop template)
        {
            GameObject prefab = null;
            // The clone takes its model, components and animations from the creature's own weapon,
            // so the creature's animator has matching swing states.
            if (template != null)
                prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, template.gameObject);
            else
            {
                GameObject axe = PrefabManager.Instance.GetPrefab(VisualSource);
                if (axe != null)
                {
                    LumberCampPlugin.Log.LogWarning(
                        "No melee weapon on the source creature; using an iron axe model.");
                    prefab = PrefabManager.Instance.CreateClonedPrefab(PrefabName, axe);
                }
            }

            // Reached when there is no template and the iron axe prefab cannot be found; the
            // caller gets null and nothing is registered.
            if (prefab == null)
            {
                LumberCampPlugin.Log.LogError(
                    "Could not build the lumberjack's axe: no source prefab.");
                return null;
            }

            ItemDrop drop = prefab.GetComponent<ItemDrop>();
            ItemDrop.ItemData.SharedData shared = drop.m_itemData.m_shared;
            shared.m_name = NameToken;
            shared.m_description = "$lc_axe_desc";

            if (template != null)
            {
                // The created Animator maps animations off the creature's own weapon.
                ItemDrop.ItemData.SharedData src = template.m_itemData.m_shared;
                // Cloning gives the axe its own Attack object, so later edits to the axe's attack
                // do not reach the template weapon's shared data.
                shared.m_attack = src.m_attack.Clone();
                // When the template has no secondary attack, the cloned prefab's own secondary
                // attack is kept.
                shared.m_secondaryAttack =
                    src.m_secondaryAttack != null ? src.m_secondaryAttack.Clone() : shared.m_secondaryAttack;
                shared.m_animationState = src.m_animationState;
                shared.m_itemType = src.m_itemType;
                shared.m_attachOverride = src.m_attachOverride;
                shared.m_equipDuration = src.m_equipDuration;
                shared.m_aiAttackRange = src.m_aiAttackRange;
                shared.m_aiAttackRangeMin = src.m_aiAttackRangeMin;
                shared.m_aiAttackInterval = src.m_aiAttackInterval;
                shared.m_aiAttackMaxAngle = src.m_aiAttackMaxAngle;
                shared.m_aiWhenWalking = src.m_aiWhenWalking;
                shared.m_aiWhenFlying = src.m_aiWhenFlying;
                shared.m_aiWhenSwiming = src.m_aiWhenSwiming;

                Attack axeAttack = shared.m_attack;
                LumberCampPlugin.Log.LogInfo(
                    $"Lumberjack axe swings like '{template.gameObject.name}' "
                    + $"(animation '{axeAttack.m_attackAnimation}', range {axeAttack.m_attackRange:0.00}m, "
                    + $"ray width {axeAttack.m_attackRayWidth:0.00}m, height {axeAttack.m_attackHeight:0.00}m, "
                    + $"origin '{(string.IsNullOrEmpty(axeAttack.m_attackOriginJoint) ? "body" : axeAttack.m_attackOriginJoint)}').");
            }
            else
            {
                LumberCampPlugin.Log.LogWarning(
                    "No melee weapon on the source creature; the axe keeps a player axe's attack, "
                    + "which the creature's animator may not play.");
            }

            // Enemy targeting with priority set lets the creature's AI pick this item as its
            // weapon for attacks.
            shared.m_aiTargetType = ItemDrop.ItemData.AiTarget.Enemy;
            shared.m_aiPrioritized = true;
            // These are floor values only for unset or zero fields: a template with an AI attack
            // range of 0 ends up at 2.5, while one with 1.8 keeps 1.8.
            if (shared.m_aiAttackRange <= 0f)
                shared.m_aiAttackRange = 2.5f;
            if (shared.m_aiAttackMaxAngle <= 0f)
                shared.m_aiAttackMaxAngle = 20f;

            // Must be set before ApplyStats, which reads the prefab through this property.
            Prefab = prefab;
            ApplyStats();

            // An empty per-level damage set means item quality adds nothing on top of the
            // configured chop damage.
            shared.m_damagesPerLevel = new HitData.DamageTypes();
            shared.m_skillType = Skills.SkillType.WoodCutting;
            shared.m_backstabBonus = 1f;
            shared.m_useDurability = false;
            shared.m_maxDurability = 100f;
            shared.m_maxStackSize = 1;
            shared.m_weight = 0f;
            shared.m_teleportable = true;
            shared.m_questItem = false;
            shared.m_dlc = string.Empty;
            drop.m_autoPickup = false;

            // The item is registered only after every field is set, so the registered prefab
            // already carries the final values.
            ItemManager.Instance.AddItem(new CustomItem(prefab, fixReference: false));
            return prefab;
        }

        public static void ApplyStats()
        {
            ItemDrop.ItemData.SharedData shared = Prefab != null ? Prefab.GetComponent<ItemDrop>().m_itemData.m_shared : null;
            if (shared == null)
                return;

            // The whole damage set is replaced, so any slash, blunt or other damage from the
            // template is dropped; a configured chop value of 40 gives chop 40 and every other
            // type 0.
            shared.m_damages = new HitData.DamageTypes { m_chop = LumberCampConfig.ChopDamage.Value };
            shared.m_toolTier = LumberCampConfig.ToolTier.Value;
        }
    }
}
