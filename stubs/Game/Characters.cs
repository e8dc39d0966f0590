// Stand-in for the game's scouts (global namespace): the character with its data, input, afflictions,
// emotes and grabbing, and the worn backpack on its back. Plain code written from the plug-in's callers.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;

public class CharacterData
{
    public bool dead;
    public bool fullyPassedOut;
    public bool isScoutmaster;
    public Item currentItem;
    public Vector3 lookDirection = Vector3.forward;
    public Character grabbingPlayer;
    public float extraStamina;
}

public class CharacterRefs
{
    public CharacterAfflictions afflictions;
    public CharacterItems items;
    public CharacterAnimations animations;
    public CharacterGrabbing grabbing;
}

public class Character : MonoBehaviourPun
{
    /// <summary>Cold that the night adds each second to a scout out in it.</summary>
    public const float NightColdPerSecond = 0.01f;
    public const float WalkSpeed = 3f;

    public static Character localCharacter;
    public static List<Character> AllCharacters = new List<Character>();

    public string characterName;
    public bool isBot;
    public Player player;
    public CharacterInput input;
    public CharacterData data = new CharacterData();
    public CharacterRefs refs = new CharacterRefs();

    public Vector3 Center => transform.position + Vector3.up;
    public bool IsLocal => this == localCharacter;

    void Awake() => AllCharacters.Add(this);
    void OnDestroy() => AllCharacters.Remove(this);

    public void AddExtraStamina(float amount) => data.extraStamina += amount;

    [PunRPC]
    void DestroyHeldItemRpc()
    {
        if (data.currentItem != null) PhotonNetwork.Destroy(data.currentItem.gameObject);
        data.currentItem = null;
        refs.items.currentSelectedSlot = Optionable<byte>.None;
    }

    void Update()
    {
        if (!IsLocal) return;
        input.Sample();
        // The mouse turns the view; the movement keys walk along it.
        var look = Quaternion.AngleAxis(input.lookInput.x, Vector3.up) * data.lookDirection;
        data.lookDirection = Quaternion.AngleAxis(-input.lookInput.y, Vector3.Cross(Vector3.up, look).normalized) * look;
        var ahead = Vector3.ProjectOnPlane(data.lookDirection, Vector3.up).normalized;
        transform.position += (ahead * input.movementInput.y + Vector3.Cross(Vector3.up, ahead) * input.movementInput.x) * WalkSpeed * Time.deltaTime;
        // The camera sits at the scout's eyes and looks where the scout looks.
        if (MainCamera.instance != null)
        {
            MainCamera.instance.transform.position = Center + Vector3.up * 0.6f;
            MainCamera.instance.transform.rotation = Quaternion.LookRotation(data.lookDirection);
        }
        var item = data.currentItem;
        if (item != null && item.TryGetComponent(out BugleSFX bugle)) bugle.SetHold(input.usePrimaryIsPressed);
        if (item != null && item.TryGetComponent(out Constructable placeable)) placeable.UpdatePlacing(this, input.usePrimaryIsPressed);
        var clock = DayNightManager.instance;
        if (clock != null && clock.isDay < 0.5f && !data.dead)
            refs.afflictions.AddStatus(CharacterAfflictions.STATUSTYPE.Cold, NightColdPerSecond * Time.deltaTime);
    }
}

public class CharacterInput : MonoBehaviour
{
    public bool jumpWasPressed;
    public bool interactWasPressed;
    public bool interactIsPressed;
    public bool usePrimaryIsPressed;
    public Vector2 movementInput;

    public Vector2 lookInput { get; set; }

    /// <summary>Reads this frame's keyboard and mouse; the local scout calls it every frame.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Sample()
    {
        var keyboard = Keyboard.current;
        jumpWasPressed = keyboard != null && keyboard.spaceKey.wasPressedThisFrame;
        interactWasPressed = keyboard != null && keyboard.eKey.wasPressedThisFrame;
        interactIsPressed = keyboard != null && keyboard.eKey.isPressed;
        usePrimaryIsPressed = Mouse.current != null && Mouse.current.leftButton.isPressed;
        movementInput = keyboard == null ? Vector2.zero : new Vector2(Axis(keyboard.dKey, keyboard.aKey), Axis(keyboard.wKey, keyboard.sKey));
        lookInput = Mouse.current != null ? Mouse.current.delta : Vector2.zero;
    }

    static float Axis(ButtonControl positive, ButtonControl negative) => (positive.isPressed ? 1f : 0f) - (negative.isPressed ? 1f : 0f);

    public void ResetInput()
    {
        jumpWasPressed = interactWasPressed = interactIsPressed = usePrimaryIsPressed = false;
        movementInput = lookInput = Vector2.zero;
    }
}

public class CharacterAfflictions : MonoBehaviour
{
    /// <summary>
    /// Only four status types exist here; the game has more, such as Poison, Drowsy and Hot.
    /// </summary>
    public enum STATUSTYPE { Injury, Hunger, Cold, Weight }

    public Character character;
    readonly float[] statuses = new float[4];

    public float GetCurrentStatus(STATUSTYPE statusType) => statuses[(int)statusType];

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void AddStatus(STATUSTYPE statusType, float amount)
    {
        statuses[(int)statusType] = Mathf.Clamp01(statuses[(int)statusType] + amount);
    }

    public void SubtractStatus(STATUSTYPE statusType, float amount)
    {
        statuses[(int)statusType] = Mathf.Max(0f, statuses[(int)statusType] - amount);
    }

    /// <summary>Each carried item weighs a tenth.</summary>
    public void UpdateWeight()
    {
        int carried = System.Array.FindAll(character.player.itemSlots, s => !s.IsEmpty()).Length;
        statuses[(int)STATUSTYPE.Weight] = 0.1f * carried;
    }
}

public class CharacterAnimations : MonoBehaviour
{
    public Character character;
    public string currentEmote;

    /// <summary>The scout plays an emote on every client.</summary>
    public void PlayEmote(string emoteName) => character.photonView.RPC(nameof(RPCA_PlayRemove), RpcTarget.All, emoteName);

    [PunRPC]
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void RPCA_PlayRemove(string emoteName) => currentEmote = emoteName;
}

public class CharacterGrabbing : MonoBehaviour
{
    public Character character;

    /// <summary>Grabs the scout behind the collider that was run into.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void GrabAction(Collision collision)
    {
        if (CharacterRagdoll.TryGetCharacterFromCollider(collision.collider, out var target) && target != character)
            target.data.grabbingPlayer = character;
    }
}

public class CharacterRagdoll : MonoBehaviour
{
    public static bool TryGetCharacterFromCollider(Collider collider, out Character character)
    {
        character = collider != null ? collider.GetComponentInParent<Character>() : null;
        return character != null;
    }
}

/// <summary>A scout's worn backpack, which another scout can open.</summary>
public class BackpackOnBackVisuals : MonoBehaviour, IInteractible
{
    public Character character;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public bool IsInteractible(Character interactor) => interactor != character && !character.player.backpackSlot.IsEmpty();

    public void Interact(Character interactor) => System.Console.WriteLine($"[Game] {interactor.characterName} opens {character.characterName}'s backpack");
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position;
    public Transform GetTransform() => transform;
    public string GetInteractionText() => LocalizedText.GetText("OPEN");
    public string GetName() => LocalizedText.GetText("NAME_BACKPACK");
}
