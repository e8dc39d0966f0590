/*
 * Tick fills Meter from 0 to 1 while the local player is alive, awake and inside a safe zone at
 * night. The rate is scaled by bugle and roast multipliers and spread over CozyFullSeconds. Burst
 * adds one-off amounts from a finished roast and from emotes, but only while warming and below
 * full, and sets a short popup that HintText shows. Emote sync compares the local player's last
 * emote with other characters' recent ones at the same fire. Leaving a level resets the meter and
 * the emote records.
 */
using System.Collections.Generic;
using UnityEngine;
using Zorro.Core;

namespace NightCamp.Systems;

// Warming-up meter: sit in warmth (any fire's light), and fill faster with
// bugle music playing nearby or a roast cooking. Reaching full only changes
// the prompt; the bonus (meter mapped onto stamina) lands on waking.
internal static class Cozy
{
    private const float BugleMultiplier = 2f;
    private const float RoastMultiplier = 2f;
    /// <summary>
    /// With both boosts active, 2 × 2 = 4 is clipped to 3.
    /// </summary>
    private const float MaxMultiplier = 3f; // music + roasting together
    private const float RoastDoneBurst = 0.08f;   // 8%
    private const float EmoteBurst = 0.03f;       // 3%
    private const float EmoteSyncBurst = 0.06f;   // 6%
    /// <summary>
    /// Seconds before the same emote name earns a plain burst again; sync bursts ignore this.
    /// </summary>
    private const float EmoteCooldown = 15f;
    /// <summary>
    /// Two identical emotes count as in sync when they are at most this many seconds apart.
    /// </summary>
    private const float EmoteSyncWindow = 3f;
    private const float PopupSeconds = 1.5f;

    public static float Meter { get; private set; }
    public static bool Warming { get; private set; }
    /// <summary>
    /// Cleared when leaving a level, when the local player holds nothing, and by the campfire
    /// patches.
    /// </summary>
    public static bool Roasting;

    private static bool bugle;
    // Reward cooldown per emote.
    private static readonly Dictionary<string, float> emoteRewardedAt = new();
    // The local player's last emote, matched against the others' for sync.
    private static float myEmoteAt = -99f;
    /// <summary>
    /// Holds only the latest emote per character; stale or destroyed keys are skipped by the null
    /// check in OnEmote.
    /// </summary>
    private static readonly Dictionary<Character, (string emote, float at)> otherEmotes = new();
    private static string popup;
    private static float popupUntil;
    private static string myEmote;
    private static bool myEmoteSynced;

    public static void Tick()
    {
        Character me = Character.localCharacter;
        if (!Game.InLevel) { Meter = 0f; Warming = false; Roasting = false; emoteRewardedAt.Clear(); otherEmotes.Clear(); return; }
        if (!Game.IsNightish)
        {
            // Past sunrise: unused warmth is lost unless asleep, so the meter
            // never carries into daytime.
            if (!SleepManager.IsSleeping) Meter = 0f;
            Warming = false;
            return;
        }

        // Asleep, dead or outside every safe zone means no warming and no bugle boost.
        Warming = !SleepManager.IsSleeping && !me.data.dead && SafeZones.IsInSafeZone(me);
        bugle = Warming && SomeoneBuglingAtMyFire(me);
        if (!Warming) return;

        float mult = 1f;
        if (bugle) mult *= BugleMultiplier;
        if (Roasting && me.data.currentItem == null) Roasting = false; // roast took / pot put away
        if (Roasting) mult *= RoastMultiplier;
        mult = Mathf.Min(mult, MaxMultiplier);

        // Example: with CozyFullSeconds at 120, the meter fills in 120 s alone, in 60 s with
        // music, and in 40 s with music and roasting. Max(1, …) keeps the divisor at 1 or more.
        Add(Time.deltaTime * mult / Mathf.Max(1f, Plugin.CozyFullSeconds.Value));
    }

    private static void Add(float amount) => Meter = Mathf.Clamp01(Meter + amount);

