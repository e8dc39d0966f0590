// Stand-in for the game's world (global namespace): interaction and its prompt, the camera, the day and
// night clock, the map, campfires, the Scout Master and the ambience. Plain code written from the
// plug-in's callers.
using System.Collections.Generic;
using System.Linq;
using System.Runtime.CompilerServices;
using Photon.Pun;
using TMPro;
using UnityEngine;

public interface IInteractible
{
    bool IsInteractible(Character interactor);
    void Interact(Character interactor);
    void HoverEnter();
    void HoverExit();
    Vector3 Center();
    Transform GetTransform();
    string GetInteractionText();
    string GetName();
}

public interface IInteractibleConstant : IInteractible
{
    bool holdOnFinish { get; }
    bool IsConstantlyInteractable(Character interactor);
    float GetInteractTime(Character interactor);
    void Interact_CastFinished(Character interactor);
    void CancelCast(Character interactor);
    void ReleaseInteract(Character interactor);
}

/// <summary>The local scout's interaction: what the camera looks at within reach, pressing and holding interact.</summary>
public class Interaction : MonoBehaviour
{
    public const float Reach = 4f;

    public Character character;
    IInteractible hovered;
    IInteractibleConstant casting;
    float castTime;

    void Update()
    {
        if (!character.IsLocal) return;
        DoInteractableRaycasts(out var found);
        if (!ReferenceEquals(found, hovered))
        {
            if (hovered is Object old && old) hovered.HoverExit();
            hovered = found;
            hovered?.HoverEnter();
            if (GUIManager.instance != null) GUIManager.instance.currentInteractable = hovered;
        }

        var input = character.input;
        if (input.interactWasPressed && hovered != null)
        {
            hovered.Interact(character);
            casting = hovered as IInteractibleConstant;
            castTime = 0f;
        }
        if (casting == null) return;
        if (!input.interactIsPressed || !ReferenceEquals(casting, hovered))
        {
            // Let go before the cast finished.
            casting.CancelCast(character);
            casting.ReleaseInteract(character);
            casting = null;
            return;
        }
        if (!casting.IsConstantlyInteractable(character)) return;
        castTime += Time.deltaTime;
        if (castTime < casting.GetInteractTime(character)) return;
        casting.Interact_CastFinished(character);
        castTime = 0f;
        if (!casting.holdOnFinish) casting = null;
    }

    /// <summary>The interactible on the collider that the camera looks at (or a parent of it), if it can be used.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void DoInteractableRaycasts(out IInteractible interactableResult)
    {
        interactableResult = null;
        var cam = MainCamera.instance;
        if (cam == null) return;
        // The scout's own worn backpack is kept out of its own view, as its body is by the layer mask.
        var ownBack = character.GetComponentInChildren<BackpackOnBackVisuals>().GetComponent<Collider>();
        ownBack.enabled = false;
        bool seen = Physics.Raycast(cam.transform.position, cam.transform.forward, out var hit, Reach, ~(1 << HelperFunctions.CharacterLayer));
        ownBack.enabled = true;
        if (!seen) return;
        var target = hit.collider.GetComponentInParent<IInteractible>();
        if (target != null && target.IsInteractible(character)) interactableResult = target;
    }
}

public class GUIManager : MonoBehaviour
{
    public static GUIManager instance;

    public TextMeshProUGUI interactNameText;
    public TextMeshProUGUI interactPromptText;
    public IInteractible currentInteractable;
    IInteractible shown;

    void Awake() => instance = this;

    public void RefreshInteractablePrompt()
    {
        bool any = currentInteractable is Object target && target;
        interactNameText.text = any ? currentInteractable.GetName() : "";
        interactPromptText.text = any ? currentInteractable.GetInteractionText() : "";
    }

    /// <summary>The prompt is rebuilt only when the target changes.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    void LateUpdate()
    {
        if (ReferenceEquals(shown, currentInteractable)) return;
        shown = currentInteractable;
        RefreshInteractablePrompt();
    }
}

