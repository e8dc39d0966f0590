/*
 * Plugin entry point: on load it binds each config entry, applies the Harmony patches in this
 * assembly and creates a hidden object that carries the runner driving the per-frame systems. The
 * entries are public static so the other systems read each setting through its Value.
 */
using BepInEx;
using BepInEx.Configuration;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;

namespace NightCamp
{
    [BepInPlugin(GUID, NAME, VERSION)]
    public class Plugin : BaseUnityPlugin
    {
        public const string GUID = "torbedor.nightcamp";
        public const string NAME = "NightCamp";
        public const string VERSION = "0.4.0";

        /// <summary>
        /// Assigned first in Awake, so anything that logs after loading finds it set.
        /// </summary>
        internal static ManualLogSource Log;

        /// <summary>
        /// These fields start out null and are bound only in Awake, so reading any entry before the
        /// plugin loads throws.
        /// </summary>
        public static ConfigEntry<float> WarningHour, WarningVolume;
        public static ConfigEntry<float> FireZoneRadius, ColdProtection;
        public static ConfigEntry<int> BranchesToBuild, MaxBranchesNearPlayers;
        public static ConfigEntry<float> BranchSpawnInterval;
        public static ConfigEntry<float> CozyFullSeconds, CozyBonusStamina;
        public static ConfigEntry<float> BushBranchChance;
        public static ConfigEntry<string> BushNameKeywords;
        public static ConfigEntry<float> NightHuntInterval;
        public static ConfigEntry<bool> TentAtRunStart;
        public static ConfigEntry<string> BranchesSourceItem;
        public static ConfigEntry<bool> DeveloperMode;

        private void Awake()
        {
            Log = Logger;
            // Read live by the F6 hotkey and by Game.IsNightish, which treats the span from this
            // hour until the clock's day start as nightish.
            WarningHour = Config.Bind("Night", "WarningHour", 19.5f, "In-game hour (0-24) when the 'night is coming' warning plays. Night starts at 21:00. Sleeping is allowed from this hour on.");
            WarningVolume = Config.Bind("Night", "WarningVolume", 0.8f, "Volume of the dusk warning sound (0-1).");
            FireZoneRadius = Config.Bind("Campfire", "FireZoneRadius", 8f, "Radius in meters of the safe zone around a lit player-built campfire.");
            ColdProtection = Config.Bind("Campfire", "ColdProtection", 0.8f, "Share (0-1) of incoming cold blocked while at a lit player-built campfire (snow, wind, night cold). Existing cold also melts away there.");
            BranchesToBuild = Config.Bind("Campfire", "BranchesToBuild", 3, "Branches needed in a pile before it can be lit.");
            MaxBranchesNearPlayers = Config.Bind("Branches", "MaxBranchesNearPlayers", 12, "The host keeps scattering branches around players until this many lie within 150 m of someone.");
            BranchSpawnInterval = Config.Bind("Branches", "SpawnInterval", 10f, "Seconds between branch scatter attempts.");
            CozyFullSeconds = Config.Bind("Cozy", "FullAfterSeconds", 90f, "Real seconds awake at a lit campfire at night to fill the cozy meter.");
            CozyBonusStamina = Config.Bind("Cozy", "BonusStamina", 0.25f, "Bonus stamina (1 = a full extra bar) for sleeping with a full cozy meter; scales with the meter.");
            BushBranchChance = Config.Bind("Branches", "BushBranchChance", 0.8f, "Chance (0-1) that searching a bush drops a branch. Each bush can be searched once per level.");
            BushNameKeywords = Config.Bind("Branches", "BushNameKeywords", "bush,shrub", "Comma-separated words; level objects whose name contains one of them can be searched for branches.");
            NightHuntInterval = Config.Bind("ScoutMaster", "NightHuntInterval", 20f, "At night, seconds between the Scout Master picking a new victim outside a campfire zone.");
            TentAtRunStart = Config.Bind("Tent", "TentAtRunStart", true, "The host spawns a tent next to themselves at the start of a level if nobody has one.");
            BranchesSourceItem = Config.Bind("Advanced", "BranchesSourceItem", "", "Prefab name of the placeable item that Branches is cloned from. Empty = pick automatically (see log).");
            DeveloperMode = Config.Bind("Developer", "DeveloperMode", false, "Enables debug hotkeys: F6 time->19:24, F7 spawn tent, F8 spawn 3 branches, F9 log state, F10 time->20:54.");

            // The plugin GUID doubles as the Harmony id for every patch applied here.
            new Harmony(GUID).PatchAll();

            // The runner lives on its own object that is kept across scene loads and hidden from
            // the hierarchy and from saving, so its Update keeps ticking through level changes.
            var go = new GameObject("NightCamp_Runner");
            DontDestroyOnLoad(go);
            go.hideFlags = HideFlags.HideAndDontSave;
            go.AddComponent<Runner>();

            Log.LogInfo($"{NAME} {VERSION} loaded");
        }
    }
}
