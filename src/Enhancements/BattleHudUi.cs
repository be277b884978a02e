/*
 * Draws an in-arena HUD overlay from state held by BattleHudTracker: a kill feed, a countdown to
 * the rising water and a scoreboard shown while TAB is held. EnsureInstance builds one hidden
 * canvas that survives scene loads and creates every text slot up front. Update then polls each
 * frame: it rewrites only texts that changed and turns the three root objects on or off. Nothing
 * is created or destroyed after the build; feed lines and scoreboard rows are reused and blanked
 * when unused.
 */
using System.Collections.Generic;
using System.Linq;
using BoplAnimePack.SpecialRounds;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplAnimePack.Enhancements
{
    public static class BoplHudThemeAdapter
    {
        /// <summary>The sliced pill of the mod's UI kit, shared by every HUD bar.</summary>
        public static Sprite GetBoplPillSprite() => ModUiStyle.GetPillSprite();
    }

    /// <summary>
    /// Draws what BattleHudTracker collects: the kill feed (top right), the time left before the
    /// water rises (top centre) and, while TAB is held, the match scoreboard with each player's
    /// abilities and ping. Only in an active arena.
    /// </summary>
    public sealed class BattleHudUi : MonoBehaviour
    {
        /// <summary>
        /// Scoreboard rows built; players past the eighth in the sorted list get no row.
        /// </summary>
        private const int MaxRows = 8;
        /// <summary>
        /// Seconds a kill-feed entry stays visible, compared against unscaled time.
        /// </summary>
        private const float FeedLifetime = 6f;

        private static BattleHudUi _instance;

        /// <summary>
        /// Columns, ColumnX and ColumnW are parallel: index c gives a column's header, left offset
        /// from the board edge and width. For example, 24 + 260 ends the name column before the
        /// status column at 300.
        /// </summary>
        private static readonly string[] Columns = { "ИГРОК", "СТАТУС", "СПОСОБНОСТИ", "ПОБЕДЫ", "ПИНГ" };
        private static readonly float[] ColumnX = { 24f, 300f, 430f, 690f, 800f };
        private static readonly float[] ColumnW = { 260f, 120f, 250f, 100f, 110f };

        private Font _font;
        private GameObject _feedRoot;
        /// <summary>
        /// Five feed slots, with slot 0 holding the newest entry.
        /// </summary>
        private readonly Text[] _feedLines = new Text[5];
        private GameObject _clockRoot;
        private Text _clockText;
        private GameObject _boardRoot;
        /// <summary>
        /// One Text array per row, indexed by column like Columns.
        /// </summary>
        private readonly List<Text[]> _rows = new List<Text[]>(MaxRows);

        public static BattleHudUi EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject go = new GameObject("BoplAnimePack_BattleHudUi");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<BattleHudUi>();
            // The whole UI is built at creation, so Update can rely on every root and text
            // existing.
            _instance.BuildUi();
            Plugin.Log?.LogInfo("[BattleHud] HUD created");
            return _instance;
        }

        private void BuildUi()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Order 240 draws below overlays with higher orders, such as the achievement toast at
            // 640.
            canvas.sortingOrder = 240;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920, 1080);
            scaler.matchWidthOrHeight = 1f;
            _font = ModUiStyle.GetFont();

            _feedRoot = NewRoot("Hud_KillFeed");
            // Lines are right-aligned 24 px from the top-right corner, each 30 px below the one
            // before: slot 4 sits at −144.
            for (int i = 0; i < _feedLines.Length; i++)
                _feedLines[i] = ModUiStyle.CreateText(_feedRoot.transform, "Feed" + i, string.Empty, _font, 18, FontStyle.Bold, Color.white, TextAnchor.MiddleRight,
                    new Vector2(-24f, -24f - i * 30f), new Vector2(620f, 28f), new Vector2(1f, 1f), new Vector2(1f, 1f), new Vector2(1f, 1f));

            _clockRoot = NewRoot("Hud_Clock");
            // A translucent pill 14 px below the top centre, with the clock text centred inside
            // it.
            ModUiStyle.CreateRoundedBox(_clockRoot.transform, "ClockPill", new Vector2(0f, -14f), new Vector2(250f, 42f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f),
                new Color(0.06f, 0.21f, 0.43f, 0.82f), ModUiStyle.BoplBlueLight, 2.5f, true, out RectTransform clockRt);
            _clockText = ModUiStyle.CreateText(clockRt, "ClockText", string.Empty, _font, 19, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter,
                Vector2.zero, new Vector2(240f, 34f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f));

            _boardRoot = NewRoot("Hud_Scoreboard");
            // The height is 150 for title and headers plus 44 per row: 150 + 8 × 44 = 502.
            ModUiStyle.CreateRoundedBox(_boardRoot.transform, "Board", Vector2.zero, new Vector2(940f, 150f + MaxRows * 44f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f), new Vector2(0.5f, 0.5f),
                ModUiStyle.BoplSkyBg, ModUiStyle.BoplNavy, 4f, false, out RectTransform boardRt);
            ModUiStyle.CreateText(boardRt, "Title", "ТАБЛИЦА МАТЧА", _font, 26, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft,
                new Vector2(24f, -30f), new Vector2(600f, 34f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            ModUiStyle.CreateText(boardRt, "Sub", "КЛАССИЧЕСКИЙ РАУНД  •  СЧЁТ МАТЧА", _font, 15, FontStyle.Bold, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft,
                new Vector2(24f, -60f), new Vector2(600f, 22f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            for (int c = 0; c < Columns.Length; c++)
                ModUiStyle.CreateText(boardRt, "H_" + Columns[c], Columns[c], _font, 15, FontStyle.Bold, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft,
                    new Vector2(ColumnX[c], -96f), new Vector2(ColumnW[c], 24f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
            // Rows start at −132 and step 44 px down, so row 7 sits at −440, inside the 502 px
            // board.
            for (int r = 0; r < MaxRows; r++)
            {
                Text[] cells = new Text[Columns.Length];
                for (int c = 0; c < Columns.Length; c++)
                    cells[c] = ModUiStyle.CreateText(boardRt, "R" + r + "_" + c, string.Empty, _font, 19, FontStyle.Bold, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft,
                        new Vector2(ColumnX[c], -132f - r * 44f), new Vector2(ColumnW[c], 30f), new Vector2(0f, 1f), new Vector2(0f, 1f), new Vector2(0f, 0.5f));
                _rows.Add(cells);
            }

            // All three parts start hidden; Update shows each one when it has content.
            _feedRoot.SetActive(false);
            _clockRoot.SetActive(false);
            _boardRoot.SetActive(false);
        }

        private GameObject NewRoot(string name)
        {
            GameObject root = new GameObject(name);
            root.transform.SetParent(transform, false);
            RectTransform rt = root.AddComponent<RectTransform>();
            // Stretched over the whole canvas, so children anchored to corners follow the screen
            // corners.
            rt.anchorMin = Vector2.zero; rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero; rt.offsetMax = Vector2.zero;
            return root;
        }

        private void Update()
        {
            // Read once and passed down, so feed, clock and board agree within a frame.
            bool inArena = BattleHudTracker.InActiveArena;
            UpdateFeed(inArena);
            UpdateClock(inArena);
            // Keyboard.current can be null when no keyboard is present; the board then stays
            // hidden.
            bool tab = inArena && Keyboard.current != null && Keyboard.current[Key.Tab].isPressed;
            // SetActive is called only on a change in state.
            if (_boardRoot.activeSelf != tab) _boardRoot.SetActive(tab);
            if (tab) UpdateBoard();
        }

        private void UpdateFeed(bool inArena)
        {
            List<KillFeedEntry> feed = BattleHudTracker.KillFeed;
            bool any = false;
            for (int i = 0; i < _feedLines.Length; i++)
            {
                // Newest on top.
                int idx = feed.Count - 1 - i;
                string line = string.Empty;
                // An entry shows only in the arena and for 6 s after it was created; all other
                // slots are blanked.
                if (inArena && idx >= 0 && Time.unscaledTime - feed[idx].CreatedUnscaledTime < FeedLifetime)
                {
                    KillFeedEntry e = feed[idx];
                    // A self kill shows only the victim and the reason; otherwise the killer comes
                    // first, then the reason, then the victim.
                    line = e.IsSelfKill
                        ? Paint(e.VictimName, e.VictimColor) + " " + e.ReasonTag
                        : Paint(e.KillerName, e.KillerColor) + " " + e.ReasonTag + " " + Paint(e.VictimName, e.VictimColor);
                    any = true;
                }
                SetText(_feedLines[i], line);
            }
            // The feed root is hidden when no slot has text.
            if (_feedRoot.activeSelf != any) _feedRoot.SetActive(any);
        }

        private void UpdateClock(bool inArena)
        {
            bool inProgress = false;
            float remaining = 0f;
            // With classic overtime the water never comes, so there is no water time to show.
            bool show = inArena && !GameSessionHandler.HasGameEnded() && !OvertimeManager.ShouldBlockVanillaSuddenDeath()
                && BattleHudTracker.TryGetSuddenDeathState(out inProgress, out remaining, out _);
            // The pill is hidden after the game ends, under classic overtime, or when the tracker
            // has no sudden-death state.
            if (_clockRoot.activeSelf != show) _clockRoot.SetActive(show);
            if (!show) return;
            // Rounding up shows 0.2 s as 0:01; 75.3 s becomes 76 and reads "1:16".
            int secs = Mathf.CeilToInt(remaining);
            // Once flooding is in progress, a fixed message replaces the countdown.
            SetText(_clockText, inProgress ? "⚡ ЗАТОПЛЕНИЕ ИДЁТ" : string.Format("ДО ВОДЫ: {0}:{1:00}", secs / 60, secs % 60));
        }

        private void UpdateBoard()
        {
            // Rows follow the helper's sort order; rows past the player count are blanked.
            List<Player> players = SpecialRoundHelpers.GetSortedPlayers();
            for (int r = 0; r < _rows.Count; r++)
            {
                Text[] cells = _rows[r];
                if (r >= players.Count)
                {
                    for (int c = 0; c < cells.Length; c++) SetText(cells[c], string.Empty);
                    continue;
                }
                Player p = players[r];
                // A player with no session record gets rec null and is shown with 0 wins.
                BattleHudTracker.SessionRecords.TryGetValue(p.Id, out PlayerSessionRecord rec);
                int ping = BattleHudTracker.GetPlayerPingMs(p);
                SetText(cells[0], BattleHudTracker.ShortName(SpecialRoundHelpers.GetPlayerLabel(p.Id)));
                // The name cell takes the player's display colour; the other cells keep the navy
                // set at build time.
                cells[0].color = BattleHudTracker.GetPlayerDisplayColor(p.Id);
                SetText(cells[1], p.IsAlive ? "ЖИВ" : "ВЫБЫЛ");
                // Null abilities are skipped and the remaining names are joined with commas.
                SetText(cells[2], string.Join(", ", p.Abilities.Where(a => a != null).Select(a => a.name)));
                SetText(cells[3], (rec?.Wins ?? 0).ToString());
                // A ping of 0 shows the local label, a negative ping shows a dash, and 87 shows
                // "87 мс".
                SetText(cells[4], ping == 0 ? "ЛОК" : ping < 0 ? "—" : ping + " мс");
            }
        }

        /// <summary>Assigns only on change, so the localisation hook runs once per new text.</summary>
        private static void SetText(Text t, string s)
        {
            if (t != null && t.text != s) t.text = s;
        }

        private static string Paint(string s, Color c)
        {
            // Converts to bytes and drops alpha, so pure red gives "<color=#FF0000>".
            Color32 c32 = c;
            return string.Format("<color=#{0:X2}{1:X2}{2:X2}>{3}</color>", c32.r, c32.g, c32.b, s);
        }
    }
}
