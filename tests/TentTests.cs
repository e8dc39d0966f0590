using System.Linq;
using NightCamp.Items;
using NightCamp.Systems;
using NightCamp.World;
using Photon.Pun;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using Xunit;

namespace NightCamp.Tests
{
    public class TentTests
    {
        static readonly Vector3 TentAt = new Vector3(0f, 0f, 3f);
        static DayNightManager Clock => DayNightManager.instance;
        static Character Bot => Character.AllCharacters.First(c => c.characterName == "Bot");

        static string Hud(string name) =>
            Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsSortMode.None).FirstOrDefault(t => t.name == name)?.text;
        static string Prompt => GUIManager.instance.interactPromptText.text;
        static Item[] Tents() => Item.ALL_ITEMS.Where(i => i && ItemRegistry.IsTent(i)).ToArray();

        static PlacedTent Pitch() =>
            PhotonNetwork.InstantiateRoomObject("NC_PlacedTent", TentAt, Quaternion.identity).GetComponent<PlacedTent>();

        // Night at the given hour, a lit pit beside the scout, a pitched tent in view.
        static void Camp(float hour = 22f, int day = 1)
        {
            Host.SetTime(hour, day);
            Host.LitPit(new Vector3(-2f, 0f, 2f));
            Pitch();
            Host.LookAt(TentAt + Vector3.up * 0.5f);
        }

        static void Sleep() => Host.Hold(1.7f);

        static float Gain(System.Action a)
        {
            float m = Cozy.Meter;
            a();
            return Cozy.Meter - m;
        }

        [Fact]
        public void TentItem_QuickPressWears_DroppingGivesTheTentItem_HoldingPitchesWhereItLay()
        {
            Host.NewLevel();
            Host.Spawn("NC_Tent", new Vector3(0f, 0f, 2f));
            Host.LookAt(new Vector3(0f, 0.3f, 2f));
            Host.Hold(0f);
            Assert.Equal(ItemRegistry.TentType, Host.Me.player.backpackSlot.backpackType);
            Assert.Empty(Tents());

            Host.Me.player.DropBackpack();
            Host.Run(Host.Step);
            var t = Assert.Single(Tents());
            Assert.True(Host.Me.player.backpackSlot.IsEmpty());

            var at = t.transform.position;
            Host.LookAt(at + Vector3.up * 0.3f);
            Host.Hold(2.6f);
            Assert.Empty(Tents());
            Assert.Equal(at, Assert.Single(PlacedTent.All).transform.position);
            Assert.True(Host.Me.player.backpackSlot.IsEmpty());
        }

        [Fact]
        public void PitchedTent_PacksUpByDay_AndAtNightByALitFireTheScoutSleepsInIt()
        {
            Host.NewLevel();
            Host.SetTime(10f);
            Pitch();
            Host.LookAt(TentAt + Vector3.up * 0.5f);
            Assert.Equal("Pack up tent", Prompt);
            Host.Hold(2.2f);
            Assert.Empty(PlacedTent.All);
            Assert.Single(Tents());

            Camp();
            Assert.Equal("Sleep", Prompt);
            Sleep();
            Assert.True(SleepManager.IsSleeping);
            Host.Run(1.6f);
            Assert.StartsWith("Sleeping... (1/1 asleep)", Hud("Sleep"));
            var fade = Object.FindObjectsByType<Image>(FindObjectsSortMode.None).First(i => i.name == "Fade");
            Assert.True(fade.enabled && fade.color.a > 0.9f);
        }

