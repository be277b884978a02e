/*
 * Checks achievements, badges and stats end to end: unlocks, progress, the save file, toasts, the
 * menu windows and the lobby badge. Boot resets the static init flag and cast-throttle fields
 * through reflection, can write a save file into the host's data directory, and then boots so init
 * loads it. Booting again on the same DataDir is how a test checks that saved data loads back. UI
 * is read through Texts, which sees only active objects, and compared with strings passed through
 * L, the mod's translation.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Reflection;
using BoplAnimePack;
using Example;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;
using Xunit;

namespace Tests
{
    [Collection("game")]
    public class AchievementTests
    {
        const BindingFlags Static = BindingFlags.NonPublic | BindingFlags.Static;

        // ModAchievements.Init and the cast timers live once per process; each start here stands for a new process.
        static GameHost Boot(string dataDir = null, string save = null)
        {
            typeof(ModAchievements).GetField("_initialized", Static).SetValue(null, false);
            // The cast patch type is not public, so it is looked up by name in the plug-in's
            // assembly; clearing its last-cast time and per-ability map keeps an earlier test's
            // casts from counting against this one.
            Type cast = typeof(Plugin).Assembly.GetType("BoplAnimePack.Patch_Achievements_CustomCast");
            cast.GetField("_lastGlobalCastTime", Static).SetValue(null, -999f);
            ((IDictionary)cast.GetField("LastCastByAbility", Static).GetValue(null)).Clear();
            GameHost host = new GameHost(dataDir);
            // The save is written before Boot so the load during init finds it; the folder may not
            // exist yet in a new data dir.
            if (save != null)
            {
                Directory.CreateDirectory(Path.GetDirectoryName(SavePath(host)));
                File.WriteAllText(SavePath(host), save);
            }
            host.Boot();
            return host;
        }

        static string SavePath(GameHost host) => Path.Combine(host.DataDir, "persistent", "BoplAnimePack", "save", "achievements.dat");

        /// <summary>
        /// Both the named object and each Text must be active in the hierarchy, so a closed window
        /// gives an empty list, which several tests assert.
        /// </summary>
        static List<string> Texts(string objectName) =>
            UnityEngine.Object.FindObjectsOfType<Transform>().Where(t => t.gameObject.name == objectName && t.gameObject.activeInHierarchy)
                .SelectMany(t => t.GetComponentsInChildren<Text>()).Where(x => x.gameObject.activeInHierarchy).Select(x => x.text).ToList();

        static string L(string ru) => ModLoc.Translate(ru);

        static GameHost OpenAchievements(string save = null)
        {
            GameHost host = Boot(save: save);
            host.OpenMainMenu();
            Assert.True(host.Click("AchievementsBtn"));
            return host;
        }

        [Fact]
        public void J48_CastKillAndWinCountShowAToastAndAreSavedAndLoadedOnTheNextStart()
        {
            GameHost host = Boot();
            host.SetPlayers(2);
            host.SetAbilities(1, "Fuga", "Dash", "Rock");
            host.StartGame();
            // Screen pixels, not a world point as in the ability tests.
            Mouse.current.SetPosition(new Vector2(1600, 900));
            host.Press(1, "ability0", 240, 200);
            Assert.True(host.RunUntilRoundEnds(1200));
            Assert.Equal(CauseOfDeath.None, PlayerHandler.Get().GetPlayer(2).CauseOfDeath);
            // Steps one tick at a time, at most 2000, until the toast shows the expected title;
            // Any stops at the first match.
            Assert.True(Enumerable.Range(0, 2000).Any(_ => { host.Step(); return Texts("BoplAnimePack_AchievementToast").Contains(L("Первая кровь")); }));

            Assert.Contains("unlock=first_blood", File.ReadAllLines(SavePath(host)));
            // Boots again on the same data dir so the saved file is read; the new host is not
            // kept, so host.Errors below still refers to the first one.
            Boot(host.DataDir);
            Assert.True(ModAchievements.IsUnlocked("first_blood"));
            Assert.Equal(1, ModAchievements.GetProgress("anime_veteran"));
            Assert.Equal(1, ModAchievements.GetProgress("round_winner"));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void ASaveThatCannotBeReadAtStartIsNotOverwritten()
        {
            GameHost host = Boot(save: "unlock=first_blood\n");
            string path = SavePath(host);
            // The save is opened with FileShare.None across the second Boot, so that boot cannot
            // read it; after the lock is released, a new unlock and five ticks must leave the file
            // exactly as written.
            using (File.Open(path, FileMode.Open, FileAccess.ReadWrite, FileShare.None)) host = Boot(host.DataDir);
            ModAchievements.UnlockLocal("round_winner");
            host.Step(5);
            Assert.Equal("unlock=first_blood\n", File.ReadAllText(path));
        }

        [Fact]
        public void J49_MenuButtonsOpenTheChangelogEggAndTheAchievementsWindowWhichEquipsTheBadge()
        {
            GameHost host = Boot();
            host.OpenMainMenu();
            host.Step();
            Assert.Contains(L($"ДОСТИЖЕНИЯ (0/{ModAchievements.All.Count})"), Texts("AchievementsBtn"));
            host.Click("ChangelogBtn");
            // Ten scroll steps down, then the window must hold the changelog heading followed by a
            // newline.
            for (int i = 0; i < 10; i++) { Mouse.current.Scroll(new Vector2(0f, -1f)); host.Step(); }
            Assert.Contains(Texts("ModMenuWindow"), t => t.StartsWith(L("BOPL ANIME PACK v2.2 — «КОРОЛЬ, ТЕНЬ И СИНХРОНИЗАЦИЯ»") + "\n"));
            // Nine clicks on the quote leave the secret locked; the tenth unlocks it, and the menu
            // button's counter goes from 0 to 1.
            for (int i = 0; i < 9; i++) host.Click("CalamityQuote");
            Assert.False(ModAchievements.IsUnlocked("secret_calamity_seeker"));
            host.Click("CalamityQuote");
            host.Click("CloseBtn");
            Assert.Contains(L($"ДОСТИЖЕНИЯ (1/{ModAchievements.All.Count})"), Texts("AchievementsBtn"));

            host.Click("AchievementsBtn");
            host.Click("Filter_Secret");
            Assert.Contains(L("Искатель бедствий"), Texts("Card_secret_calamity_seeker"));
            // Equipping shows on the card and is written to the save as an equipped= line at once.
            Assert.True(host.Click("EquipBtn"));
            Assert.Equal("secret_calamity_seeker", ModAchievements.EquippedBadgeId);
            Assert.Contains(L("НАДЕТ ✓"), Texts("Card_secret_calamity_seeker"));
            Assert.Contains("equipped=secret_calamity_seeker", File.ReadAllLines(SavePath(host)));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J50_EquippedBadgeGoesThroughLobbyChatAndIsDrawnOnTheMembersFrame()
        {
            GameHost host = Boot(save: "equipped=triple_kill\nunlock=triple_kill\n");
            host.OpenMainMenu();
            // Single requires exactly one member frame in the hosted lobby.
            SteamFrame me = host.HostOnlineLobby().Single();

            // The local user's badge is stored as a remote badge under its SteamId string, its
            // label is a child of that member's frame, and no chat log line may carry the badge
            // prefix.
            Assert.Equal("triple_kill", ModAchievements.GetRemoteBadge(Steamworks.SteamClient.SteamId.ToString()));
            Assert.Contains(L("Доминация"), Texts("BAP_LobbyBadge"));
            Assert.Same(me.transform, UnityEngine.Object.FindObjectsOfType<Transform>().Single(t => t.gameObject.name == "BAP_LobbyBadge").parent);
            Assert.DoesNotContain(SteamManager.instance.chatLog, l => l.Contains(ModAchievements.BadgeMsgPrefix));
            Assert.Empty(host.Errors);
        }

        [Fact]
        public void J51_F8OpensNoAuditHudWhileTheRoundResultCheckBeforeTheGateCountsTheWin()
        {
            GameHost host = Boot();
            int wins = ModStats.GetLocalProfile().Wins;
            host.SetPlayers(2);
            host.StartGame();
            host.Press(2, "right", 30, 150);
            Assert.True(host.RunUntilRoundEnds(1200));
            // F8 is tapped after the round: the audit HUD object exists among the mod's objects
            // but shows no text and no AuditHudPanel, while the win is still counted.
            host.TapKey(Key.F8);

            Assert.Equal(wins + 1, ModStats.GetLocalProfile().Wins);
            Assert.Contains("BoplAnimePack_AchAuditHud", host.OpenModObjects());
            Assert.Empty(Texts("BoplAnimePack_AchAuditHud"));
            Assert.DoesNotContain(UnityEngine.Object.FindObjectsOfType<Transform>(), t => t.gameObject.name == "AuditHudPanel");
        }

        [Fact]
        public void ProgressStopsAtTheTargetWhereItUnlocksAndNeverGoesBack()
        {
            Boot();
            // The target is 5, as the load test also shows: adding -3 leaves 4, so progress never
            // goes down, and adding 5 gives 9, which is held at 5 and unlocks.
            ModAchievements.AddProgressLocal("round_winner", 4);
            ModAchievements.AddProgressLocal("round_winner", -3);
            Assert.Equal(4, ModAchievements.GetProgress("round_winner"));
            Assert.False(ModAchievements.IsUnlocked("round_winner"));
            ModAchievements.AddProgressLocal("round_winner", 5);
            Assert.True(ModAchievements.IsUnlocked("round_winner"));
            Assert.Equal(5, ModAchievements.GetProgress("round_winner"));
        }

        [Fact]
        public void LoadKeepsKnownIdsAndABadgeUnlockedLaterInTheFileAndDropsTheRest()
        {
            // equipped= comes before the unlock it needs and is still kept; unknown ids, the
            // negative count and the keyless line are dropped, and round_winner's 9 is held at 5
            // without unlocking, unlike AddProgressLocal.
            Boot(save: "# save\nversion=2\nequipped=first_blood\nunlock=first_blood\nunlock=no_such_id\nprog:no_such_id=3\nprog:round_winner=9\nprog:anime_veteran=-2\n=4\n");
            Assert.Equal(1, ModAchievements.UnlockedCount);
            Assert.Equal("first_blood", ModAchievements.EquippedBadgeId);
            Assert.Equal(5, ModAchievements.GetProgress("round_winner"));
            Assert.False(ModAchievements.IsUnlocked("round_winner"));
            Assert.Equal(0, ModAchievements.GetProgress("anime_veteran"));

            // A badge whose achievement is not unlocked in the file is not equipped.
            Boot(save: "equipped=triple_kill\nunlock=first_blood\n");
            Assert.Equal("", ModAchievements.EquippedBadgeId);
        }

        [Fact]
        public void ADrowningCountsTheWinnersRoundButNoKill()
        {
            GameHost host = Boot();
            host.SetPlayers(2);
            host.StartGame();
            // Player 2 walks right for 150 ticks and drowns, so player 1 wins without a kill.
            host.Press(2, "right", 30, 150);
            Assert.True(host.RunUntilRoundEnds(1200));
            host.Step();

            Assert.Equal(CauseOfDeath.Drowned, PlayerHandler.Get().GetPlayer(2).CauseOfDeath);
            Assert.False(ModAchievements.IsUnlocked("first_blood"));
            Assert.Equal(1, ModAchievements.GetProgress("round_winner"));
        }

        [Fact]
        public void OneArrowThroughThreePlayersUnlocksTripleArrowShotAndTripleKill()
        {
            GameHost host = Boot();
            host.SetPlayers(4);
            host.StartGame();
            // World point (12, 1) turned into screen pixels, so one slot-1 shot from player 1 can
            // reach players 2, 3 and 4.
            Mouse.current.SetPosition(Camera.main.WorldToScreenPoint(new Vector3(12f, 1f, 0f)));
            host.Press(1, "ability1", 200);
            // At tick 212 nothing is unlocked yet; by 242 all three deaths are logged as kills by
            // player 1 and both achievements unlock.
            host.Step(212);
            Assert.False(ModAchievements.IsUnlocked("triple_arrow_shot"));
            host.Step(30);

            Assert.All(new[] { 2, 3, 4 }, id => Assert.Contains(GameSession.DeathLog, d => d.Contains($"player {id} killed by 1 (Other)")));
            Assert.True(ModAchievements.IsUnlocked("triple_arrow_shot"));
            Assert.True(ModAchievements.IsUnlocked("triple_kill"));
        }

        [Fact]
        public void ResetAsksAndCountsDownBeforeItErasesUnlocksProgressAndBadge()
        {
            GameHost host = OpenAchievements("equipped=first_blood\nunlock=first_blood\nprog:round_winner=3\n");
            host.Click("ResetBtn");
            // The confirm button counts down from 3 and a click before then does nothing; 60 ticks
            // later it reads 2, and after 120 more a click erases everything.
            Assert.Contains(L("ПОДТВЕРДИТЬ (3)"), Texts("ConfirmBtn"));
            host.Click("ConfirmBtn");
            Assert.True(ModAchievements.IsUnlocked("first_blood"));
            host.Step(60);
            Assert.Contains(L("ПОДТВЕРДИТЬ (2)"), Texts("ConfirmBtn"));
            host.Step(120);
            host.Click("ConfirmBtn");

            Assert.Equal(0, ModAchievements.UnlockedCount);
            Assert.Equal(0, ModAchievements.GetProgress("round_winner"));
            Assert.Equal("", ModAchievements.EquippedBadgeId);
            Assert.DoesNotContain(File.ReadAllLines(SavePath(host)), l => l.StartsWith("unlock=") || l.StartsWith("prog:"));
        }

        [Fact]
        public void AnOpenWindowBlocksTheMenuAndEscClosesTheConfirmFirstThenTheWindow()
        {
            GameHost host = OpenAchievements();
            host.Click("ResetBtn");
            // Enter does not reach the menu while a window is open; Esc first closes only the
            // confirm, then the window, and only then does Enter act on the menu.
            host.TapKey(Key.Enter);
            Assert.True(host.Menu.gameObject.activeSelf);
            host.TapKey(Key.Escape);
            Assert.Empty(Texts("ResetConfirm"));
            Assert.NotEmpty(Texts("ModMenuWindow"));
            host.TapKey(Key.Escape);
            Assert.Empty(Texts("ModMenuWindow"));
            host.TapKey(Key.Enter);
            Assert.False(host.Menu.gameObject.activeSelf);
        }

        [Fact]
        public void RarityFilterListsOnlyThatRarity()
        {
            GameHost host = OpenAchievements();
            host.Click("Filter_Impossible");
            List<string> shown = UnityEngine.Object.FindObjectsOfType<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && t.gameObject.name.StartsWith("Card_")).Select(t => t.gameObject.name.Substring(5)).ToList();
            Assert.Contains("triple_arrow_shot", shown);
            Assert.All(shown, id => Assert.Equal(AchievementRarity.Impossible, ModAchievements.FindById(id).Rarity));
        }

        [Fact]
        public void StatsWindowShowsTheLocalProfile()
        {
            GameHost host = Boot();
            ((IDictionary)typeof(ModStats).GetField("CastsByAbility", Static).GetValue(null)).Clear();
            // Cast counts are cleared and the counters snapshotted so the check after both rounds
            // can expect each up by exactly one.
            PlayerStatProfile p = ModStats.GetLocalProfile();
            (int kills, int deaths, int water, int suicides, int stops) = (p.Kills, p.Deaths, p.WaterDeaths, p.Suicides, p.TimeStops);
            host.SetPlayers(2);
            host.SetAbilities(1, "Fuga", "ZA WARUDO!");
            host.StartGame();
            PlayerHandler.Get().GetPlayer(2).IsLocalPlayer = false;
            Mouse.current.SetPosition(new Vector2(1600, 900));
            host.Press(1, "ability0", 240, 200);
            Assert.True(host.RunUntilRoundEnds(1200));
            host.Step(100);
            // Second round: ZA WARUDO is tapped, then player 1 walks left for 150 ticks and
            // drowns, which adds a death, a water death, a suicide and a time stop.
            host.Press(1, "ability1", host.Tick + 260, 10);
            host.Press(1, "left", host.Tick + 360, 150);
            Assert.True(host.RunUntilRoundEnds(1200));
            Assert.Equal(CauseOfDeath.Drowned, PlayerHandler.Get().GetPlayer(1).CauseOfDeath);
            host.OpenMainMenu();
            host.Step();
            host.Click("StatsBtn");

            Assert.Equal((kills + 1, deaths + 1, water + 1, suicides + 1, stops + 1), (p.Kills, p.Deaths, p.WaterDeaths, p.Suicides, p.TimeStops));
            Assert.True(p.Wins >= 1 && p.MaxKillsInRound >= 1);
            Assert.Contains(p.Wins.ToString(), Texts("Stat_0"));
            Assert.Contains(p.Losses.ToString(), Texts("Stat_1"));
            Assert.Contains(p.Kills.ToString(), Texts("Stat_4"));
            Assert.Contains(p.Deaths.ToString(), Texts("Stat_5"));
            Assert.Contains(p.MaxKillsInRound.ToString(), Texts("Stat_6"));
            List<string> shown = Texts("ModMenuWindow");
            Assert.Contains(L(p.Name), shown);
            // The cast list must be exactly Fuga then ZA WARUDO!, with one cast each.
            Assert.Equal(new[] { "1.  Fuga", "2.  ZA WARUDO!" }, shown.Where(t => t.StartsWith("1.  ") || t.StartsWith("2.  ")));
            Assert.Equal(2, shown.Count(t => t == L("1 кастов")));
            Assert.Contains(shown, t => t.Contains(L($"•  Смертей в воде: {p.WaterDeaths}\n")));
        }

        [Fact]
        public void UnequippingSendsAnEmptyBadgeThatTakesTheDrawnOneOff()
        {
            GameHost host = Boot(save: "equipped=triple_kill\nunlock=triple_kill\n");
            host.OpenMainMenu();
            host.HostOnlineLobby();
            Assert.NotEmpty(Texts("BAP_LobbyBadge"));
            host.Click("AchievementsBtn");
            // Unequipping sends an empty badge; two ticks later the remote entry is null and the
            // drawn label is gone.
            host.Click("UnequipBtn");
            host.Step(2);

            Assert.Null(ModAchievements.GetRemoteBadge(Steamworks.SteamClient.SteamId.ToString()));
            Assert.Empty(Texts("BAP_LobbyBadge"));
        }
    }
}
