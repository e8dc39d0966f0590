/*
 * Tracks a branch pile that becomes a fire once enough branches are added, for every client in the
 * room. A player finishing an interaction sends a request RPC to the master client, which checks
 * the request and broadcasts the new branch count and lit flag in one buffered RPC that every
 * client applies to its own copy. Each client builds the fire visuals lazily from the map's
 * campfire the first time its copy turns lit. While lit, the local player's Cold status drains
 * inside the zone and held food can be cooked. The master puts the fire out when night turns to
 * day.
 */
using System.Collections.Generic;
using NightCamp.Items;
using NightCamp.Systems;
using Photon.Pun;
using UnityEngine;

namespace NightCamp.World;

/// <summary>
/// A network object that starts life as a pile of branches, accepts branches
/// one at a time, and becomes a fire once it has enough. State is owned by the
/// master client and mirrored through RPCs. It burns until the night is over,
/// warms the local player standing next to it while lit, and cooks held food.
/// </summary>
internal class FirePit : MonoBehaviourPun, IInteractibleConstant
{
    /// <summary>
    /// Registry of live pits, filled in Awake and emptied in OnDestroy; used for warmth checks and
    /// for merging new branches into a nearby pile.
    /// </summary>
    public static readonly List<FirePit> All = new();

    private const float MergeRadius = 2.5f;     // a new branch within this distance joins an existing pit instead of making a new one
    /// <summary>
    /// Example: ten seconds in the zone removes 0.5 of Cold status.
    /// </summary>
    private const float WarmthPerSecond = 0.05f; // per second close enough - a bonfire, not a campfire; you warm up over the better part of a minute
    private const float CookTime = 5f;
    private const float FireScale = 0.45f;   // the campfire art is a large cooking station - scale the copy down to a bonfire

    public bool lit;
    public int branchCount = 1;

    private GameObject[] branchVisuals;
    private GameObject fire;
    private Light fireLight;
    private bool wasNight;
    private Item cooking;

    /// <summary>
    /// Clamped so a configured value of zero or less still needs one branch.
    /// </summary>
    private static int Needed => Mathf.Max(1, Plugin.BranchesToBuild.Value);

    private void Awake()
    {
        All.Add(this);
        var visuals = new List<GameObject>();
        // Collects Branch_0, Branch_1, ... in order and stops at the first missing index, so
        // branch visuals must be numbered without gaps.
        for (var i = 0; ; i++)
        {
            var child = transform.Find($"Branch_{i}");
            if (child == null) break;
            visuals.Add(child.gameObject);
        }
        branchVisuals = visuals.ToArray();
    }

    private void Start()
    {
        var data = photonView.InstantiationData;
        // HostPlaceBranch spawns new pits with { 1 }; without that data the count stays at its
        // default of 1.
        if (data != null && data.Length > 0 && data[0] is int n) branchCount = n;
        wasNight = Game.IsNight;
        ApplyVisuals();
    }

    private void OnDestroy() => All.Remove(this);

    private void Update()
    {
        if (lit && fireLight != null)
            fireLight.intensity = 3f + Mathf.PerlinNoise(Time.time * 4f, 0f) * 1.5f;

        var me = Character.localCharacter;
        // Only the local character is warmed, so each client warms its own player, and only while
        // it has some Cold to remove.
        if (lit && me != null && InZone(me.Center) && me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold) > 0f)
            me.refs.afflictions.SubtractStatus(CharacterAfflictions.STATUSTYPE.Cold, WarmthPerSecond * Time.deltaTime);

