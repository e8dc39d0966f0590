// Does the host's part for NightCamp where no real host can run: loads NightCamp.dll as the mod loader does,
// starts the game (assets, room, level), then runs the game on and takes a player's typed commands, one a line.
using System;
using System.Globalization;
using System.IO;
using System.Linq;
using BepInEx.Bootstrap;
using TMPro;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.InputSystem.Controls;
using UnityEngine.UI;

const float Step = 0.05f;
const string Usage = "usage: wait S | key F6..F10|Space | hold S | use S | look X Y Z | goto X Z | slot N | drop | emote NAME | screen | quit";

Chainloader.LoadPlugins(Path.Combine(AppContext.BaseDirectory, "NightCamp.dll"));
GameLoader.Start();
Run(Step);

string line;
while ((line = Console.ReadLine()) != null && line.Trim() != "quit")
{
    var words = line.Split(' ', StringSplitOptions.RemoveEmptyEntries);
    if (words.Length > 0 && !Command(words)) Console.WriteLine(Usage);
}

bool Command(string[] w)
{
    var me = Character.localCharacter;
    float Number(int i) => float.Parse(w[i], CultureInfo.InvariantCulture);
    try
    {
        switch (w[0])
        {
            case "wait" when w.Length == 2: Run(Number(1)); return true;
            case "key" when w.Length == 2 && Keyboard.current[w[1]] is KeyControl key: Press(key, 0f); return true;
            case "hold" when w.Length == 2: Press(Keyboard.current.eKey, Number(1)); return true;
            case "use" when w.Length == 2: Press(Mouse.current.leftButton, Number(1)); return true;
            case "look" when w.Length == 4:
                me.data.lookDirection = (new Vector3(Number(1), Number(2), Number(3)) - MainCamera.instance.transform.position).normalized;
                break;
            case "goto" when w.Length == 3:
                Physics.Raycast(new Vector3(Number(1), 100f, Number(2)), Vector3.down, out var hit, 200f, HelperFunctions.GetMask(HelperFunctions.LayerType.TerrainMap));
                me.transform.position = hit.point;
                break;
            case "slot" when w.Length == 2: me.refs.items.EquipSlot(Optionable<byte>.Some(byte.Parse(w[1]))); break;
            case "drop" when w.Length == 1: me.player.DropBackpack(); break;
            case "emote" when w.Length == 2: me.refs.animations.PlayEmote(w[1]); break;
            case "screen" when w.Length == 1: Screen(); return true;
            default: return false;
        }
    }
    catch (Exception e) when (e is FormatException or OverflowException) { return false; }
    Run(Step);
    return true;
}

// Runs the game on for the given seconds, in frames of a fixed step.
void Run(float seconds)
{
    for (int i = 0; i < Math.Max(1, (int)Math.Round(seconds / Step)); i++) Engine.RunFrame(Step);
}

// Presses a button, holds it for the given seconds (one frame at least) and lets go.
void Press(ButtonControl button, float seconds)
{
    button.Press();
    Run(seconds);
    button.Release();
    Run(Step);
}

// What the screen shows: the prompt, the HUD texts, the fade, the scout, the clock and the items lying within 60 m.
void Screen()
{
    var gui = GUIManager.instance;
    var me = Character.localCharacter;
    var clock = DayNightManager.instance;
    Console.WriteLine($"[Screen] looking at: {gui.interactNameText.text} | {gui.interactPromptText.text}");
    foreach (var text in UnityEngine.Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None))
        if (text != gui.interactNameText && text != gui.interactPromptText && text.text.Length > 0) Console.WriteLine("[Screen] HUD: " + text.text);
    var fade = UnityEngine.Object.FindObjectsByType<Image>(FindObjectsSortMode.None).FirstOrDefault(i => i.name == "Fade");
    Console.WriteLine($"[Screen] fade {(fade != null && fade.enabled ? fade.color.a : 0f):0.00}");
    var item = me.data.currentItem;
    var inHand = item == null ? "nothing" : item.GetName() + (item.cooking != null ? $" (cooked {item.cooking.timesCooked}x)" : "");
    var onBack = me.player.backpackSlot.IsEmpty() ? "nothing" : me.player.backpackSlot.GetPrefabName();
    Console.WriteLine($"[Screen] cold {me.refs.afflictions.GetCurrentStatus(CharacterAfflictions.STATUSTYPE.Cold):0.000}, extra stamina {me.data.extraStamina:0.00}, in hand: {inHand}, on back: {onBack}");
    Console.WriteLine($"[Screen] clock {clock.timeOfDay:0.00} h, day {clock.dayCount}");
    var lying = UnityEngine.Object.FindObjectsByType<Item>(FindObjectsSortMode.None).Where(i => i.itemState == ItemState.Ground)
        .Select(i => (item: i, distance: Vector3.Distance(i.Center(), me.transform.position))).Where(l => l.distance <= 60f);
    foreach (var (thing, _) in lying.OrderBy(l => l.distance)) Console.WriteLine($"[Screen] lying: {thing.GetName()} at {thing.Center()}");
}