        [Fact]
        public void Sleep_SpaceGetsTheSleeperUp_AndWithEveryoneAsleepTheHostSkipsToTheNextMorning()
        {
            Host.NewLevel();
            Camp();
            Sleep();
            // Asleep, walking is dropped but looking around is kept.
            var (at, view) = (Host.Me.transform.position, Host.Me.data.lookDirection);
            UnityEngine.InputSystem.Mouse.current.delta = new Vector2(30f, 0f);
            Host.Press(UnityEngine.InputSystem.Keyboard.current["W"], 0.5f);
            UnityEngine.InputSystem.Mouse.current.delta = Vector2.zero;
            Assert.Equal(at, Host.Me.transform.position);
            Assert.NotEqual(view, Host.Me.data.lookDirection);
            Host.Key("Space");
            Assert.False(SleepManager.IsSleeping);
            Assert.Equal("You got up.", Hud("Message"));

            Sleep();
            Host.Run(4f);
            Assert.False(SleepManager.IsSleeping);
            Assert.InRange(Clock.timeOfDay, Clock.dayStart + 1f, Clock.dayStart + 1.1f);
            Assert.Equal(2, Clock.dayCount);
            Assert.StartsWith("Good morning!", Hud("Message"));
        }

        [Fact]
        public void Cozy_MeterFillsAtALitFireAtNight_AndWakingAtSunriseTurnsItIntoStamina()
        {
            Host.NewLevel();
            Plugin.CozyFullSeconds.Value = 10f;
            Camp();
            Host.Run(5f);
            Assert.InRange(Cozy.Meter, 0.48f, 0.53f);
            Assert.Equal($"Warming up by the fire... {(int)(Cozy.Meter * 100f)}%", Hud("Hint"));

            Sleep();
            float m = Cozy.Meter;
            Host.Run(4f);
            Assert.False(SleepManager.IsSleeping);
            Assert.Equal(m * Plugin.CozyBonusStamina.Value, Host.Me.data.extraStamina, 4);
            Assert.Equal(0f, Cozy.Meter);
        }

        [Fact]
        public void TentHandle_PromptWithAndWithoutABackpack_NoWearingOverABackpack_NoPitchingWhileHeld()
        {
            Host.NewLevel();
            var t = Host.Spawn("NC_Tent", new Vector3(0f, 0f, 2f));
            Host.LookAt(new Vector3(0f, 0.3f, 2f));
            Assert.Equal("Wear  |  Hold: pitch tent", Prompt);

            Host.Me.player.backpackSlot.backpackType = BackpackSlot.BackpackType.Backpack;
            Host.Run(Host.Step);
            Assert.Equal("Hold: pitch tent (take off your backpack to wear)", Prompt);
            Host.Hold(0f);
            Assert.True(t);
            Assert.Equal(BackpackSlot.BackpackType.Backpack, Host.Me.player.backpackSlot.backpackType);

            t.itemState = ItemState.Held;
            Assert.False(t.GetComponent<TentHandle>().IsConstantlyInteractable(Host.Me));
            Net.ModNet.RequestPitchTent(t.photonView.ViewID);
            Host.Run(Host.Step);
            Assert.Empty(PlacedTent.All);
            Assert.True(t);
        }

        [Fact]
        public void PlacedTent_NoSleepOutsideASafeZone_AndPackingRefusedAtNight()
        {
            Host.NewLevel();
            Host.SetTime(22f);
            var p = Pitch();
            Host.LookAt(TentAt + Vector3.up * 0.5f);
            Assert.Equal("Can't sleep - tent must be next to a lit campfire", Prompt);
            Sleep();
            Assert.False(SleepManager.IsSleeping);
            // The finish re-checks the zone (the fire may have gone out during the hold).
            p.Interact_CastFinished(Host.Me);
            Assert.False(SleepManager.IsSleeping);

            // A pack-up request sent just before nightfall reaches the host at night.
            p.photonView.RPC("NC_RequestPackUp", RpcTarget.MasterClient);
            Host.Run(Host.Step);
            Assert.True(p);
            Assert.Empty(Tents());
        }

