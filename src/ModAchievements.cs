/*
 * Tracks the mod's achievements for the local player: definitions, unlock state and progress, the
 * equipped badge, and the badges other lobby members broadcast over Steam lobby chat. Game systems
 * report events through the Notify*, OnPlayerKilled, batch-kill and round hooks. Per-round fields
 * record those events, and the checks turn them into UnlockLocal or AddProgressLocal calls, which
 * only take effect for a player whose id passes DimensionIsolation.IsPlayerLocalReliable. Init
 * must run first: it registers the extra achievement packs before loading the save file, because
 * the loader drops ids it cannot find. Changes mark the save dirty, and FlushPendingSave writes
 * them later; badge changes and resets write at once.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using UnityEngine.UI;
using BoplAnimePack.Abilities;

namespace BoplAnimePack
{
    public static class ModAchievements
    {
        /// <summary>
        /// Chat prefix for a badge announcement; the equipped badge id follows it directly, and an
        /// empty suffix means no badge.
        /// </summary>
        public const string BadgeMsgPrefix = "[BAP_BADGE]:";
        /// <summary>
        /// Whole chat message that asks every lobby member to re-announce their badge;
        /// HandleSteamChatMessage matches it exactly, not as a prefix.
        /// </summary>
        public const string BadgeReqPrefix = "[BAP_BADGE_REQ]";

        /// <summary>
        /// Ids of unlocked achievements; together with ProgressMap and EquippedBadgeId this is the
        /// state written to disk.
        /// </summary>
        private static readonly HashSet<string> UnlockedIds = new HashSet<string>(StringComparer.Ordinal);
        private static readonly Dictionary<string, int> ProgressMap = new Dictionary<string, int>(StringComparer.Ordinal);
        /// <summary>
        /// Badge ids announced by other lobby members, keyed by the Steam id string that
        /// ExtractSteamIdString produces for the sender.
        /// </summary>
        private static readonly Dictionary<string, string> RemoteLobbyBadges = new Dictionary<string, string>(StringComparer.Ordinal);

        private static bool _initialized;
        /// <summary>
        /// Stays null when Init fails to create the save folder, which turns SaveToDisk into a
        /// no-op.
        /// </summary>
        private static string _saveFilePath;
        /// <summary>
        /// Starts negative so the first RequestAndShareBadges call is never throttled.
        /// </summary>
        private static float _lastReqTime = -10f;

        private static AudioClip _unlockClip;
        private static AudioClip _resetClip;

        private static int _killsThisRound = 0;
        private static bool _roundEndProcessed = false;
        /// <summary>
        /// Seconds counted toward the next gacha_luck roll, kept below 600 by TickRealtimeTimers
        /// and saved as gacha_sec so a restart does not lose the partial interval.
        /// </summary>
        private static float _gachaElapsedSec = 0f;
        /// <summary>
        /// Seconds since the last periodic save in TickRealtimeTimers, separate from the roll
        /// timer.
        /// </summary>
        private static float _gachaSaveAccum = 0f;
        private static bool _saveDirty;

        /// <summary>
        /// Per-round flags for the local player; OnRoundStart resets them, TickSimMonitoring and
        /// OnPlayerKilled set them, and CheckRoundEndWinner reads them.
        /// </summary>
        private static bool _localDidActionThisRound = false;
        private static int _spawnedTicks = 0;
        private static int _fugaKillsThisRound = 0;
        private static bool _localUsedNonFugaAbility = false;
        private static bool _localKilledWithNonFuga = false;
        /// <summary>
        /// Set by BeginBatchKill and reset by EndBatchKill; while _batchTag is non-null,
        /// OnPlayerKilled counts kills made by _batchCasterId.
        /// </summary>
        private static int _batchCasterId = -1;
        private static string _batchTag;
        private static int _batchKillCount = 0;
        private static bool _localUsedExtraLifeThisRound = false;
        private static bool _localUsedRbdThisRound = false;

        /// <summary>
        /// Only the most recent King Crimson cast is kept, so a twin cast is detected only against
        /// the caster just before it.
        /// </summary>
        private static int _lastKcCasterId = -1;
        private static int _lastKcCastTick = -9999;
        /// <summary>
        /// Per-player simulation tick of the last King Crimson exit and Killer Queen detonation,
        /// compared with the kill tick in OnPlayerKilled.
        /// </summary>
        private static readonly Dictionary<int, int> KcLastExitTick = new Dictionary<int, int>();
        private static readonly Dictionary<int, int> KqDetonateTick = new Dictionary<int, int>();
        /// <summary>
        /// Victim id mapped to the player who tagged it and the tick of the tag; later tags on the
        /// same victim overwrite earlier ones.
        /// </summary>
        private static readonly Dictionary<int, (int casterId, int tick)> SoftWetTags = new Dictionary<int, (int, int)>();
        private static readonly Dictionary<int, (int casterId, int tick)> WouPlatformTargets = new Dictionary<int, (int, int)>();
        private static readonly Dictionary<int, int> MandomCastsThisRound = new Dictionary<int, int>();
        /// <summary>
        /// Fraction of a second of D4C time per player that has not yet been turned into
        /// secret_president progress. OnRoundStart does not clear it.
        /// </summary>
        private static readonly Dictionary<int, float> D4CFracSeconds = new Dictionary<int, float>();

        /// <summary>
        /// Non-zero while an arrow is being resolved; kills reported during that time are grouped
        /// under this instance id in KillsPerArrow.
        /// </summary>
        internal static int ActiveArrowInstanceId = 0;
        private static readonly Dictionary<int, HashSet<int>> KillsPerArrow = new Dictionary<int, HashSet<int>>();

        private static int _easterEggClicks = 0;
        private static bool _roundWasActive = false;

        /// <summary>
        /// Defers disk writes; the save happens on the next FlushPendingSave, so several unlocks in
        /// one frame cost a single write.
        /// </summary>
        private static void RequestSave() => _saveDirty = true;

        /// <summary>
        /// Writes the save only if something requested it, and clears the flag first.
        /// </summary>
        public static void FlushPendingSave()
        {
            if (!_saveDirty) return;
            _saveDirty = false;
            SaveToDisk();
        }

        public static event System.Action OnStateChanged;
        public static string EquippedBadgeId { get; private set; } = string.Empty;

        /// <summary>Регистрирует достижение в рантайме.</summary>
        public static void Register(AchievementDef def)
        {
            if (def == null || string.IsNullOrEmpty(def.Id)) return;
            if (FindById(def.Id) != null) return;
            All.Add(def);
        }

        /// <summary>
        /// Built-in definitions. Order here is the order FindById searches, and the last-entry
        /// check in CheckPlatinumUnlock walks it. TargetProgress above 1 makes an achievement
        /// progress-based; for example anime_veteran unlocks when its count reaches 50.
        /// </summary>
        public static readonly List<AchievementDef> All = new List<AchievementDef>
        {
            new AchievementDef { Id = "first_blood", Title = "Первая кровь", Description = "Убей первого противника в матче.", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconStrongHit },
            new AchievementDef { Id = "sandevistan_twin", Title = "У тебя тоже Сандевистан?", Description = "Активируй King Crimson одновременно с другим игроком (в пределах 1 секунды).", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconKingCrimson },
            new AchievementDef { Id = "unlucky_roll", Title = "Не повезло...", Description = "Погибни от мгновенной смерти в собственной Rolling Roll.", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconRollingRoll },
            new AchievementDef { Id = "chain_reaction", Title = "Связаны судьбой", Description = "Утяни противника за собой на тот свет Цепью жизни.", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconLifeControl },
            new AchievementDef { Id = "pyromaniac", Title = "Пироман", Description = "Сожги противника дотла пламенем Flamethrower.", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconFlamethrower },
            new AchievementDef { Id = "return_from_death", Title = "Я вернусь снова", Description = "Обмани гибель и откати арену с помощью Return by Death.", Rarity = AchievementRarity.Easy, TargetProgress = 1, IconGetter = () => ModAssets.IconReturnByDeath },
            new AchievementDef { Id = "round_winner", Title = "Чемпион арены", Description = "Одержи победу в 5 раундах.", Rarity = AchievementRarity.Normal, TargetProgress = 5, IconGetter = () => ModAssets.IconZaWarudo },
            new AchievementDef { Id = "za_warudo_kill", Title = "Время истекло", Description = "Убей противника во время своей остановки времени ZA WARUDO!", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconZaWarudo },
            new AchievementDef { Id = "d4c_duelist", Title = "Дуэль между мирами", Description = "Убей противника внутри параллельной вселенной D4C.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconD4C },
            new AchievementDef { Id = "black_sun_feast", Title = "Пожиратель теней", Description = "Поглоти пойманную жертву в измерении Black Sun.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconBlackSun },
            new AchievementDef { Id = "infinite_spin", Title = "Золотое сечение", Description = "Пробей вражескую Бесконечность (Infinity) выстрелом Tusk Act 4.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconTusk4 },
            new AchievementDef { Id = "kq_touch", Title = "Я уже прикоснулся к ней", Description = "Подорви противника фейковой способностью-бомбой Killer Queen.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconKillerQueen },
            new AchievementDef { Id = "i_am_atomic", Title = "Я — Атомный", Description = "Забери с собой минимум 2 врагов одним взрывом Kamikaze.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconKamikaze },
            new AchievementDef { Id = "za_warudo_finger_spin", Title = "Сувает пальчик и крутит-крутит", Description = "Когда враг кастует ZA WARUDO!, прожми свой ZA WARUDO! и перебей его остановку времени.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconZaWarudo },
            new AchievementDef { Id = "triple_kill", Title = "Доминация", Description = "Сделай 3 убийства за один раунд.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconHando },
            new AchievementDef { Id = "anime_veteran", Title = "Аниме-ветеран", Description = "Используй кастомные способности 50 раз.", Rarity = AchievementRarity.Hard, TargetProgress = 50, IconGetter = () => ModAssets.IconMandom },
            new AchievementDef { Id = "menger_sponge", Title = "Парадокс Менгера", Description = "Аннигилируй врага клоном Губки Менгера после выхода из D4C.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconD4C },
            new AchievementDef { Id = "jackpot_lucky", Title = "Джекпот!", Description = "Выбей редчайший Джекпот в рулетке Rolling Roll.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconRollingRoll },
            new AchievementDef { Id = "slippery_bastard", Title = "Скользкий тип", Description = "Убей врага (или скинь его в воду), пока у него украдено трение твоим Soft & Wet.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconSoftAndWet },
            new AchievementDef { Id = "gacha_luck", Title = "Лучше бы так везло в крутке", Description = "Шанс 1% получить это достижение каждые 10 минут, проведённых в игре.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => ModAssets.IconRollingRoll },
            new AchievementDef { Id = "shibuya_incident", Title = "Инцидент в Сибуе", Description = "Убей 3 игроков за один раунд, используя ТОЛЬКО Fuga.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => ModAssets.IconFuga },
            new AchievementDef { Id = "aura_farmer", Title = "Нафармил ауру присутствием", Description = "Победи в раунде, вообще ничего не делая: не двигаясь, не прыгая и не юзая способности.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => ModAssets.IconInfinity },
            new AchievementDef { Id = "second_meteor", Title = "А что насчёт второго?", Description = "Убей минимум 2 врагов одним падением Метеорита.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => ModAssets.IconMeteorite },
            new AchievementDef { Id = "triple_arrow_shot", Title = "Три зайца одной стрелой", Description = "Убей 3 противников одним единственным выстрелом из лука.", Rarity = AchievementRarity.Impossible, TargetProgress = 1, IconGetter = () => ModAssets.IconTusk4 },
            new AchievementDef { Id = "how_did_you_do_that", Title = "Ты как это сделал вообще?", Description = "Умри прямо во время действия своей обрезки времени King Crimson.", Rarity = AchievementRarity.Impossible, TargetProgress = 1, IconGetter = () => ModAssets.IconKingCrimson },
            new AchievementDef { Id = "quantum_immortality", Title = "Квантовое бессмертие", Description = "Переживи гибель с помощью доп. жизни Rolling Roll и Return by Death за один раунд, а затем победи.", Rarity = AchievementRarity.Impossible, TargetProgress = 1, IconGetter = () => ModAssets.IconReturnByDeath },
            new AchievementDef { Id = "secret_requiem", Title = "Это... Реквием.", Description = "Обнули чужую атаку или смерть силой Gold Experience Requiem.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconZaWarudo },
            new AchievementDef { Id = "secret_calamity", Title = "Поток бедствий", Description = "Сокруши преследователя бедствием Wonder of U.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconBlackSun },
            new AchievementDef { Id = "secret_omae_wa", Title = "Ты уже мёртв", Description = "Убей противника в течение 0.6 секунды после выхода из King Crimson.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconKingCrimson },
            new AchievementDef { Id = "secret_president", Title = "Господин Президент", Description = "Проведи суммарно 60 секунд в параллельном мире D4C.", Rarity = AchievementRarity.Secret, TargetProgress = 60, IconGetter = () => ModAssets.IconD4C },
            new AchievementDef { Id = "secret_groundhog_day", Title = "День сурка", Description = "Откати время способностью Mandom 3 раза за один раунд.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconMandom },
            new AchievementDef { Id = "secret_calamity_seeker", Title = "Искатель бедствий", Description = "Ты зачем 10 раз тыкал по фразе про calamity в окне обновы?", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconConfusion },
            new AchievementDef { Id = "you_must_answer", Title = "You Must Answer", Description = "Поймай врага в «Око X» или взрывную Марионетку и казни его, пока на нём висит Метка Страха.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => AbilityPack6Icons.GetHideAndSeekFallback() },
            new AchievementDef { Id = "i_did_that", Title = "I Did That", Description = "Убей минимум 2 врагов одним выпадом чёрных рук или Алым Разломом за Lord X.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => AbilityPack6Icons.GetHideAndSeekFallback() },
            new AchievementDef { Id = "sinister_minds", Title = "Sinister Minds", Description = "Welcome Home... I Miss The Quiet. Собери все 3 Сосуда душ за один раунд за Lord X.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => AbilityPack6Icons.GetHideAndSeekFallback() },
            new AchievementDef { Id = "i_avenged_you", Title = "Я отомстил тебе", Description = "Поглоти владельца Hide & Seek (Lord X) внутри измерения Black Sun — убей его в тюрьме, которую создал он сам.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => ModAssets.IconBlackSun },
            new AchievementDef { Id = "kill_past_mistake", Title = "Убить ошибку прошлого", Description = "Убей владельца Black Sun внутри его же измерения с помощью способностей Lord X.", Rarity = AchievementRarity.Secret, TargetProgress = 1, IconGetter = () => AbilityPack6Icons.GetHideAndSeekFallback() },
            new AchievementDef { Id = "od_black_flash", Title = "Чёрная Искра", Description = "Нанеси удар Чёрной Молнией (Black Flash), скомбинировав рывок с Strong Hit.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => ModAssets.IconStrongHit },
            new AchievementDef { Id = "od_made_in_heaven", Title = "Ускорение Вселенной", Description = "Сократи чужую остановку времени вдвое с помощью активного Made in Heaven.", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => ModAssets.IconMadeInHeaven ?? MadeInHeavenVfx.GetFallbackIconSprite() },
            new AchievementDef { Id = "od_not_today_x", Title = "Не сегодня, X", Description = "Переживи все 8 секунд охоты Lord X или спарируй его засаду «За Спиной».", Rarity = AchievementRarity.Hard, TargetProgress = 1, IconGetter = () => AbilityPack6Icons.GetHideAndSeekFallback() },
            new AchievementDef { Id = "od_overtime_drop", Title = "Подарок с небес", Description = "Подбери один из 3 атакующих предметов, упавших с неба во время OVERTIME.", Rarity = AchievementRarity.Normal, TargetProgress = 1, IconGetter = () => SpecialRounds.SpecialRoundBannerArt.GetEmblemSprite(SpecialRounds.SpecialRoundType.Chaos) },
            new AchievementDef { Id = "od_doomsday_winner", Title = "Победитель Судного Дня", Description = "Выиграй раунд во время активного OVERTIME до финального катаклизма.", Rarity = AchievementRarity.Extreme, TargetProgress = 1, IconGetter = () => SpecialRounds.SpecialRoundBannerArt.GetEmblemSprite(SpecialRounds.SpecialRoundType.Overdrive) },
        };

        /// <summary>
        /// Idempotent and called at the top of most mutators, so callers need not order it. The
        /// flag is set before the work is done, so a failed save-folder setup is not retried; the
        /// achievements then work in memory only.
        /// </summary>
        public static void Init()
        {
            if (_initialized) return;
            _initialized = true;

            // Registration has to come before LoadFromDisk; otherwise unlock and prog lines for
            // these packs' ids would fail FindById and be discarded.
            ModAchievementsPack2.EnsureRegistered();
            SpecialRounds.SpecialRoundAchievements.EnsureRegistered();

            try
            {
                // Saves under <persistentDataPath>/BoplAnimePack/save/achievements.dat;
                // CreateDirectory does nothing if the folder already exists.
                string persistentDir = System.IO.Path.Combine(Application.persistentDataPath, "BoplAnimePack", "save");
                System.IO.Directory.CreateDirectory(persistentDir);
                _saveFilePath = System.IO.Path.Combine(persistentDir, "achievements.dat");
                LoadFromDisk();
                Plugin.Log?.LogInfo($"[Achievements] Save loaded: {_saveFilePath} (unlocked {UnlockedIds.Count}/{All.Count}, badge='{EquippedBadgeId}')");
            }
            catch (Exception ex)
            {
                _saveFilePath = null;
                Plugin.Log?.LogWarning("[Achievements] Failed to init save dir: " + ex.Message);
            }

            // Runs whether or not loading succeeded, so unlock toasts have a host.
            AchievementToastHost.EnsureInstance();
        }

        /// <summary>
        /// Linear ordinal search over All; null or empty ids return null without searching.
        /// </summary>
        public static AchievementDef FindById(string id)
        {
            if (string.IsNullOrEmpty(id)) return null;
            for (int i = 0; i < All.Count; i++)
                if (string.Equals(All[i].Id, id, StringComparison.Ordinal)) return All[i];
            return null;
        }

        public static bool IsUnlocked(string id) => !string.IsNullOrEmpty(id) && UnlockedIds.Contains(id);
        public static int UnlockedCount => UnlockedIds.Count;

        /// <summary>
        /// Unlocked ids report full TargetProgress even if the stored value is lower. Otherwise the
        /// stored count is capped at the target, and unknown ids or ids with no entry give 0.
        /// </summary>
        public static int GetProgress(string id)
        {
            if (string.IsNullOrEmpty(id)) return 0;
            AchievementDef def = FindById(id);
            if (def == null) return 0;
            if (UnlockedIds.Contains(id)) return def.TargetProgress;
            int value;
            if (!ProgressMap.TryGetValue(id, out value)) return 0;
            return Math.Min(value, def.TargetProgress);
        }

        /// <summary>
        /// Loads the icon set on demand, using IconD4C as the marker. When there is no def, no
        /// getter, or the getter returns null, it falls back to a plain circle sprite, so callers
        /// always get a sprite.
        /// </summary>
        public static Sprite GetIcon(AchievementDef def)
        {
            if (ModAssets.IconD4C == null) ModAssets.LoadIcons();
            Sprite icon = def != null ? def.IconGetter?.Invoke() : null;
            return icon != null ? icon : VfxHelper.GetCircleSprite();
        }

        /// <summary>
        /// Unknown rarity values get a blue close to, but not the same as, Normal.
        /// </summary>
        public static Color GetRarityColor(AchievementRarity r)
        {
            switch (r)
            {
                case AchievementRarity.Easy: return new Color(0.18f, 0.78f, 0.42f, 1f);
                case AchievementRarity.Normal: return new Color(0.14f, 0.66f, 0.98f, 1f);
                case AchievementRarity.Hard: return new Color(1f, 0.56f, 0.10f, 1f);
                case AchievementRarity.Extreme: return new Color(0.84f, 0.18f, 0.76f, 1f);
                case AchievementRarity.Impossible: return new Color(0.95f, 0.14f, 0.22f, 1f);
                case AchievementRarity.Secret: return new Color(0.46f, 0.26f, 0.94f, 1f);
                default: return new Color(0.18f, 0.72f, 0.98f, 1f);
            }
        }

        /// <summary>
        /// Unknown rarity values get the Easy label.
        /// </summary>
        public static string GetRarityLabel(AchievementRarity r)
        {
            switch (r)
            {
                case AchievementRarity.Easy: return "ЛЁГКОЕ";
                case AchievementRarity.Normal: return "НОРМАЛЬНОЕ";
                case AchievementRarity.Hard: return "ТРУДНО";
                case AchievementRarity.Extreme: return "ЭКСТРЕМАЛЬНО";
                case AchievementRarity.Impossible: return "НЕВОЗМОЖНО";
                case AchievementRarity.Secret: return "СЕКРЕТНОЕ";
                default: return "ЛЁГКОЕ";
            }
        }

        /// <summary>
        /// Entry point for events that name a player. The id is dropped unless it is non-negative
        /// and belongs to the local player, so remote players' events never unlock anything on this
        /// machine.
        /// </summary>
        public static void TryUnlockForPlayer(int playerId, string id)
        {
            if (playerId < 0 || !DimensionIsolation.IsPlayerLocalReliable(playerId)) return;
            UnlockLocal(id);
        }

        public static void AddProgressForPlayer(int playerId, string id, int delta = 1)
        {
            if (playerId < 0 || !DimensionIsolation.IsPlayerLocalReliable(playerId)) return;
            AddProgressLocal(id, delta);
        }

        /// <summary>
        /// Unlocking an unknown or already unlocked id does nothing, so repeated calls give one
        /// toast and one sound. Progress is set to the target so that GetProgress and the save file
        /// agree.
        /// </summary>
        public static void UnlockLocal(string id)
        {
            Init();
            AchievementDef def = FindById(id);
            if (def == null || UnlockedIds.Contains(id)) return;
            UnlockedIds.Add(id);
            ModAchievementAudit.LogEvent("UNLOCK", id);
            ProgressMap[id] = def.TargetProgress;
            RequestSave();
            ModAssets.PlaySound(GetUnlockAudioClip(), Vector3.zero, 0.92f);
            AchievementToastHost.EnsureInstance().Enqueue(def);
            OnStateChanged?.Invoke();
            // Skipping the check for the final achievement itself prevents UnlockLocal and
            // CheckPlatinumUnlock from calling each other again.
            if (!string.Equals(id, "gooner_boobs", StringComparison.Ordinal))
                CheckPlatinumUnlock();
        }

        /// <summary>
        /// Unlocks the final achievement once every other entry in All is unlocked. It does nothing
        /// if that id is not registered or is already unlocked, and it returns at the first locked
        /// entry.
        /// </summary>
        private static void CheckPlatinumUnlock()
        {
            if (FindById("gooner_boobs") == null) return;
            if (UnlockedIds.Contains("gooner_boobs")) return;
            for (int i = 0; i < All.Count; i++)
            {
                string id = All[i].Id;
                if (string.Equals(id, "gooner_boobs", StringComparison.Ordinal)) continue;
                if (!UnlockedIds.Contains(id)) return;
            }
            UnlockLocal("gooner_boobs");
        }

        /// <summary>
        /// Adds delta, capped at the target; zero or negative deltas, unknown ids and unlocked ids
        /// are ignored. Example: target 5, stored 4, delta 3 gives min(5, 7) = 5, which reaches the
        /// target and calls UnlockLocal.
        /// </summary>
        public static void AddProgressLocal(string id, int delta = 1)
        {
            Init();
            AchievementDef def = FindById(id);
            if (def == null || UnlockedIds.Contains(id) || delta <= 0) return;

            int oldValue;
            ProgressMap.TryGetValue(id, out oldValue);
            int newValue = Math.Min(def.TargetProgress, oldValue + delta);
            ProgressMap[id] = newValue;
            // The audit entry records the value before the increment, not the new one.
            ModAchievementAudit.LogEvent("PROG", $"{id}: {oldValue}");

            if (newValue >= def.TargetProgress) UnlockLocal(id);
            else
            {
                RequestSave();
                OnStateChanged?.Invoke();
            }
        }

        /// <summary>
        /// Equipping acts as a toggle: passing the equipped id again unequips it, and null or empty
        /// always clears. Locked ids are rejected before anything is saved or sent.
        /// </summary>
        public static void EquipBadge(string id)
        {
            Init();
            if (string.IsNullOrEmpty(id))
            {
                EquippedBadgeId = string.Empty;
            }
            else
            {
                if (!UnlockedIds.Contains(id)) return;
                EquippedBadgeId = string.Equals(EquippedBadgeId, id, StringComparison.Ordinal) ? string.Empty : id;
            }

            // Writes immediately rather than through RequestSave, then announces the new badge to
            // the lobby so other clients update.
            SaveToDisk();
            BroadcastMyBadge();
            OnStateChanged?.Invoke();
        }

        /// <summary>
        /// Clears persistent state and a few counters, then saves and broadcasts the now empty
        /// badge. The other per-round flags stay as they are until the next OnRoundStart.
        /// </summary>
        public static void ResetAllProgress()
        {
            Init();
            UnlockedIds.Clear();
            ProgressMap.Clear();
            EquippedBadgeId = string.Empty;
            _killsThisRound = 0;
            _gachaElapsedSec = 0f;
            _easterEggClicks = 0;

            SaveToDisk();
            BroadcastMyBadge();
            ModAssets.PlaySound(GetResetAudioClip(), Vector3.zero, 0.85f);
            Plugin.Log?.LogInfo("[Achievements] All progress has been reset.");
            OnStateChanged?.Invoke();
        }

        /// <summary>
        /// Called with frame time. Every full 600 s of accumulated time gives one 1-in-100 roll,
        /// because Random.Range with int arguments excludes the upper bound, so 0 is one of 100
        /// values. Example: 599.5 s + 0.7 s = 600.2 s, which rolls and leaves 0.2 s toward the next
        /// interval.
        /// </summary>
        public static void TickRealtimeTimers(float dt)
        {
            // Stops counting once gacha_luck is unlocked, so the timer and the periodic saves end
            // with it.
            if (!_initialized || IsUnlocked("gacha_luck")) return;
            _gachaElapsedSec += dt;
            _gachaSaveAccum += dt;
            if (_gachaElapsedSec >= 600f)
            {
                _gachaElapsedSec -= 600f;
                _gachaSaveAccum = 0f;
                if (UnityEngine.Random.Range(0, 100) == 0) UnlockLocal("gacha_luck");
                else SaveToDisk();
            }
            else if (_gachaSaveAccum >= 60f)
            {
                _gachaSaveAccum = 0f;
                SaveToDisk();
            }
        }

        /// <summary>
        /// The click count lives only in memory, so 10 clicks must happen in one session; the
        /// counter resets when the achievement unlocks.
        /// </summary>
        public static void NotifyEasterEggClick()
        {
            if (IsUnlocked("secret_calamity_seeker")) return;
            _easterEggClicks++;
            if (_easterEggClicks >= 10)
            {
                _easterEggClicks = 0;
                UnlockLocal("secret_calamity_seeker");
            }
        }

        /// <summary>
        /// Opens a window in which OnPlayerKilled counts the caster's kills. A new Begin before End
        /// replaces the previous window and resets its count.
        /// </summary>
        public static void BeginBatchKill(string tag, int casterId)
        {
            _batchTag = tag;
            _batchCasterId = casterId;
            _batchKillCount = 0;
        }

        /// <summary>
        /// Two or more kills by the caster inside the window unlock the achievement that matches
        /// the tag; any other tag only resets the window.
        /// </summary>
        public static void EndBatchKill()
        {
            if (_batchKillCount >= 2 && _batchCasterId >= 0)
            {
                if (_batchTag == "kamikaze") TryUnlockForPlayer(_batchCasterId, "i_am_atomic");
                else if (_batchTag == "meteor") TryUnlockForPlayer(_batchCasterId, "second_meteor");
            }
            _batchTag = null;
            _batchCasterId = -1;
            _batchKillCount = 0;
        }

        /// <summary>
        /// Two different casters within 60 simulation ticks of each other both get the achievement,
        /// each subject to the local-player check. A recast by the same player only updates the
        /// stored tick.
        /// </summary>
        public static void NotifyKingCrimsonCast(int casterId)
        {
            int tickNow = Updater.SimulationTicks;
            if (_lastKcCasterId >= 0 && _lastKcCasterId != casterId && tickNow - _lastKcCastTick <= 60)
            {
                TryUnlockForPlayer(casterId, "sandevistan_twin");
                TryUnlockForPlayer(_lastKcCasterId, "sandevistan_twin");
            }
            _lastKcCasterId = casterId;
            _lastKcCastTick = tickNow;
        }

        public static void NotifyKingCrimsonExit(int casterId) => KcLastExitTick[casterId] = Updater.SimulationTicks;
        public static void NotifyKillerQueenDetonate(int ownerId) => KqDetonateTick[ownerId] = Updater.SimulationTicks;

        /// <summary>
        /// Self-application is ignored, so a player cannot tag themselves.
        /// </summary>
        public static void NotifySoftWetApplied(int victimId, int casterId)
        {
            if (victimId != casterId) SoftWetTags[victimId] = (casterId, Updater.SimulationTicks);
        }

        public static void NotifyWouPlatformTarget(int wouOwnerId, int victimId)
        {
            if (victimId != wouOwnerId) WouPlatformTargets[victimId] = (wouOwnerId, Updater.SimulationTicks);
        }

        /// <summary>
        /// Counts casts per caster for the current round; the third cast and every later one
        /// attempt the unlock, which is a no-op once it is unlocked.
        /// </summary>
        public static void NotifyMandomCast(int casterId)
        {
            int count;
            MandomCastsThisRound.TryGetValue(casterId, out count);
            count++;
            MandomCastsThisRound[casterId] = count;
            if (count >= 3) TryUnlockForPlayer(casterId, "secret_groundhog_day");
        }

        /// <summary>
        /// Turns fractional seconds into whole progress points and keeps the remainder. Example:
        /// stored 0.7 plus 0.5 gives 1.2, which adds 1 point to secret_president and stores 0.2.
        /// </summary>
        public static void AddD4CTimeForPlayer(int playerId, float dtSec)
        {
            if (!DimensionIsolation.IsPlayerLocalReliable(playerId) || IsUnlocked("secret_president")) return;
            float acc;
            D4CFracSeconds.TryGetValue(playerId, out acc);
            acc += dtSec;
            if (acc >= 1f)
            {
                int whole = Mathf.FloorToInt(acc);
                acc -= whole;
                AddProgressLocal("secret_president", whole);
            }
            D4CFracSeconds[playerId] = acc;
        }

        /// <summary>
        /// Both flags have to be set in the same round for quantum_immortality; OnRoundStart clears
        /// them.
        /// </summary>
        public static void NotifyExtraLifeUsed(int playerId) { if (DimensionIsolation.IsPlayerLocalReliable(playerId)) _localUsedExtraLifeThisRound = true; }
        public static void NotifyRbdUsed(int playerId) { if (DimensionIsolation.IsPlayerLocalReliable(playerId)) _localUsedRbdThisRound = true; }

        /// <summary>
        /// Resets all per-round tracking. It must run before the round's events, or kills, casts
        /// and tags from the previous round would carry over.
        /// </summary>
        public static void OnRoundStart()
        {
            _killsThisRound = 0;
            _roundEndProcessed = false;
            _roundWasActive = false;
            _localDidActionThisRound = false;
            _spawnedTicks = 0;
            _fugaKillsThisRound = 0;
            _localUsedNonFugaAbility = false;
            _localKilledWithNonFuga = false;
            _localUsedExtraLifeThisRound = false;
            _localUsedRbdThisRound = false;
            _lastKcCasterId = -1;
            _lastKcCastTick = -9999;
            KcLastExitTick.Clear();
            KqDetonateTick.Clear();
            SoftWetTags.Clear();
            WouPlatformTargets.Clear();
            MandomCastsThisRound.Clear();
            KillsPerArrow.Clear();
            ActiveArrowInstanceId = 0;
        }

        /// <summary>
        /// Per-simulation-tick check. After the game ends it forwards to the round-end check. The
        /// first 7 ticks after spawn are ignored, so input still held from before the round does
        /// not count as an action.
        /// </summary>
        public static void TickSimMonitoring()
        {
            if (GameSessionHandler.HasGameEnded()) { CheckRoundEndWinner(); return; }
            if (!MandomReworkManager.ArePlayersSpawned()) return;

            _roundWasActive = true;
            _spawnedTicks++;
            if (_spawnedTicks < 8) return;

            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;
            List<Player> players = handler.PlayerList();
            if (players == null) return;

            // Only the first living local player is examined; every path after the action check
            // leaves the loop with break.
            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || !p.IsAlive || !DimensionIsolation.IsPlayerLocalReliable(p.Id)) continue;

                if (!_localDidActionThisRound)
                {
                    BoplFixedMath.Fix hAxis = p.HorizontalAxis();
                    // The stick counts as movement only past ±0.25, so small drift does not fail
                    // aura_farmer.
                    bool moved = hAxis > (BoplFixedMath.Fix)0.25 || hAxis < (BoplFixedMath.Fix)(-0.25);
                    bool jumped = p.JumpButton_isDown() || p.jumpButton_PressedThisFrame();
                    bool pressedAbility = p.AbilityButtonIsDown(0) || p.AbilityButtonIsDown(1) || p.AbilityButtonIsDown(2);
                    if (moved || jumped || pressedAbility)
                    {
                        _localDidActionThisRound = true;
                        string reason = moved ? $"движение({(float)hAxis:F2})" : jumped ? "прыжок" : "способность";
                        ModAchievementAudit.SetCondition("aura_farmer", $"ПРОВАЛ (тик {_spawnedTicks}: {reason})");
                    }
                }

                if (_localUsedNonFugaAbility) break;
                bool anyHeld = p.AbilityButtonIsDown(0) || p.AbilityButtonIsDown(1) || p.AbilityButtonIsDown(2);
                // The Fuga check runs only while some ability button is held; with no button down
                // nothing can fail shibuya_incident this tick.
                if (!anyHeld) break;
                SlimeController slime = VfxHelper.FindSlimeByPlayerId(p.Id);
                // Reads the slime's private ability list by reflection. A missing slime, field or
                // list means the held slot cannot be confirmed as Fuga, and that counts as using a
                // non-Fuga ability.
                System.Collections.IList abilities = slime != null ? SlimeAbilitiesField?.GetValue(slime) as System.Collections.IList : null;
                for (int slotIndex = 0; slotIndex < 3; slotIndex++)
                {
                    if (!p.AbilityButtonIsDown(slotIndex)) continue;
                    if (abilities == null || slotIndex >= abilities.Count || !(abilities[slotIndex] is FugaAbility))
                    {
                        _localUsedNonFugaAbility = true;
                        ModAchievementAudit.SetCondition("shibuya_incident", $"ПРОВАЛ (тик {_spawnedTicks}: не-Fuga слот {slotIndex})");
                        break;
                    }
                }
                break;
            }
        }

        /// <summary>
        /// Kill hook. The victim-based checks run before the killer is validated, so deaths with no
        /// credited killer, such as falling into water, can still award the tagger.
        /// </summary>
        public static void OnPlayerKilled(int victimId, int killerId)
        {
            int currentTick = Updater.SimulationTicks;

            if (JoJoPack2Manager.Instance != null && JoJoPack2Manager.Instance.IsInKingCrimson(victimId))
                TryUnlockForPlayer(victimId, "how_did_you_do_that");

            // A Soft & Wet tag counts for 420 ticks and a Wonder of U platform target for 300
            // ticks after it was recorded.
            if (SoftWetTags.TryGetValue(victimId, out var softTag) && currentTick - softTag.tick <= 420)
                TryUnlockForPlayer(softTag.casterId, "slippery_bastard");

            if (WouPlatformTargets.TryGetValue(victimId, out var wouTag) && currentTick - wouTag.tick <= 300)
                TryUnlockForPlayer(wouTag.casterId, "secret_calamity");

            // Only killer ids from 1 to 99 that differ from the victim count as real kills;
            // everything below needs a credited killer.
            if (killerId <= 0 || killerId >= 100 || killerId == victimId) return;
            if (_batchTag != null && killerId == _batchCasterId) _batchKillCount++;

            // Victims are grouped by arrow instance. The set ignores a victim reported twice, so
            // three different victims are needed for triple_arrow_shot.
            if (ActiveArrowInstanceId != 0)
            {
                HashSet<int> hitSet;
                if (!KillsPerArrow.TryGetValue(ActiveArrowInstanceId, out hitSet))
                {
                    hitSet = new HashSet<int>();
                    KillsPerArrow[ActiveArrowInstanceId] = hitSet;
                }
                hitSet.Add(victimId);
                if (hitSet.Count >= 3) TryUnlockForPlayer(killerId, "triple_arrow_shot");
            }

            // Everything below happens only for the local player, so it unlocks directly rather
            // than through TryUnlockForPlayer.
            if (!DimensionIsolation.IsPlayerLocalReliable(killerId)) return;

            UnlockLocal("first_blood");
            _killsThisRound++;
            if (_killsThisRound >= 3) UnlockLocal("triple_kill");

            // A single non-Fuga kill sets _localKilledWithNonFuga for the rest of the round, so
            // Fuga kills after it can no longer unlock shibuya_incident.
            if (AnimePackManager.IsFugaKillActive)
            {
                _fugaKillsThisRound++;
                ModAchievementAudit.SetCondition("shibuya_incident", $"OK (Fuga киллы: {_fugaKillsThisRound}/3)");
                if (_fugaKillsThisRound >= 3 && !_localUsedNonFugaAbility && !_localKilledWithNonFuga)
                    UnlockLocal("shibuya_incident");
            }
            else _localKilledWithNonFuga = true;

            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive && AnimePackManager.Instance.ZaWarudoCasterId == killerId)
                UnlockLocal("za_warudo_kill");

            if (JoJoPack3Manager.Instance != null && JoJoPack3Manager.Instance.IsInD4C(killerId))
                UnlockLocal("d4c_duelist");

            if (AnimePackManager.IsLifeControlKillActive) UnlockLocal("chain_reaction");
            // The killer's last Killer Queen detonation counts within 35 ticks, and the last King
            // Crimson exit within 36 ticks.
            if (KqDetonateTick.TryGetValue(killerId, out int kqTick) && currentTick - kqTick <= 35) UnlockLocal("kq_touch");
            if (KcLastExitTick.TryGetValue(killerId, out int kcTick) && currentTick - kcTick <= 36) UnlockLocal("secret_omae_wa");
        }

        /// <summary>
        /// Runs once per round and only if the players were spawned during it; _roundEndProcessed
        /// is set before the player list is checked, so a null list does not cause a retry on the
        /// next tick.
        /// </summary>
        public static void CheckRoundEndWinner()
        {
            if (_roundEndProcessed || !_roundWasActive) return;
            if (!GameSessionHandler.HasGameEnded()) return;
            _roundEndProcessed = true;

            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;
            List<Player> players = handler.PlayerList();
            if (players == null || players.Count < 2) return;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                if (p == null || !DimensionIsolation.IsPlayerLocalReliable(p.Id)) continue;

                // A player counts as the winner if flagged as such or still alive at the end.
                // Rounds with fewer than two players are skipped above.
                bool localWon = p.WonThisRound || p.IsAlive;
                ModAchievementAudit.LogEvent("END", $"localId={p.Id} won={localWon} (WonFlag={p.WonThisRound}, Alive={p.IsAlive}) ticks={_spawnedTicks}");

                if (!localWon) break;
                AddProgressLocal("round_winner", 1);
                // aura_farmer also needs at least 20 spawned ticks, so a round that ends almost at
                // once does not qualify.
                if (!_localDidActionThisRound && _spawnedTicks >= 20) UnlockLocal("aura_farmer");
                if (_localUsedExtraLifeThisRound && _localUsedRbdThisRound) UnlockLocal("quantum_immortality");
                break;
            }
        }

        /// <summary>
        /// Returns null for an empty key or a lobby member who has not announced a valid badge.
        /// </summary>
        public static string GetRemoteBadge(string steamIdKey)
        {
            if (string.IsNullOrEmpty(steamIdKey)) return null;
            string badge;
            if (!RemoteLobbyBadges.TryGetValue(steamIdKey, out badge)) return null;
            return badge;
        }

        public static void ClearRemoteBadges() => RemoteLobbyBadges.Clear();

        /// <summary>
        /// Sends the prefix with an empty suffix when no badge is equipped, which tells receivers
        /// to drop their entry for this player.
        /// </summary>
        public static void BroadcastMyBadge() => SendLobbyChat(BadgeMsgPrefix + (EquippedBadgeId ?? string.Empty));

        /// <summary>
        /// Sends this player's badge and then asks everyone else for theirs. Calls within 0.8 s of
        /// unscaled time are ignored, so repeated UI refreshes do not flood the chat.
        /// </summary>
        public static void RequestAndShareBadges()
        {
            if (Time.unscaledTime - _lastReqTime < 0.8f) return;
            _lastReqTime = Time.unscaledTime;
            BroadcastMyBadge();
            SendLobbyChat(BadgeReqPrefix);
        }

        /// <summary>
        /// Returns true when the message belongs to the badge protocol and should not be treated as
        /// normal chat. A request is answered with this client's own badge; an announcement updates
        /// or removes the sender's entry.
        /// </summary>
        public static bool HandleSteamChatMessage(object senderObj, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            if (string.Equals(msg, BadgeReqPrefix, StringComparison.Ordinal))
            {
                BroadcastMyBadge();
                return true;
            }
            if (msg.StartsWith(BadgeMsgPrefix, StringComparison.Ordinal))
            {
                string badgeId = msg.Substring(BadgeMsgPrefix.Length).Trim();
                string steamIdKey = ExtractSteamIdString(senderObj);
                if (!string.IsNullOrEmpty(steamIdKey))
                {
                    // Unknown ids are dropped as well as empty ones, so an announcement can only
                    // set a badge this client has a definition for.
                    if (string.IsNullOrEmpty(badgeId) || FindById(badgeId) == null) RemoteLobbyBadges.Remove(steamIdKey);
                    else RemoteLobbyBadges[steamIdKey] = badgeId;
                }
                return true;
            }
            return false;
        }

        /// <summary>
        /// Gets a string key from a Steam id object by reflection. It tries an Id or id field, then
        /// an Id or id property, and otherwise uses the object itself. It then prefers that value's
        /// Value field or property and falls back to ToString. Any reflection failure returns null.
        /// </summary>
        public static string ExtractSteamIdString(object obj)
        {
            if (obj == null) return null;
            try
            {
                Type t = obj.GetType();
                System.Reflection.FieldInfo f = t.GetField("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? t.GetField("id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                System.Reflection.PropertyInfo prop = f == null ? t.GetProperty("Id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) ?? t.GetProperty("id", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic) : null;
                object idObj = f != null ? f.GetValue(obj) : prop != null ? prop.GetValue(obj) : obj;
                if (idObj == null) return null;
                Type st = idObj.GetType();
                System.Reflection.FieldInfo vf = st.GetField("Value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (vf != null) { object vv = vf.GetValue(idObj); if (vv != null) return vv.ToString(); }
                System.Reflection.PropertyInfo vp = st.GetProperty("Value", System.Reflection.BindingFlags.Instance | System.Reflection.BindingFlags.Public | System.Reflection.BindingFlags.NonPublic);
                if (vp != null) { object vv = vp.GetValue(idObj); if (vv != null) return vv.ToString(); }
                return idObj.ToString();
            }
            catch { return null; }
        }

        /// <summary>
        /// Reads SteamManager's private connected-player list; any failure gives null rather than
        /// an exception.
        /// </summary>
        public static List<SteamConnection> GetConnectedLobbyPlayers()
        {
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamConnectedField == null) return null;
                return SteamConnectedField.GetValue(sm) as List<SteamConnection>;
            }
            catch { return null; }
        }

        public static string GetConnectionSteamId(SteamConnection conn)
        {
            if (conn == null || SteamConnIdField == null) return null;
            try { return ExtractSteamIdString(SteamConnIdField.GetValue(conn)); }
            catch { return null; }
        }

        /// <summary>
        /// Reflection handles into private game fields, looked up once when the class is
        /// initialised; each use checks for null before using them.
        /// </summary>
        private static readonly System.Reflection.FieldInfo SteamLobbyField = HarmonyLib.AccessTools.Field(typeof(SteamManager), "currentLobby");
        private static readonly System.Reflection.FieldInfo SteamConnectedField = HarmonyLib.AccessTools.Field(typeof(SteamManager), "connectedPlayers");
        private static readonly System.Reflection.FieldInfo SteamConnIdField = HarmonyLib.AccessTools.Field(typeof(SteamConnection), "id");
        private static readonly System.Reflection.FieldInfo SlimeAbilitiesField = HarmonyLib.AccessTools.Field(typeof(SlimeController), "abilities");

        /// <summary>
        /// Finds the lobby's SendChatString(string) by reflection on every call and invokes it. A
        /// missing manager, lobby or method, or any exception, silently sends nothing.
        /// </summary>
        private static void SendLobbyChat(string payload)
        {
            try
            {
                SteamManager sm = SteamManager.instance;
                if (sm == null || SteamLobbyField == null) return;
                object lobby = SteamLobbyField.GetValue(sm);
                if (lobby == null) return;
                System.Reflection.MethodInfo m = HarmonyLib.AccessTools.Method(lobby.GetType(), "SendChatString", new Type[] { typeof(string) });
                if (m != null) m.Invoke(lobby, new object[] { payload });
            }
            catch { }
        }

        /// <summary>
        /// Always starts from an empty state, so a missing or unreadable file means no
        /// achievements. The file has one key=value per line; blank lines, lines starting with #,
        /// lines without = and lines starting with = are skipped.
        /// </summary>
        private static void LoadFromDisk()
        {
            UnlockedIds.Clear();
            ProgressMap.Clear();
            EquippedBadgeId = string.Empty;
            _gachaElapsedSec = 0f;

            if (string.IsNullOrEmpty(_saveFilePath) || !System.IO.File.Exists(_saveFilePath)) return;
            string[] lines = System.IO.File.ReadAllLines(_saveFilePath, System.Text.Encoding.UTF8);
            for (int i = 0; i < lines.Length; i++)
            {
                string line = lines[i]?.Trim();
                if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
                int eq = line.IndexOf('=');
                if (eq <= 0) continue;
                string key = line.Substring(0, eq).Trim();
                string value = line.Substring(eq + 1).Trim();

                // Unrecognised keys, including version, are ignored.
                if (string.Equals(key, "equipped", StringComparison.Ordinal)) { EquippedBadgeId = value; continue; }
                if (string.Equals(key, "gacha_sec", StringComparison.Ordinal))
                {
                    int secInt;
                    // gacha_sec is accepted only as an integer from 0 to 599; anything else leaves
                    // the timer at 0.
                    if (int.TryParse(value, out secInt) && secInt >= 0 && secInt < 600) _gachaElapsedSec = secInt;
                    continue;
                }
                if (string.Equals(key, "unlock", StringComparison.Ordinal))
                {
                    if (FindById(value) != null) UnlockedIds.Add(value);
                    continue;
                }
                // Progress lines look like prog:anime_veteran=12. Unknown ids and values that are
                // not positive are dropped.
                if (key.StartsWith("prog:", StringComparison.Ordinal))
                {
                    string id = key.Substring(5);
                    int p;
                    if (FindById(id) != null && int.TryParse(value, out p) && p > 0) ProgressMap[id] = p;
                }
            }
            // An equipped badge that is not unlocked, for example after its unlock line was
            // dropped, is cleared.
            if (!string.IsNullOrEmpty(EquippedBadgeId) && !UnlockedIds.Contains(EquippedBadgeId)) EquippedBadgeId = string.Empty;
        }

        /// <summary>
        /// Writes every unlocked id and every progress entry, plus the equipped badge and the gacha
        /// timer floored into 0..599. It does nothing if Init could not set a path, and it logs I/O
        /// errors instead of throwing.
        /// </summary>
        private static void SaveToDisk()
        {
            if (string.IsNullOrEmpty(_saveFilePath)) return;
            try
            {
                string dir = System.IO.Path.GetDirectoryName(_saveFilePath);
                if (!string.IsNullOrEmpty(dir)) System.IO.Directory.CreateDirectory(dir);

                System.Text.StringBuilder sb = new System.Text.StringBuilder(640);
                sb.AppendLine("# BoplAnimePack Achievements Save");
                sb.AppendLine("version=2");
                sb.AppendLine("equipped=" + (EquippedBadgeId ?? string.Empty));
                sb.AppendLine("gacha_sec=" + Mathf.Clamp(Mathf.FloorToInt(_gachaElapsedSec), 0, 599));

                foreach (string id in UnlockedIds) sb.AppendLine("unlock=" + id);
                foreach (KeyValuePair<string, int> kvp in ProgressMap) sb.AppendLine("prog:" + kvp.Key + "=" + kvp.Value);

                // Writes the full text to a temporary file first and then copies it over the real
                // one, so an error while writing leaves the previous save in place.
                string tmp = _saveFilePath + ".tmp";
                System.IO.File.WriteAllText(tmp, sb.ToString(), System.Text.Encoding.UTF8);
                System.IO.File.Copy(tmp, _saveFilePath, true);
                System.IO.File.Delete(tmp);
            }
            catch (Exception ex) { Plugin.Log?.LogWarning("[Achievements] Save error: " + ex.Message); }
        }

        /// <summary>
        /// Built once and cached. The tone is 0.68 s of mono audio at 44100 Hz, which is 29988
        /// samples. The first 0.14 s uses 587.33 Hz, up to 0.28 s uses 880 Hz, and the rest uses
        /// 1174.66 Hz, each mixed with its double frequency at lower gain.
        /// </summary>
        private static AudioClip GetUnlockAudioClip()
        {
            if (_unlockClip != null) return _unlockClip;
            int sampleCount = Mathf.RoundToInt(44100f * 0.68f);
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / 44100f;
                float n = (float)i / (float)sampleCount;
                float freq = t < 0.14f ? 587.33f : t < 0.28f ? 880f : 1174.66f;
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t) * 0.55f + Mathf.Sin(4f * Mathf.PI * freq * t) * 0.22f;
                // Envelope: a linear rise over the first 3% of the clip, then decay by (1 - n)^1.3
                // to silence at the end; the output is clipped to ±0.95.
                float env = Mathf.Clamp01(n / 0.03f) * Mathf.Pow(1f - n, 1.3f);
                samples[i] = Mathf.Clamp(tone * env, -0.95f, 0.95f);
            }
            _unlockClip = AudioClip.Create("BAP_AchievementUnlock", sampleCount, 1, 44100, false);
            _unlockClip.SetData(samples, 0);
            return _unlockClip;
        }

        /// <summary>
        /// Cached after the first call. The tone is 0.48 s, or 21168 samples, of a single sine
        /// whose frequency moves linearly from 540 Hz to 160 Hz. It has a 4% rise and a (1 - n)^1.5
        /// decay.
        /// </summary>
        private static AudioClip GetResetAudioClip()
        {
            if (_resetClip != null) return _resetClip;
            int sampleCount = Mathf.RoundToInt(44100f * 0.48f);
            float[] samples = new float[sampleCount];
            for (int i = 0; i < sampleCount; i++)
            {
                float t = (float)i / 44100f;
                float n = (float)i / (float)sampleCount;
                float freq = Mathf.Lerp(540f, 160f, n);
                float tone = Mathf.Sin(2f * Mathf.PI * freq * t) * 0.55f;
                float env = Mathf.Clamp01(n / 0.04f) * Mathf.Pow(1f - n, 1.5f);
                samples[i] = Mathf.Clamp(tone * env, -0.95f, 0.95f);
            }
            _resetClip = AudioClip.Create("BAP_AchievementReset", sampleCount, 1, 44100, false);
            _resetClip.SetData(samples, 0);
            return _resetClip;
        }
    }
}
