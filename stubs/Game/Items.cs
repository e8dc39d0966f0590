// Stand-in for the game's items (global namespace): items lying, held and worn, backpacks and their slot,
// the inventory, cooking, the bugle and placeable items. Plain code written from the plug-in's callers.
using System;
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using Object = UnityEngine.Object;

public enum ItemState { Ground, Held, InBackpack }

[Serializable]
public class ItemUIData
{
    public string itemName;
    public string mainInteractPrompt;
    public bool canBackpack;
    public Texture2D icon;
    public bool hasAltIcon;
    public bool hasColorBlindIcon;
}

public class Item : MonoBehaviourPun, IInteractible
{
    public static List<Item> ALL_ITEMS = new List<Item>();

    public ushort itemID;
    public ItemUIData UIData = new ItemUIData();
    public ItemState itemState;
    public Renderer mainRenderer;
    [NonSerialized] public MaterialPropertyBlock mpb;
    [NonSerialized] public ItemCooking cooking;

    void Awake()
    {
        ALL_ITEMS.Add(this);
        cooking = GetComponent<ItemCooking>();
        AddPropertyBlock();
    }

    void OnDestroy() => ALL_ITEMS.Remove(this);

    /// <summary>The hover highlight goes through this block on the main renderer.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void AddPropertyBlock()
    {
        mpb = new MaterialPropertyBlock();
        mainRenderer.GetPropertyBlock(mpb);
    }

    void Highlight(Color color)
    {
        mpb.SetColor("_Highlight", color);
        mainRenderer.SetPropertyBlock(mpb);
    }

    public bool IsInteractible(Character interactor) => itemState == ItemState.Ground;
    public virtual void Interact(Character interactor) => interactor.player.Pickup(this);
    public void HoverEnter() => Highlight(Color.white);
    public void HoverExit() => Highlight(Color.black);
    public Vector3 Center() => mainRenderer.bounds.center;
    public Transform GetTransform() => transform;
    public virtual string GetInteractionText() => LocalizedText.GetText("PICKUP");
    public string GetName() => LocalizedText.GetText("NAME_" + UIData.itemName);

    public void SetKinematicNetworked(bool value, Vector3 position, Quaternion rotation)
        => photonView.RPC(nameof(SetKinematicRPC), RpcTarget.All, value, position, rotation);

    /// <summary>A free (non-kinematic) item falls onto the ground below it.</summary>
    [PunRPC]
    public void SetKinematicRPC(bool value, Vector3 position, Quaternion rotation)
    {
        transform.position = position;
        transform.rotation = rotation;
        if (!value && Physics.Raycast(position + Vector3.up * 0.1f, Vector3.down, out var hit, 500f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap)))
            transform.position = hit.point;
    }
}

public class Backpack : Item
{
    public BackpackSlot.BackpackType backpackType = BackpackSlot.BackpackType.Backpack;
    public int slotCount = 4;
    public GameObject groundMesh;
    public GameObject heldMesh;

    public override void Interact(Character interactor) => Wear(interactor);
    public override string GetInteractionText() => LocalizedText.GetText("WEAR");

    /// <summary>Into an empty backpack slot, which then carries this pack's type; the item leaves the ground.</summary>
    public void Wear(Character player)
    {
        var slot = player.player.backpackSlot;
        if (!slot.IsEmpty() || itemState != ItemState.Ground) return;
        slot.backpackType = backpackType;
        PhotonNetwork.Destroy(gameObject);
    }
}

public class LootData : MonoBehaviour { }

public class ItemSlot
{
    public Item item;

    public virtual bool IsEmpty() => item == null;
}

public class BackpackSlot : ItemSlot
{
    public enum BackpackType { None, Backpack }

    public BackpackType backpackType;

    public override bool IsEmpty() => backpackType == BackpackType.None;

    /// <summary>The item that drops when the worn pack is taken off.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public string GetPrefabName() => "Backpack";
}

public class Player : MonoBehaviour
{
    public const byte HeldSlot = 250;
    public static Player localPlayer;

    public Character character;
    public BackpackSlot backpackSlot = new BackpackSlot();
    public ItemSlot[] itemSlots = { new ItemSlot(), new ItemSlot(), new ItemSlot() };
    public ItemSlot tempFullSlot = new ItemSlot();

    public ItemSlot GetItemSlot(byte slotID) => slotID == HeldSlot ? tempFullSlot : slotID < itemSlots.Length ? itemSlots[slotID] : null;

    internal bool Holds(Item item) => tempFullSlot.item == item || itemSlots.Any(s => s.item == item);