        [Fact]
        public void SleepManager_PassedOutCountsAsAsleepButNoTentSleeperMeansNoSkip_AndLeavingTheLevelClearsSleep()
        {
            Host.NewLevel();
            Camp();
            Host.Me.data.fullyPassedOut = true;
            Host.Run(4f);
            Assert.Equal(1, SleepManager.Asleep);
            Assert.Equal(1, SleepManager.Needed);
            Assert.True(Clock.timeOfDay > 21f);

            Host.Me.data.fullyPassedOut = false;
            Sleep();
            Assert.True(SleepManager.IsSleeping);
            GameUtils.instance.m_inAirport = true;
            Host.Run(Host.Step);
            Assert.False(SleepManager.IsSleeping);
            Assert.Equal(false, PhotonNetwork.LocalPlayer.CustomProperties["nc_sleep"]);
        }

        [Fact]
        public void SleepManager_WakesOnDeathAndOnAGrab_AndASkipAfterMidnightKeepsTheDay()
        {
            Host.NewLevel();
            Camp(2f, 2);
            Sleep();
            Host.Me.data.dead = true;
            Host.Run(Host.Step);
            Assert.False(SleepManager.IsSleeping);

            Host.Me.data.dead = false;
            Sleep();
            Host.Me.data.grabbingPlayer = Bot;
            Host.Run(Host.Step);
            Assert.False(SleepManager.IsSleeping);
            Assert.Equal("Something grabbed you!", Hud("Message"));

            Host.Me.data.grabbingPlayer = null;
            Sleep();
            Host.Run(4f);
            Assert.InRange(Clock.timeOfDay, Clock.dayStart + 1f, Clock.dayStart + 1.1f);
            Assert.Equal(2, Clock.dayCount);
        }

        [Fact]
        public void Cozy_BugleAndRoastingCapAt3_FullMeterHint_AndTheMeterIsLostAtSunriseWhenAwake()
        {
            Host.NewLevel();
            Plugin.CozyFullSeconds.Value = 100f;
            Camp();
            Host.LookAt(new Vector3(-2f, 0.075f, 1f));
            Host.Hold(0f);
            Assert.NotNull(Host.Me.data.currentItem?.GetComponent<BugleSFX>());

            Cozy.Roasting = true;
            // 20 frames of bugle and roast (capped x3) and one of roast alone (x2); uncapped would be 0.041.
            Assert.InRange(Gain(() => Host.Use(1f)), 0.029f, 0.033f);

            Plugin.CozyFullSeconds.Value = 1f;
            Host.Run(1f);
            Assert.Equal("Sleep now to get additional stamina", Hud("Hint"));

            Host.SetTime(7f);
            Host.Run(Host.Step);
            Assert.Equal(0f, Cozy.Meter);
            Assert.Equal(0f, Host.Me.data.extraStamina);
        }

        [Fact]
        public void Cozy_EmotesHaveA15sCooldownEach_AndAnEmoteInSyncWithTheBotCountsInEitherOrder()
        {
            Host.NewLevel();
            Plugin.CozyFullSeconds.Value = 1000f;
            Camp();
            var me = Host.Me.refs.animations;
            var bot = Bot.refs.animations;
            Assert.Equal(0.03f, Gain(() => me.PlayEmote("wave")), 4);
            Assert.Equal(0f, Gain(() => me.PlayEmote("wave")), 4);
            Assert.Equal(0.03f, Gain(() => me.PlayEmote("dance")), 4);
            Host.Run(15.1f);
            Assert.Equal(0.03f, Gain(() => me.PlayEmote("wave")), 4);

            Assert.Equal(0.06f, Gain(() => bot.PlayEmote("wave")), 4);
            Assert.Equal(0f, Gain(() => bot.PlayEmote("cheer")), 4);
            Assert.Equal(0.06f, Gain(() => me.PlayEmote("cheer")), 4);
            Host.Run(Host.Step);
            Assert.Contains("+6% in sync!", Hud("Hint"));

            Bot.transform.position = new Vector3(-30f, 0f, -30f);
            me.PlayEmote("jump");
            Assert.Equal(0f, Gain(() => bot.PlayEmote("jump")), 4);
        }
    }
}
