/*
 * TryGetZone checks custom fire pits first, then lit campfires, and returns the first match's
 * position. Cozy uses that position to tell which fire a player is at. A null character is never
 * safe.
 */
using UnityEngine;

namespace NightCamp.Systems;

// A position is safe inside a custom fire pit's zone or within reach of a
// lit campfire.
internal static class SafeZones
{
    public static bool IsInSafeZone(Vector3 pos) => TryGetZone(pos, out _);

    public static bool TryGetZone(Vector3 pos, out Vector3 fire)
    {
        foreach (World.FirePit pit in World.FirePit.All)
        {
            if (pit != null && pit.InZone(pos)) { fire = pit.transform.position; return true; }
        }
        foreach (Campfire c in Campfire.ALL_CAMPFIRES)
        {
            if (c == null || !c.Lit) continue;
            // Example: a moraleBoostRadius of 10 with FireZoneRadius at 15 gives 15.
            float radius = Mathf.Max(c.moraleBoostRadius, Plugin.FireZoneRadius.Value);
            if (Vector3.Distance(pos, c.transform.position) <= radius)
            {
                fire = c.transform.position;
                return true;
            }
        }
        fire = default;
        return false;
    }

    public static bool IsInSafeZone(Character c) => c != null && IsInSafeZone(c.Center);
}