    /// <summary>Takes a lying item into the first free pocket (or slot 250 when they are full) and into the hands.</summary>
    public void Pickup(Item item)
    {
        int free = Array.FindIndex(itemSlots, s => s.IsEmpty());
        byte id = free < 0 ? HeldSlot : (byte)free;
        var slot = GetItemSlot(id);
        if (!slot.IsEmpty()) return;
        slot.item = item;
        item.itemState = ItemState.Held;
        item.gameObject.SetActive(false);
        character.refs.items.EquipSlot(Optionable<byte>.Some(id));
    }

    public void EmptySlot(Optionable<byte> slot, bool andBroadcast)
    {
        var s = slot.IsSome ? GetItemSlot(slot.Value) : null;
        if (s != null) s.item = null;
    }

    /// <summary>Takes the worn backpack off: the item that the slot names drops in front of the scout.</summary>
    public void DropBackpack()
    {
        if (backpackSlot.IsEmpty()) return;
        var ahead = Vector3.ProjectOnPlane(character.data.lookDirection, Vector3.up).normalized;
        var go = PhotonNetwork.InstantiateItemRoom(backpackSlot.GetPrefabName(), character.Center + ahead, Quaternion.identity);
        if (go == null) return;
        backpackSlot.backpackType = BackpackSlot.BackpackType.None;
        go.GetComponent<Item>().SetKinematicNetworked(false, go.transform.position, go.transform.rotation);
    }
}

public class CharacterItems : MonoBehaviour
{
    public Character character;
    public Optionable<byte> currentSelectedSlot = Optionable<byte>.None;

    /// <summary>Takes the slot's item in hand; None unequips. An item no slot holds any more is gone.</summary>
    public void EquipSlot(Optionable<byte> slot)
    {
        var previous = character.data.currentItem;
        currentSelectedSlot = slot;
        character.data.currentItem = slot.IsSome ? character.player.GetItemSlot(slot.Value)?.item : null;
        if (previous != null && !character.player.Holds(previous)) PhotonNetwork.Destroy(previous.gameObject);
    }
}

public class ItemCooking : MonoBehaviour
{
    public bool canBeCooked = true;
    public bool cookingVisuals;
    public int timesCooked;

    public void StartCookingVisuals() => cookingVisuals = true;
    public void CancelCookingVisuals() => cookingVisuals = false;

    /// <summary>Cooks the item one step further.</summary>
    public void FinishCooking()
    {
        cookingVisuals = false;
        timesCooked++;
    }
}

public class BugleSFX : MonoBehaviour
{
    public bool hold;

    internal void SetHold(bool value)
    {
        if (value && !hold) GetComponent<AudioSource>().Play();
        hold = value;
    }
}

public class ConstructablePreview : MonoBehaviour
{
    public GameObject enableIfValid;
    public GameObject enableIfInvalid;

    internal void SetValid(bool valid)
    {
        if (enableIfValid != null) enableIfValid.SetActive(valid);
        if (enableIfInvalid != null) enableIfInvalid.SetActive(!valid);
    }
}

/// <summary>A placeable item: holding use shows the preview on the ground ahead and places it after a second.</summary>
public class Constructable : MonoBehaviour
{
    public const float PlaceTime = 1f;

    public Item item;
    public bool constructing;
    public ConstructablePreview currentPreview;
    public GameObject constructedPrefab;
    float held;

    public ConstructablePreview previewPrefab { get; set; }

    internal void UpdatePlacing(Character user, bool usePressed)
    {
        if (!usePressed)
        {
            StopPlacing();
            return;
        }
        if (!constructing)
        {
            constructing = true;
            held = 0f;
            currentPreview = Object.Instantiate(previewPrefab.gameObject).GetComponent<ConstructablePreview>();
        }
        var ahead = Vector3.ProjectOnPlane(user.data.lookDirection, Vector3.up).normalized;
        var spot = user.transform.position + ahead * 2f;
        bool valid = Physics.Raycast(spot + Vector3.up * 2f, Vector3.down, out var hit, 5f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));
        currentPreview.transform.position = valid ? hit.point : spot;
        currentPreview.transform.rotation = ahead.sqrMagnitude > 0f ? Quaternion.LookRotation(ahead) : Quaternion.identity;
        currentPreview.SetValid(valid);
        held += Time.deltaTime;
        if (!valid || held < PlaceTime) return;
        FinishConstruction();
        StopPlacing();
    }

    void StopPlacing()
    {
        if (currentPreview != null) Object.Destroy(currentPreview.gameObject);
        currentPreview = null;
        constructing = false;
    }

    /// <summary>Builds the placed thing at the preview and uses the item up.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public GameObject FinishConstruction()
    {
        var preview = currentPreview.transform;
        var built = Object.Instantiate(constructedPrefab, preview.position, preview.rotation);
        var user = Character.localCharacter;
        Player.localPlayer.EmptySlot(user.refs.items.currentSelectedSlot, true);
        user.refs.items.EquipSlot(Optionable<byte>.None);
        return built;
    }
}

public class CheckpointConstructable : Constructable { }