public class MainCamera : MonoBehaviour
{
    public static MainCamera instance;

    void Awake() => instance = this;
}

/// <summary>The clock runs one in-game hour per real minute; day lasts from dayStart to dayEnd.</summary>
public class DayNightManager : MonoBehaviourPun
{
    public const float HoursPerSecond = 1f / 60f;
    public static DayNightManager instance;

    public float timeOfDay = 19f;
    public float dayStart = 6f;
    public float dayEnd = 21f;
    public float isDay = 1f;
    public int dayCount = 1;
    public bool passedMidnight;

    void Awake() => instance = this;

    void Update()
    {
        timeOfDay += Time.deltaTime * HoursPerSecond;
        if (timeOfDay >= 24f)
        {
            timeOfDay -= 24f;
            dayCount++;
            passedMidnight = true;
        }
        UpdateIsDay();
    }

    void UpdateIsDay() => isDay = timeOfDay >= dayStart && timeOfDay < dayEnd ? 1f : 0f;

    [PunRPC]
    public void RPCA_SyncTime(int day, float time)
    {
        dayCount = day;
        timeOfDay = time;
        UpdateIsDay();
    }
}

public class GameUtils : MonoBehaviour
{
    public static GameUtils instance;
    public bool m_inAirport;

    void Awake() => instance = this;
}

public class MapHandler : MonoBehaviour
{
    public static MapHandler Instance;
    public int currentSegment;
    public List<Campfire> segmentCampfires = new List<Campfire>();

    public static bool Exists => Instance != null;
    public static Campfire CurrentCampfire => Instance.segmentCampfires[Instance.currentSegment];

    void Awake() => Instance = this;
}

public static class HelperFunctions
{
    public enum LayerType { TerrainMap }

    public const int TerrainLayer = 6;
    public const int CharacterLayer = 8;

    public static LayerMask GetMask(LayerType layerType) => 1 << TerrainLayer;

    public static Quaternion GetRandomRotationWithUp(Vector3 up)
        => Quaternion.FromToRotation(Vector3.up, up) * Quaternion.Euler(0f, Random.Range(0f, 360f), 0f);
}

/// <summary>Held long enough, it lights; lit, a scout holding food cooks it.</summary>
public class Campfire : MonoBehaviour, IInteractibleConstant
{
    public const float LightTime = 2f;
    public const float CookTime = 5f;
    public static List<Campfire> ALL_CAMPFIRES = new List<Campfire>();

    public bool Lit;
    public float moraleBoostRadius = 5f;
    public GameObject enableWhenLit;
    public Item currentlyCookingItem;

    void Awake() => ALL_CAMPFIRES.Add(this);
    void OnDestroy() => ALL_CAMPFIRES.Remove(this);

    static Item Food(Character c)
    {
        var item = c != null ? c.data.currentItem : null;
        return item != null && item.cooking != null && item.cooking.canBeCooked ? item : null;
    }