        // Only the master client puts a fire out, so the state change is sent once. The others
        // still follow the night, so one that becomes master sees no stale night-to-day change.
        if (!PhotonNetwork.IsMasterClient) { wasNight = Game.IsNight; return; }
        var night = Game.IsNight;
        if (lit && wasNight && !night) HostSetState(0, false);   // a fire burns until morning
        wasNight = night;
    }

    /// <summary>
    /// Returns false when unlit, whatever the distance.
    /// </summary>
    public bool InZone(Vector3 pos) => lit && Vector3.Distance(pos, transform.position) <= Plugin.FireZoneRadius.Value;

    public static bool Warms(Vector3 pos)
    {
        foreach (var pit in All)
            if (pit != null && pit.InZone(pos)) return true;
        return false;
    }

    #region host authority

    /// <summary>Place a branch: start a pile, or add to a pile that is already near.</summary>
    public static void HostPlaceBranch(Vector3 pos, Quaternion rot)
    {
        // Picks the closest pit strictly nearer than MergeRadius; with pits at 1.0 and 2.0 away,
        // the one at 1.0 gets the branch.
        FirePit near = null;
        var nearest = MergeRadius;
        foreach (var pit in All)
        {
            var d = Vector3.Distance(pit.transform.position, pos);
            if (d < nearest) { nearest = d; near = pit; }
        }

        if (near != null)
        {
            // The count is clamped to Needed. A branch placed near a lit fire is neither added nor
            // starts a new pile.
            if (!near.lit) near.HostSetState(Mathf.Min(near.branchCount + 1, Needed), false);
            return;
        }

        // Keeps only the yaw so the pile lies flat however the placing rotation is tilted.
        var flat = Quaternion.Euler(0f, rot.eulerAngles.y, 0f);
        // Spawned as a room object with a starting count of 1, which Start reads from the
        // instantiation data.
        PhotonNetwork.InstantiateRoomObject(ItemRegistry.FirePitName, pos, flat, 0, new object[] { 1 });
    }

    private void HostSetState(int count, bool isLit)
    {
        // drop the earlier buffered state so late joiners only receive the latest one
        PhotonNetwork.RemoveRPCs(photonView);
        photonView.RPC(nameof(NC_State), RpcTarget.AllBuffered, count, isLit);
    }

    [PunRPC]
    private void NC_State(int count, bool isLit)
    {
        // Runs on every client, the master included, so all copies take state only from this RPC.
        branchCount = count; lit = isLit; ApplyVisuals();
    }

    [PunRPC]
    private void NC_RequestAddBranch()
    {
        // Checked against the master's own count, so concurrent requests each add one branch and
        // never push the count past Needed.
        if (PhotonNetwork.IsMasterClient && !lit && branchCount < Needed) HostSetState(branchCount + 1, false);
    }

    [PunRPC]
    private void NC_RequestLight()
    {
        if (PhotonNetwork.IsMasterClient && !lit && branchCount >= Needed) HostSetState(branchCount, true);
    }

    #endregion

    #region visuals

    private void ApplyVisuals()
    {
        // Shows the first branchCount logs: with 3 of 5 branches, Branch_0 to Branch_2 are
        // visible.
        for (var i = 0; i < branchVisuals.Length; i++) branchVisuals[i].SetActive(i < branchCount);
        // The fire is built once, on the first lit state, and afterwards only toggled.
        if (lit && fire == null) CreateFire();
        if (fire != null) fire.SetActive(lit);
    }

    private void CreateFire()
    {
        fire = new GameObject("Fire");
        fire.transform.SetParent(transform, false);
        fire.transform.localPosition = new Vector3(0, 0.1f, 0);

        var source = FindSourceCampfire();
        if (source != null)
        {
            // The copy is made under an inactive parent so its scripts don't wake up before they
            // are stripped.
            var staging = new GameObject("staging");
            staging.SetActive(false);
            var copy = Object.Instantiate(source.enableWhenLit, staging.transform);
            // Several passes, because Unity refuses to remove a component that another component
            // still requires until that dependent is gone.
            for (var pass = 0; pass < 4; pass++)
                foreach (var mb in copy.GetComponentsInChildren<MonoBehaviour>(true)) Object.DestroyImmediate(mb);
            foreach (var col in copy.GetComponentsInChildren<Collider>(true)) Object.DestroyImmediate(col);
            // The source's own lights are switched off; the pit uses the single point light made
            // below.
            foreach (var li in copy.GetComponentsInChildren<Light>(true)) li.enabled = false;

            copy.transform.SetParent(fire.transform, false);
            copy.transform.localPosition = Vector3.zero;
            copy.transform.localRotation = Quaternion.identity;
            // Matches the source's world size scaled by FireScale, assuming the pit itself is
            // unscaled.
            copy.transform.localScale = source.enableWhenLit.transform.lossyScale * FireScale;
            copy.SetActive(true);
            foreach (var ps in copy.GetComponentsInChildren<ParticleSystem>(true)) ps.Play();
            foreach (var src in copy.GetComponentsInChildren<AudioSource>(true)) if (src.clip != null && src.loop) src.Play();
            Object.Destroy(staging);
        }

        var light = new GameObject("Light");
        light.transform.SetParent(fire.transform, false);
        light.transform.localPosition = new Vector3(0, 0.7f, 0);
        fireLight = light.AddComponent<Light>();
        fireLight.type = LightType.Point;
        fireLight.color = new Color(1f, 0.55f, 0.2f);
        // The light reaches half again past the warmth radius.
        fireLight.range = Plugin.FireZoneRadius.Value * 1.5f;
        fireLight.intensity = 3f;
    }

    private static Campfire FindSourceCampfire()
    {
        try
        {
            // The current map's campfire is tried first; any exception here falls back to scanning
            // all campfires. With no source at all, the fire is only the light.
            var current = MapHandler.Exists ? MapHandler.CurrentCampfire : null;
            if (current != null && current.enableWhenLit != null) return current;
        }
        catch (System.Exception) { }
        foreach (var c in Campfire.ALL_CAMPFIRES) if (c != null && c.enableWhenLit != null) return c;
        return null;
    }

    #endregion

    #region interaction

    private static bool HoldingBranches(Character c) => c != null && ItemRegistry.IsBranches(c.data.currentItem);
    private static bool HoldingFood(Character c) => c != null && c.data.currentItem != null && c.data.currentItem.cooking != null && c.data.currentItem.cooking.canBeCooked;

    public bool holdOnFinish => false;
    public bool IsInteractible(Character interactor) => true;
    public void Interact(Character interactor)
    {
        // Only starts cooking; completion or cancellation comes through Interact_CastFinished or
        // CancelCast.
        if (lit && HoldingFood(interactor))
        {
            cooking = interactor.data.currentItem;
            cooking.cooking.StartCookingVisuals();
            Cozy.Roasting = true;
        }
    }

    public void HoverEnter() { }
    public void HoverExit() { }

    public Vector3 Center()
    {
        return transform.position + Vector3.up * 0.35f;
    }

    public Transform GetTransform() => transform;
    public string GetName() => lit ? "Campfire" : "Branch pile";

    public string GetInteractionText()
    {
        if (lit) return HoldingFood(Character.localCharacter) ? LocalizedText.GetText("COOK") : "Burning - safe until morning";
        // Example with 2 of 4 branches and no branches held: "Needs 2 more branches (2/4)".
        if (branchCount < Needed) return HoldingBranches(Character.localCharacter)
            ? $"Add branches ({branchCount}/{Needed})"
            : $"Needs {Needed - branchCount} more branches ({branchCount}/{Needed})";
        return "Light fire";
    }

    public bool IsConstantlyInteractable(Character interactor) => lit ? HoldingFood(interactor) : (branchCount >= Needed || HoldingBranches(interactor));
    /// <summary>
    /// 5 seconds to cook, 3 to light a complete pile, 0.75 to add a branch.
    /// </summary>
    public float GetInteractTime(Character interactor) => lit ? CookTime : (branchCount >= Needed ? 3f : 0.75f);

    public void Interact_CastFinished(Character interactor)
    {
        if (lit)
        {
            if (cooking != null) { cooking.cooking.FinishCooking(); Cozy.OnRoastFinished(); }
            cooking = null;
            Cozy.Roasting = false;
            return;
        }

        // Uses this client's count, which may trail the master's; the master rechecks before
        // applying.
        if (branchCount < Needed && HoldingBranches(interactor))
        {
            // The branch leaves the hand before the request is sent, and no request goes out when
            // there was nothing to consume.
            if (ConsumeHeldItem(interactor)) photonView.RPC(nameof(NC_RequestAddBranch), RpcTarget.MasterClient);
        }
        else if (branchCount >= Needed)
        {
            photonView.RPC(nameof(NC_RequestLight), RpcTarget.MasterClient);
        }
    }

    public void CancelCast(Character interactor)
    {
        if (cooking != null) cooking.cooking.CancelCookingVisuals();
        cooking = null;
        Cozy.Roasting = false;
    }

    public void ReleaseInteract(Character interactor) { }

    /// <summary>Empties the selected slot and removes the held item from the character.</summary>
    private static bool ConsumeHeldItem(Character c)
    {
        // Returns false when no slot is selected or the selected slot is empty.
        var items = c.refs.items;
        if (items.currentSelectedSlot.IsNone) return false;
        var slot = c.player.GetItemSlot(items.currentSelectedSlot.Value);
        if (slot == null || slot.IsEmpty()) return false;

        c.player.EmptySlot(items.currentSelectedSlot, true);
        // Slot 250 removes the held item through an RPC to all clients; any other slot just
        // unequips.
        if (items.currentSelectedSlot.IsSome && items.currentSelectedSlot.Value == 250)
            c.photonView.RPC("DestroyHeldItemRpc", RpcTarget.All);
        else
            items.EquipSlot(Optionable<byte>.None);
        // Weight is recomputed after the item has gone.
        c.refs.afflictions.UpdateWeight();
        return true;
    }

    #endregion
}
