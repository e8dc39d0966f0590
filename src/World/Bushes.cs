/*
 * Keeps a grid index of searchable bushes in the current scene and finds the one the camera looks
 * at within reach. Tick resets everything on a scene change and rebuilds the index a few seconds
 * into each map segment. FindLookedAt scans the 3×3 cells around the camera and moves the shared
 * bush target onto the best hit. HostSearch records a bush, broadcasts it and may spawn a branch,
 * while MarkSearched only records it. Both key bushes by position rounded to quarter meters.
 */
using System.Collections.Generic;
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.SceneManagement;
using NightCamp.Systems;
using NightCamp.Items;
using NightCamp.Net;

namespace NightCamp.World
{
    internal static class Bushes
    {
        /// <summary>
        /// Cells are 10 m on x and z. Reach is the gap allowed between the camera and a bush's
        /// radius. Meshes larger than MaxBushSize are not indexed.
        /// </summary>
        const float CellSize = 10f, Reach = 2f, MaxBushSize = 6f;

        struct Bush { public Renderer Renderer; public Vector3 Center; public float Radius; public Vector3Int Key; }
        static readonly Dictionary<Vector2Int, List<Bush>> grid = new Dictionary<Vector2Int, List<Bush>>();
        static readonly HashSet<Vector3Int> searched = new HashSet<Vector3Int>();
        /// <summary>
        /// -2 differs from the -1 used when no map handler exists, so the first index after a reset
        /// always runs.
        /// </summary>
        static int sceneHandle = -1, indexedSegment = -2;
        static float sceneTime;

        public static void Tick()
        {
            int handle = SceneManager.GetActiveScene().handle;
            if (handle != sceneHandle) { sceneHandle = handle; sceneTime = 0f; indexedSegment = -2; grid.Clear(); searched.Clear(); }
            if (!Game.InLevel) return;
            sceneTime += Time.deltaTime;
            // re-index a few seconds into each map segment
            int segment = MapHandler.Exists ? MapHandler.Instance.currentSegment : -1;
            // A rebuild runs on the first tick past 3 s and on each segment change after that.
            // Only a scene change clears the searched set; rebuilds keep it.
            if (sceneTime > 3f && segment != indexedSegment) { indexedSegment = segment; BuildIndex(); }
        }

        static void BuildIndex()
        {
            grid.Clear();
            // Keywords are trimmed and lowercased, and empty entries are dropped. If none remain,
            // only berry bushes get indexed.
            var keywords = Plugin.BushNameKeywords.Value.Split(',')
                .Select(k => k.Trim().ToLowerInvariant()).Where(k => k.Length > 0).ToArray();
            var names = new Dictionary<string, int>();
            int n = 0;
            foreach (var r in Object.FindObjectsByType<MeshRenderer>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                if (r == null || !IsBush(r, keywords)) continue;
                Bounds b = r.bounds;
                float size = Mathf.Max(b.size.x, b.size.y, b.size.z);
                if (size < 0.3f || size > MaxBushSize) continue; // skip splitter cubes, whole hills and trees
                // The radius is 70% of the half-diagonal, with a floor of 0.4. For example, bounds
                // of 2×1×2 give extents magnitude 1.5 and a radius of 1.05.
                Add(r, b.center, Mathf.Max(0.4f, b.extents.magnitude * 0.7f));
                n++;
                names[r.name] = names.TryGetValue(r.name, out int c) ? c + 1 : 1;
            }
            foreach (var berry in Object.FindObjectsByType<BerryBush>(FindObjectsInactive.Include, FindObjectsSortMode.None))
            {
                // Berry bushes skip the name and size checks and use their first child mesh,
                // inactive ones included.
                var r = berry.GetComponentInChildren<MeshRenderer>(true);
                if (r == null) continue;
                Add(r, r.bounds.center, Mathf.Max(0.5f, r.bounds.extents.magnitude * 0.7f));
                n++;
            }
            Plugin.Log.LogInfo($"Indexed {n} searchable bushes.");
            if (Plugin.DeveloperMode.Value) Plugin.Log.LogInfo("Bush meshes: " + string.Join(", ", names.OrderByDescending(kv => kv.Value).Take(25).Select(kv => $"{kv.Key} x{kv.Value}")));
        }

