/*
 * Drives the game from code: Boot prepares a data folder, resets engine and session state, adds
 * the plug-in to a loader object, and builds the ability list and managers it works with.
 * OpenMainMenu, OpenLobby, SetPlayers, SetAbilities and StartGame then walk menu, lobby and match
 * through the game's own objects, and each opens any earlier phase still missing. Every phase
 * change ends with Step, which runs due scheduled actions, advances the engine one fixed tick,
 * collects engine errors and counts match ticks only while a round is in play. Input helpers write
 * keyboard, mouse or pad state that the next Step picks up, and Summary reads the resulting state
 * back as text. Boot must run first.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text;
using BepInEx;
using BoplAnimePack;
using BoplFixedMath;
using HarmonyLib;
using Steamworks;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.SceneManagement;
using UnityEngine.UI;

namespace Example
{
    /// <summary>
    /// The host's part: boots the stand-in engine, creates the plug-in as the loader does and plays the
    /// game's phases (main menu, local lobby, rounds at the fixed tick). Used by Program and by the tests.
    /// </summary>
    public class GameHost
    {
        /// <summary>
        /// Seconds per engine step: 60 steps make one simulated second, so Step(60) advances one
        /// second.
        /// </summary>
        public const float TickSeconds = 1f / 60f;
        /// <summary>
        /// Boot adds these to the ability list in this order, ahead of anything appended when
        /// SteamManager wakes, so their list indices run from 0 (Dash) to 8 (Spike).
        /// </summary>
        static readonly string[] VanillaAbilities = { "Dash", "Grenade", "Bow", "Smoke", "Rock", "Blink", "Mine", "Missile", "Spike" };

        /// <summary>
        /// Actions registered by At, each with the match tick from which Step runs it; one whose
        /// tick has already passed runs on the next Step.
        /// </summary>
        readonly List<(int tick, Action action)> scheduled = new List<(int, Action)>();
        readonly List<(int tick, Action action)> pending = new List<(int, Action)>();
        public string DataDir { get; }
        /// <summary>
        /// True only when the constructor picked a temporary folder itself; Boot then also empties
        /// the plug-in's save folder, and the folder is deleted at process exit.
        /// </summary>
        readonly bool freshDataDir;
        public Plugin Plugin { get; private set; }
        public NamedSpriteList AbilityList { get; private set; }
        public MainMenu Menu { get; private set; }
        public CharacterSelectHandler Lobby { get; private set; }
        /// <summary>Ticks stepped since StartGame (0 before); "at" times in the script count from here.</summary>
        public int Tick { get; private set; }
        /// <summary>
        /// Counts every engine step, in menus and lobby too, while Tick counts only steps during a
        /// round.
        /// </summary>
        public int Frame { get; private set; }
        /// <summary>
        /// Full text of each exception the engine loop reported, kept across steps; Summary prints
        /// the first line of each distinct one.
        /// </summary>
        public List<string> Errors { get; } = new List<string>();

        public GameHost(string dataDir = null)
        {
            // With no folder given, a new GUID in "N" form (32 hex digits, no dashes) makes the
            // temp path unique, so parallel runs never share files.
            DataDir = dataDir ?? Path.Combine(Path.GetTempPath(), "bap-host-" + Guid.NewGuid().ToString("N"));
            freshDataDir = dataDir == null;
            // A data folder made here is this run's own: it goes when the process ends.
            if (freshDataDir) AppDomain.CurrentDomain.ProcessExit += (s, e) => { if (Directory.Exists(DataDir)) Directory.Delete(DataDir, true); };
        }

        public void Boot()
        {
            // A fresh data folder is a fresh start: the save files that src keeps beside its own assembly go too.
            string save = Path.Combine(Path.GetDirectoryName(typeof(Plugin).Assembly.Location), "save");
            // Only files directly inside the save folder go; subfolders stay, and a folder passed
            // in by the caller leaves the saves untouched.
            if (freshDataDir && Directory.Exists(save)) foreach (string file in Directory.GetFiles(save)) File.Delete(file);
            Directory.CreateDirectory(DataDir);
            EngineLoop.Reset(Path.Combine(DataDir, "persistent"));
            GameSession.ResetState();
            // The BepInEx roots point into DataDir, and the plugin and config folders are created
            // before the plug-in is added, so it finds them.
            Paths.GameRootPath = DataDir;
            Paths.BepInExRootPath = Path.Combine(DataDir, "BepInEx");
            Directory.CreateDirectory(Paths.PluginPath);
            Directory.CreateDirectory(Paths.ConfigPath);
            // Removes patches left under the plug-in's id by an earlier Boot in this process, so a
            // repeated Boot does not stack old patches beneath new ones.
            new Harmony(Plugin.PluginGuid).UnpatchAll(Plugin.PluginGuid);

            // The plug-in sits on its own object that survives scene loads, so menu, lobby and
            // match scenes never destroy it.
            GameObject loader = new GameObject("BepInEx_Manager");
            UnityEngine.Object.DontDestroyOnLoad(loader);
            Plugin = loader.AddComponent<Plugin>();

            // The list must be complete before SteamManager wakes, because the Awake postfix reads
            // abilityIcons.
            AbilityList = ScriptableObject.CreateInstance<NamedSpriteList>();
            AbilityList.name = "AbilityIcons";
            GameObject prefabRoot = new GameObject("VanillaAbilityPrefabs");
            // An inactive root makes every prefab under it inactive in the hierarchy, so these
            // templates never run or render themselves.
            prefabRoot.SetActive(false);
            UnityEngine.Object.DontDestroyOnLoad(prefabRoot);
            foreach (string name in VanillaAbilities)
            {
                GameObject prefab = new GameObject(name);
                prefab.transform.SetParent(prefabRoot.transform, false);
                // Every prefab gets the generic Ability component plus one part for its kind;
                // Grenade, Smoke and Bow also get the body they throw or shoot, built by Body
                // under the same root.
                prefab.AddComponent<Ability>();
                switch (name)
                {
                    case "Dash": prefab.AddComponent<Dash>(); break;
                    case "Grenade": prefab.AddComponent<ThrowItem2>().ItemPrefab = Body(prefabRoot, "Grenade", typeof(Grenade)); break;
                    case "Smoke":
                        BoplBody grenade = Body(prefabRoot, "SmokeGrenade", typeof(Grenade));
                        SmokeGrenadeExplode2 explode = grenade.gameObject.AddComponent<SmokeGrenadeExplode2>();
                        // Chained assignment: the grenade's own Item becomes both Grenade.item and
                        // the explosion's idHolder.
                        explode.idHolder = grenade.GetComponent<Grenade>().item = grenade.GetComponent<Item>();
                        // The explosion's Smoke points at a separate cloud template (FixTransform,
                        // Item, FlammableSmoke) with a child "Puff" holding the renderer it gets
                        // as childSpriteRen.
                        GameObject cloud = new GameObject("SmokeCloud");
                        cloud.transform.SetParent(prefabRoot.transform, false);
                        cloud.AddComponent<FixTransform>();
                        cloud.AddComponent<Item>();
                        explode.Smoke = cloud.AddComponent<FlammableSmoke>();
                        GameObject puff = new GameObject("Puff");
                        puff.transform.SetParent(cloud.transform, false);
                        explode.Smoke.childSpriteRen = puff.AddComponent<SpriteRenderer>();
                        prefab.AddComponent<ThrowItem2>().ItemPrefab = grenade;
                        break;
                    case "Bow":
                        BoplBody arrow = Body(prefabRoot, "Arrow", typeof(Arrow));
                        // Fixed-point gravity scale: the arrow falls at a quarter of normal
                        // gravity.
                        arrow.gravityScale = (Fix)0.25;
                        prefab.AddComponent<Bow>().ArrowPrefab = arrow;
                        break;
                    // Rock, Blink, Mine, Missile and Spike get only InstantAbility.
                    default: prefab.AddComponent<InstantAbility>(); break;
                }
                // Each icon is a blank 8x8 texture sprite pivoted at its centre, named after its
                // ability; FindAbility matches the entry's name.
                Sprite icon = Sprite.Create(new Texture2D(8, 8), new Rect(0, 0, 8, 8), new Vector2(0.5f, 0.5f));
                icon.name = name;
                AbilityList.sprites.Add(new NamedSprite(name, icon, prefab, true));
            }

            GameObject steam = new GameObject("SteamManager");
            // The object stays inactive while abilityIcons is set; activating it afterwards runs
            // Awake, and any Awake postfix, with the list already in place.
            steam.SetActive(false);
            steam.AddComponent<SteamManager>().abilityIcons = AbilityList;
            UnityEngine.Object.DontDestroyOnLoad(steam);
            steam.SetActive(true);
            GameObject audio = new GameObject("AudioManager");
            audio.AddComponent<AudioManager>();
            UnityEngine.Object.DontDestroyOnLoad(audio);

            // One engine step lets the objects created above finish starting up before a phase is
            // opened.
            Step();
        }

        /// <summary>A thrown or shot body of the game (a FixTransform, sprite and owner Item, then the given parts and its BoplBody).</summary>
        static BoplBody Body(GameObject prefabRoot, string name, params Type[] parts)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(prefabRoot.transform, false);
            go.AddComponent<FixTransform>();
            go.AddComponent<SpriteRenderer>();
            go.AddComponent<Item>();
            foreach (Type t in parts) go.AddComponent(t);
            // BoplBody goes on last, after the given parts, and is returned so callers can tune it
            // and hand it out as ItemPrefab or ArrowPrefab.
            return go.AddComponent<BoplBody>();
        }

        public MainMenu OpenMainMenu()
        {
            SceneManager.LoadScene("MainMenu");
            // The menu component is created by hand after the scene load rather than looked up in
            // the scene.
            Menu = new GameObject("MainMenu").AddComponent<MainMenu>();
            Step();
            return Menu;
        }

        public CharacterSelectHandler OpenLobby()
        {
            if (Menu == null) OpenMainMenu();
            // Picks the "Local" entry by its position in MainMenu.Options; Select then opens the
            // lobby, and the handler is read back from its static selfRef.
            Menu.selected = Array.IndexOf(MainMenu.Options, "Local");
            Menu.Select();
            Lobby = CharacterSelectHandler.selfRef;
            Step();
            return Lobby;
        }

        public void SetPlayers(int count)
        {
            if (Lobby == null) OpenLobby();
            for (int i = 0; i < Lobby.characterSelectBoxes.Length; i++)
            {
                CharacterSelectBox box = Lobby.characterSelectBoxes[i];
                // The first count boxes join if they have no player yet and then ready; the rest
                // go back to the join state with no player. With count 2 and four boxes, boxes 0
                // and 1 play and 2 and 3 are emptied.
                if (i < count) { if (box.playerInit == null) box.Join(); box.Ready(); }
                else { box.menuState = CharacterSelectBox.MenuState.join; box.playerInit = null; }
            }
        }

        /// <summary>Index of an ability in the game's list by name (exact, then prefix, case-insensitive); -1 if none.</summary>
        public int FindAbility(string name)
        {
            List<NamedSprite> s = AbilityList.sprites;
            // An exact match wins first; otherwise the first name starting with the text does.
            // "bo" has no exact match and gives Bow (index 2), which comes before any later name
            // starting "Bo".
            int i = s.FindIndex(n => string.Equals(n.name, name, StringComparison.OrdinalIgnoreCase));
            return i >= 0 ? i : s.FindIndex(n => n.name != null && n.name.StartsWith(name, StringComparison.OrdinalIgnoreCase));
        }

        /// <summary>Sets a lobby player's (1-based) abilities, in slot order, by name.</summary>
        public void SetAbilities(int player, params string[] names)
        {
            if (Lobby == null) OpenLobby();
            // player is 1-based; 0 or a number past the box count throws an index error.
            CharacterSelectBox box = Lobby.characterSelectBoxes[player - 1];
            int[] idx = names.Select(n => FindAbility(n)).ToArray();
            // Every name is checked before any is applied, so one unknown name leaves the box as
            // it was.
            for (int i = 0; i < idx.Length; i++) if (idx[i] < 0) throw new ArgumentException("unknown ability: " + names[i]);
            box.SetAbilities(idx);
        }

        public void StartGame()
        {
            // Without a lobby, a two-player local lobby is set up; the Step before TryStartGame
            // lets the ready states settle.
            if (Lobby == null) SetPlayers(2);
            Step();
            Lobby.TryStartGame();
            // Tick restarts at 0 here, so "at" times count from the match start; the Step that
            // follows is the first to run actions due at tick 0.
            Tick = 0;
            Step();
        }

        public void Step(int frames = 1)
        {
            for (int f = 0; f < frames; f++)
            {
                // A snapshot via ToList lets entries be removed during the loop; due actions run
                // in the order they were added and before the engine step, so inputs they set
                // count for this frame. One that calls At lands in a later frame.
                foreach (var s in scheduled.Where(s => s.tick <= Tick).ToList()) { scheduled.Remove(s); s.action(); }
                EngineLoop.Step(TickSeconds);
                // Errors are moved out and the engine's list cleared each step, so each is
                // recorded once.
                foreach (Exception e in EngineLoop.Errors) Errors.Add(e.ToString());
                EngineLoop.Errors.Clear();
                Frame++;
                // In menus and lobby only Frame moves, so an action scheduled for the current
                // Tick, such as tick 0 before StartGame, still runs on the next step there.
                if (GameSession.IsInitialized() && !GameSession.inMenus) Tick++;
            }
        }

        public void At(int tick, Action action) => scheduled.Add((tick, action));

        public void PressKey(Key key) => Keyboard.current.Press(key);
        public void ReleaseKey(Key key) => Keyboard.current.Release(key);

        /// <summary>Presses a key for one frame.</summary>
        public void TapKey(Key key)
        {
            PressKey(key);
            Step();
            // The release happens without a further step, so the key reads as down for exactly one
            // frame.
            ReleaseKey(key);
        }

        /// <summary>
        /// Clicks a UI object by name: a Button's onClick, or else a left mouse click at the centre of the
        /// named RectTransform on screen (the mod's windows poll the mouse over their rects).
        /// </summary>
        public bool Click(string objectName)
        {
            // The first active Button with that exact name wins; its onClick is invoked directly,
            // without a pointer event.
            Button b = UnityEngine.Object.FindObjectsOfType<Button>().FirstOrDefault(x => x.gameObject.name == objectName && x.gameObject.activeInHierarchy);
            if (b != null) { b.onClick.Invoke(); Step(); return true; }
            RectTransform rt = UnityEngine.Object.FindObjectsOfType<RectTransform>().FirstOrDefault(x => x.gameObject.name == objectName && x.gameObject.activeInHierarchy);
            if (rt == null) return false;
            float sx = 0, sy = 0;
            int n = 0;
            // Samples the screen every 6 pixels and averages the points inside the rect to find
            // its centre: a rect spanning x 100..199 hits 102..198, averaging 150. A rect narrower
            // than the spacing can be missed, which returns false.
            for (int x = 0; x < Screen.width; x += 6)
                for (int y = 0; y < Screen.height; y += 6)
                    if (RectTransformUtility.RectangleContainsScreenPoint(rt, new Vector2(x, y), null)) { sx += x; sy += y; n++; }
            if (n == 0) return false;
            // Down and up fall on separate steps, so code polling the mouse sees the press on one
            // frame and the release on the next.
            Mouse.current.SetPosition(new Vector2(sx / n, sy / n));
            Mouse.current.Press(MouseButton.Left);
            Step();
            Mouse.current.Release(MouseButton.Left);
            Step();
            return true;
        }

        /// <summary>
        /// Holds a player's button (ability0..2, jump, left, right, up, down) down or up. Player 1 plays on
        /// keyboard and mouse; the others on a pad whose state is written into their InputUpdater.
        /// </summary>
        public void SetButton(int playerId, string button, bool down)
        {
            // An unknown id throws rather than silently skipping the input.
            Player p = PlayerHandler.Get().GetPlayer(playerId) ?? throw new ArgumentException("no player " + playerId);
            if (p.UsesKeyboardAndMouse)
            {
                switch (button)
                {
                    // For the keyboard player the first two ability slots are the left and right
                    // mouse buttons; the return skips the key mapping below.
                    case "ability0": if (down) Mouse.current.Press(MouseButton.Left); else Mouse.current.Release(MouseButton.Left); return;
                    case "ability1": if (down) Mouse.current.Press(MouseButton.Right); else Mouse.current.Release(MouseButton.Right); return;
                }
                // Every other button maps to a key; an unknown button name throws.
                Key key = button switch { "ability2" => Key.Digit3, "jump" => Key.Space, "left" => Key.A, "right" => Key.D, "up" => Key.W, "down" => Key.S, _ => throw new ArgumentException(button) };
                if (down) PressKey(key); else ReleaseKey(key);
                return;
            }
            InputUpdater iu = p.inputUpdater ?? throw new ArgumentException("player " + playerId + " has no input device");
            // The profile is read, changed and assigned back, so the change takes effect whether
            // InputProfile is held by value or by reference.
            InputProfile prof = iu.inputProfile;
            switch (button)
            {
                case "ability0": prof.firstAbilityButton_IS_DOWN = down; break;
                case "ability1": prof.secondAbilityButton_IS_DOWN = down; break;
                case "ability2": prof.thirdAbilityButton_IS_DOWN = down; break;
                // The "this frame" flag is set only on the change from up to down; calling down
                // twice leaves it false the second time, and a release clears both flags.
                case "jump": prof.jumpButton_DOWN_THIS_FRAME = down && !prof.jumpButton_IS_DOWN; prof.jumpButton_IS_DOWN = down; break;
                case "left": prof.left = down; break;
                case "right": prof.right = down; break;
                case "up": prof.up = down; break;
                case "down": prof.down = down; break;
                default: throw new ArgumentException(button);
            }
            iu.inputProfile = prof;
        }

        /// <summary>Presses a player's button at a match tick and releases it the given number of ticks later.</summary>
        public void Press(int playerId, string button, int atTick, int holdTicks = 1)
        {
            At(atTick, () => SetButton(playerId, button, true));
            // Math.Max keeps the release at least one tick after the press, so a hold of 0 or less
            // still gives one tick down. Press at 10 for 3 releases at tick 13.
            At(atTick + Math.Max(1, holdTicks), () => SetButton(playerId, button, false));
        }

        /// <summary>Steps until one team is left and the round ended, or maxTicks passed; true if it ended.</summary>
        public bool RunUntilRoundEnds(int maxTicks)
        {
            // The end check comes before each step, so a round already over returns true without
            // stepping; with maxTicks 0 the method only reports.
            for (int i = 0; i < maxTicks; i++)
            {
                if (GameSessionHandler.HasGameEnded()) return true;
                Step();
            }
            return GameSessionHandler.HasGameEnded();
        }

        /// <summary>Hosts an online lobby through Steam and shows a SteamFrame for each member, as the game's lobby does.</summary>
        public List<SteamFrame> HostOnlineLobby()
        {
            SteamManager.instance.HostGame();
            Step();
            // One frame for the local Steam id first, then one per connected player in the
            // manager's order, each a new SteamFrame object holding a Friend for that id.
            List<SteamFrame> frames = new[] { SteamClient.SteamId }.Concat(SteamManager.instance.connectedPlayers.Select(c => c.id)).Select(id =>
            {
                SteamFrame f = new GameObject("SteamFrame").AddComponent<SteamFrame>();
                f.friend = new Friend(id);
                return f;
            }).ToList();
            Step();
            return frames;
        }

        /// <summary>
        /// Names of active objects whose name starts with "BoplAnimePack", duplicates removed and
        /// sorted.
        /// </summary>
        public List<string> OpenModObjects() =>
            UnityEngine.Object.FindObjectsOfType<Transform>()
                .Where(t => t.gameObject.activeInHierarchy && t.gameObject.name.StartsWith("BoplAnimePack"))
                .Select(t => t.gameObject.name).Distinct().OrderBy(n => n).ToList();

        public string Summary()
        {
            StringBuilder sb = new StringBuilder();
            // State word: in menus it is "lobby" during ability select, else "menus"; outside
            // menus it is "round over" or "in round".
            sb.AppendLine($"== summary: frame {Frame}, match tick {Tick}, sim ticks {Updater.SimulationTicks}, level {GameSession.CurrentLevel}, " +
                (GameSession.inMenus ? (GameSession.IsInAbilitySelect() ? "lobby" : "menus") : GameSessionHandler.HasGameEnded() ? "round over" : "in round"));
            foreach (Player p in PlayerHandler.Get().PlayerList())
            {
                string abilities = string.Join(", ", p.Abilities.Select(a => a != null ? a.name : "-"));
                sb.AppendLine($"player {p.Id} team {p.Team}: {(p.IsAlive ? "alive" : "dead (" + p.CauseOfDeath + ")")} at {p.Position}, score {p.GamesWon}, abilities [{abilities}]");
            }
            // The grid line appears only during ability select with a lobby open and a
            // "PageNumber" text in player 1's grid; SelectedIcon indexes AbilityList.sprites.
            AbilityGrid grid = GameSession.IsInAbilitySelect() && Lobby != null ? Lobby.characterSelectBoxes[0].abilityGrid : null;
            Text page = grid?.GetComponentsInChildren<Text>().FirstOrDefault(t => t.gameObject.name == "PageNumber");
            if (page != null)
            {
                List<string> shown = grid.grid.Where(e => e.gameObject.activeSelf).Select(e => e.gameObject.name).ToList();
                sb.AppendLine($"player 1's ability grid: page {page.text}, {shown.Count} shown ({shown.First()} .. {shown.Last()}), selected {AbilityList.sprites[grid.SelectedIcon].name}");
            }
            foreach (string d in GameSession.DeathLog) sb.AppendLine("death: " + d);
            sb.AppendLine("mod objects open: " + string.Join(", ", OpenModObjects()));
            // Each distinct error is shown by its first line only.
            foreach (string e in Errors.Distinct()) sb.AppendLine("engine error: " + e.Split('\n')[0]);
            return sb.ToString();
        }
    }
}