    private static void Burst(float amount, string label)
    {
        // The amount is clamped by Add, so a burst at 0.97 ends at 1 while the popup still shows
        // the full amount.
        if (!Warming || Meter >= 1f) return;
        Add(amount);
        // Example: 0.06 with the label "in sync!" becomes "+6% in sync!".
        popup = $"+{Mathf.RoundToInt(amount * 100f)}% {label}";
        popupUntil = Time.time + PopupSeconds;
    }

    private static bool SomeoneBuglingAtMyFire(Character me)
    {
        // Bugling warms everyone by that fire, not just the player blowing.
        if (!SafeZones.TryGetZone(me.Center, out var myFire)) return false;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.data.dead) continue;
            var item = c.data.currentItem;
            if (item == null) continue;
            var bugleSfx = item.GetComponent<BugleSFX>();
            if (bugleSfx == null || !bugleSfx.hold) continue;
            if (SafeZones.TryGetZone(c.Center, out var theirFire)
                && Vector3.Distance(myFire, theirFire) < 0.5f) return true;
        }
        return false;
    }

    // Patch calls: a finished roast, and anyone's character emotes.
    public static void OnRoastFinished() => Burst(RoastDoneBurst, "roasting");

    public static void OnEmote(Character who, string emote)
    {
        Character me = Character.localCharacter;
        // Because of this return, others' emotes made while the local player isn't warming are
        // never recorded.
        if (who == null || me == null || !Warming || !Game.IsNightish) return;
        float now = Time.time;

        // A sync match returns early, so it neither takes the plain emote burst nor starts that
        // emote's cooldown.
        if (who == me)
        {
            myEmote = emote;
            myEmoteAt = now;
            myEmoteSynced = false;
            foreach (var kv in otherEmotes)
                if (kv.Key != null && kv.Value.emote == emote && now - kv.Value.at <= EmoteSyncWindow
                    && AtSameFire(me, kv.Key))
                {
                    myEmoteSynced = true;
                    Burst(EmoteSyncBurst, "in sync!");
                    return;
                }
            // Example: a wave rewarded at t=10 gives nothing at t=20 and is rewarded again at
            // t=26.
            if (emoteRewardedAt.TryGetValue(emote, out float at) && now - at < EmoteCooldown) return;
            emoteRewardedAt[emote] = now;
            Burst(EmoteBurst, "emote");
        }
        else
        {
            otherEmotes[who] = (emote, now);
            // You wave second — still counts.
            if (!myEmoteSynced && myEmote == emote && now - myEmoteAt <= EmoteSyncWindow
                && AtSameFire(me, who))
            {
                myEmoteSynced = true;
                Burst(EmoteSyncBurst, "in sync!");
            }
        }
    }

    private static bool AtSameFire(Character a, Character b)
        => SafeZones.TryGetZone(a.Center, out var fa)
           && SafeZones.TryGetZone(b.Center, out var fb)
           && Vector3.Distance(fa, fb) < 0.5f;

    // Waking up: the meter becomes stamina.
    public static float GrantBonus()
    {
        Character c = Character.localCharacter;
        // Example: a meter of 0.5 with CozyBonusStamina at 0.4 gives 0.2 extra stamina. The meter
        // is emptied either way.
        float bonus = Meter * Plugin.CozyBonusStamina.Value;
        Meter = 0f;
        // A tiny bonus is not applied but is still returned; SleepManager uses the same 0.001
        // threshold to choose its wake message.
        if (c != null && bonus > 0.001f) c.AddExtraStamina(bonus);
        Plugin.Log.LogInfo($"Cozy bonus on waking: +{bonus:0.00} extra stamina");
        return bonus;
    }

    public static string HintText
    {
        get
        {
            // A full meter shows only the sleep prompt, without the boost notes.
            if (Meter >= 1f) return "Sleep now to get additional stamina";
            // Flooring keeps 99.9% shown as 99 until the meter is actually full.
            string text = $"Warming up by the fire... {Mathf.FloorToInt(Meter * 100f)}%";
            var notes = new List<string>();
            if (bugle) notes.Add("music x2");
            if (Roasting) notes.Add("roasting x2");
            if (popup != null && Time.time < popupUntil) notes.Add(popup);
            // Notes go on a second, smaller line, separated by three spaces.
            if (notes.Count > 0) text += "\n<size=70%>" + string.Join("   ", notes) + "</size>";
            return text;
        }
    }
}