        static bool IsBush(Renderer r, string[] keywords)
        {
            string name = r.name.ToLowerInvariant();
            string parent = r.transform.parent != null ? r.transform.parent.name.ToLowerInvariant() : "";
            foreach (var k in keywords) if (name.Contains(k) || parent.Contains(k)) return true;
            return false;
        }

        static void Add(Renderer r, Vector3 center, float radius)
        {
            var bush = new Bush { Renderer = r, Center = center, Radius = radius, Key = KeyOf(center) };
            var cell = CellOf(center);
            if (!grid.TryGetValue(cell, out var list)) grid[cell] = list = new List<Bush>();
            list.Add(bush);
        }

        static Vector2Int CellOf(Vector3 p) => new Vector2Int(Mathf.FloorToInt(p.x / CellSize), Mathf.FloorToInt(p.z / CellSize));
        /// <summary>
        /// Quarter-meter rounding: (10.1, 2, 3.37) becomes (40, 8, 13).
        /// </summary>
        static Vector3Int KeyOf(Vector3 p) => Vector3Int.RoundToInt(p * 4f);

        public static BushTarget FindLookedAt()
        {
            if (grid.Count == 0 || MainCamera.instance == null) return null;
            var cam = MainCamera.instance.transform;
            Vector3 origin = cam.position;
            var cell = CellOf(origin);
            Bush best = default; float bestDist = float.MaxValue;
            // A bush passes if its surface is within 2 m. With the 6 m size cap a keyword bush's
            // radius stays under about 3.7 m, so the 3×3 block of 10 m cells covers every
            // reachable one.
            for (int dx = -1; dx <= 1; dx++) for (int dz = -1; dz <= 1; dz++)
            {
                if (!grid.TryGetValue(new Vector2Int(cell.x + dx, cell.y + dz), out var list)) continue;
                foreach (var b in list)
                {
                    if (b.Renderer == null || !b.Renderer.gameObject.activeInHierarchy) continue;
                    Vector3 to = b.Center - origin;
                    float dist = to.magnitude;
                    if (dist - b.Radius > Reach || dist >= bestDist) continue;
                    // The allowed angle is the bush's angular radius plus 5°; for example, a
                    // radius of 1 at 2 m gives about 26.6 + 5 = 31.6°.
                    float tol = Mathf.Atan2(b.Radius, Mathf.Max(dist, 0.1f)) * Mathf.Rad2Deg + 5f;
                    if (Vector3.Angle(cam.forward, to) > tol) continue;
                    best = b; bestDist = dist;
                }
            }
            if (bestDist == float.MaxValue) return null;
            var target = BushTarget.Instance;
            target.Set(best.Center, best.Radius, best.Key);
            return target;
        }

        public static bool IsSearched(Vector3Int key) => searched.Contains(key);

        public static void HostSearch(Vector3 center, float radius)
        {
            var key = KeyOf(center);
            // Add fails for a key that is already searched, so a repeat request neither
            // rebroadcasts nor rolls again.
            if (!searched.Add(key)) return;
            ModNet.BroadcastBushSearched(center);
            // With the default chance of 0.8, about one search in five finds nothing, yet the bush
            // still counts as searched.
            if (Random.value > Plugin.BushBranchChance.Value) return; // nothing to find here
            Vector2 o = Random.insideUnitCircle * (radius * 0.3f);
            // The branch appears within 30% of the radius horizontally and half the radius above
            // the center. Kinematic mode is then switched off on all clients so the branch falls.
            var pos = center + new Vector3(o.x, radius * 0.5f, o.y);
            var go = PhotonNetwork.InstantiateItemRoom(ItemRegistry.BranchesName, pos, Random.rotation, true);
            go.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.All, false, go.transform.position, go.transform.rotation);
        }

        public static void MarkSearched(Vector3 center) => searched.Add(KeyOf(center));
    }
}
