using System.Linq;
using HarmonyLib;
using NightCamp.Items;
using Xunit;

namespace NightCamp.Tests
{
    public class StartTests
    {
        [Fact]
        public void Start_BindsSettingsFromTheFile_PatchesTheGame_AndRunsTheRunner()
        {
            Host.NewLevel();
            Assert.Equal(0.5f, Plugin.WarningVolume.Value);
            Assert.Equal(19.5f, Plugin.WarningHour.Value);
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(Scoutmaster) && m.Name == "LookForTarget");
            Assert.Single(UnityEngine.Object.FindObjectsByType<Runner>(UnityEngine.FindObjectsSortMode.None));
            Assert.True(ItemRegistry.Ready);
        }
    }
}
