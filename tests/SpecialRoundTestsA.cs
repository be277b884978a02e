/*
 * Drives the plug-in's special-round modes end to end on a booted GameHost. Each test builds a
 * match through Match or Rotation, steers players with simulated buttons and ticks, and then
 * checks banner and HUD text in the Unity scene, plug-in log lines, teams and the round's winner.
 * Match records the log position first and pins the master seed to 7, so roles and random events
 * repeat from run to run. Tests in the "game" collection run one at a time and share these
 * statics, so Dispose puts the manager config and the Steam id back after each test. The last
 * tests feed lobby chat straight into the chat callback to check how the host saves and sends the
 * config and how a client follows it.
 */
using System;
using System.IO;
using System.Linq;
using BepInEx.Logging;
using BoplAnimePack.SpecialRounds;
using BoplFixedMath;
using Example;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class SpecialRoundTestsA : IDisposable
    {
        /// <summary>
        /// Captured when the test instance is built, so Dispose can restore the local id after a
        /// test that switches SteamClient.SteamId to pose as another lobby owner.
        /// </summary>
        readonly SteamId Me = SteamClient.SteamId;

        /// <summary>
        /// Returns the shared manager to its resting state: feature off, mode mask empty, classic
        /// gap back to 10. This keeps a mode forced by one test out of the next.
        /// </summary>
        public void Dispose()
        {
            SpecialRoundManager.OnEnteredMenus();
            SteamClient.SteamId = Me;
            SpecialRoundManager.Config.ClassicGap = 10;
            SpecialRoundManager.FeatureEnabled = false;
            SpecialRoundManager.Config.Enabled = false;
            SpecialRoundManager.Config.EnabledMask = 0;
        }

        /// <summary>
        /// Boots the host, has the lobby's players join, runs the script action that turns the special rounds on and
        /// forces the mode (with a fixed seed, so roles and draws repeat), and starts the match.
        /// </summary>
        static GameHost Match(SpecialRoundType mode, int players = 2, params string[] p1Abilities)
        {
            // Taken before Boot, so lines written while booting and while forcing the mode are
            // already inside Log.
            logMark = ManualLogSource.Lines.Count;
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(players);
            if (p1Abilities.Length > 0) host.SetAbilities(1, p1Abilities);
            Program.Run(host, "specialround " + mode);
            // The seed is set after the script action and before ResetRotation and StartGame, so
            // the first round's roles and draws come from seed 7.
            SpecialRoundManager.Config.MasterSeed = 7;
            SpecialRoundManager.ResetRotation();
            host.StartGame();
            // Two ticks let the round begin and its banner appear before the callers read any UI.
            host.Step(2);
            return host;
        }

        /// <summary>
        /// Only Match moves this mark; Rotation leaves it where the last Match put it.
        /// </summary>
        static int logMark;

        /// <summary>The plug-in's log lines since the match was set up.</summary>
        static string[] Log => ManualLogSource.Lines.Skip(logMark).ToArray();

        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        /// <summary>
        /// Searches inactive objects as well, then keeps only a Text that is active in the
        /// hierarchy and whose own name and parent name both match. It returns null when nothing
        /// fits, so a hidden panel reads as null.
        /// </summary>
        static string Ui(string parent, string name) =>
            UnityEngine.Object.FindObjectsOfType<Text>(true).FirstOrDefault(t => t.name == name && t.transform.parent.name == parent && t.gameObject.activeInHierarchy)?.text;

        static string Banner() => Ui("SR_BannerRoot", "Title");

        /// <summary>Player walks off the nearer edge of the arena, into the water.</summary>
        static void WalkOff(GameHost host, int id, int ticks = 900) => host.Press(id, (float)P(id).Position.x < 0 ? "left" : "right", host.Tick, ticks);

        /// <summary>
        /// Waits up to 6000 ticks for the round to end. Single throws unless exactly one player has
        /// won exactly one game, so this only fits the first round of a match.
        /// </summary>
        static int Winner(GameHost host)
        {
            Assert.True(host.RunUntilRoundEnds(6000));
            return PlayerHandler.Get().PlayerList().Single(p => p.GamesWon == 1).Id;
        }

        /// <summary>
        /// First throws when no slime belongs to the id, for example after it has been removed.
        /// </summary>
        static SlimeController Slime(int id) => UnityEngine.Object.FindObjectsOfType<SlimeController>().First(s => s.GetPlayerId() == id);

        /// <summary>
        /// Turns a world point into screen coordinates and moves the virtual mouse there; tests
        /// call it before casting so the cast has a fixed target.
        /// </summary>
        static void AimAt(float x, float y) => Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(x, y, 0f)));

        /// <summary>The player walks under the level's spawner and jumps into the pickup it drops over the middle; returns the pickup's ability.</summary>
        static string TakeLevelPickup(GameHost host, int id)
        {
            // A player left of the centre walks right and one on the right walks left, so they
            // always head toward x = 0.
            string dir = P(id).Position.x < Fix.Zero ? "right" : "left";
            // The button is held until the player is within one unit of the centre, under the
            // spawner.
            host.SetButton(id, dir, true);
            while (Math.Abs((float)P(id).Position.x) > 1f) host.Step();
            host.SetButton(id, dir, false);
            while (UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>().Length == 0) host.Step();
            // The name is read before the jump, while the pickup still exists.
            string ability = UnityEngine.Object.FindObjectOfType<DynamicAbilityPickup>().abilityPrefab.name;
            // A ten-tick jump, then forty ticks for the pickup to be collected and land in the
            // player's slots.
            host.Press(id, "jump", host.Tick, 10);
            host.Step(40);
            return ability;
        }

        [Fact]
        public void J32_KingOfBoplsBossSurvivesTwoHitsAndBeatsTheSquad()
        {
            // Three players: the boss alone is team 0 and both others are team 1.
            var host = Match(SpecialRoundType.KingOfBopls, 3);
            Assert.Equal("КОРОЛЬ БУБЛОВ", Banner());
            int boss = ModeKingOfBopls.Instance.BossId;
            Assert.Equal(0, P(boss).Team);
            Assert.All(PlayerHandler.Get().PlayerList().Where(p => p.Id != boss), p => Assert.Equal(1, p.Team));

            // The boss walks off for only 120 ticks and falls in. After 400 ticks it is still
            // alive with 2 hit points left, so the fall cost one hit instead of a life.
            WalkOff(host, boss, 120);
            host.Step(400);
            Assert.True(P(boss).IsAlive);
            Assert.Equal(2, ModeKingOfBopls.Instance.BossHp);

            // Every squad member drowns, which leaves the boss as the only winner.
            foreach (Player p in PlayerHandler.Get().PlayerList().Where(p => p.Id != boss)) WalkOff(host, p.Id);
            Assert.Equal(boss, Winner(host));
        }

        [Fact]
        public void J33_OnePocketCastsOnlyTheFirstSlotAndPickupsReplaceIt()
        {
            // Player 1 starts with two abilities, in slots 0 and 1.
            var host = Match(SpecialRoundType.OnePocket, 2, "Boogie Woogie", "The Hand");
            AimAt(12, 0);
            Assert.Equal("ОДНОКАРМАННИКИ", Banner());

            // The second slot is pressed at tick 280; afterwards both players still stand near
            // their own spawns (about -12 and +12), so that cast did nothing.
            host.Press(1, "ability1", 280, 10);
            host.Step(320);
            Assert.InRange((float)P(2).Position.x, 11f, 13f);
            Assert.InRange((float)P(1).Position.x, -13f, -11f);
            // Casting the first slot with the mouse aimed at (12, 0) moves player 1 to about x =
            // 12, the spot player 2 was holding.
            host.Press(1, "ability0", host.Tick, 10);
            host.Step(30);
            Assert.InRange((float)P(1).Position.x, 10f, 14f);

            // The level pickup's ability goes into the first slot.
            Assert.Equal(TakeLevelPickup(host, 1), P(1).Abilities[0].name);
            Assert.Equal("The Hando", P(1).Abilities[1].name);

            WalkOff(host, 2);
            Assert.Equal(1, Winner(host));
        }

        [Fact]
        public void J34_ChaosFiresAnEventAfterTenSeconds()
        {
            var host = Match(SpecialRoundType.Chaos);
            Assert.Equal("ХАОС", Banner());
            // The bar's title is read before any event fires, so the check below proves it
            // changed.
            string first = Ui("ChaosBar", "EvTitle");
            // 620 ticks is enough to pass the first event's ten-second timer.
            host.Step(620);
            string ev = Ui("ChaosBar", "EvTitle");
            Assert.NotEqual(first, ev);
            // Seed 7's first event is the pickup shower: six drops from the level's spawner besides its own.
            Assert.Equal("ХАОС: ЗВЕЗДОПАД ДРОПОВ", ev);
            Assert.Equal(7, UnityEngine.Object.FindObjectsOfType<DynamicAbilityPickup>().Length);

            WalkOff(host, 2);
            Assert.Equal(1, Winner(host));
        }

        [Fact]
        public void J35_MercenariesPickByKeyCompleteForStacksFailAndDie()
        {
            var host = Match(SpecialRoundType.Mercenaries);
            Assert.Equal("НАЁМНИКИ", Banner());
            // Twenty more ticks let the contract cards appear.
            host.Step(20);
            Assert.Equal("Подбери способность", Ui("Card_0", "Title"));
            // The Digit1 key takes the first card, which then shows as the active contract.
            host.TapKey(Key.Digit1);
            host.Step(2);
            Assert.Equal("КОНТРАКТ: Подбери способность", Ui("MercActivePanel", "ActTitle"));

            // Completing the pickup contract logs one stack, and the reward makes player 1 faster
            // than player 2.
            TakeLevelPickup(host, 1);
            Assert.Contains(Log, l => l.Contains("[Mercenaries] Player 1 completed Pickup1: 1 stacks"));
            Assert.True(Slime(1).playerPhysics.maxSpeed > Slime(2).playerPhysics.maxSpeed);
            host.Step(20);
            // After the contract is done, the choice panel comes back for the next pick.
            Assert.StartsWith("ВЫБЕРИ КОНТРАКТ", Ui("MercChoicePanel", "ChoiceHdr"));

            // Nobody walks off here: player 2 dies of cause Other without being pushed, and player
            // 1 wins.
            Assert.Equal(1, Winner(host));
            Assert.Equal(CauseOfDeath.Other, P(2).CauseOfDeath);
        }

        [Fact]
        public void J35_MercenariesTakeARemotePickFromLobbyChatAndDropAStaleOne()
        {
            var host = Match(SpecialRoundType.Mercenaries);
            host.Step(20);
            // The current round's seed leads each message, so a pick sent for another round can be
            // told apart and dropped.
            int seed = SpecialRoundManager.CurrentContext.Seed;
            // The two messages come from the same sender and differ only in their last two fields.
            SteamManager.instance.OnChatMessageCallback(default, new Friend(76561190000000002UL), $"[BAP_MERC]:{seed}|2|0|1");
            SteamManager.instance.OnChatMessageCallback(default, new Friend(76561190000000002UL), $"[BAP_MERC]:{seed}|2|1|2");
            host.Step(2);
            // Exactly one take is logged for player 2, and it is the one shown as (Blood), so the
            // other message was dropped.
            Assert.Single(Log, l => l.Contains("[Mercenaries] Player 2 took contract"));
            Assert.Contains(Log, l => l.Contains("[Mercenaries] Player 2 took contract") && l.EndsWith("(Blood)"));
            Assert.DoesNotContain(Log, l => l.Contains("[Mercenaries] Player 1 took contract"));
        }

        [Fact]
        public void J36_ConspiracyChainKillsTheBodyguardWithTheKing()
        {
            var host = Match(SpecialRoundType.Conspiracy, 4);
            Assert.Equal("ТАЙНЫЙ ЗАГОВОР", Banner());
            host.Step(5);
            // Seed 7: player 1 is the king, player 2 the bodyguard, players 3 and 4 assassins of teams 1 and 2.
            Assert.Equal("ВАША РОЛЬ: КОРОЛЬ", Ui("ConspiracyRoleBar", "Role"));
            // Seed 7 gives the king and the bodyguard team 0, while the two assassins get teams 1
            // and 2.
            Assert.Equal(new[] { 0, 0, 1, 2 }, PlayerHandler.Get().PlayerList().Select(p => p.Team));

            // Only the king walks off. The bodyguard dies with him, and the death log credits the
            // king (player 1).
            WalkOff(host, 1);
            host.Step(300);
            Assert.False(P(1).IsAlive);
            Assert.False(P(2).IsAlive);
            Assert.Contains(GameSession.DeathLog, d => d.Contains("player 2 killed by 1"));

            // One assassin drowns, so the other, player 4, is the last one standing.
            WalkOff(host, 3);
            Assert.Equal(4, Winner(host));
        }

        [Fact]
        public void J37_TickTockBombPassesOnTouchAndBlowsUpItsHolder()
        {
            var host = Match(SpecialRoundType.TickTockKQ);
            Assert.Equal("ТИК-ТАК, KILLER QUEEN", Banner());
            host.Step(5);
            // The bomb starts on player 1; -1 means it had no previous holder.
            Assert.Contains(Log, l => l.Contains("[TickTockKQ] Bomb -> player 1 (from -1)"));
            host.SetButton(1, "right", true);
            // Player 1 runs right for up to 600 ticks, until the log shows the bomb passed to
            // player 2 on touch.
            for (int i = 0; i < 600 && !Log.Any(l => l.Contains("Bomb -> player 2 (from 1)")); i++) host.Step();
            host.SetButton(1, "right", false);
            host.Step(1);

            // The bomb then goes off on player 2, with cause Blast, and the kill is credited to
            // player 1.
            Assert.Equal(1, Winner(host));
            Assert.Equal(CauseOfDeath.Blast, P(2).CauseOfDeath);
            Assert.Contains(GameSession.DeathLog, d => d.Contains("player 2 killed by 1 (Blast)"));
        }

        /// <summary>Turns the special rounds on without forcing a mode: the rotation picks each round.</summary>
        static GameHost Rotation(int players, int gap, params SpecialRoundType[] enabled)
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(players);
            SpecialRoundManager.FeatureEnabled = true;
            // Initialized before any Config field is written.
            SpecialRoundManager.EnsureInitialized();
            SpecialRoundManager.Config.Enabled = true;
            SpecialRoundManager.Config.ClassicGap = gap;
            // Each listed mode adds its bit from the catalog, so the mask allows only these modes.
            SpecialRoundManager.Config.EnabledMask = enabled.Sum(SpecialRoundCatalog.ModeBit);
            SpecialRoundManager.Config.MasterSeed = 7;
            SpecialRoundManager.ResetRotation();
            host.StartGame();
            host.Step(2);
            return host;
        }

        [Fact]
        public void J31_RotationPlaysTheClassicGapThenOnlyEnabledModesThePlayersCanHold()
        {
            // Seed 7 with three players would open with King of Bopls; two players are too few for it.
            var host = Rotation(2, 1, SpecialRoundType.KingOfBopls, SpecialRoundType.Chaos);
            // With a gap of 1, one classic round comes first and then a five-round Chaos block.
            // King of Bopls is never picked for two players. Each pass drowns player 1, waits for
            // the round to end and gives the next round 100 ticks to load.
            foreach (string pill in new[] { "КЛАССИКА  1/1", "ХАОС  1/5", "ХАОС  2/5" })
            {
                Assert.Equal(pill, Ui("SR_CornerPill", "Text"));
                WalkOff(host, 1, 300);
                Assert.True(host.RunUntilRoundEnds(3000));
                host.Step(100);
            }
        }

        [Fact]
        public void J31_HostSavesTheConfigFileAndBroadcastsItToTheLobby()
        {
            var host = new GameHost();
            host.Boot();
            SpecialRoundManager.FeatureEnabled = true;
            SpecialRoundManager.EnsureInitialized();
            // Collects every lobby chat message the client sends, so the config broadcasts can be
            // checked.
            var sent = new System.Collections.Generic.List<string>();
            Action<Lobby, Friend, string> listen = (l, f, m) => sent.Add(m);
            SteamMatchmaking.OnChatMessage += listen;
            try
            {
                // Hosting sends the current config at once, still disabled, so it starts with
                // "0|".
                SteamManager.instance.HostGame();
                host.Step(2);
                Assert.Contains(sent, m => m.StartsWith("[BAP_SR_CFG]:0|"));

                SpecialRoundManager.Config.Enabled = true;
                SpecialRoundManager.Config.ClassicGap = 3;
                SpecialRoundManager.Config.EnabledMask = 5;
                SpecialRoundManager.SaveAndBroadcastConfig();
                host.Step(2);
                // The fields after the tag are enabled, classic gap and mask, in that order. The
                // empty chatLog shows the config messages are kept out of the visible chat.
                Assert.StartsWith("[BAP_SR_CFG]:1|3|5|", sent.Last());
                Assert.Empty(SteamManager.instance.chatLog);
                // The file sits in a "save" folder next to the plug-in assembly. Its first line is
                // skipped, and the key=value lines are checked in order.
                string cfg = Path.Combine(Path.GetDirectoryName(typeof(BoplAnimePack.Plugin).Assembly.Location), "save", "special_rounds.cfg");
                Assert.Equal(new[] { "enabled=1", "classic_gap=3", "enabled_mask=5" }, File.ReadAllLines(cfg).Skip(1));
                // Deleted so later tests start without a saved config.
                File.Delete(cfg);
            }
            finally { SteamMatchmaking.OnChatMessage -= listen; }
        }

        [Fact]
        public void J31_ClientFollowsTheHostsLobbyChatAndIgnoresMalformedOrForeignMessages()
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            SpecialRoundManager.FeatureEnabled = true;
            SpecialRoundManager.EnsureInitialized();
            // The lobby is created under another id and then the local id is restored, so the
            // lobby's owner differs from the local player.
            SteamClient.SteamId = 76561190000000777UL;
            Lobby lobby = SteamMatchmaking.CreateLobby(4);
            SteamClient.SteamId = Me;
            host.Step();
            void Chat(ulong from, string msg) => SteamManager.instance.OnChatMessageCallback(lobby, new Friend(from), msg);

            // Only the first message applies: enabled, gap 4, mask 6, seed 99. The second comes
            // from someone other than the owner, and the third has too few fields; both are
            // ignored.
            Chat(76561190000000777UL, "[BAP_SR_CFG]:1|4|6|99");
            Chat(76561190000000888UL, "[BAP_SR_CFG]:0|9|1|5");
            Chat(76561190000000777UL, "[BAP_SR_CFG]:0|2");
            Assert.True(SpecialRoundManager.Config.Enabled);
            Assert.Equal(4, SpecialRoundManager.Config.ClassicGap);
            Assert.Equal(6, SpecialRoundManager.Config.EnabledMask);
            Assert.Equal(99, SpecialRoundManager.Config.MasterSeed);

            // The well-formed state message sets the rotation. The next one, with a non-numeric
            // field, is dropped, and the short mercenary message is dropped too. None of them
            // reach the visible chat.
            Chat(76561190000000777UL, "[BAP_SR_STATE]:3|2|5|1234|9");
            Chat(76561190000000777UL, "[BAP_SR_STATE]:7|1|4|x|10");
            Chat(76561190000000777UL, "[BAP_MERC]:1|2");
            Assert.Empty(SteamManager.instance.chatLog);
            host.StartGame();
            host.Step(2);
            // The first round starts as Chaos, already the second round of its five-round block,
            // as the state message set it.
            Assert.Equal(SpecialRoundType.Chaos, SpecialRoundManager.ActiveMode);
            Assert.Equal("ХАОС  2/5", Ui("SR_CornerPill", "Text"));
        }
    }
}