    public bool holdOnFinish => false;
    public bool IsInteractible(Character interactor) => true;
    public bool IsConstantlyInteractable(Character interactor) => !Lit || Food(interactor) != null;
    public float GetInteractTime(Character interactor) => Lit ? CookTime : LightTime;

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact(Character interactor)
    {
        currentlyCookingItem = Lit ? Food(interactor) : null;
        if (currentlyCookingItem != null) currentlyCookingItem.cooking.StartCookingVisuals();
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void Interact_CastFinished(Character interactor)
    {
        if (!Lit)
        {
            Lit = true;
            enableWhenLit.SetActive(true);
            foreach (var ps in enableWhenLit.GetComponentsInChildren<ParticleSystem>()) ps.Play();
            foreach (var audio in enableWhenLit.GetComponentsInChildren<AudioSource>()) audio.Play();
        }
        else if (currentlyCookingItem != null)
        {
            currentlyCookingItem.cooking.FinishCooking();
        }
        currentlyCookingItem = null;
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void CancelCast(Character interactor)
    {
        if (currentlyCookingItem != null) currentlyCookingItem.cooking.CancelCookingVisuals();
        currentlyCookingItem = null;
    }

    public void ReleaseInteract(Character interactor) { }
    public void HoverEnter() { }
    public void HoverExit() { }
    public Vector3 Center() => transform.position + Vector3.up * 0.5f;
    public Transform GetTransform() => transform;
    public string GetName() => LocalizedText.GetText("NAME_CAMPFIRE");
    public string GetInteractionText() => Lit ? (Food(Character.localCharacter) != null ? LocalizedText.GetText("COOK") : "") : LocalizedText.GetText("LIGHT");
}

/// <summary>
/// The Scout Master: on the host it looks for a target (the nearest scout within sight) or verifies the one
/// it has, walks at it and grabs it on reaching it.
/// </summary>
public class Scoutmaster : MonoBehaviour
{
    public const float Speed = 5f;
    public const float GrabReach = 1.5f;
    public const float SightRange = 30f;
    public const float LoseRange = 100f;
    static readonly List<Scoutmaster> all = new List<Scoutmaster>();

    public Character character;
    public PhotonView view;
    public Character currentTarget;
    public bool preventSpawning;
    public float targetForcedUntil;
    public Vector3 farAway;

    public bool targetForced => Time.time < targetForcedUntil;

    void Awake() => all.Add(this);
    void OnDestroy() => all.Remove(this);

    public static bool GetPrimaryScoutmaster(out Scoutmaster scoutmaster)
    {
        scoutmaster = all.FirstOrDefault(s => s != null);
        return scoutmaster != null;
    }

    void Update()
    {
        if (!PhotonNetwork.IsMasterClient) return;
        if (currentTarget == null) LookForTarget();
        else VerifyTarget();
        if (currentTarget == null) return;
        transform.position = Vector3.MoveTowards(transform.position, currentTarget.transform.position, Speed * Time.deltaTime);
        if (Vector3.Distance(character.Center, currentTarget.Center) <= GrabReach)
            character.refs.grabbing.GrabAction(new Collision(currentTarget.GetComponent<Collider>()));
    }

    /// <summary>An unexpired forced target holds off a change; the old target is let go.</summary>
    [MethodImpl(MethodImplOptions.NoInlining)]
    public void SetCurrentTarget(Character setCurrentTarget, float forceForTime = 0f)
    {
        if (targetForced) return;
        if (currentTarget != null && currentTarget.data.grabbingPlayer == character) currentTarget.data.grabbingPlayer = null;
        currentTarget = setCurrentTarget;
        targetForcedUntil = forceForTime > 0f ? Time.time + forceForTime : 0f;
    }

    /// <summary>Forces that view's character as the target for the given seconds.</summary>
    [PunRPC]
    void RPCA_SetCurrentTarget(int viewID, float seconds)
    {
        var target = PhotonView.Find(viewID);
        targetForcedUntil = 0f;
        SetCurrentTarget(target != null ? target.GetComponent<Character>() : null, seconds);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void LookForTarget()
    {
        var target = Character.AllCharacters
            .Where(c => c != null && !c.isBot && !c.data.dead && Vector3.Distance(c.Center, character.Center) <= SightRange)
            .OrderBy(c => Vector3.Distance(c.Center, character.Center)).FirstOrDefault();
        if (target != null) SetCurrentTarget(target);
    }

    [MethodImpl(MethodImplOptions.NoInlining)]
    public void VerifyTarget()
    {
        if (currentTarget.data.dead || Vector3.Distance(currentTarget.Center, character.Center) > LoseRange) SetCurrentTarget(null);
    }

    public void TeleportFarAway() => transform.position = farAway;
}

public class AmbienceAudio : MonoBehaviour
{
    public AudioClip[] nightStinger;
    public AudioClip[] sunSetStinger;
}

public class BerryBush : MonoBehaviour { }
