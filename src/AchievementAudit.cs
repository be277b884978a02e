/*
 * A hidden, persistent object records achievement-condition statuses and a short event log, and
 * shows them in an admin-only HUD. A Harmony postfix on MainMenu.Start creates the single instance
 * through EnsureInstance. A prefix on Updater.PreLevelLoad calls OnRoundReset, which reseeds the
 * per-round condition table. Other code writes into the shared static tables through SetCondition
 * and LogEvent, so it does not depend on the HUD existing. Each frame, Update runs the backup
 * round-end checks once the game has ended. For authorised admins, F8 toggles the HUD, which is
 * built on first use and refreshed about every 0.18 s, and Shift+F8 writes a dump file.
 */
using System;
using System.Collections.Generic;
using System.Text;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using HarmonyLib;
using BoplAnimePack.Abilities;
using BoplAnimePack.Bots;
using BoplAnimePack.SpecialRounds;

namespace BoplAnimePack
{
    /// <summary>Глобальный аудитор условий ачивок + HUD (F8).</summary>
    public sealed class ModAchievementAudit : MonoBehaviour
    {
        /// <summary>
        /// Holds the one live HUD object. OnDestroy clears it, so the next EnsureInstance call
        /// builds a fresh one.
        /// </summary>
        private static ModAchievementAudit _instance;
        
        private GameObject _hudRoot;
        private Text _hudText;
        private bool _visible;
        private float _refreshTimer;
        
        /// <summary>
        /// Event log shared by every caller. LogEvent caps it at 60 entries, so the starting
        /// capacity of 80 means the list never regrows. The HUD shows the last 9 entries and the
        /// dump writes all of them.
        /// </summary>
        private static readonly List<string> Events = new List<string>(80);
        /// <summary>
        /// Maps an achievement key to a status line. The status prefix picks the HUD colour, and
        /// keys use ordinal comparison.
        /// </summary>
        private static readonly Dictionary<string, string> RoundConditions = new Dictionary<string, string>(StringComparer.Ordinal);
        
        public static ModAchievementAudit EnsureInstance()
        {
            // Unity's overloaded null check treats a destroyed object as null, so a destroyed
            // instance is replaced rather than returned.
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            
            var go = new GameObject("BoplAnimePack_AchAuditHud");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it alive across level loads.
            go.hideFlags = HideFlags.HideAndDontSave;
            UnityEngine.Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<ModAchievementAudit>();
            return _instance;
        }
        
        public static void OnRoundReset()
        {
            // Clearing first drops any keys added through SetCondition in the previous round, so
            // only the five seeded defaults remain at round start.
            RoundConditions.Clear();
            RoundConditions["aura_farmer"] = "OK (ждём победу)";
            RoundConditions["no_hands"] = "OK (ждём победу)";
            RoundConditions["shibuya_incident"] = "OK (Fuga киллы: 0/3)";
            RoundConditions["bites_the_dust"] = "OK (KQ киллы: 0/2)";
            RoundConditions["aura_crushed"] = "ждём 1 на 1";
            LogEvent("ROUND", "Новый раунд стартовал");
        }
        
        public static void SetCondition(string key, string status)
        {
            // The indexer both adds and overwrites. An unknown key simply becomes a new HUD row
            // until the next round reset.
            RoundConditions[key] = status;
        }
        
        public static void LogEvent(string tag, string msg)
        {
            string line = $"[{DateTime.Now:HH:mm:ss}] [{tag}] {msg}";
            Events.Add(line);
            // Trims the oldest entry. For example, the 61st line pushes the count to 61 and
            // RemoveAt(0) brings it back to 60.
            if (Events.Count > 60)
                Events.RemoveAt(0);
            
            Plugin.Log?.LogInfo($"[AchAudit] {line}");
        }
        
