using System.Linq;
using BepInEx.Logging;
using BoplAnimePack;
using Example;
using HarmonyLib;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Tests in this collection never run in parallel; Plugin.Log, logged lines and Harmony patches
    /// are shared static state.
    /// </summary>
    [Collection("game")]
    public class StartTests
    {
        [Fact]
        public void J01_LoaderCreatesPluginWhichPatchesAndLogs()
        {
            var host = new GameHost();
            // Every assertion below reads state that Boot creates.
            host.Boot();

            Assert.NotNull(Plugin.Log);
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Plugin]") && l.Contains("patches applied"));
            Assert.Contains(Harmony.GetAllPatchedMethods(), m => m.DeclaringType == typeof(PlayerCollision) && m.Name == "killPlayer");
            Assert.Contains("BoplAnimePack_SecretModesInputHost", host.OpenModObjects());
        }
    }
}
