using System;
using System.Linq;
using System.Text.RegularExpressions;
using BepInEx.Logging;
using BoplAnimePack.Bots;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    /// <summary>
    /// Local bots (J46) and the bot director (J47). Bots are set up through the lobby's bot panel; the human is
    /// player 1 at x -12 and bots spawn to its right (1 bot: x 12; 2 bots: x 0 and 12).
    /// </summary>
    [Collection("game")]
    public class BotTests : IDisposable
    {
        // Mod abilities are castable at most 4.5 s after spawning.
        const int Ready = 280;

        public BotTests() => ResetBotSlots();
        public void Dispose() => ResetBotSlots();

        /// <summary>The slot settings live for the process (as in the game); other tests must not inherit bots or picks.</summary>
        static void ResetBotSlots()
        {
            for (int i = 0; i < BotManager.MaxBots; i++)
            {
                BotSlotConfig c = BotManager.Configs[i];
                c.Enabled = c.SameTeamAsHuman = false;
                c.ColorIndex = i + 1;
                c.Mode = BotBehaviorMode.CombatAI;
                c.AimMode = BotAimTargetMode.NearestEnemy;
                c.SpamSlot = -1;
                for (int a = 0; a < 3; a++) c.AbilityIndices[a] = a + 1;  // Grenade, Bow, Smoke
            }
            BotManager.SelectedBotSlot = 0;
        }

        /// <summary>Local lobby with one human; opens the bot panel with F4 and, per bot, selects its tab, enables it and clicks the given buttons.</summary>
        static GameHost Lobby(string[] human, params string[][] bots) => Lobby(false, human, bots);

        static GameHost Lobby(bool viaLobbyButton, string[] human, params string[][] bots)
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(1);
            host.SetAbilities(1, human);
            if (viaLobbyButton) Click(host, "BotsLobbyBtn"); else host.TapKey(Key.F4);
            for (int b = 0; b < bots.Length; b++)
            {
                Click(host, "Tab_" + b);
                Click(host, "EnableBtn");
                foreach (string name in bots[b]) Click(host, name);
            }
            return host;
        }

        static GameHost Match(string[] human, params string[][] bots)
        {
            GameHost host = Lobby(human, bots);
            host.StartGame();
            return host;
        }

        static readonly string[] Plain = { "Grenade", "Bow", "Smoke" };
        static void Click(GameHost host, string name) => Assert.True(host.Click(name), "no " + name);
        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);
        static float X(int id) => (float)P(id).Position.x;
        static float MinCooldown(int id) => P(id).Slime.abilityCooldownTimers.Take(3).Min(t => (float)t);
        static void MouseAtWorld(float x, float y) => Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f)));
        static string TextOf(string objectName) =>
            UnityEngine.Object.FindObjectsOfType<Text>().First(t => t.transform.parent != null && t.transform.parent.name == objectName).text;

        [Fact]
        public void J46_LobbyPanelSetsUpBotsThatJoinTheMatchAndFight()
        {
            var host = Lobby(true, new[] { "The Hand", "Dash", "Bow" }, new[] { "ColorBtn", "CopyBtn" }, new string[0]);
            Assert.Contains("(2) [F4]", TextOf("BotsLobbyBtn"));
            Assert.Equal(host.Lobby.orange, host.Lobby.startBorder.color);  // one ready human may start
            Click(host, "StartButton");

            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Bots] Injected 2 local bot(s). Total players: 3"));
            Assert.Equal(new[] { "The Hando", "Dash", "Bow" }, P(2).Abilities.Select(a => a.name));
            Assert.Equal("PlayerColor2", P(2).Color.name);
            Assert.True(host.RunUntilRoundEnds(2400));
            // A bot killed someone other than itself (e.g. "player 3 killed by 2").
            Assert.Contains(GameSession.DeathLog, d => Regex.Match(d, @"player (\d) killed by ([23]) ") is var m && m.Success && m.Groups[1].Value != m.Groups[2].Value);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J47_F6OrdersTheSelectedBotToCast()
        {
            // A dummy bot with the human's Boogie Woogie swaps places with the human only when ordered.
            var host = Match(new[] { "Boogie Woogie", "Dash", "Bow" }, new[] { "ModeBtn", "CopyBtn" });
            host.Step(Ready);
            Assert.InRange(X(2), 11f, 13f);

            host.TapKey(Key.F6);
            host.Step(30);

            Assert.InRange(X(2), -14f, -10f);
            Assert.InRange(X(1), 10f, 14f);
            Assert.Empty(host.Errors);
        }

        // ---- J46 rules: start gate, player cap, modes, aim, teams ----

        [Fact]
        public void AbilityArrowsStepThroughTheCatalogAndRandomPicksThreeDistinct()
        {
            // Bot 1 starts on Grenade, Bow, Smoke; catalog entry 0 (Dash) is never a random pick.
            var host = Match(Plain, new[] { "Next_0", "Next_0", "Prev_1" }, new[] { "RandBtn" });

            Assert.Equal(new[] { "Smoke", "Grenade", "Smoke" }, P(2).Abilities.Select(a => a.name));
            string[] random = P(3).Abilities.Select(a => a.name).ToArray();
            Assert.Equal(3, random.Distinct().Count());
            Assert.DoesNotContain("Dash", random);
        }

        [Fact]
        public void StartWaitsWhileABoxIsStillSelectingAndCapsTheMatchAtFourPlayers()
        {
            var host = Lobby(Plain, new string[0], new string[0], new string[0]);
            host.Lobby.characterSelectBoxes[1].Join();
            host.StartGame();
            Assert.True(GameSession.inMenus);

            host.Lobby.characterSelectBoxes[1].Ready();
            host.StartGame();

            Assert.False(GameSession.inMenus);
            Assert.Equal(new[] { 1, 2, 3, 4 }, PlayerHandler.Get().PlayerList().Select(p => p.Id));
            Assert.Contains(ManualLogSource.Lines, l => l.Contains("[Bots] Injected 2 local bot(s). Total players: 4"));
        }

        [Theory]
        [InlineData(1, 0, false)]  // Dummy stands still and never casts
        [InlineData(2, 1, false)]  // Evader runs away from the human
        [InlineData(0, -1, true)]  // CombatAI closes in and casts
        public void EachModeMovesAndCastsByItsRule(int modeClicks, int away, bool casts)
        {
            var host = Match(Plain, Enumerable.Repeat("ModeBtn", modeClicks).ToArray());
            host.Step(240);

            float dx = X(2) - (float)P(2).SpawnPosition.x;
            if (away == 0) Assert.InRange(dx, -0.1f, 0.1f);
            else Assert.True(dx * away > 1f, "moved " + dx);
            float[] t = P(2).Slime.abilityCooldownTimers.Select(f => (float)f).ToArray();
            Assert.Equal(casts, t.Max() - t.Min() > 0.1f);
        }

        [Theory]
        [InlineData(3, 1)]   // Mimic copies the human's movement
        [InlineData(4, -1)]  // MirrorMimic mirrors it
        public void MimicBotsFollowTheHumansStick(int modeClicks, int dir)
        {
            var host = Match(Plain, Enumerable.Repeat("ModeBtn", modeClicks).ToArray());
            host.Step(40);
            float x0 = X(2);
            host.Press(1, "right", host.Tick, 20);
            host.Step(25);

            Assert.True(X(1) > -10f);
            Assert.True((X(2) - x0) * dir > 1.5f, "moved " + (X(2) - x0));
        }

        [Theory]
        [InlineData(0)]  // NearestEnemy: the dummy beside it on the ground
        [InlineData(1)]  // HumanPlayer: the human jumping far away
        [InlineData(2)]  // MouseCursor: the cursor straight above it
        public void AimModesPickTheirTarget(int aimClicks)
        {
            var host = Match(Plain, new[] { "ModeBtn" }, new[] { "ModeBtn" }.Concat(Enumerable.Repeat("AimBtn", aimClicks)).ToArray());
            host.Step(40);
            MouseAtWorld(12f, 14f);
            host.Press(1, "jump", host.Tick, 15);
            host.Step(12);

            Vector2 aim = new Vector2((float)P(3).AimVector().x, (float)P(3).AimVector().y);
            if (aimClicks == 0) Assert.True(aim.x < -0.95f, "aim " + aim);
            if (aimClicks == 1) Assert.True(aim.x < -0.8f && aim.y > 0.1f, "aim " + aim);
            if (aimClicks == 2) Assert.True(aim.y > 0.95f, "aim " + aim);
        }

        [Fact]
        public void AllyBotSharesTheHumansTeamAndWinsWithIt()
        {
            // Bot 2 (ally, fighter with The Hand) hunts the enemy dummy bot 3 and leaves the human alone.
            var host = Match(new[] { "The Hand", "Dash", "Bow" }, new[] { "TeamBtn", "CopyBtn" }, new[] { "ModeBtn" });
            Assert.Equal(P(1).Team, P(2).Team);
            Assert.NotEqual(P(1).Team, P(3).Team);

            Assert.True(host.RunUntilRoundEnds(2400));
            Assert.False(P(3).IsAlive);
            Assert.True(P(1).IsAlive && P(2).IsAlive);
            Assert.Equal(1, P(1).GamesWon);
        }

        [Fact]
        public void OnlineSessionHidesTheBotPanelAndAddsNoBots()
        {
            var host = Lobby(Plain, new string[0]);
            GameLobby.isOnlineGame = true;
            host.Step();
            Assert.False(host.Click("EnableBtn"));
            host.TapKey(Key.F4);
            Assert.False(host.Click("EnableBtn"));

            host.SetPlayers(2);
            host.StartGame();
            Assert.Equal(2, PlayerHandler.Get().PlayerList().Count);
        }

        // ---- J47 rules: selection, Ctrl, takeover, freeze, panel buttons ----

        [Fact]
        public void CtrlBlocksTheHotkeysAndF5MovesTheOrderToTheNextBot()
        {
            // The lobby setup left bot 2 (slot 1, player 3) selected.
            var host = Match(Plain, new[] { "ModeBtn" }, new[] { "ModeBtn" });
            host.Step(240);
            host.PressKey(Key.LeftCtrl);
            host.TapKey(Key.F6);
            host.ReleaseKey(Key.LeftCtrl);
            host.Step(10);
            Assert.True(MinCooldown(2) > 3f && MinCooldown(3) > 3f);

            host.TapKey(Key.F5);
            host.TapKey(Key.F6);
            host.Step(10);
            Assert.True(MinCooldown(2) < 1f);
            Assert.True(MinCooldown(3) > 3f);
        }

        [Fact]
        public void F9TakesOverTheBotWhileTheHumanStandsStill()
        {
            var host = Match(Plain, new[] { "ModeBtn" });
            host.Step(40);
            host.TapKey(Key.F9);
            host.Step();
            Assert.Contains("#1", TextOf("BotsTakeoverBanner"));
            host.PressKey(Key.A);
            host.Step(20);
            host.ReleaseKey(Key.A);

            Assert.InRange(X(1), -12.1f, -11.9f);
            Assert.True(X(2) < 10f);

            host.TapKey(Key.F9);
            host.Press(1, "left", host.Tick, 10);
            host.Step(15);
            Assert.True(X(1) < -13f);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<RectTransform>(), r => r.name == "BotsTakeoverBanner" && r.gameObject.activeInHierarchy);
        }

        [Fact]
        public void TakeoverEndsWhenTheControlledBotDies()
        {
            // Two dummies, so the round goes on after one dies; the lobby left bot 2 (player 3, x 12) selected.
            var host = Match(Plain, new[] { "ModeBtn" }, new[] { "ModeBtn" });
            host.Step(40);
            host.TapKey(Key.F9);
            host.PressKey(Key.D);  // steers the bot off the right edge into the water
            host.Step(150);
            host.ReleaseKey(Key.D);
            Assert.Equal(CauseOfDeath.Drowned, P(3).CauseOfDeath);
            Assert.False(GameSessionHandler.HasGameEnded());

            Assert.Equal(-1, BotManager.ControlledBotPlayerId);
            Assert.True(X(1) > -11f);  // the human moved with D again once the bot was gone
        }

        [Fact]
        public void F10FreezesAllBotsAndThawsAFrozenDummyAsAFighter()
        {
            var host = Match(Plain, new string[0], new[] { "ModeBtn" });
            host.Step(40);
            host.TapKey(Key.F10);
            host.Step(30);
            float x2 = X(2), x3 = X(3);
            host.Step(120);
            Assert.Equal(x2, X(2), 1);
            Assert.Equal(x3, X(3), 1);

            host.TapKey(Key.F10);
            host.Step(120);
            Assert.True(Math.Abs(X(2) - x2) > 1f && Math.Abs(X(3) - x3) > 1f);
            Assert.Equal(BotBehaviorMode.CombatAI, BotManager.Configs[1].Mode);

            // Leaving for the menus while frozen gives the slots back their modes.
            host.TapKey(Key.F10);
            host.OpenMainMenu();
            Assert.Equal(BotBehaviorMode.CombatAI, BotManager.Configs[0].Mode);
        }

        [Fact]
        public void PanelButtonsSpamComeAndTeleport()
        {
            var host = Match(Plain, new[] { "ModeBtn" });
            host.Step(40);
            host.TapKey(Key.F4);
            host.TapKey(Key.F4);  // reopened in the round: the director block shows
            Click(host, "ComeBtn");
            host.Step(150);
            Assert.True(X(2) < -8f, "at " + X(2));

            string label = TextOf("Spam_2");
            Click(host, "Spam_2");
            Assert.NotEqual(label, TextOf("Spam_2"));
            host.Step(400);
            Assert.True(P(2).Slime.abilityCooldownTimers[2] < 3.05f);
            Assert.True(P(2).Slime.abilityCooldownTimers[0] > 6f);

            // The cursor is on the button when it is clicked, so the bot lands at the button's world point.
            Click(host, "TpBtn");
            Vector3 cursor = Camera.main.ScreenToWorldPoint(Mouse.current.position.ReadValue());
            Assert.InRange(X(2), cursor.x - 1f, cursor.x + 1f);
            Assert.Empty(host.Errors);
        }
    }
}
