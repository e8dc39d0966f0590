/*
 * Shared level checks, night tests and a host-only clock setter built on the game's day/night
 * manager.
 */
using Photon.Pun;
using NightCamp.Net;

namespace NightCamp.Systems
{
    internal static class Game
    {
        public static DayNightManager Clock => DayNightManager.instance;

        public static bool InLevel =>
            GameUtils.instance != null && !GameUtils.instance.m_inAirport &&
            DayNightManager.instance != null && Character.localCharacter != null && PhotonNetwork.InRoom;

        public static bool IsNight => Clock != null && Clock.isDay < 0.5f;
        /// <summary>
        /// Covers the span from the warning hour through midnight until the clock's day start; for
        /// example, 23.0 counts with the default warning hour of 19.5.
        /// </summary>
        public static bool IsNightish => Clock != null && (Clock.timeOfDay >= Plugin.WarningHour.Value || Clock.timeOfDay < Clock.dayStart);

        public static void SetTimeForAll(float hour, int day)
        {
            var clk = Clock;
            if (clk == null || !PhotonNetwork.IsMasterClient) return;
            clk.timeOfDay = hour;
            clk.dayCount = day;
            // Local fields are set first, then the sync call is sent to every client, this one
            // included.
            clk.photonView.RPC("RPCA_SyncTime", RpcTarget.All, day, hour);
        }
    }
}
