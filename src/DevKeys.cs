/*
 * Developer hotkeys, polled each frame from the runner, that only act while developer mode is on,
 * a keyboard exists and a level is loaded. Time keys move the shared clock through the host. Spawn
 * keys drop items around the local character. The log key dumps clock, sleep, campfire, branch,
 * nearby-mesh and Scout Master state.
 */
using System.Linq;
using Photon.Pun;
using UnityEngine;
using UnityEngine.InputSystem;
using NightCamp.Systems;
using NightCamp.Items;

namespace NightCamp
{
    internal static class DevKeys
    {
        public static void Tick()
        {
            // Any failing check skips every hotkey this frame; the level check also ensures a
            // local character exists for the spawns below.
            if (!Plugin.DeveloperMode.Value || Keyboard.current == null || !Game.InLevel) return;
            var kb = Keyboard.current; var me = Character.localCharacter;

            // With the default warning hour of 19.5 this jumps to 19.4, a few in-game minutes
            // before the dusk warning.
            if (kb.f6Key.wasPressedThisFrame) SetTime(Plugin.WarningHour.Value - 0.1f);       // warning starting
            if (kb.f10Key.wasPressedThisFrame) SetTime(Game.Clock.dayEnd - .1f);              // night about to start
            if (kb.f7Key.wasPressedThisFrame) BranchScatter.SpawnItemNear(me, ItemRegistry.TentName, 2f);
            // Three branches land at distances of 1.5, 2.0 and 2.5 from the character.
            if (kb.f8Key.wasPressedThisFrame) for (int i = 0; i < 3; i++) BranchScatter.SpawnItemNear(me, ItemRegistry.BranchesName, 1.5f + i * .5f);
            if (kb.f9Key.wasPressedThisFrame) LogState(me);
        }

        static void SetTime(float hour)
        {
            // On clients the key only logs a warning and the clock is left alone.
            if (!PhotonNetwork.IsMasterClient) { Plugin.Log.LogWarning("Only the host can change the time."); return; }
            // The current day count is passed through, so only the hour changes.
            Game.SetTimeForAll(hour, Game.Clock.dayCount);
            Plugin.Log.LogInfo($"Time set to {hour:0.00}");
        }

        static void LogState(Character me)
        {
            var clk = Game.Clock;
            Plugin.Log.LogInfo($"time {clk.timeOfDay:0.00} day {clk.dayCount} night={Game.IsNight} nightish={Game.IsNightish} | " +
                               $"inZone={SafeZones.IsInSafeZone(me)} sleeping={SleepManager.IsSleeping} ({SleepManager.Asleep}/{SleepManager.Needed}) | " +
                               $"firePits={World.FirePit.All.Count} (lit {World.FirePit.All.Count(p => p.lit)}) tents={World.PlacedTent.All.Count} | " +
                               $"branches on ground={Item.ALL_ITEMS.Count(i => i != null && ItemRegistry.IsBranches(i) && i.itemState == ItemState.Ground)}");
            if (MainCamera.instance != null)
            {
                var cam = MainCamera.instance.transform;
                var spot = cam.position + cam.forward * 2f;
                // SqrDistance below 4 keeps renderers whose bounds come within 2 m of a point 2 m
                // ahead of the camera. Names get the parent's name as a prefix, are deduplicated
                // and are capped at 20.
                var hits = Object.FindObjectsByType<MeshRenderer>(FindObjectsSortMode.None)
                                 .Where(r => r.bounds.SqrDistance(spot) < 4f)
                                 .Select(r => (r.transform.parent != null ? r.transform.parent.name + "/" : "") + r.name)
                                 .Distinct().Take(20);
                Plugin.Log.LogInfo("Meshes in front of you: " + string.Join(", ", hits));
            }
            if (Scoutmaster.GetPrimaryScoutmaster(out var sm))
                Plugin.Log.LogInfo($"Scout Master: target={(sm.currentTarget ? sm.currentTarget.characterName : "none")} " +
                                   $"forced={sm.targetForced} pos={sm.character?.Center} preventSpawning={sm.preventSpawning}");
            else
                Plugin.Log.LogInfo("Scout Master: none in this level");
        }
    }
}
