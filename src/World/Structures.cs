using NightCamp.Items;
using NightCamp.Models;
using Photon.Pun;
using UnityEngine;

namespace NightCamp.World;

/// <summary>
/// Builds the Photon prefabs for the two things a night camp needs and that the
/// base game doesn't have: a fire that grows from branches, and a tent you pitch.
///
/// Both are network objects registered once under a fixed name, so every client
/// instantiates them by that name.
///
/// Imported models are used when they are available; otherwise simple
/// hand-built stand-ins are used.
/// </summary>
internal static class Structures
{
    private const float TentWidth = 2.0f;
    private const float TentLength = 2.4f;
    private const float TentHeight = 1.5f;
    private const float TentLongestSide = 3.0f;
    private const float LogLength = 1.0f;

    public static void Build(Transform holder, Backpack tent, Item branches)
    {
        BuildPlacedTent(holder, tent);
        BuildFirePit(holder, branches);
    }

    /// <summary>
    /// The pitched tent: a thing you can walk up to, and inside which you sleep.
    /// </summary>
    private static void BuildPlacedTent(Transform holder, Backpack tent)
    {
        var go = NewNetworked(holder, ItemRegistry.PlacedTentName);

        if (ModelLibrary.TentPitched != null)
        {
            var model = ModelLibrary.TentPitched;
            // The model is scaled so its longest side is 3 units.
            ModelLibrary.FitStanding(model.CreateInstance(go.transform, "Tent"), model, TentLongestSide);

            // The collider is measured from the fitted model, so it matches whatever size the
            // import produced.
            var local = Visuals.LocalBounds(go.transform);
            var col = go.AddComponent<BoxCollider>();
            col.isTrigger = true;
            col.center = local.center;
            col.size = local.size;
            go.AddComponent<PlacedTent>();

            ItemRegistry.RegisterNetworkPrefab(go.name, go);
            return;
        }

        // The hand-built tent borrows the base backpack's material so it matches the game's art.
        var cloth = tent.GetComponentInChildren<Renderer>(true).sharedMaterial;
        Visuals.MeshObject(go.transform, "Tent", Visuals.TentMesh(TentWidth, TentLength, TentHeight), cloth).transform.localPosition = Vector3.zero;

        var opening = Visuals.Tinted(cloth, new Color(0.25f, 0.1f, 0.04f)); // a dark fire-lit mouth so you can tell which way is in
        Visuals.MeshObject(go.transform, "Door", Visuals.TriangleMesh(
            new Vector3(-0.36f, 0f, 0f), new Vector3(0.36f, 0f, 0f), new Vector3(0f, TentHeight * 0.65f, 0f)),
            opening).transform.localPosition = new Vector3(0, 0.01f, TentLength / 2f + 0.01f);

        // a trigger box around the whole tent
        var trigger = go.AddComponent<BoxCollider>();
        trigger.isTrigger = true;
        trigger.center = new Vector3(0, TentHeight / 2f, 0);
        trigger.size = new Vector3(TentWidth, TentHeight, TentLength);
        go.AddComponent<PlacedTent>();

        ItemRegistry.RegisterNetworkPrefab(go.name, go);
    }

    /// <summary>
    /// The fire. Target is a few branches laid like a bonfire; each one you add
    /// makes the pile bigger, and when it is complete it can be lit.
    /// </summary>
    private static void BuildFirePit(Transform holder, Item branches)
    {
        var go = NewNetworked(holder, ItemRegistry.FirePitName);

        // logs are laid down on their side and stacked
        var count = Mathf.Max(1, Plugin.BranchesToBuild.Value);
        for (var i = 0; i < count; i++)
        {
            var angle = i * 180f / count; // half a turn apiece gives the criss-cross of a real bonfire, not a radial spikeball
            if (ModelLibrary.Branch != null)
            {
                var slot = new GameObject($"Branch_{i}").transform;
                slot.SetParent(go.transform, false);
                // Each log sits 0.08 units above the last, so the logs stack instead of
                // overlapping.
                slot.localPosition = new Vector3(0, 0.05f + i * 0.08f, 0);
                // The log is laid on its side first, then yawed. The order matters, since
                // rotations compose right to left.
                slot.localRotation = Quaternion.Euler(0f, angle, 0f) * Quaternion.Euler(90f, 0f, 0f);

                var model = ModelLibrary.Branch.CreateInstance(slot, "Log");
                var bounds = ModelLibrary.Branch.Bounds;
                // Scaled so the longest side is 1 unit. The 0.0001 floor avoids dividing by zero
                // on a flat or empty mesh.
                var scale = LogLength / Mathf.Max(bounds.size.x, bounds.size.y, bounds.size.z, 0.0001f);
                model.transform.localScale = Vector3.one * scale;
                // Recenters the model on the slot, at the scaled bounds centre.
                model.transform.localPosition = -bounds.center * scale;
            }
            else
            {
                var mesh = Visuals.CopyMeshes(branches.gameObject, go.transform, $"Branch_{i}");
                // Doubling the angle spreads the fallback copies a full turn, so with 4 they sit
                // at 0, 90, 180 and 270 degrees, 0.3 units out.
                mesh.transform.localRotation = Quaternion.Euler(0f, angle * 2f, 0f);
                mesh.transform.localPosition = Quaternion.Euler(0f, angle * 2f, 0f) * new Vector3(0, 0.05f, 0.3f);
            }
        }

        var col = go.AddComponent<SphereCollider>();
        col.isTrigger = true;
        col.radius = 0.7f;
        col.center = new Vector3(0, 0.35f, 0);
        go.AddComponent<FirePit>();

        ItemRegistry.RegisterNetworkPrefab(go.name, go);
    }

    private static GameObject NewNetworked(Transform holder, string name)
    {
        var go = new GameObject(name);
        go.transform.SetParent(holder, false);
        go.layer = 0;
        var view = go.AddComponent<PhotonView>();
        // Nothing is streamed; all state moves through buffered RPCs.
        view.Synchronization = ViewSynchronization.Off;
        view.ObservedComponents = new System.Collections.Generic.List<Component>();
        // ownership stays with the master client - state changes go through RPC requests from anyone
        view.OwnershipTransfer = OwnershipOption.Fixed;
        return go;
    }
}
