using System.Linq;
using Photon.Pun;
using TMPro;
using UnityEngine;
using Xunit;

namespace NightCamp.Tests
{
    public class NightTests
    {
        static DayNightManager Clock => DayNightManager.instance;

        static TextMeshProUGUI Message => Object.FindObjectsByType<TextMeshProUGUI>(FindObjectsInactive.Include, FindObjectsSortMode.None)
            .First(t => t.name == "Message");

        static int Near(string name) => Item.ALL_ITEMS.Count(i => i != null && i.UIData.itemName == name
            && Vector3.Distance(i.transform.position, Host.Me.transform.position) < 4f);

        // Runs until the Scout Master targets the scout; the first night pick may wait out an earlier test's interval.
        static Scoutmaster Hunt()
        {
            Scoutmaster.GetPrimaryScoutmaster(out var sm);
            for (int i = 0; i < 500 && sm.currentTarget != Host.Me; i++) Host.Run(Host.Step);
            Assert.Same(Host.Me, sm.currentTarget);
            return sm;
        }

        [Fact]
        public void Dusk_WarningHourPlaysStingerAndShowsWarning_DayEndShowsNightfall()
        {
            Host.NewLevel();
            Host.SetTime(Plugin.WarningHour.Value - 0.15f);
            Host.Run(8.5f); // any older message has run out; the hour is not reached yet
            Assert.False(Message.gameObject.activeSelf);
            Assert.False(Host.Logged("[Sound]"));
            Host.Run(1f);
            Assert.True(Host.Logged("[Sound] night_stinger (volume 0.50)"));
            Assert.True(Message.gameObject.activeSelf);
            Assert.Equal("Night is coming! Build a campfire and pitch your tent.", Message.text);
            Host.SetTime(Clock.dayEnd - 0.01f);
            Host.Run(1f);
            Assert.True(Message.gameObject.activeSelf);
            Assert.Equal("Night has fallen. Stay close to the fire...", Message.text);
        }

        [Fact]
        public void NightController_AnHourJumpPlaysNothing_AndNoNightStingerFallsBackToSunset()
        {
            Host.NewLevel();
            Host.SetTime(18.4f);
            Host.Run(Host.Step);
            Host.SetTime(19.6f);
            Host.Run(Host.Step);
            Assert.False(Host.Logged("[Sound]"));

            Object.FindFirstObjectByType<AmbienceAudio>().nightStinger = new AudioClip[0];
            Host.SetTime(19.49f);
            Host.Run(1f);
            Assert.True(Host.Logged("[Sound] sunset_stinger (volume 0.50)"));
            Assert.False(Host.Logged("night_stinger"));
        }

        [Fact]
        public void ScoutMaster_AtNightTargetsExposedScout_AndLetsGoAtALitFire()
        {
            Host.NewLevel();
            Host.SetTime(22f);
            var sm = Hunt();
            Host.Run(2f);
            Assert.True(sm.transform.position.z < 115f);
            Host.LitPit(Host.Me.transform.position + Vector3.right);
            Assert.Null(sm.currentTarget);
            Assert.Equal(Level.ScoutmasterPosition, sm.transform.position);
        }

        [Fact]
        public void ScoutMaster_ByDayGameTargetsWithinSight_ButNotInASafeZone_AndCannotGrabThere()
        {
            Host.NewLevel();
            Scoutmaster.GetPrimaryScoutmaster(out var sm);
            Host.LitPit(new Vector3(0f, 0f, 97f));
            Assert.Null(sm.currentTarget); // 120 m off: out of the game's sight by day
            Host.Goto(0f, 95f); // 25 m off, in the pit's zone
            Host.Run(0.5f);
            Assert.Null(sm.currentTarget);

            var me = Host.Me;
            sm.character.refs.grabbing.GrabAction(new Collision(me.GetComponent<Collider>()));
            Assert.Null(me.data.grabbingPlayer);
            var bot = Character.AllCharacters.First(c => c.characterName == "Bot");
            bot.refs.grabbing.GrabAction(new Collision(me.GetComponent<Collider>()));
            Assert.Same(bot, me.data.grabbingPlayer);

            Host.Goto(12f, 100f); // 23 m off, outside the zone
            Assert.Same(me, sm.currentTarget);
        }

        [Fact]
        public void ScoutMaster_NightPicksWaitTheHuntInterval_AndADeadTargetIsDroppedWithoutTeleport()
        {
            Host.NewLevel();
            Plugin.NightHuntInterval.Value = 3f;
            Host.SetTime(22f);
            var sm = Hunt();
            Host.Run(2f);
            Host.Me.data.dead = true;
            Host.Run(Host.Step);
            Assert.Null(sm.currentTarget);
            Assert.True(sm.transform.position.z < 115f);

            Host.Me.data.dead = false;
            Host.Run(0.5f);
            Assert.Null(sm.currentTarget);
            Host.Run(0.6f);
            Assert.Same(Host.Me, sm.currentTarget);
        }

        [Fact]
        public void DevKeys_F6ToF10_SetTimeSpawnAndLog_AndDoNothingWhenOff()
        {
            Host.NewLevel();
            foreach (var k in new[] { "F6", "F7", "F8", "F9", "F10" }) Host.Key(k);
            Assert.True(Clock.timeOfDay < 19.1f);
            Assert.Equal(0, Near("NC_TENT") + Near("NC_BRANCHES"));
            Assert.Equal("", Host.Output.ToString());

            Plugin.DeveloperMode.Value = true;
            Plugin.WarningHour.Value = 19.8f;
            Clock.dayEnd = 22f;
            Host.Key("F6");
            Assert.InRange(Clock.timeOfDay, 19.7f, 19.71f);
            Host.Key("F10");
            Assert.InRange(Clock.timeOfDay, 21.9f, 21.91f);
            Host.Key("F7");
            Assert.Equal(1, Near("NC_TENT"));
            Host.Key("F8");
            Assert.Equal(3, Near("NC_BRANCHES"));
            Host.Key("F9");
            Assert.Matches(@"\] time 21\.9\d day 1 ", Host.Output.ToString());
        }

        [Fact]
        public void DevKeys_ClientF6_OnlyWarns()
        {
            Host.NewLevel();
            Plugin.DeveloperMode.Value = true;
            PhotonNetwork.IsMasterClient = false;
            Host.Key("F6");
            Assert.True(Host.Logged("Only the host can change the time."));
            Assert.False(Host.Logged("Time set"));
            Assert.True(Clock.timeOfDay < 19.1f);
        }
    }
}
