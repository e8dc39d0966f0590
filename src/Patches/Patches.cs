using HarmonyLib;
using NightCamp.Systems;
using TMPro;
using UnityEngine;

namespace NightCamp.Patches;

// RPCA_PlayRemove runs on every client when anyone emotes.
[HarmonyPatch(typeof(CharacterAnimations), nameof(CharacterAnimations.RPCA_PlayRemove))]
internal static class EmotePatch
{
    private static void Postfix(CharacterAnimations __instance, string emoteName)
    {
        Cozy.OnEmote(__instance.character, emoteName);
    }
}

// Roasting bonus: the local player interacts with a campfire while an item is
// cooking. A finished or cancelled cast clears it.
[HarmonyPatch(typeof(Campfire))]
internal static class CampfireRoastPatch
{
    [HarmonyPostfix]
    [HarmonyPatch(nameof(Campfire.Interact))]
    private static void Interact(Campfire __instance, Character interactor)
    {
        // Only the local player's interaction sets Roasting, since Cozy tracks only the local
        // meter.
        if (interactor != null && interactor.IsLocal && __instance.currentlyCookingItem != null)
            Cozy.Roasting = true;
    }

    [HarmonyPrefix]
    [HarmonyPatch(nameof(Campfire.Interact_CastFinished))]
    private static void CastFinished(Campfire __instance, Character interactor)
    {
        // Before base runs, while currentlyCookingItem is still set.
        if (interactor != null && interactor.IsLocal && __instance.Lit && __instance.currentlyCookingItem != null)
            Cozy.OnRoastFinished();
        // Cleared whether or not the burst was granted, so a finished cast always ends the
        // multiplier.
        Cozy.Roasting = false;
    }

    [HarmonyPostfix]
    [HarmonyPatch(nameof(Campfire.CancelCast))]
    private static void Cancel() => Cozy.Roasting = false;
}

[HarmonyPatch(typeof(CharacterAfflictions), nameof(CharacterAfflictions.AddStatus))]
internal static class ColdPatch
{
    private static void Prefix(CharacterAfflictions __instance,
        CharacterAfflictions.STATUSTYPE statusType, ref float amount)
    {
        // Only added cold is reduced; removing cold and other statuses pass unchanged.
        if (statusType != CharacterAfflictions.STATUSTYPE.Cold || amount <= 0f) return;

        Character c = __instance.character;
        if (c == null || !c.IsLocal) return;
        if (!World.FirePit.Warms(c.Center)) return;

        // The setting is clamped to 0..1, so a protection of 0.75 leaves a quarter of the cold and
        // no value can turn cold into warmth.
        amount *= 1f - Mathf.Clamp01(Plugin.ColdProtection.Value);
    }
}

// A tent worn on the back drops as the packed tent, and its worn visual
// can't be interacted with.
[HarmonyPatch(typeof(BackpackSlot), nameof(BackpackSlot.GetPrefabName))]
internal static class BackpackSlotNamePatch
{
    private static void Postfix(BackpackSlot __instance, ref string __result)
    {
        if (__instance.backpackType == Items.ItemRegistry.TentType) __result = Items.ItemRegistry.TentName;
    }
}

[HarmonyPatch(typeof(BackpackOnBackVisuals), nameof(BackpackOnBackVisuals.IsInteractible))]
internal static class WornTentPatch
{
    private static void Postfix(BackpackOnBackVisuals __instance, ref bool __result)
    {
        Character c = __instance.character;
        // Only tent backpacks are blocked; other worn packs keep their base result.
        if (c != null && c.player != null && c.player.backpackSlot.backpackType == Items.ItemRegistry.TentType)
            __result = false;
    }
}

[HarmonyPatch(typeof(Interaction), "DoInteractableRaycasts")]
internal static class InteractionPatch
{
    // Runs after the game's own raycasts: looking at a packed tent targets its
    // tent handle instead of the backpack; with nothing else in view, a bush
    // may be targeted.
    private static void Postfix(ref IInteractible interactableResult)
    {
        if (interactableResult is Backpack b && Items.ItemRegistry.IsTent(b)
            && b.TryGetComponent(out Items.TentHandle handle))
        {
            interactableResult = handle;
            return;
        }
        // Bushes are only offered when the game found nothing else, so they never override a real
        // target.
        if (interactableResult == null && Game.InLevel)
            interactableResult = World.Bushes.FindLookedAt();
    }
}

[HarmonyPatch(typeof(Constructable), nameof(Constructable.FinishConstruction))]
internal static class ConstructablePatch
{
    // Finishing construction with a branch marker asks for the branch fire to
    // be placed at the preview and destroys the item instead.
    private static bool Prefix(Constructable __instance, ref GameObject __result)
    {
        if (__instance.GetComponent<Items.BranchMarker>() == null) return true;
        __result = null;
        // Returning false skips the base method whether or not a branch fire is requested, so a
        // branch item never becomes a normal construction.
        if (!__instance.constructing || __instance.currentPreview == null) return false;

        var preview = __instance.currentPreview.transform;
        Net.ModNet.RequestPlaceBranch(preview.position, preview.rotation);

        Character c = Character.localCharacter;
        // The slot is emptied locally too, so the carried weight updates right away.
        if (c != null && c.data.currentItem == __instance.item)
        {
            Player.localPlayer.EmptySlot(c.refs.items.currentSelectedSlot, true);
            c.refs.afflictions.UpdateWeight();
        }

        Photon.Pun.PhotonNetwork.Destroy(__instance.gameObject);
        return false;
    }
}

// While asleep, all input is dropped except looking around; jump gets up.
[HarmonyPatch(typeof(CharacterInput), nameof(CharacterInput.Sample))]
internal static class SleepInputPatch
{
    private static void Postfix(CharacterInput __instance)
    {
        if (!SleepManager.IsSleeping) return;
        Character c = Character.localCharacter;
        if (c == null || c.input != __instance) return;

        bool jump = __instance.jumpWasPressed;
        Vector2 look = __instance.lookInput;
        // The look input is saved first because ResetInput clears it too.
        __instance.ResetInput();
        __instance.lookInput = look;
        if (jump) SleepManager.Wake("You got up.");
    }
}

// The base prompt is only rebuilt when the target changes, but every label
// here changes on its own (warmth fills, a fire lights, a tent is taken down).
[HarmonyPatch(typeof(GUIManager), "LateUpdate")]
internal static class PromptRefreshPatch
{
    private static void Postfix(GUIManager __instance)
    {
        if (__instance.currentInteractable is not World.FirePit and not World.PlacedTent
            and not Items.TentHandle and not World.BushTarget || (Object)__instance.currentInteractable == null) return;
        if (__instance.interactPromptText.text != __instance.currentInteractable.GetInteractionText())
            __instance.RefreshInteractablePrompt();
    }
}
