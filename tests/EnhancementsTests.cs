/*
 * Tests the mod's enhancements: the options window with its volume steps and mouse binds stored in
 * a save file, the battle HUD (water clock, kill feed, Tab scoreboard with ping), neon styles and
 * trails exchanged over Steam lobby chat, the paged ability grid and the lockstep frame buffer.
 * Most tests write a config with HostWithSave before booting a GameHost, schedule inputs by tick,
 * and then read UI text by object name through TextOf and Shown. NewProcess runs before and after
 * every test, so a later boot in the same process loads its options from disk again. The xUnit
 * "game" collection keeps these tests from running in parallel with the other game tests.
 */
using System;
using System.IO;
using System.Linq;
using System.Reflection;
using BoplAnimePack.Enhancements;
using Example;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class EnhancementsTests : IDisposable
    {
        /// <summary>
        /// Tick at which the tests cast: BoogieMatch presses the back button at Ready, and later
        /// tests schedule casts at Ready or a little after it.
        /// </summary>
        const int Ready = 280;

        /// <summary>Options and the match's records live once a process; a new start of the game in the same test process clears them.</summary>
        static void NewProcess()
        {
            // Private static flags are reset through reflection; if a field is renamed, GetField
            // returns null and the SetValue call throws.
            const BindingFlags Flags = BindingFlags.NonPublic | BindingFlags.Static;
            // With both _initialized flags false, the next Boot reads enhancements.cfg and
            // style.cfg again instead of keeping what the last test loaded.
            typeof(EnhancementsConfig).GetField("_initialized", Flags).SetValue(null, false);
            typeof(StyleCatalogAndConfig).GetField("_initialized", Flags).SetValue(null, false);
            // The in-memory values go back to their defaults as well, because they are static and
            // a test without a save file would otherwise inherit them.
            EnhancementsConfig.SfxVolume = EnhancementsConfig.MusicVolume = EnhancementsConfig.UiVolume = 1f;
            EnhancementsConfig.Mouse3Bind = EnhancementsConfig.Mouse4Bind = EnhancementsConfig.Mouse5Bind = MouseBindAction.None;
            StyleCatalogAndConfig.LocalColorId = "vanilla";
            StyleCatalogAndConfig.LocalTrail = TrailStyleId.None;
            // -1 is the mode AutoLockstepBufferFollowsTheWorstPeerPing runs under, since that test
            // writes no style.cfg.
            StyleCatalogAndConfig.HostLockstepBufferMode = -1;
            BattleHudTracker.ResetSession();
        }

        /// <summary>
        /// xUnit builds a new instance for every test and disposes it afterwards, so every test
        /// starts and ends with a reset.
        /// </summary>
        public EnhancementsTests() => NewProcess();
        public void Dispose() => NewProcess();

        /// <summary>The first text on or under the shown object of that name.</summary>
        static string TextOf(string name) => UnityEngine.Object.FindObjectsOfType<Transform>()
            .First(t => t.gameObject.name == name && t.gameObject.activeInHierarchy).GetComponentsInChildren<Text>().First().text;
        /// <summary>
        /// Only objects active in the hierarchy count, so a window that exists but is hidden reads
        /// as not shown.
        /// </summary>
        static bool Shown(string name) => UnityEngine.Object.FindObjectsOfType<Transform>().Any(t => t.gameObject.name == name && t.gameObject.activeInHierarchy);
        static Player P(int id) => PlayerHandler.Get().GetPlayer(id);

        /// <summary>Writes a save file of the mod into a new host's data folder before it boots.</summary>
        static GameHost HostWithSave(string file, string text)
        {
            var host = new GameHost();
            // The file must exist before Boot, because options are read while the host boots.
            string dir = Path.Combine(host.DataDir, "persistent", "BoplAnimePack", "save");
            Directory.CreateDirectory(dir);
            File.WriteAllText(Path.Combine(dir, file), text);
            host.Boot();
            return host;
        }

        /// <summary>Player 1 (keyboard and mouse) holds Boogie Woogie and aims at player 2, with these options saved.</summary>
        static GameHost BoogieMatch(string options)
        {
            var host = HostWithSave("enhancements.cfg", options);
            host.SetPlayers(2);
            host.SetAbilities(1, "Boogie Woogie");
            host.StartGame();
            // The cursor is placed at world x 12, beside player 2, so Boogie Woogie aims at that
            // player.
            Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(12f, 0f, 0f)));
            // The back button (mouse 4) is held from tick Ready to Ready + 10; it only casts when
            // the save binds mouse4.
            host.At(Ready, () => Mouse.current.Press(MouseButton.Back));
            host.At(Ready + 10, () => Mouse.current.Release(MouseButton.Back));
            return host;
        }

        [Fact]
        public void J54_OptionsWindowSavesVolumeAndMouseBindForTheNextStartAndSfxAtZeroSilencesLoops()
        {
            var host = new GameHost();
            host.Boot();
            host.OpenLobby();
            host.Step(10);
            Assert.True(host.Click("BtnEnhancementsLobby"));
            Assert.True(Shown("Enh_Window"));
            // Each minus click lowers the level by 0.1, as the music test shows, so ten clicks
            // take SFX from 100% to 0%.
            for (int i = 0; i < 10; i++) Assert.True(host.Click("M_SFX способностей"));
            // One click on the mouse 4 bind moves it from OFF to SLOT 1.
            Assert.True(host.Click("MB_MOUSE 4 (Назад)"));
            Assert.Equal("0%", TextOf("V_SFX способностей"));
            host.TapKey(Key.Escape);
            Assert.False(Shown("Enh_Window"));

            // Clearing the statics and booting a second host on the same DataDir stands in for a
            // restart that has only the saved file to go on.
            NewProcess();
            var again = new GameHost(host.DataDir);
            again.Boot();
            again.OpenLobby();
            again.TapKey(Key.F7);
            Assert.Equal("0%", TextOf("V_SFX способностей"));
            Assert.Equal("SLOT 1", TextOf("MB_MOUSE 4 (Назад)"));
            again.TapKey(Key.Escape);
            again.SetPlayers(2);
            again.SetAbilities(1, "Flamethrower");
            again.StartGame();
            // ability0 is held for 60 ticks from Ready + 20, and Step(Ready + 40) runs past the
            // start of that hold, so the flame loop is playing.
            again.Press(1, "ability0", Ready + 20, 60);
            again.Step(Ready + 40);
            // The looping channel is read from the private ManagedChannels dictionary; it keeps
            // playing, but at volume 0 because of the saved SFX level.
            AudioSource loop = ((System.Collections.Generic.Dictionary<string, AudioSource>)AccessTools.Field(typeof(BoplAnimePack.ModAssets), "ManagedChannels").GetValue(null))["flame_1"];
            Assert.True(loop.isPlaying && loop.loop);
            Assert.Equal(0f, loop.volume);
            Assert.Empty(host.Errors.Concat(again.Errors));
        }

        [Fact]
        public void J55_BoundMouseBackButtonCastsSlotOneInARound()
        {
            var host = BoogieMatch("mouse4=Slot1\n");
            host.Step(Ready + 20);

            // Boogie Woogie swapped the players: player 1 left its x -12 side and player 2 ended
            // up there.
            Assert.InRange((float)P(1).Position.x, 10f, 14f);
            Assert.InRange((float)P(2).Position.x, -14f, -10f);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void MouseBindsRestWhileTheOptionsWindowIsOpen()
        {
            var host = BoogieMatch("mouse4=Slot1\n");
            host.Step(Ready - 10);
            // F7 opens the options window at tick Ready - 10, so it is open when the back button
            // goes down at Ready.
            host.TapKey(Key.F7);
            host.Step(30);

            Assert.True(Shown("Enh_Window"));
            // Player 1 is still near its spawn, so the bind did not cast while the window was
            // open.
            Assert.InRange((float)P(1).Position.x, -14f, -10f);
        }

        [Fact]
        public void J57_BattleHudShowsWaterClockKillFeedAndScoreboardWithPing()
        {
            // classic_overtime=0 keeps the water clock; with no save,
            // WaterClockIsHiddenWhileClassicOvertimeReplacesTheWater shows it hidden.
            var host = HostWithSave("enhancements.cfg", "classic_overtime=0\n");
            host.SetPlayers(2);
            host.SetAbilities(1, "Fuga");
            host.StartGame();
            Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(23.7f, 17.3f, 0f)));
            host.Press(1, "ability0", Ready, 200);
            host.Step(120);
            // 120 ticks after start the countdown reads 0:5x, meaning 50 to 59 seconds are left.
            Assert.Matches(@"^WATER IN: 0:5\d$", TextOf("ClockText"));

            Assert.True(host.RunUntilRoundEnds(Ready + 500));
            // Tab is held for a single step; the scoreboard shows while it is held and is gone one
            // step after release.
            host.PressKey(Key.Tab);
            host.Step();
            host.ReleaseKey(Key.Tab);
            Assert.Matches("Игрок 2</color> KILLED <.*>Игрок 3</color>$", TextOf("Feed0"));
            // Row cells are named R{row}_{column}: name, state, abilities, wins and ping, where
            // LOC marks a local player.
            Assert.Equal(new[] { "Player 2", "ALIVE", "Fuga, Bow, Smoke", "1", "LOC" }, Enumerable.Range(0, 5).Select(c => TextOf("R0_" + c)));
            Assert.Equal(new[] { "Player 3", "OUT", "Grenade, Bow, Smoke", "0", "LOC" }, Enumerable.Range(0, 5).Select(c => TextOf("R1_" + c)));
            host.Step();
            Assert.False(Shown("Hud_Scoreboard"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void HudClockStandsStillThroughATimeStop()
        {
            var host = HostWithSave("enhancements.cfg", "classic_overtime=0\n");
            host.SetPlayers(2);
            host.SetAbilities(1, "ZA WARUDO!");
            host.StartGame();
            host.Press(1, "ability0", Ready, 200);
            host.Step(Ready + 140);
            // The clock text is taken 140 ticks after the cast has begun and is compared again 180
            // ticks later, while the time stop is still active.
            string atStart = TextOf("ClockText");
            host.Step(180);
            Assert.True(BoplAnimePack.Abilities.AnimePackManager.Instance.IsZaWarudoActive);
            Assert.Equal(atStart, TextOf("ClockText"));
        }

        [Fact]
        public void J58_SavedNeonStyleAndTrailShowInRoundAndTravelThroughTheLobby()
        {
            // lockstep=6 in the saved style fixes the start frame buffer at 6 when hosting.
            var host = HostWithSave("style.cfg", "color=neon_cyan\ntrail=NeonRibbon\nlockstep=6\n");
            host.OpenLobby();
            SteamManager.instance.HostGame();
            host.Step();
            Assert.Equal(6, SteamManager.instance.startFrameBuffer);

            var sent = new System.Collections.Generic.List<string>();
            // Outgoing lobby chat is captured through the OnChatMessage event; the listener is
            // removed before the asserts.
            Action<Lobby, Friend, string> listen = (l, f, m) => sent.Add(m);
            SteamMatchmaking.OnChatMessage += listen;
            var lobby = (Lobby)AccessTools.Field(typeof(SteamManager), "currentLobby").GetValue(SteamManager.instance);
            var friend = new Friend(76561190000000002UL);
            // A badge request and a remote style message arrive from a peer; the reply must carry
            // the local color neon_cyan.
            SteamManager.instance.OnChatMessageCallback(lobby, friend, "[BAP_BADGE_REQ]");
            SteamManager.instance.OnChatMessageCallback(lobby, friend, "[BAP_STYLE]:neon_pink|0");
            host.Step();
            SteamMatchmaking.OnChatMessage -= listen;
            Assert.Contains("[BAP_STYLE]:neon_cyan|1", sent);
            // These protocol messages are not added to the visible chat log.
            Assert.Empty(SteamManager.instance.chatLog);

            host.SetPlayers(2);
            host.StartGame();
            // Player 2 is marked remote with the peer's id, so it wears the neon_pink style that
            // peer announced.
            P(2).IsLocalPlayer = false;
            P(2).steamId = friend.Id;
            // Player 1 moves right for 60 ticks so that the trail has time to appear.
            host.Press(1, "right", 0, 60);
            host.Step(60);
            var glows = UnityEngine.Object.FindObjectsOfType<SpriteRenderer>().Where(r => r.gameObject.name == "BAP_NeonGlow" && r.gameObject.activeInHierarchy)
                .Select(r => r.color.ToString()).OrderBy(c => c);
            // There is one glow per player, sorted as text so the order stays fixed.
            Assert.Equal(new[] { "RGBA(0.100, 0.950, 1.000, 0.500)", "RGBA(1.000, 0.200, 0.720, 0.500)" }, glows);
            Assert.Contains(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.gameObject.name == "TrailP" && t.gameObject.activeInHierarchy);
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J59_AbilityGridPagesThroughMoreThan32EntriesIn4x8()
        {
            var host = new GameHost();
            host.Boot();
            host.OpenLobby();
            AbilityGrid grid = host.Lobby.characterSelectBoxes[0].abilityGrid;
            Text page = grid.GetComponentsInChildren<Text>().Single(t => t.gameObject.name == "PageNumber");
            Vector2 At(int i) => grid.grid[i].rectTrans.anchoredPosition;
            Assert.Equal("1 / 2", page.text);
            Assert.Equal(Enumerable.Range(0, 32), grid.grid.Select((e, i) => (e, i)).Where(x => x.e.gameObject.activeSelf).Select(x => x.i));
            // Entry 3 sits right of entry 0 in the same row and entry 28 sits below it in the same
            // column: four columns by eight rows. Entry 32 takes entry 0's place on the next page.
            Assert.True(At(3).x > At(0).x && At(3).y == At(0).y && At(28).x == At(0).x && At(28).y < At(0).y && At(32) == At(0));

            Assert.True(host.Click("NextPageBtn"));
            Assert.Equal("2 / 2", page.text);
            // Turning the page selects that page's first entry, and only entries 32 to 34 exist
            // there.
            Assert.Equal(32, grid.SelectedIcon);
            Assert.Equal(Enumerable.Range(32, 3), grid.grid.Select((e, i) => (e, i)).Where(x => x.e.gameObject.activeSelf).Select(x => x.i));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void MouseBindButtonCyclesThroughEveryActionBackToOff()
        {
            var host = new GameHost();
            host.Boot();
            host.OpenLobby();
            host.TapKey(Key.F7);
            var labels = Enumerable.Range(0, 5).Select(_ => { host.Click("MB_MOUSE 5 (Вперёд)"); return TextOf("MB_MOUSE 5 (Вперёд)"); }).ToList();
            // Five clicks go through every action and end at OFF, starting from OFF.
            Assert.Equal(new[] { "SLOT 1", "SLOT 2", "SLOT 3", "JUMP", "OFF" }, labels);
        }

        [Fact]
        public void BadOptionLinesKeepTheirDefaultsAndLaterLinesStillLoad()
        {
            // A non-number, an unknown bind name, a line without '=' and an empty key are each
            // ignored; music_volume=9 shows as 150%, the highest level shown, and ui_volume loads
            // because the bad lines did not stop parsing.
            var host = HostWithSave("enhancements.cfg", "sfx_volume=loud\nmouse4=Banana\ngarbage\n=0.2\nmusic_volume=9\nui_volume=0.5\n");
            host.OpenLobby();
            host.TapKey(Key.F7);
            Assert.Equal(new[] { "100%", "150%", "50%" }, new[] { "V_SFX способностей", "V_Музыка режимов", "V_Звуки UI и ачивок" }.Select(TextOf));
            Assert.Equal("OFF", TextOf("MB_MOUSE 4 (Назад)"));
        }

        [Fact]
        public void MusicSliderScalesModMusicThatIsPlaying()
        {
            var host = new GameHost();
            host.Boot();
            host.OpenLobby();
            host.TapKey(Key.F7);
            AudioClip clip = AudioClip.Create("music", 4800, 1, 48000, false);
            BoplAnimePack.ModAssets.PlayManagedSound("blacksun_music", clip, 0.8f, true);
            AudioSource src = UnityEngine.Object.FindObjectsOfType<AudioSource>().Single(a => a.clip == clip);
            // full is the source volume at base 0.8 with music at 100%.
            float full = src.volume;
            host.Click("M_Музыка режимов");
            host.Click("M_Музыка режимов");
            // Two minus clicks put music at 80%, so the source drops to full times 0.8.
            Assert.Equal(full * 0.8f, src.volume, 3);
            // Restarting the same channel at base 0.4 still applies the 80% level, which gives 0.4
            // × 0.8, the same as full × 0.4 since full matched base 0.8.
            BoplAnimePack.ModAssets.PlayManagedSound("blacksun_music", clip, 0.4f, true);
            host.Step(20);
            Assert.Equal(full * 0.4f, src.volume, 3);
        }

        [Fact]
        public void LockedTrailIsNotWornWhileItsColourIs()
        {
            var host = HostWithSave("style.cfg", "color=red\ntrail=AbsoluteAura\n");
            host.SetPlayers(2);
            host.StartGame();
            host.Press(1, "right", 0, 60);
            host.Step(60);

            // The saved red color is on player 1's sprite, but the AbsoluteAura trail is not
            // shown.
            Assert.Equal(StyleCatalogAndConfig.FindColor("red").Primary, UnityEngine.Object.FindObjectsOfType<SlimeController>().Single(c => c.GetPlayerId() == 1).GetPlayerSprite().sharedMaterial.color);
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.gameObject.name == "TrailP" && t.gameObject.activeInHierarchy);
        }

        [Fact]
        public void AutoLockstepBufferFollowsTheWorstPeerPing()
        {
            var host = new GameHost();
            host.Boot();
            SteamManager sm = SteamManager.instance;
            // With only a low-ping peer, hosting gives a buffer of 6; adding a peer with ping 150
            // raises it to 8 on the next level.
            sm.connectedPlayers.Add(new SteamConnection(76561190000000002UL) { Ping = 0.1f });
            sm.HostGame();
            Assert.Equal(6, sm.startFrameBuffer);
            sm.connectedPlayers.Add(new SteamConnection(76561190000000003UL) { Ping = 150f });
            sm.HostNextLevel();
            Assert.Equal(8, sm.startFrameBuffer);
        }

        [Fact]
        public void WaterClockIsHiddenWhileClassicOvertimeReplacesTheWater()
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            host.StartGame();
            host.Step(60);
            Assert.False(Shown("ClockText"));
        }
    
        [Fact]
        public void ScoreboardShowsARemotePlayersPingInMilliseconds()
        {
            var host = new GameHost();
            host.Boot();
            host.SetPlayers(2);
            host.StartGame();
            P(2).IsLocalPlayer = false;
            // The remote player's steamId matches the connection below, so its row shows that
            // connection's ping: 0.08 is shown as 80 ms.
            P(2).steamId = 76561190000000002UL;
            SteamManager.instance.connectedPlayers.Add(new SteamConnection(76561190000000002UL) { Ping = 0.08f });
            host.PressKey(Key.Tab);
            host.Step();
            host.ReleaseKey(Key.Tab);
            Assert.Equal(new[] { "LOC", "80 ms" }, new[] { TextOf("R0_4"), TextOf("R1_4") });
        }
    }
}