        private void BuildHud()
        {
            // The canvas sits on this object itself. Sorting order 650 draws it above overlay
            // canvases with a lower order.
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 650;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A match value of 1 scales the UI by screen height only, against the 1080 reference.
            scaler.matchWidthOrHeight = 1f;
            
            _hudRoot = new GameObject("AuditHudPanel");
            _hudRoot.transform.SetParent(transform, false);
            var prt = _hudRoot.AddComponent<RectTransform>();
            // Anchor and pivot are both top-left, so the 720×430 panel sits 14 reference pixels in
            // from the top-left corner.
            prt.anchorMin = new Vector2(0f, 1f);
            prt.anchorMax = new Vector2(0f, 1f);
            prt.pivot = new Vector2(0f, 1f);
            prt.anchoredPosition = new Vector2(14f, -14f);
            prt.sizeDelta = new Vector2(720f, 430f);
            
            var img = _hudRoot.AddComponent<Image>();
            img.color = new Color(0.04f, 0.07f, 0.14f, 0.84f);
            // The panel and text ignore raycasts, so an open HUD never blocks clicks on the game
            // UI below it.
            img.raycastTarget = false;
            
            var txtGo = new GameObject("AuditText");
            txtGo.transform.SetParent(_hudRoot.transform, false);
            var trt = txtGo.AddComponent<RectTransform>();
            trt.anchorMin = Vector2.zero;
            trt.anchorMax = Vector2.one;
            // The text fills the panel minus 12 px side padding and 10 px top and bottom padding.
            trt.offsetMin = new Vector2(12f, 10f);
            trt.offsetMax = new Vector2(-12f, -10f);
            
            _hudText = txtGo.AddComponent<Text>();
            _hudText.font = ModUiStyle.GetFont();
            _hudText.fontSize = 14;
            _hudText.color = new Color(0.88f, 0.96f, 1.0f);
            _hudText.alignment = TextAnchor.UpperLeft;
            // Rich text must be on because RefreshHudText builds its lines from <color> and <b>
            // tags.
            _hudText.supportRichText = true;
            _hudText.raycastTarget = false;
            
            // The panel starts hidden; the first F8 toggle in Update flips _visible to true and
            // shows it.
            _hudRoot.SetActive(false);
        }
        
        private void Update()
        {
            // Авто-триггер: на случай если Updater.CheckWinConditions не сработал,
            // проверяем признак конца раунда сами.
            try
            {
                // These three backup checks run on every frame for as long as HasGameEnded is
                // true, so they are called repeatedly at round end. Any exception they throw is
                // swallowed here.
                if (GameSessionHandler.HasGameEnded())
                {
                    ModAchievements.CheckRoundEndWinner();
                    ModAchievementsPack2.CheckRoundEndBackup();
                    ModStats.CheckRoundResultBackup();
                }
            }
            catch { }

            // Everything above runs for every player; only the HUD keys below are limited to
            // admins.
            if (!ModAdminHost.IsAuthorizedAdmin()) return;
            
            var kb = Keyboard.current;
            bool ctrlHeld = kb != null && (kb.leftCtrlKey.isPressed || kb.rightCtrlKey.isPressed);
            // Вне онлайна, с активными ботами на арене, F8 срабатывает только вместе с Ctrl.
            bool blockSinglePlayerHud =
                !BotManager.IsOnlineSession() &&
                BotManager.GetActiveBotCountInMatch() > 0 &&
                SpecialRoundHelpers.IsInActiveBattleArena(out _);
            // For example, offline with one active bot in a battle arena, the block flag is true,
            // so plain F8 is ignored and Ctrl+F8 is needed. Online, F8 alone works.
            if (kb != null && kb.f8Key.wasPressedThisFrame && (!blockSinglePlayerHud || ctrlHeld))
            {
                // Shift selects the dump instead of the toggle. It neither builds nor shows the
                // HUD, and it is subject to the same Ctrl rule.
                if (kb.leftShiftKey.isPressed || kb.rightShiftKey.isPressed)
                {
                    DumpAuditFile();
                }
                else
                {
                    if (_hudRoot == null) BuildHud();
                    _visible = !_visible;
                    _hudRoot.SetActive(_visible);
                    // Fills the text at once so a newly shown panel does not wait up to 0.18 s
                    // while empty.
                    if (_visible) RefreshHudText();
                }
            }
            
            if (!_visible || _hudText == null) return;
            
            // Each frame adds at most 0.1 s, so a long hitch cannot trigger catch-up. On reaching
            // 0.18 s the timer resets to zero instead of carrying the remainder.
            _refreshTimer += Mathf.Min(Time.unscaledDeltaTime, 0.1f);
            if (_refreshTimer >= 0.18f)
            {
                _refreshTimer = 0f;
                RefreshHudText();
            }
        }
        
