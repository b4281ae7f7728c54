using HarmonyLib;
using UnityEngine;
using static LumberCampMod.LumberCampConfig;

namespace LumberCampMod
{
    /// <summary>
    /// Keeps the workers apart from ordinary play.
    ///
    /// - Damage: a worker cannot be hurt. Her hits on characters and player
    ///   pieces are blocked, and so are her hits on plants and pickables.
    /// - No aggression: <see cref="BaseAI.IsEnemy"/> with two arguments never
    ///   counts a worker as anyone's enemy, or anyone as hers.
    /// - Building: only admins may place or remove a lumber camp.
    /// </summary>
    internal static class LumberPatches
    {
        /// <summary>True when the attack behind this hit came from a worker.</summary>
        private static bool AttackerIsWorker(HitData hit)
        {
            Character attacker = hit?.GetAttacker();
            return attacker != null && LumberWorker.Is(attacker);
        }

        [HarmonyPatch(typeof(Character), nameof(Character.Damage))]
        private static class Character_Damage
        {
            private static bool Prefix(Character __instance, HitData hit)
            {
                // No one can hurt a worker; and a worker deals no damage.
                if (LumberWorker.Is(__instance))
                {
                    // Returning false skips the original Damage entirely, so no part of the hit
                    // lands on her.
                    return false;
                }
                // A worker's hit on any other character is dropped before the game applies it.
                return !AttackerIsWorker(hit);
            }
        }

        /// <summary>
        /// The non-owner path: damage to a character owned elsewhere arrives
        /// through this RPC rather than <see cref="Character.Damage"/>, so a
        /// worker is shielded here as well.
        /// </summary>
        [HarmonyPatch(typeof(Character), "RPC_Damage")]
        private static class Character_RPC_Damage
        {
            /// <summary>
            /// Only the target is checked here; this patch does not look at the attacker.
            /// </summary>
            private static bool Prefix(Character __instance)
            {
                return !LumberWorker.Is(__instance);
            }
        }

        /// <summary>Keeps creatures neutral to a worker, and her to them.</summary>
        [HarmonyPatch(typeof(BaseAI), nameof(BaseAI.IsEnemy), new[] { typeof(Character), typeof(Character) })]
        private static class BaseAI_IsEnemy
        {
            private static bool Prefix(Character a, Character b, ref bool __result)
            {
                if (LumberWorker.Is(a) || LumberWorker.Is(b))
                {
                    // Both sides are covered, so neither a creature targeting her nor her own AI
                    // ever picks a fight.
                    __result = false;
                    return false;
                }
                return true;
            }
        }

        [HarmonyPatch(typeof(WearNTear), nameof(WearNTear.Damage))]
        private static class WearNTear_Damage
        {
            private static bool Prefix(HitData hit)
            {
                // Player-built pieces take no damage from a worker's swing, so her axe cannot
                // wreck a base.
                return !AttackerIsWorker(hit);
            }
        }

        [HarmonyPatch(typeof(Destructible), nameof(Destructible.Damage))]
        private static class Destructible_Damage
        {
            private static bool Prefix(Destructible __instance, HitData hit)
            {
                // Any hit not from a worker goes through untouched.
                if (!AttackerIsWorker(hit))
                {
                    return true;
                }
                // A worker may break destructibles, but not plants or pickables.
                return __instance.GetComponent<Plant>() == null
                    && __instance.GetComponent<Pickable>() == null;
            }
        }

        [HarmonyPatch(typeof(Player), "TryPlacePiece")]
        private static class Player_TryPlacePiece
        {
            /// <summary>Building a camp is an admin act.</summary>
            private static bool Prefix(Player __instance, Piece piece, ref bool __result)
            {
                // Only camp pieces are gated; every other piece follows the normal placement
                // rules.
                if (piece == null || piece.GetComponent<LumberCamp>() == null)
                {
                    return true;
                }
                if (CanPlaceCamp())
                {
                    return true;
                }
                __instance.Message(MessageHud.MessageType.Center, "Only admins can build a lumber camp");
                // With the original skipped, the result must be set here or the caller would read
                // the default.
                __result = false;
                return false;
            }
        }

        [HarmonyPatch(typeof(Player), "CheckCanRemovePiece")]
        private static class Player_CheckCanRemovePiece
        {
            private static void Postfix(Player __instance, Piece piece, ref bool __result)
            {
                // Only narrows a removal the game already allowed; it never permits one the game
                // refused.
                if (!__result || piece == null || piece.GetComponent<LumberCamp>() == null)
                {
                    return;
                }
                if (CanPlaceCamp())
                {
                    return;
                }
                __instance.Message(MessageHud.MessageType.Center, "Only admins can remove a lumber camp");
                __result = false;
            }
        }

        [HarmonyPatch(typeof(Character), nameof(Character.GetHoverText))]
        private static class Character_GetHoverText
        {
            /// <summary>A worker shows her own hover text in place of the character's.</summary>
            private static void Postfix(Character __instance, ref string __result)
            {
                LumberWorker worker = __instance.GetComponent<LumberWorker>();
                if (worker != null)
                {
                    __result = worker.HoverText();
                }
            }
        }

        /// <summary>
        /// An item with no icon for its variant returns no sprite instead of
        /// indexing past the icon list, so the inventory grid still draws.
        /// </summary>
        [HarmonyPatch(typeof(ItemDrop.ItemData), nameof(ItemDrop.ItemData.GetIcon))]
        private static class ItemData_GetIcon
        {
            private static bool Prefix(ItemDrop.ItemData __instance, ref Sprite __result)
            {
                Sprite[] icons = __instance?.m_shared?.m_icons;
                // A negative variant or one at or past the icon count would index outside the
                // array.
                if (icons == null || icons.Length == 0 || __instance.m_variant < 0
                    || __instance.m_variant >= icons.Length)
                {
                    __result = null;
                    return false;
                }
                return true;
            }
        }
    }
}
