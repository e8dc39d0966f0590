/*
 * Lets a pitched tent be used for sleeping at night when it stands in a safe zone, and packed back
 * into an item by day. Sleeping runs on the local client; packing up goes as a request to the
 * master client, which checks it is still day before swapping the tent for an item.
 */
using System.Collections.Generic;
using NightCamp.Items;
using NightCamp.Systems;
using Photon.Pun;
using UnityEngine;

namespace NightCamp.World;

/// <summary>
/// A pitched tent: at night, sleep in it when it stands next to a lit fire;
/// by day, pack it up again.
/// </summary>
internal class PlacedTent : MonoBehaviourPun, IInteractibleConstant
{
    /// <summary>
    /// Registry of every pitched tent, kept by Awake and OnDestroy.
    /// </summary>
    public static readonly List<PlacedTent> All = new();

    private void Awake() { All.Add(this); }
    private void OnDestroy() { All.Remove(this); }

    public bool InZone => SafeZones.IsInSafeZone(transform.position);

    public bool holdOnFinish => false;
    /// <summary>
    /// Not interactable while sleep is under way.
    /// </summary>
    public bool IsInteractible(Character interactor) => !SleepManager.IsSleeping;
    public void Interact(Character interactor) { }

    public void HoverEnter() { }
    public void HoverExit() { }

    public Vector3 Center()
    {
        return transform.position + Vector3.up * 1f;
    }

    public Transform GetTransform() => transform;
    public string GetName() => "Tent";

    public string GetInteractionText()
    {
        if (!Game.IsNightish) return "Pack up tent";
        return InZone ? "Sleep" : "Can't sleep - tent must be next to a lit campfire";
    }

    /// <summary>
    /// By night it can be held only inside a safe zone.
    /// </summary>
    public bool IsConstantlyInteractable(Character interactor) => !Game.IsNightish || InZone;
    public float GetInteractTime(Character interactor) => Game.IsNightish ? 1.5f : 2f;

    public void Interact_CastFinished(Character interactor)
    {
        if (Game.IsNightish)
        {
            // The zone is checked again at the end because the fire may have gone out during the
            // cast.
            if (InZone) SleepManager.StartSleeping(this);
        }
        else
        {
            photonView.RPC(nameof(NC_RequestPackUp), RpcTarget.MasterClient);
        }
    }

    public void CancelCast(Character interactor) { }
    public void ReleaseInteract(Character interactor) { }

    [PunRPC]
    private void NC_RequestPackUp()
    {
        // Rechecked on the master, so a request that arrives after night begins does nothing.
        if (!PhotonNetwork.IsMasterClient || Game.IsNightish) return;
        var tent = PhotonNetwork.InstantiateItemRoom(ItemRegistry.TentName, transform.position + Vector3.up * 0.5f, transform.rotation, true);
        // Turns off kinematic on every client so the spawned item falls to the ground; then the
        // pitched tent is removed.
        tent.GetComponent<PhotonView>().RPC("SetKinematicRPC", RpcTarget.All, false, tent.transform.position, tent.transform.rotation);
        PhotonNetwork.Destroy(gameObject);
    }
}
