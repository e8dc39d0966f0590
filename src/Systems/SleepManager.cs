using ExitGames.Client.Photon;
using Photon.Pun;
using UnityEngine;

namespace NightCamp.Systems;

// Sleeping in a tent fades the screen. When every living player is asleep or
// passed out, and at least one of them sleeps in a tent, the host skips to
// morning. Sleepers wake at sunrise, with the jump input, on death, or when
// something grabs them.
internal static class SleepManager
{
    private const string SleepKey = "nc_sleep";
    private const float SkipDelay = 2.5f;

    public static bool IsSleeping { get; private set; }
    public static float Fade { get; private set; }
    public static int Asleep { get; private set; }
    public static int Needed { get; private set; }

    private static int sleepers;
    private static World.PlacedTent tent;
    private static float allAsleepSince = -1f;
    private static float nextCount;

    public static void StartSleeping(World.PlacedTent inTent)
    {
        tent = inTent;
        IsSleeping = true;
        SetShared(true);
    }

    public static void Wake(string message = null)
    {
        if (!IsSleeping) return;
        IsSleeping = false;
        tent = null;
        SetShared(false);
        if (message != null) Hud.Show(message, 4f);
    }

    public static void Tick()
    {
        // Host reverted to a lobby (or left): nobody's really asleep anymore
        // and the next run mustn't start asleep.
        if (!Game.InLevel)
        {
            // Sleep is cleared here without Wake, so no message shows and no bonus is granted.
            if (IsSleeping) { IsSleeping = false; tent = null; SetShared(false); }
            Fade = 0f;
            return;
        }
        Character c = Character.localCharacter;

        if (IsSleeping)
        {
            // Sunrise while asleep grants the warmth bonus before waking, since Wake does not.
            if (!Game.IsNightish)
            {
                float gain = Cozy.GrantBonus();
                Wake(gain > 0.001f ? "Good morning! The warm night gave you extra stamina."
                                   : "Good morning! You feel rested.");
            }
            else if (c.data.dead || tent == null)
                Wake();
            else if (c.data.grabbingPlayer != null)
                Wake("Something grabbed you!");
        }

        // At 0.6 per second, fading to 0.92 takes about 1.5s.
        Fade = Mathf.MoveTowards(Fade, IsSleeping ? 0.92f : 0f, Time.deltaTime * 0.6f);

        if (Time.unscaledTime >= nextCount)
        {
            // Counting runs twice a second on every client so the HUD numbers stay current; only
            // the host can skip.
            nextCount = Time.unscaledTime + 0.5f;
            Count();
            if (PhotonNetwork.IsMasterClient) HostCheckSkip();
        }
    }

    // Counts living players, those sleeping in a tent, and those asleep or
    // fully passed out.
    private static void Count()
    {
        int asleep = 0, living = 0, inTents = 0;
        foreach (var c in Character.AllCharacters)
        {
            if (c == null || c.isBot || c.data.dead) continue;
            living++;
            bool slept = IsAsleep(c);
            if (slept) inTents++;
            // Passed-out players count toward everyone asleep, but only tent sleepers count as
            // sleepers.
            if (slept || c.data.fullyPassedOut) asleep++;
        }
        sleepers = inTents;
        Asleep = asleep;
        Needed = living;
    }

    private static void HostCheckSkip()
    {
        // Any break in the conditions restarts the wait, so everyone must stay asleep for a full
        // 2.5s.
        if (!Game.IsNightish || Needed == 0 || Asleep < Needed || sleepers == 0)
        { allAsleepSince = -1f; return; }

        // The first qualifying check only starts the timer.
        if (allAsleepSince < 0f) { allAsleepSince = Time.unscaledTime; return; }
        if (Time.unscaledTime - allAsleepSince < SkipDelay) return;
        allAsleepSince = -1f;

        // Skip to an hour after day start, on the next day if it's still before midnight.
        DayNightManager clock = Game.Clock;
        // Before noon counts as already past midnight, so the day stays the same; at noon or later
        // it advances one.
        int day = clock.timeOfDay >= 12f ? clock.dayCount + 1 : clock.dayCount;
        if (clock.timeOfDay >= 12f) clock.passedMidnight = false;
        Game.SetTimeForAll(clock.dayStart + 1f, day);
        Plugin.Log.LogInfo($"Everyone is asleep - skipping to morning of day {day}.");
    }

    private static bool IsAsleep(Character c)
    {
        Photon.Realtime.Player owner = c.photonView.Owner;
        // Players whose property is missing or not a bool count as awake.
        return owner != null && owner.CustomProperties.TryGetValue(SleepKey, out object v) && v is bool b && b;
    }

    // Written to our own player's custom properties so everyone can see who's
    // in a tent.
    private static void SetShared(bool asleep)
    {
        // Outside a room nothing is written.
        if (PhotonNetwork.InRoom)
            PhotonNetwork.LocalPlayer.SetCustomProperties(new Hashtable { { SleepKey, asleep } });
    }
}
