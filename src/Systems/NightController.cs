using UnityEngine;

namespace NightCamp.Systems;

// Times the dusk warning off the game's own day/night cycle and plays one of
// the game's own stinger clips.
internal static class NightController
{
    private static float lastHour = -1f;
    private static AudioSource audio;

    public static void Tick()
    {
        // Resetting to -1 outside levels stops a warning firing from the jump between runs.
        if (!Game.InLevel) { lastHour = -1f; return; }

        DayNightManager clock = Game.Clock;
        float hour = clock.timeOfDay;
        if (lastHour >= 0f)
        {
            if (Crossed(lastHour, hour, Plugin.WarningHour.Value))
            {
                PlayWarning();
                Hud.Show("Night is coming! Build a campfire and pitch your tent.", 8f);
            }
            // The dusk message is keyed to the clock's own day end, not the setting.
            if (Crossed(lastHour, hour, clock.dayEnd))
                Hud.Show("Night has fallen. Stay close to the fire...", 6f);
        }
        lastHour = hour;
    }

    private static bool Crossed(float from, float to, float hour)
        => from < hour && to >= hour && to - from < 1f;

    public static void PlayWarning()
    {
        // The clips live on a scene object; ambience may have despawned, so
        // find it fresh and fall back to the sunset stinger.
        var ambience = Object.FindFirstObjectByType<AmbienceAudio>();
        AudioClip clip = null;
        if (ambience != null)
            clip = Pick(ambience.nightStinger) ?? Pick(ambience.sunSetStinger);
        if (clip == null) { Plugin.Log.LogWarning("No night stinger clip found for the dusk warning."); return; }

        if (audio == null)
        {
            var go = new GameObject("NightCamp_Audio");
            Object.DontDestroyOnLoad(go);
            audio = go.AddComponent<AudioSource>();
            // Fully 2D, so the stinger plays at the same volume wherever the listener is.
            audio.spatialBlend = 0f;
            audio.playOnAwake = false;
        }
        audio.PlayOneShot(clip, Plugin.WarningVolume.Value);
    }

    private static AudioClip Pick(AudioClip[] clips)
        => clips != null && clips.Length > 0 ? clips[Random.Range(0, clips.Length)] : null;
}
