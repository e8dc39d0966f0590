/*
 * Harmony patches that make the Scoutmaster hunt during the night and keep it away from characters
 * in safe zones. At night the original LookForTarget and VerifyTarget are skipped: targets are
 * picked on a timer and forced by RPC, and that force is re-sent while the target stays exposed.
 * The safe-zone checks in SetCurrentTarget, in the VerifyTarget postfix and in grabbing run by day
 * too, blocking or dropping any target inside a zone. nextPick and lastForce are static, so every
 * Scoutmaster instance shares them.
 */
using System.Linq;
using HarmonyLib;
using NightCamp.Systems;
using Photon.Pun;
using UnityEngine;
using Zorro.Core;

namespace NightCamp.Patches
{
    internal static class ScoutmasterPatches
    {
        /// <summary>
        /// Duration sent with each forced target; refreshing after more than 2 seconds renews it
        /// before the 4 seconds run out.
        /// </summary>
        const float ForceSeconds = 4f;
        const float RefreshEvery = 2f;

        static float nextPick;
        static float lastForce;

        /// <summary>
        /// A valid night target is not null, not a bot, not dead, not fully passed out, and outside
        /// every safe zone.
        /// </summary>
        static bool Exposed(Character c)
        {
            return c != null && !c.isBot && !c.data.dead && !c.data.fullyPassedOut
                && !SafeZones.IsInSafeZone(c.Center);
        }

        /// <summary>
        /// Sent to all clients so every copy of the Scoutmaster gets the same target; the time is
        /// recorded for the refresh check.
        /// </summary>
        static void Force(Scoutmaster sm, Character target)
        {
            lastForce = Time.time;
            sm.view.RPC("RPCA_SetCurrentTarget", RpcTarget.All,
                target.photonView.ViewID, ForceSeconds);
        }

        /// <summary>
        /// Clears the target and its forced time; with leave set, the Scoutmaster is also
        /// teleported away.
        /// </summary>
        static void Release(Scoutmaster sm, bool leave)
        {
            sm.targetForcedUntil = 0f;
            sm.SetCurrentTarget(null, 0f);
            if (leave)
            {
                sm.TeleportFarAway();
            }
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.SetCurrentTarget))]
        private static class SetCurrentTargetPatch
        {
            // Characters inside a safe zone can't become the target.
            static bool Prefix(Character setCurrentTarget)
            {
                // A null target always passes, so clearing the target is never blocked.
                return setCurrentTarget == null || !SafeZones.IsInSafeZone(setCurrentTarget.Center);
            }
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.LookForTarget))]
        private static class LookForTargetPatch
        {
            static bool Prefix(Scoutmaster __instance)
            {
                if (!Game.IsNight)
                {
                    return true;
                }
                // Returning false skips the original search as well, so no target is chosen
                // between picks. With a 30-second interval, a pick at 100 s blocks the next one
                // until 130 s.
                if (__instance.preventSpawning || Time.time < nextPick)
                {
                    return false;
                }

                nextPick = Time.time + Plugin.NightHuntInterval.Value;
                // One exposed character is picked uniformly at random. With nobody exposed nothing
                // is forced, but the timer has already restarted.
                var targets = Character.AllCharacters.Where(Exposed).ToList();
                if (targets.Count > 0)
                {
                    Force(__instance, targets[UnityEngine.Random.Range(0, targets.Count)]);
                }
                return false;
            }
        }

        [HarmonyPatch(typeof(Scoutmaster), nameof(Scoutmaster.VerifyTarget))]
        private static class VerifyTargetPatch
        {
            static bool Prefix(Scoutmaster __instance)
            {
                if (!Game.IsNight)
                {
                    return true;
                }

                Character target = __instance.currentTarget;
                // Any loss of the target releases it, but the Scoutmaster teleports away only when
                // the target is in a safe zone, not when it died or passed out.
                if (__instance.preventSpawning || !Exposed(target))
                {
                    Release(__instance, target != null && SafeZones.IsInSafeZone(target.Center));
                    return false;
                }

                // Re-send the forced target periodically so it doesn't lapse.
                if (Time.time - lastForce > RefreshEvery)
                {
                    Force(__instance, target);
                }
                return false;
            }

            /// <summary>
            /// Harmony runs this postfix even when the prefix skipped the original, and by day too,
            /// so a target inside a safe zone is always dropped and the Scoutmaster leaves.
            /// </summary>
            static void Postfix(Scoutmaster __instance)
            {
                Character target = __instance.currentTarget;
                if (target != null && SafeZones.IsInSafeZone(target.Center))
                {
                    Release(__instance, true);
                }
            }
        }

        [HarmonyPatch(typeof(CharacterGrabbing), nameof(CharacterGrabbing.GrabAction))]
        private static class GrabPatch
        {
            // The scoutmaster can't grab anyone standing in a safe zone.
            static bool Prefix(CharacterGrabbing __instance, Collision collision)
            {
                Character grabber = __instance.character;
                if (grabber == null || !grabber.data.isScoutmaster)
                {
                    return true;
                }
                // Grabs that hit something other than a character, or a character outside every
                // safe zone, go ahead; only the target's position is checked.
                return !(CharacterRagdoll.TryGetCharacterFromCollider(collision.collider, out Character target)
                    && target != null
                    && SafeZones.IsInSafeZone(target.Center));
            }
        }
    }
}
