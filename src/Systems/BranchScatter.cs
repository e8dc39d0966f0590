/*
 * Each Tick first resets per-scene state when the active scene's handle changes. Then, only on the
 * master client in a level, it advances two clocks: a scene clock for a single check for the
 * starting tent, and an interval timer for branch spawning. On each interval it counts grounded
 * branches near any living human player and spawns up to three more beside randomly chosen
 * players, stopping at the configured cap. Branches are placed by raycasting down onto terrain in
 * a ring around the player, and the tent is dropped in front of the local character.
 */
using System.Linq;
using HarmonyLib;
using NightCamp.Items;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace NightCamp.Systems;

// Scatters branch items on the ground near players. Master client only.
// The starting tent also lands right in view, once, ~8s after the scene loads.
internal static class BranchScatter
{
    /// <summary>
    /// Handle of the scene last seen by TrackScene; when the handle changes, sceneTime and
    /// tentChecked are reset.
    /// </summary>
    private static int sceneHandle = -1;
    /// <summary>
    /// A branch counts as near if it lies within this distance of any single player.
    /// </summary>
    private const float NearDistance = 150f;
    /// <summary>
    /// Attempts per interval; a failed placement still uses up one of them.
    /// </summary>
    private const int SpawnsPerTick = 3;

    private static float timer;
    private static float sceneTime;
    private static bool tentChecked;

    public static void Tick()
    {
        // This runs before the master check, so every client resets its scene state on a scene
        // change.
        TrackScene();
        if (!PhotonNetwork.IsMasterClient || !Game.InLevel) return;

        sceneTime += Time.deltaTime;
        // The flag is set before the config and existence checks, so the check runs once per scene
        // whatever its outcome.
        if (!tentChecked && sceneTime > 8f)
        {
            tentChecked = true;
            if (Plugin.TentAtRunStart.Value && !AnyTentExists())
                SpawnItemNear(Character.localCharacter, ItemRegistry.TentName, 2f);
        }

        timer += Time.deltaTime;
        if (timer < Plugin.BranchSpawnInterval.Value) return;
        // The timer is reset to zero rather than reduced by the interval, so leftover time is
        // dropped: with an interval of 10, a timer of 10.02 becomes 0.
        timer = 0f;

        var players = Character.AllCharacters.Where(c => c != null && !c.isBot && !c.data.dead).ToList();
        // The timer is already reset here, so with no players the next attempt waits a full
        // interval.
        if (players.Count == 0) return;

        // Only branches lying on the ground count; held or carried ones do not.
        int near = Item.ALL_ITEMS.Count(i => i != null && ItemRegistry.IsBranches(i)
            && i.itemState == ItemState.Ground
            && players.Any(p => Vector3.Distance(p.Center, i.transform.position) < NearDistance));
        // Example: with a cap of 12 and 10 near, at most 2 spawn; with 12 near, none spawn.
        for (int i = 0; i < SpawnsPerTick && near < Plugin.MaxBranchesNearPlayers.Value; i++)
        {
            Character p = players[Random.Range(0, players.Count)];
            if (TrySpawnBranch(p)) near++;
        }
    }

    private static void TrackScene()
    {
        int handle = SceneManager.GetActiveScene().handle;
        if (handle == sceneHandle) return;
        sceneHandle = handle;
        sceneTime = 0f;
        tentChecked = false;
    }

    private static bool TrySpawnBranch(Character around)
    {
        LayerMask ground = HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap);
        for (int attempt = 0; attempt < 8; attempt++)
        {
            // The normalized circle point gives only a direction, so each spot lies 15 to 50 units
            // from the player horizontally.
            Vector2 ring = Random.insideUnitCircle.normalized * Random.Range(15f, 50f);
            // The ray starts 40 units above the player and reaches 90 units, so it covers ground
            // down to 50 units below.
            Vector3 from = around.Center + new Vector3(ring.x, 40f, ring.y);
            if (!Physics.Raycast(from, Vector3.down, out var hit, 90f, ground)) continue;
            // Slopes steeper than 40 degrees and ground more than 25 units above or below the
            // player are rejected.
            if (Vector3.Angle(hit.normal, Vector3.up) > 40f) continue;
            if (Mathf.Abs(hit.point.y - around.Center.y) > 25f) continue;

            GameObject obj = PhotonNetwork.InstantiateItemRoom(ItemRegistry.BranchesName,
                hit.point + hit.normal * 0.15f, HelperFunctions.GetRandomRotationWithUp(hit.normal), true);
            Item item = obj.GetComponent<Item>();
            // The branch is made kinematic at its spawn pose so it stays where it was placed.
            item.SetKinematicNetworked(true, item.transform.position, item.transform.rotation);
            return true;
        }
        // After 8 failed spots nothing spawns, and the caller leaves its count unchanged.
        return false;
    }

    // A tent already pitched, lying around as an item, or worn on someone's back.
    private static bool AnyTentExists()
    {
        if (World.PlacedTent.All.Count > 0) return true;
        if (Item.ALL_ITEMS.Any(i => i != null && ItemRegistry.IsTent(i))) return true;
        return Character.AllCharacters.Any(c => c != null && c.player != null
            && c.player.backpackSlot.backpackType == ItemRegistry.TentType);
    }

    public static void SpawnItemNear(Character c, string itemName, float distance)
    {
        if (c == null) return;
        // The look direction is flattened to the horizontal. When looking straight up or down it
        // flattens to zero, and the item then appears right at the character.
        Vector3 dir = Vector3.ProjectOnPlane(c.data.lookDirection, Vector3.up).normalized;
        Vector3 pos = c.Center + dir * distance + Vector3.up * 0.5f;
        GameObject obj = PhotonNetwork.InstantiateItemRoom(itemName, pos, Quaternion.identity, false);
        // Made non-kinematic for all clients so the item drops under physics from half a unit up.
        obj.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.All,
            false, obj.transform.position, obj.transform.rotation);
    }
}
