/*
 * Checks the remaining special-round modes and the classic overtime from the enhancements on a
 * booted two- or three-player GameHost. Match forces one mode through the host script and sets the
 * seed before StartGame. It then asserts that the catalog title is on the banner. Most tests then
 * read HUD text, sprite colours, scales, positions and ability names, and end with player 1
 * drowning so player 2 wins. The constructor also calls Dispose, so every test starts and ends
 * with the feature off, the mode mask empty and classic overtime on.
 */
using System;
using System.Linq;
using BoplAnimePack;
using BoplAnimePack.Enhancements;
using BoplAnimePack.SpecialRounds;
using BoplFixedMath;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class SpecialRoundTestsB : IDisposable
    {
        /// <summary>
        /// Resetting here too clears anything left by a test outside this class that shares the
        /// same statics.
        /// </summary>
        public SpecialRoundTestsB() => Dispose();

        public void Dispose()
        {
            SpecialRoundManager.OnEnteredMenus();
            SpecialRoundManager.FeatureEnabled = false;
            SpecialRoundManager.Config.Enabled = false;
            SpecialRoundManager.Config.EnabledMask = 0;
            // Turned back on because one test switches classic overtime off.
            EnhancementsConfig.ClassicOvertimeEnabled = true;
        }

        /// <summary>Boots the host and starts a two-player match whose first round is the given mode (the host script's "specialround" action), with a fixed seed.</summary>
        static GameHost Match(SpecialRoundType mode, int seed = 1)
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            Program.Run(host, "specialround " + mode);
            SpecialRoundManager.Config.MasterSeed = seed;
            host.StartGame();
            host.Step(5);
            // Confirms the forced mode actually started, by matching its catalog title on the
            // banner.
            Assert.Equal(SpecialRoundCatalog.GetMeta(mode).Title, Ui("SR_BannerRoot", "Title"));
            return host;
        }

        /// <summary>Player 1 walks off the left edge into the water; player 2 must be the round's winner.</summary>
        static void Player1DrownsAndPlayer2Wins(GameHost host)
        {
            // Player 1 holds left for 900 ticks. The round must end within 1200 ticks with player
            // 2 alive and credited with the win, and with no errors recorded by the host.
            host.Press(1, "left", host.Tick, 900);
            Assert.True(host.RunUntilRoundEnds(1200));
            Assert.False(P(1).IsAlive);
            Assert.True(P(2).IsAlive);
            Assert.Equal(1, P(2).GamesWon);
            Assert.Empty(host.Errors);
        }

        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);
        /// <summary>
        /// Reads the session's own slime list instead of searching the scene.
        /// </summary>
        static SlimeController Slime(int id) => GameSessionHandler.selfRef.slimeControllers.First(s => s.GetPlayerId() == id);
        static float X(int id) => (float)P(id).Position.x;

        /// <summary>
        /// Unlike the first test class's helper, this one does not require the Text to be active,
        /// so it also finds hidden panels.
        /// </summary>
        static string Ui(string parent, string name) =>
            UnityEngine.Object.FindObjectsOfType<Text>(true).FirstOrDefault(t => t.name == name && t.transform.parent.name == parent)?.text;

        /// <summary>
        /// Counts active transforms whose name starts with the prefix, so numbered copies such as
        /// the decoy bots are all counted.
        /// </summary>
        static int Count(string objectName) => UnityEngine.Object.FindObjectsOfType<Transform>().Count(t => t.name.StartsWith(objectName));

        [Fact]
        public void J38_TimeGlitchRewindsPlayersAfter15Seconds()
        {
            var host = Match(SpecialRoundType.TimeGlitch, seed: 3);
            // Seed 3.
            Assert.Equal("СЛЕДУЮЩИЙ СБОЙ ВРЕМЕНИ:", Ui("TimeGlitchBar", "Label"));
            // Player 1 walks right from tick 700 for 190 ticks. The ticks then run on to tick 893,
            // just before the glitch.
            host.Press(1, "right", 700, 190);
            host.Step(893 - host.Tick);
            float before = X(1);
            host.Step(20);

            // Just before the glitch player 1 is somewhere mid-arena. Twenty ticks later it is
            // back near x = -12, where it stood before walking.
            Assert.InRange(before, -9f, 10f);
            Assert.InRange(X(1), -12.5f, -11.5f);
            Player1DrownsAndPlayer2Wins(host);
        }

        [Fact]
        public void J39_ShadowsDarkenPlayersAmongDecoysAndRevealACaster()
        {
            var host = Match(SpecialRoundType.Shadows);
            host.Step(5);
            // Five decoy bots are spawned for two real players.
            Assert.Equal(5, Count("ShadowMode_FakeBot_"));
            Assert.Contains("BoplAnimePack_ShadowsOverlay", host.OpenModObjects());
            // A red channel under 0.1 marks a darkened sprite.
            Assert.True(Slime(1).GetPlayerSprite().color.r < 0.1f);

            // Player 2 casts and the loop waits, for up to 400 ticks, until its sprite lightens.
            // Player 1 stays dark, and 130 ticks later player 2 is dark again.
            host.Press(2, "ability0", host.Tick, 400);
            int t = host.Tick;
            while (Slime(2).GetPlayerSprite().color.r < 0.1f && host.Tick < t + 400) host.Step();
            Assert.True(Slime(2).GetPlayerSprite().color.r > 0.1f);
            Assert.True(Slime(1).GetPlayerSprite().color.r < 0.1f);
            host.Step(130);
            Assert.True(Slime(2).GetPlayerSprite().color.r < 0.1f);
            Player1DrownsAndPlayer2Wins(host);
        }

        [Fact]
        public void J40_AnimeMirrorGivesEveryoneTheSameBuild()
        {
            var host = Match(SpecialRoundType.AnimeMirror);
            host.Step(5);
            string[] a = P(1).Abilities.Select(x => x.name).ToArray(), b = P(2).Abilities.Select(x => x.name).ToArray();

            // Both players hold the same three abilities, in the same order, and the build differs
            // from the listed three.
            Assert.Equal(3, a.Length);
            Assert.Equal(a, b);
            Assert.NotEqual(new[] { "Grenade", "Bow", "Smoke" }, a);
            Assert.Contains("BoplAnimePack_MirrorHud", host.OpenModObjects());
            // No pickups appear over 600 ticks of this mode.
            host.Step(600);
            Assert.Empty(UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>());
            Player1DrownsAndPlayer2Wins(host);
        }

        [Fact]
        public void J41_HungerMeltsPlayersAndAnOrbKeepsTheEaterAlive()
        {
            var host = Match(SpecialRoundType.Hunger, seed: 7);
            // Two orb cores are on the level when the round starts.
            Assert.Equal(2, Count("HungerOrbCore"));
            // Player 1 walks right for 25 ticks to reach an orb. Sixty ticks later it is more than
            // 0.2 larger than player 2, who has already shrunk below 1.
            host.Press(1, "right", host.Tick, 25);
            host.Step(60);
            Assert.True(P(1).Scale > P(2).Scale + (Fix)0.2);
            Assert.True(P(2).Scale < Fix.One);

            // The round ends between ticks 1340 and 1400, with player 2 melted away and player 1
            // the winner.
            Assert.True(host.RunUntilRoundEnds(2000));
            Assert.InRange(host.Tick, 1340, 1400);
            Assert.True(P(1).IsAlive);
            Assert.False(P(2).IsAlive);
            Assert.Equal(1, P(1).GamesWon);
        }

        [Fact]
        public void J42_OverdriveCastsGrowAndPushTheCaster()
        {
            var host = Match(SpecialRoundType.Overdrive);
            Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(12f, 0f, 0f)));
            host.Step(5);
            // The base maximum speed of 14 times 1.25 is 17.5.
            Assert.Equal((Fix)14 * (Fix)1.25, Slime(1).playerPhysics.maxSpeed);

            // The cast is held for up to 400 ticks while the loop waits for the first change in
            // scale, which must be exactly 1.12.
            host.Press(1, "ability0", host.Tick, 400);
            int t = host.Tick;
            while (P(1).Scale == Fix.One && host.Tick < t + 400) host.Step();
            Assert.Equal((Fix)1.12, P(1).Scale);
            host.Step(10);
            // Aimed right at x = 12, the cast pushes player 1 back past x = -13.
            Assert.True(X(1) < -13f);
            Player1DrownsAndPlayer2Wins(host);
        }

        [Fact]
        public void J43_KingOfTheHillLoneOccupantCrushesTheOthers()
        {
            var host = Match(SpecialRoundType.KingOfTheHill, seed: 9);
            // Seed 9. After 600 ticks the status bar shows a capture, and player 1 is still alive.
            host.Step(600);
            Assert.StartsWith("ЗАХВАТ: ", Ui("KothBar", "Status"));
            Assert.True(P(1).IsAlive);

            // The round then ends between ticks 960 and 1000 with player 1 crushed and player 2
            // the winner.
            Assert.True(host.RunUntilRoundEnds(600));
            Assert.InRange(host.Tick, 960, 1000);
            Assert.False(P(1).IsAlive);
            Assert.Equal(1, P(2).GamesWon);
        }

        [Fact]
        public void J44_BannerShowsOnTheFirstRoundAndThePillCountsTheBlock()
        {
            var host = Match(SpecialRoundType.Overdrive);
            var meta = SpecialRoundCatalog.GetMeta(SpecialRoundType.Overdrive);
            // The tag shows the block position "1 / 5", and the corner pill shows the mode's short
            // tag with 1/5.
            Assert.Equal("ОСОБЫЙ РАУНД  •  1 / 5", Ui("SR_BannerRoot", "Tag"));
            Assert.Equal(meta.Subtitle, Ui("SR_BannerRoot", "Subtitle"));
            Assert.Equal(meta.ShortTag + "  1/5", Ui("SR_CornerPill", "Text"));
            Assert.Equal(1, Count("SR_BannerRoot"));
            // The banner is gone after 250 ticks.
            host.Step(250);
            Assert.Equal(0, Count("SR_BannerRoot"));

            Player1DrownsAndPlayer2Wins(host);
            host.Step(100);
            // On the second level the pill counts 2/5, and the banner is not shown again.
            Assert.Equal(2, GameSession.CurrentLevel);
            Assert.Equal(meta.ShortTag + "  2/5", Ui("SR_CornerPill", "Text"));
            Assert.Equal(0, Count("SR_BannerRoot"));
        }

        [Fact]
        public void J45_ClassicOvertimeRunsFromIntroToDetonation()
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(3);
            host.StartGame();
            // Three players and no special round. At tick 5200 overtime is in its intro, and
            // sudden death has not begun.
            host.Step(5200);
            Assert.Equal(OvertimePhase.Intro, OvertimeManager.Phase);
            Assert.Equal("OVERTIME...", Ui("OT_CinemaText", "CinemaMain"));
            Assert.False(GameSessionHandler.SuddenDeathInProgress);

            // Four hundred ticks later overtime is active, with speed 14 times 1.2 and three
            // protected drops on the field.
            host.Step(400);
            Assert.Equal(OvertimePhase.Active, OvertimeManager.Phase);
            Assert.Equal((Fix)14 * (Fix)1.2, Slime(1).playerPhysics.maxSpeed);
            Assert.Equal(3, UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>().Count(OvertimeDrops.IsProtectedOvertimeDrop));
            // The middle drop falls onto player 2, who stands still under it.
            var grenade = Slime(2).abilities[0];
            host.Step(200);
            // Player 2's first ability object is replaced by the drop, and the overtime-drop
            // achievement unlocks.
            Assert.NotSame(grenade, Slime(2).abilities[0]);
            Assert.True(ModAchievements.IsUnlocked("od_overtime_drop"));

            // By tick 9010 overtime has detonated, the game has ended and all three players are
            // dead.
            host.Step(9010 - host.Tick);
            Assert.Equal(OvertimePhase.Detonated, OvertimeManager.Phase);
            Assert.True(GameSessionHandler.HasGameEnded());
            Assert.False(P(1).IsAlive || P(2).IsAlive || P(3).IsAlive);
            // The level is still 1 after 100 ticks and has moved to 2 after 300 more.
            host.Step(100);
            Assert.Equal(1, GameSession.CurrentLevel);
            host.Step(300);
            Assert.Equal(2, GameSession.CurrentLevel);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ClassicOvertimeStaysOutOfSpecialRoundsAndWhenSwitchedOff()
        {
            Match(SpecialRoundType.Overdrive).Step(10);
            // In a special round the sudden-death timer is 120.
            Assert.Equal((Fix)120, GameSessionHandler.selfRef.TimeBeforeSuddenDeath);
            // Called mid-test so the second half starts from the reset state.
            Dispose();

            EnhancementsConfig.ClassicOvertimeEnabled = false;
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            host.StartGame();
            host.Step(10);
            // With classic overtime switched off, a plain match uses 60.
            Assert.Equal((Fix)60, GameSessionHandler.selfRef.TimeBeforeSuddenDeath);
        }

        [Fact]
        public void TimeGlitchSavesEachPlayerFromDeathOnlyOnce()
        {
            var host = Match(SpecialRoundType.TimeGlitch);
            host.Press(1, "left", host.Tick, 900);
            int t = host.Tick;
            while (P(1).Position.y > (Fix)(-11) && host.Tick < t + 300) host.Step();
            host.Step(5);

            // The glitch has saved player 1 and put it back above y = 0.
            Assert.True(P(1).IsAlive);
            Assert.True(P(1).Position.y > (Fix)0);
            // The second fall is not saved. Only that one death is logged, so the first fall left
            // no entry.
            Assert.True(host.RunUntilRoundEnds(600));
            Assert.False(P(1).IsAlive);
            Assert.Single(GameSession.DeathLog);
        }
    }
}