        private void RefreshHudText()
        {
            var sb = new StringBuilder(1024);
            sb.AppendLine("<color=#FFA834><b>[F8] АУДИТ ДОСТИЖЕНИЙ</b></color>  <color=#8FB8E0>(Shift+F8 = дамп в save\\ach_audit.txt)</color>");
            
            float waterY = (float)ModStats.GetCurrentWaterLevel();
            
            string localPos = "не на арене";
            int aliveCount = 0;
            try
            {
                // Picks the first non-null alive slime whose player id is reliably local. If none
                // is found, or the lookup throws, the "not in arena" text stays.
                var slimes = VfxHelper.GetAliveSlimes();
                aliveCount = slimes.Count;
                for (int i = 0; i < slimes.Count; i++)
                {
                    if (slimes[i] != null && DimensionIsolation.IsPlayerLocalReliable(slimes[i].GetPlayerId()))
                    {
                        var pos = VfxHelper.GetSlimePosition(slimes[i]);
                        localPos = $"ID={slimes[i].GetPlayerId()} Pos=({(float)pos.x:F1}, {(float)pos.y:F1})";
                        break;
                    }
                }
            } catch { }
            
            bool ended = false;
            // A failed query leaves ended as false in the HUD line.
            try { ended = GameSessionHandler.HasGameEnded(); } catch { }
            
            sb.AppendLine($"Тик: <b>{Updater.SimulationTicks}</b>  |  Живых: <b>{aliveCount}</b>  |  WaterY: <b>{waterY:F2}</b>  |  Ended: <b>{ended}</b>");
            sb.AppendLine("Локальный: <b>" + localPos + "</b>");
            sb.AppendLine("<color=#68C4FF>--- УСЛОВИЯ ТЕКУЩЕГО РАУНДА ---</color>");
            
            foreach (var kvp in RoundConditions)
            {
                // Colour comes from the status prefix: a "ПРОВАЛ" prefix is red, an "OK" prefix is
                // green, and anything else, such as the seeded 1-on-1 wait status, is yellow.
                string color = kvp.Value.StartsWith("ПРОВАЛ", StringComparison.Ordinal) ? "#FF5B6B" :
                               kvp.Value.StartsWith("OK", StringComparison.Ordinal) ? "#59E886" : "#FFE066";
                sb.AppendLine("  • " + kvp.Key + ": <color=" + color + ">" + kvp.Value + "</color>");
            }
            
            sb.AppendLine("<color=#68C4FF>--- ПОСЛЕДНИЕ СОБЫТИЯ ---</color>");
            // Shows at most the last 9 events. With 60 stored, i runs from 51 to 59; with 4
            // stored, it runs from 0 to 3.
            for (int i = Math.Max(0, Events.Count - 9); i < Events.Count; i++)
            {
                sb.AppendLine("  " + Events[i]);
            }
            
            _hudText.text = sb.ToString();
        }
        
        private static void DumpAuditFile()
        {
            try
            {
                // The file goes to persistentDataPath/BoplAnimePack/save. CreateDirectory does
                // nothing if the folder already exists.
                string dir = System.IO.Path.Combine(Application.persistentDataPath, "BoplAnimePack", "save");
                System.IO.Directory.CreateDirectory(dir);
                string path = System.IO.Path.Combine(dir, "ach_audit.txt");
                
                var sb = new StringBuilder(2048);
                sb.AppendLine("=== BoplAnimePack Achievements Audit ===");
                sb.AppendLine("Time: " + DateTime.Now.ToString("yyyy-MM-dd HH:mm:ss"));
                sb.AppendLine($"Unlocked: {ModAchievements.UnlockedCount} / {ModAchievements.All.Count}");
                sb.AppendLine();
                sb.AppendLine("--- Round Conditions ---");
                foreach (var kvp in RoundConditions) sb.AppendLine(kvp.Key + ": " + kvp.Value);
                
                sb.AppendLine();
                sb.AppendLine("--- Session Events ---");
                for (int i = 0; i < Events.Count; i++) sb.AppendLine(Events[i]);
                
                sb.AppendLine();
                sb.AppendLine("--- All Achievements Status ---");
                for (int i = 0; i < ModAchievements.All.Count; i++)
                {
                    var d = ModAchievements.All[i];
                    // Lists every defined achievement, marked OK when unlocked and -- otherwise.
                    sb.AppendLine("[" + (ModAchievements.IsUnlocked(d.Id) ? "OK" : "--") + "] " + d.Id + " | " + d.Title);
                }
                
                // Each dump overwrites the previous file.
                System.IO.File.WriteAllText(path, sb.ToString(), Encoding.UTF8);
                LogEvent("DUMP", "Сохранено в save\\ach_audit.txt");
            }
            catch (Exception ex)
            {
                // Any failure while building or writing the dump becomes an ERR event, so it
                // appears in the HUD and the log instead of escaping from Update.
                LogEvent("ERR", ex.Message);
            }
        }

        private void OnDestroy()
        {
            // Clears the static slot only when it still points at this object, so a newer instance
            // is never unregistered.
            if (_instance == this) _instance = null;
        }
    }

    [HarmonyPatch(typeof(MainMenu), "Start")]
    internal static class Patch_AchAudit_Init
    {
        private static void Postfix()
        {
            // EnsureInstance returns the existing object, so repeated main-menu starts do not
            // create duplicates.
            ModAchievementAudit.EnsureInstance();
        }
    }

    [HarmonyPatch(typeof(Updater), "PreLevelLoad")]
    internal static class Patch_AchAudit_Reset
    {
        private static void Prefix()
        {
            // PreLevelLoad вызывается ДО загрузки сцены — сбрасываем аудитор условий раунда.
            ModAchievementAudit.OnRoundReset();
        }
    }
}
