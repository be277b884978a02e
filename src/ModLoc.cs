/*
 * Switches the mod's on-screen text between the Russian it is written in and English, based on the
 * game's language setting. Callers either choose between two literals with T, or pass finished
 * Russian text through Translate. Translate returns the text untouched when the game is Russian,
 * the text is empty, or it has no Russian letters. Otherwise it looks the whole string up in
 * ExactMap, then splits multi-line text and hands each line to TranslateSingleLine. That method
 * tries ExactMap again, then a fixed chain of anchored regexes for strings with numbers or nested
 * names, then the killfeed verb table, and finally returns the line as it was. All tables are
 * static and are never modified here, and nothing is cached between calls, so the language is
 * re-checked on every call.
 */
using System.Collections.Generic;
using System.Text.RegularExpressions;

namespace BoplAnimePack
{
    /// <summary>
    /// Автоматический RU/EN для всех интерфейсов мода: оверлей достижений,
    /// боты F4, опции F7, десктоп-инфо, виньетка, вода, убийлфид.
    /// По умолчанию (и когда язык игры = Russian) отдаёт текст как есть;
    /// на других языках игры кириллица переводится без вмешательства в геймплей.
    /// </summary>
    public static class ModLoc
    {
        /// <summary>
        /// True only when the game's settings report Russian; every other language counts as
        /// non-Russian and turns translation on. The getter calls Settings.Get() on each access and
        /// stores nothing, so a language change in the game's settings takes effect on the next
        /// call to Translate, T or ModTitle with no reset needed here.
        /// </summary>
        public static bool IsRussian
        {
            get
            {
                // Any exception from reading the settings is swallowed so that UI code calling
                // Translate or T does not fail while settings cannot be read. The empty catch
                // falls through to the Russian default below.
                try
                {
                    var s = Settings.Get();
                    // A null settings object is handled like a thrown exception: control skips to
                    // the fallback. Only Language.Russian yields true; an English setting, for
                    // example, returns false and makes Translate start converting Cyrillic.
                    if (s != null) return s.Language == Language.Russian;
                }
                catch { }
                // Returning true here makes Translate a pass-through and makes T return its
                // Russian argument for as long as settings cannot be read.
                return true; // до готовности настроек — как раньше (RU)
            }
        }

        /// <summary>
        /// Recomputed on every read, so a label that stores this value keeps the language that was
        /// active when it read it. ExactMap also maps the Russian title to the same English title,
        /// so passing it through Translate gives the same result.
        /// </summary>
        public static string ModTitle => IsRussian ? "Бопл: Перегрузка" : "Bopl: Overdrive";

        /// <summary>
        /// Both arguments are evaluated at the call site before the choice is made, so any string
        /// building in the unused branch still runs. Unlike Translate, this needs no dictionary key
        /// or regex, because the English text comes straight from the caller; that makes it usable
        /// for strings assembled from variables.
        /// </summary>
        public static string T(string ru, string en) => IsRussian ? ru : en;

        /// <summary>
        /// Decides whether a string needs translating at all. Translate and TranslateSingleLine
        /// both use it as an early exit, so English labels and labels made only of numbers or emoji
        /// skip the dictionary and regex work.
        /// </summary>
        public static bool HasCyrillic(string s)
        {
            // Null and empty give false, so callers hand those inputs back unchanged.
            if (string.IsNullOrEmpty(s)) return false;
            // Linear scan that stops at the first Russian letter. A string with no such letter is
            // scanned in full.
            for (int i = 0; i < s.Length; i++)
            {
                char c = s[i];
                // In UTF-16, 'А' is U+0410 and 'я' is U+044F, a block holding the 32 upper-case
                // and 32 lower-case basic Russian letters. 'Ё' (U+0401) and 'ё' (U+0451) sit
                // outside that block, hence the two extra tests. Other Cyrillic letters, such as
                // Ukrainian 'і', are not detected, so text written only with them counts as having
                // no Cyrillic.
                if ((c >= 'А' && c <= 'я') || c == 'Ё' || c == 'ё') return true;
            }
            // Reached only when no character matched, for example for "20M BARRIER" or "🤖 BOTS
            // [F4]".
            return false;
        }

        // ----- словарь: точные строки -----
        private static readonly Dictionary<string, string> ExactMap = new Dictionary<string, string>(System.StringComparer.Ordinal)
        {
            // заголовки/константы (AchievementToast)
            {"Бопл: Перегрузка", "Bopl: Overdrive"},
            {"Сталкер ебень", "Bopl: Overdrive"},
            {"\"Э т о . . . .\"", "\"T h i s   i s . . . .\""},
            {"ТРЕНИЕ", "FRICTION"},{"ЗРЕНИЕ", "SIGHT"},{"ЗВУК", "SOUND"},
            {"БАРЬЕР 20М", "20M BARRIER"},{"ФЕЙК-ДРОП", "FAKE DROP"},{"МИНА", "MINE"},
            {"SOFT & WET: ЗВУК УКРАДЕН", "SOFT & WET: SOUND STOLEN"},
            {"ТЫ НЕ ДОСТОИН БЫТЬ БОГОМ", "YOU ARE NOT WORTHY OF BEING A GOD"},
            // лобби
            {"🤖 БОТЫ [F4]", "🤖 BOTS [F4]"},
            {"🤖 БОТЫ И РЕЖИССЁР [F4]", "🤖 BOTS & DIRECTOR [F4]"},
            {"🎬 РЕЖИССЁР БОТОВ [F4]", "🎬 BOT DIRECTOR [F4]"},
            {"🤖 НАСТРОЙКА БОТОВ [F4]", "🤖 BOT SETUP [F4]"},
            {"ВЫКЛ", "OFF"},
            {"✅ БОТ ВКЛЮЧЕН", "✅ BOT ENABLED"},{"❌ БОТ ВЫКЛЮЧЕН", "❌ BOT DISABLED"},
            {"ВРАГИ (FFA)", "ENEMIES (FFA)"},{"⚔ ВРАГ (FFA)", "⚔ ENEMY (FFA)"},{"🤝 СОЮЗНИК", "🤝 ALLY"},
            {"Режим: БОЕЦ", "Mode: FIGHTER"},{"Режим: БОЕЦ (AI)", "Mode: FIGHTER (AI)"},
            {"Режим: МАНЕКЕН", "Mode: DUMMY"},{"Режим: БЕГУН", "Mode: EVADER"},
            {"Режим: ПОВТОРЯШКА", "Mode: MIMIC"},{"Режим: ЗЕРКАЛО", "Mode: MIRROR"},
            {"Цель: ВРАГ", "Aim: ENEMY"},{"Цель: В ТЕБЯ", "Aim: AT YOU"},{"Цель: КУРСОР", "Aim: CURSOR"},
            {"🎲 РАНДОМ", "🎲 RANDOM"},{"📋 КАК У МЕНЯ", "📋 COPY MINE"},
            {"— ПРИКАЗЫ РЕЖИССЁРА —", "— DIRECTOR ORDERS —"},
            {"🎮 ПЕРЕХВАТ [F9]", "🎮 TAKEOVER [F9]"},{"↩ ВЕРНУТЬСЯ [F9]", "↩ RETURN [F9]"},
            {"❄ МАНЕКЕН [F10]", "❄ FREEZE [F10]"},{"▶ ОЖИВИТЬ [F10]", "▶ UNFREEZE [F10]"},
            {"📍 КО МНЕ", "📍 COME HERE"},{"⚡ ТП К КУРСОРУ", "⚡ TP TO CURSOR"},
            {"ВОДА:", "WATER:"},{"⚡ ВОДА:", "⚡ WATER:"},{"⚠ ВОДА:", "⚠ WATER:"},
            {"ПОШЛА!", "RISING!"},
            // табло
            {"ТАБЛИЦА МАТЧА", "MATCH SCOREBOARD"},{"ИГРОК", "PLAYER"},{"СТАТУС", "STATUS"},
            {"СПОСОБНОСТИ", "ABILITIES"},{"ПОБЕДЫ", "WINS"},{"ПИНГ", "PING"},
            {"КЛАССИЧЕСКИЙ РАУНД  •  СЧЁТ МАТЧА", "CLASSIC ROUND  •  MATCH SCORE"},
            {"⚡ ЗАТОПЛЕНИЕ ИДЁТ", "⚡ WATER RISING"},
            {"ЖИВ", "ALIVE"},{"ВЫБЫЛ", "OUT"},{"ЛОК", "LOC"},
            // убийлфид/смерти
            {"УТОНУЛ", "DROWNED"},{"СБРОСИЛ В ВОДУ", "DROWNED"},{"РАЗДАВЛЕН", "SQUISHED"},
            {"РАЗДАВИЛ", "SQUISHED"},{"ПРОГЛОТИЛ", "DEVOURED"},{"ИСПАРИЛ ЛУЧОМ", "VAPORIZED"},
            {"САМОЛИКВИДАЦИЯ", "SELF-DESTRUCT"},{"ПОДСТРОИЛ", "OUTPLAYED"},{"ПОГИБ", "DIED"},{"УБИЛ", "KILLED"},
            {"Игрок", "Player"},{"СЛОТ 1", "SLOT 1"},{"СЛОТ 2", "SLOT 2"},{"СЛОТ 3", "SLOT 3"},{"ПРЫЖОК", "JUMP"},
            // опции
            {"ОПЦИИ МОДА", "MOD OPTIONS"},{"ОПЦИИ МОДА  •  ЗВУК И МЫШЬ", "MOD OPTIONS  •  AUDIO & MOUSE"},
            {"АУДИО-МИКШЕР МОДА (независимо от громкости игры)", "MOD AUDIO MIXER (independent of game volume)"},
            {"SFX способностей", "Ability SFX"},{"Музыка режимов", "Mod / OVERTIME Music"},
            {"Звуки UI и ачивок", "UI & Achievement SFX"},
            {"ПЕРЕНАЗНАЧЕНИЕ КНОПОК МЫШИ (нажми чтобы переключить)", "MOUSE BUTTON REBINDS (click to cycle)"},
            {"MOUSE 4 (Назад)", "MOUSE 4 (Back)"},{"MOUSE 5 (Вперёд)", "MOUSE 5 (Forward)"},{"MOUSE 3 (Колесо)", "MOUSE 3 (Middle)"},
            {"[TAB] в бою — счёт и пинг   •   [F5] в бою — пропуск раунда   •   [F6] — стиль и сеть   •   [F7] — опции",
             "[TAB] in match — scoreboard & ping   •   [F4] — bots   •   [F7] — options"},
            {"[TAB] в бою — счёт и пинг   •   [F4] — боты   •   [F7] — опции",
             "[TAB] in match — scoreboard & ping   •   [F4] — bots   •   [F7] — options"},
            // кнопки
            {"ТЕСТ", "TEST"},{"СТАТ", "STAT"},
            {"СТАТИСТИКА", "STATS"},{"ПРОФИЛЬ И СТАТИСТИКА", "PROFILE & STATS"},
            {"ДОСТИЖЕНИЕ В ПРОФИЛЕ:", "PROFILE BADGE:"},{"Не выбрано", "None"},
            {"ПОРАЖЕНИЯ", "LOSSES"},{"ВИНРЕЙТ", "WINRATE"},{"СЕРИЯ / РЕКОРД", "STREAK / BEST"},
            {"УБИЙСТВА", "KILLS"},{"СМЕРТИ", "DEATHS"},{"МАКС. ЗА РАУНД", "MAX / ROUND"},
            {"ТОП-3 ЛЮБИМЫХ СПОСОБНОСТЕЙ", "TOP 3 FAVORITE ABILITIES"},
            {"0 использований", "0 uses"},{"Пока нет данных", "No data yet"},
            {"Профиль игрока из Steam-лобби", "Steam lobby player profile"},
            {"Загрузка профиля...", "Loading profile..."},
            {"Ожидание ответа (нужна новая версия мода у игрока)", "Waiting for response (player needs updated mod)"},
            {"Достижения: 0 / 0   •   В игре: 0ч 00м", "Achievements: 0 / 0   •   Playtime: 0h 00m"},
            {"ОБНОВА", "CHANGELOG"},{"ДОСТИЖЕНИЯ", "ACHIEVEMENTS"},
            // changelog
            {"ОБНОВА v2.2", "UPDATE v2.2"},{"РЕЛИЗ v1.0", "RELEASE v1.0"},
            {"БОПЛ: ПЕРЕГРУЗКА v1.0 — ОФИЦИАЛЬНЫЙ РЕЛИЗ", "BOPL: OVERDRIVE v1.0 — OFFICIAL RELEASE"},
            {"Крупное расширение для Bopl Battle: 25+ способностей, апокалиптический OVERTIME, боты, профили и достижения",
             "A massive Bopl Battle expansion: 25+ custom abilities, apocalyptic OVERTIME, local AI bots, profiles & achievements"},
            {"★  СЛОВО ОТ АВТОРА", "★  A NOTE FROM THE AUTHOR"},
            {"Изначально этот мод создавался просто для фановых каток с друзьями — без планов на публикацию. Со временем он оброс десятками способностей, эффектов, достижений и механик, поэтому я решил выложить его в открытый доступ: посмотреть на реакцию других игроков и дать вам возможность устроить такой же хаос на арене.",
             "This mod originally started as a fun project just for playing with friends, with no plans for a public release. Over time it grew into dozens of abilities, effects, achievements, and mechanics — so I decided to publish it, see how the community reacts, and let everyone bring the same chaos to their arenas."},
            {"Спасибо всем, кто скачал и пробует <b>Бопл: Перегрузка</b>! Если мод вам зайдёт — буду развивать его дальше, дорабатывать баланс и добавлять новый контент.",
             "Thank you to everyone downloading and trying <b>Bopl: Overdrive</b>! If you enjoy the mod, I will keep expanding it with balance updates and brand new content."},
            {"⚡  ЧТО ВОШЛО В РЕЛИЗ v1.0", "⚡  WHAT'S IN RELEASE v1.0"},
            {"•  <b>25+ кастомных способностей</b> — со своими иконками, звуками и процедурными визуальными эффектами.", "•  <b>25+ Custom Abilities</b> — complete with custom icons, sound effects, and procedural VFX."},
            {"•  <b>Апокалиптический OVERTIME</b> — сужающиеся смертельные границы арены и 3 атакующих дропа с неба в затянувшихся раундах.", "•  <b>Apocalyptic OVERTIME</b> — shrinking lethal arena borders and 3 offensive sky drops during long rounds."},
            {"•  <b>Сетка способностей 4×8</b> — аккуратное разделение на страницы с переключением стрелками и колёсиком мыши.", "•  <b>4×8 Paginated Ability Grid</b> — clean pages with arrow controls and mouse-wheel navigation."},
            {"•  <b>Профили, статистика и достижения</b> — клик по аватарке игрока в Steam-лобби, 61 достижение и редкие бейджики.", "•  <b>Profiles, Stats & Achievements</b> — click any avatar in a Steam lobby, unlock 61 achievements, and equip rare badges."},
            {"•  <b>Локальные ИИ-боты и Режиссёр (F4)</b> — от 1 до 3 ботов в локальной игре, 5 режимов поведения, приказы и перехват управления.",
             "•  <b>Local AI Bots & Director Mode (F4)</b> — 1–3 bots in local play, 5 behavior modes, live orders, and direct control takeover."},
            {"•  <b>Опции мода (F7) и автоперевод RU / EN</b> — независимый аудио-микшер, бинды кнопок мыши и автоматический язык интерфейса.",
             "•  <b>Mod Options (F7) & Auto EN / RU</b> — independent audio mixer, mouse button rebinds, and automatic language switching."},
            {"Колёсико — прокрутка  •  ESC — закрыть", "Scroll wheel — scroll  •  ESC — close"},
            {"Сохранение лежит отдельно в папке save — не слетает при обновлении", "Saves are stored in the save folder — preserved across updates"},
            // достижения-окно
            {"СБРОСИТЬ", "RESET"},{"СНЯТЬ", "UNEQUIP"},{"ВСЕ", "ALL"},
            {"ЛЁГКОЕ", "EASY"},{"НОРМАЛЬНОЕ", "NORMAL"},{"ТРУДНО", "HARD"},{"ЭКСТРЕМАЛЬНО", "EXTREME"},{"НЕВОЗМОЖНО", "IMPOSSIBLE"},
            {"СЕКРЕТНОЕ", "SECRET"},{"СЕКРЕТНЫЕ", "SECRET"},
            {"ДОСТИЖЕНИЕ ОТКРЫТО!", "ACHIEVEMENT UNLOCKED!"},
            {"СБРОСИТЬ ВЕСЬ ПРОГРЕСС?", "RESET ALL PROGRESS?"},
            {"Вы уверены, что хотите стереть ВСЕ открытые достижения,", "Are you sure you want to erase ALL unlocked achievements,"},
            {"счётчики прогресса и экипированный бейджик?", "progress counters, and your equipped badge?"},
            {"Это действие нельзя отменить!", "This action cannot be undone!"},
            {"ОТМЕНА", "CANCEL"},{"СТЕРЕТЬ ВСЁ", "ERASE ALL"},
            {"???  (СЕКРЕТНОЕ ДОСТИЖЕНИЕ)", "???  (SECRET ACHIEVEMENT)"},
            {"Условие получения неизвестно.", "Unlock condition unknown."},
            {"НАДЕТ ✓", "EQUIPPED ✓"},{"НАДЕТЬ", "EQUIP"},{"ОТКРЫТО ✓", "UNLOCKED ✓"},{"ЗАКРЫТО", "LOCKED"},
            {"Бейджик в лобби:", "Lobby Badge:"},{"Не выбран", "None"},
            {"<color=#3D6694>Не выбран</color>", "<color=#3D6694>None</color>"},
            {"<color=#3D6694>Выбор доступен в лобби</color>", "<color=#3D6694>Equip in lobby</color>"},
            // списки обновлений v2.2 / v2.1 / v2.0 / v1.0
            {"BOPL ANIME PACK v2.2 — «КОРОЛЬ, ТЕНЬ И СИНХРОНИЗАЦИЯ»", "BOPL: OVERDRIVE v2.2 — \"KING, SHADOW & SYNC\""},
            {"2 новые способности (Royal Power и Hide & Seek), сетевая админка, реворки и полный фикс звуков",
             "New abilities (Royal Power, Hide & Seek, Made in Heaven), Black Flash, OVERTIME drops, bots & audio fixes"},
            {"★  ЧТО НОВОГО В v2.2", "★  WHAT'S NEW IN v2.2"},
            {"•  <b>Royal Power (Королевская сила)</b> — 1 раз за раунд помечает ближайшего врага подданным. Подданный не может убить короля (попытка мгновенно убивает подданного) и не может связать его Цепью Жизни. Асимметричные ауры, штраф скорости за раннюю смерть подданного и чистое снятие связи в 1v1.",
             "•  <b>Royal Power</b> — once per round marks a nearby enemy as your subject. The subject cannot kill the king (attempting to do so kills the subject instead) and cannot link them with Life Control. Asymmetric auras, speed penalty if the subject dies early, and clean unbind in 1v1."},
            {"•  <b>Hide & Seek (Lord X — «Игра Сосудов»)</b> — 2 режима через удержание: короткое нажатие открывает «Алый Разлом» с провалом сквозь платформы, ударом чёрных рук и ловушкой «Око X» при промахе; удержание запускает «Прятки» с proximity-хоррором для врагов, взрывной Марионеткой и дальним выпадом когтями. Убийства собирают до 3 Сосудов душ с щупальцами-замедлителями и усилением способностей.",
             "•  <b>Hide & Seek (Lord X)</b> — full rework with 4 random Guardians (Gekido, Zetsubo, Kyofu, Yokubo), accelerating FASTER! hunt, VHS/CRT horror for the marked Vessel, Behind You ambush teleport, and execution finale with -50% cooldown."},
            {"•  <b>5 новых достижений v2.2</b> — «You Must Answer», «I Did That», «Sinister Minds» (за сбор 3 Сосудов душ в раунде) и 2 секретных: «Я отомстил тебе» и «Убить ошибку прошлого».",
             "•  <b>5 new v2.2 achievements</b> — \"You Must Answer\", \"I Did That\", \"Sinister Minds\" (collect 3 souls in a round), plus 2 secret achievements: \"I Avenged You\" and \"Kill a Past Mistake\"."},
            {"•  <b>Обновлённая панель админа (F9)</b> — полный перевод команд и тумблеров (Бессмертие, Без откатов, Заморозка, СКМ-телепорт, выстраивание и зачистка врагов) на сетевую синхронизацию через Steam-лобби без рассинхрона. Добавлены 6 синхронных кнопок: Гигант 2x, Микро 0.45x, Размер 1x всем, Подбросить всех, Свап местами и Сброс КД всем.",
             "•  <b>Updated tools & multiplayer sync</b> — improved Steam lobby synchronization, local AI bots with Director panel (F4), and clean 4x8 paginated ability select grid."},
            {"⚡  РЕВОРКИ СПОСОБНОСТЕЙ v2.2", "⚡  ABILITY REWORKS v2.2"},
            {"•  <b>Black Sun</b> — 3-ступенчатая система наказаний за провал убийства в измерении: 1-й провал — замедление 5 сек, 2-й — блок способностей на 20 сек, 3-й — мгновенная казнь и красный баннер «ТЫ НЕ ДОСТОИН БЫТЬ БОГОМ».",
             "•  <b>Black Sun</b> — 3-strike penalty system for failing to kill inside the domain: 1st fail = 5s slow, 2nd = 20s ability lock, 3rd = instant execution with \"YOU ARE NOT WORTHY OF BEING A GOD\" banner."},
            {"•  <b>C-Moon</b> — переработана физика смены гравитации и визуальные эффекты; убрано искажение камеры на ультрашироких экранах.", "•  <b>C-Moon</b> — reworked gravity shift physics and VFX; fixed ultrawide camera distortion."},
            {"•  <b>Killer Queen</b> — фейковые пикапы, дистанционное минирование и перенос метки.", "•  <b>Killer Queen</b> — fake ability drops, remote mining, and bomb transfer."},
            {"•  <b>Soft & Wet</b> — 3 режима работы и переработанная физика пузырей.", "•  <b>Soft & Wet</b> — 3 sensory theft modes (Friction / Sight / Sound) and reworked bubble physics."},
            {"•  <b>Rolling Roll</b> — 5% шанс на Jackpot (бессмертие и баф статов на 10 сек с золотой аурой).", "•  <b>Rolling Roll</b> — 5% Jackpot chance (10s invulnerability and stat boost with golden aura)."},
            {"•  <b>Confusion</b> — граната теперь наследует физическую инерцию движения и прыжка игрока.", "•  <b>Confusion</b> — grenade now inherits player movement and jump momentum."},
            {"•  <b>Mandom</b> — глубокий откат времени теперь удаляет камни, мины и другие объекты, заспавненные после точки отката.", "•  <b>Mandom</b> — deep time rewind now removes rocks, mines, and objects spawned after the rewind point."},
            {"•  <b>Boogie Woogie и Tusk Act 4</b> — защита от свапа в пропасть (anti-void) и проверка прямой видимости (LoS).", "•  <b>Boogie Woogie & Tusk Act 4</b> — anti-void swap protection and line-of-sight checks."},
            {"🛠  ИСПРАВЛЕНИЯ v2.2", "🛠  FIXES v2.2"},
            {"•  Введён единый контроллер удержания <b>AbilityHoldController</b> — устранены рассинхроны, наслоение ивентов и спам способностей в мультиплеере.",
             "•  Added unified <b>AbilityHoldController</b> — eliminated desyncs, stacked events, and ability spam in multiplayer."},
            {"•  Синхронная загрузка чистых 16-bit PCM WAV прямо из DLL — звуки стабильно работают у всех игроков независимо от кириллицы в пути Windows, выровнена нормализация громкости.",
             "•  Synchronous 16-bit PCM WAV loading straight from the DLL — reliable audio across all Windows paths with normalized volume."},
            {"•  Исправлен краш <b>NullReferenceException</b> в Updater.TickSimulation (убрана лишняя пересборка префабов между сценами и защищены процедурные иконки от выгрузки).",
             "•  Fixed <b>NullReferenceException</b> crash in Updater.TickSimulation and protected procedural sprites from unloading."},
            {"◈  v2.1 — «МЕТЕОРИТ И СТАТИСТИКА»", "◈  v2.1 — \"METEORITE & STATS\""},
            {"•  <b>Реворк Meteorite</b> — кастуется только с земли, фиксирует игрока на месте с красными частицами зарядки и рисует стрелку направления на землю. Требует 1 сек зарядки (отмена раньше 1 сек не тратит КД), после чего запускает тяжёлый физический камень-метеорит с высокой инерцией, который сносит врагов и катится по платформам.",
             "•  <b>Meteorite Rework</b> — grounded cast with 1s charge (early cancel refunds CD), directional arrow indicator, and heavy rolling meteor physics."},
            {"•  <b>Профили и статистика</b> — новая кнопка <b>СТАТИСТИКА</b> рядом с Discord в главном меню и кнопки <b>СТАТ</b> на аватарках в Steam-лобби (скрыты в матче). Отслеживает победы, поражения, винрейт, K/D, серии, Топ-3 любимых способностей с иконками, время в игре и аниме-метрики с синхронизацией по лобби.",
             "•  <b>Profiles & Stats</b> — STATS button in main menu and clickable avatars in Steam lobbies. Tracks wins, losses, winrate, K/D, streaks, Top-3 abilities, playtime, and custom metrics synced across the lobby."},
            {"•  <b>+19 новых достижений (всего 51)</b> — включая «Легенда Лагов», «Subnautica», «Bites the Dust», «Задавил аурой», «Без рук», «Неприкасаемый», «Свои люди» и платиновое достижение <b>«Гунер Бубов»</b> за сбор всех остальных ачивок с уникальным космическим стилем и чёрными звёздами вокруг рамки игрока.",
             "•  <b>+19 new achievements</b> — including \"Legend of Lag\", \"Subnautica\", \"Bites the Dust\", \"Crushed by Aura\", \"Look Ma, No Hands\", \"Untouchable\", \"Same Vibe\", and the platinum <b>\"Bopl Overlord\"</b> badge."},
            {"•  <b>Сворачиваемые титулы в лобби</b> — кнопка <b>▲ / ▼</b> прямо под названием достижения позволяет мгновенно свернуть длинный титул в катке и вернуть его обратно.",
             "•  <b>Collapsible lobby titles</b> — <b>▲ / ▼</b> button below your badge title lets you fold/unfold it at any time."},
            {"🛠  ИСПРАВЛЕНИЯ v2.1", "🛠  FIXES v2.1"},
            {"•  Исправлен баг <b>Fuga</b>, из-за которого снаряд бесконечно взрывался и отталкивался на месте.",
             "•  Fixed <b>Fuga</b> bug causing infinite explosions in place."},
            {"•  Исправлен детектор окончания раунда и побед — стабильно засчитываются «Нафармил ауру присутствием», «Без рук», «Чемпион арены», «Задавил аурой» и победы в статистике.",
             "•  Fixed round-end and victory detection for achievements and stats."},
            {"•  Исправлено точное определение падения в воду для <b>Subnautica</b>, «Герои имеют доп. извилину» и учёта смертей в воде.",
             "•  Fixed accurate water-death detection for <b>Subnautica</b> and related achievements."},
            {"•  Сохранение прогресса на диск и перестройка UI достижений вынесены из шага физики — убраны микрофризы при одновременных убийствах.",
             "•  Moved disk saving and achievement UI rebuilds out of physics ticks to eliminate hitches."},
            {"•  Исправлены ID стрел для взаимодействия с <b>The Hando</b> и расширено окно засчёта взрыва <b>Killer Queen</b>.",
             "•  Fixed arrow IDs for <b>The Hando</b> and widened <b>Killer Queen</b> kill credit window."},
            {"◈  v2.0 — «ВРЕМЯ И СПИРАЛЬ»", "◈  v2.0 — \"TIME & SPIRAL\""},
            {"★  ЧТО НОВОГО ДОБАВЛЕНО", "★  NEW ADDITIONS"},
            {"•  <b>Tusk Act 4</b> — золотой вращающийся ноготь с мягким самонаведением; пробивает вражескую Бесконечность (Infinity), вкручивает жертву вниз по спирали и режет прыжок.",
             "•  <b>Tusk Act 4</b> — golden spinning nail with soft homing; pierces enemy Infinity, spirals targets downward, and cuts jump height."},
            {"•  <b>Soft & Wet</b> — радужный мыльный пузырь, крадущий трение: превращает платформы в абсолютный лёд или лишает игрока сцепления и усиливает отбрасывание.",
             "•  <b>Soft & Wet</b> — soap bubble that steals friction, sight, or sound."},
            {"•  <b>Return by Death</b> — скрытая точка сохранения (1 раз за раунд): при гибели отменяет смерть и откатывает арену назад.",
             "•  <b>Return by Death</b> — hidden checkpoint (once per round): cancels death and rewinds the arena."},
            {"•  <b>Достижения и бейджики</b> — 32 испытания на 6 сложностях (от Лёгкого до Невозможного и Секретных), отдельное сохранение на диске и круглый бейджик в Steam-лобби.",
             "•  <b>Achievements & Badges</b> — challenges across 6 rarities with persistent disk saves and equippable Steam lobby badges."},
            {"•  <b>Сетка выбора способностей</b> расширена до 7 колонок с удобной прокруткой колёсиком мыши.",
             "•  <b>Ability Select Grid</b> upgraded to a clean paginated 4x8 layout with mouse-wheel support."},
            {"⚡  РЕВОРКИ СПОСОБНОСТЕЙ", "⚡  ABILITY REWORKS"},
            {"•  <b>D4C</b> — анимированный флаг при входе/выходе, общая параллельная вселенная с полноценными дуэлями внутри, динамическое время (20 сек при 3+ живых, 4.5 сек в дуэли 1 на 1) и досрочный выход по повторному нажатию.",
             "•  <b>D4C</b> — animated flag transition, shared alternate dimension for duels, dynamic duration, and early exit on recast."},
            {"•  <b>King Crimson</b> — живой двойник с реальной idle-анимацией, падением, телепортом на ближайший остров из воды и живыми иконками КД.",
             "•  <b>King Crimson</b> — animated afterimage decoy, water-escape teleport, and live cooldown icons."},
            {"•  <b>C-Moon</b> — переключение направления гравитации по удержанию (Вправо / Вверх / Влево каждые 2 сек без траты КД) и плавный поворот камеры под новую гравитацию.",
             "•  <b>C-Moon</b> — hold to cycle gravity direction (Right / Up / Left) with smooth camera rotation."},
            {"•  <b>Mandom</b> — плавная видимая перемотка времени назад (0.75 сек) с часами, послеобразами и откатом игроков, объектов и Чёрных дыр.",
             "•  <b>Mandom</b> — smooth visible 0.75s time rewind with clock VFX affecting players, objects, and Black Holes."},
            {"•  <b>Confusion</b> — 1-в-1 физика ванильной дымовой гранаты с негорючим фиолетовым дымом и инверсией управления.",
             "•  <b>Confusion</b> — smoke grenade physics with non-flammable purple smoke that inverts controls."},
            {"•  <b>The Hando, Flamethrower, Strong Hit</b> — стрелка направления владельцу у Хэнда, вертикальный анти-прыжковый столб огня и усиленный импакт удара с пробитием анимаций.",
             "•  <b>The Hando, Flamethrower, Strong Hit</b> — directional arrow for The Hando, anti-jump flame pillar, and Black Flash dash-punch combo."},
            {"🛠  ИСПРАВЛЕНИЯ И ФИКСЫ", "🛠  IMPROVEMENTS & FIXES"},
            {"•  <b>Звуки в онлайне:</b> переведены на синхронную загрузку WAV и 6-канальный пул без затухания — все друзья слышат звуки и музыку.",
             "•  <b>Online audio:</b> synchronous WAV loader and 6-channel non-attenuating pool so everyone hears SFX and music."},
            {"•  <b>Попадания по анимациям:</b> кастомные атаки, взрывы и толчки корректно бьют игроков даже во время каста других способностей.",
             "•  <b>Hit detection during casts:</b> custom attacks and blasts reliably hit players even mid-ability animation."},
            {"•  <b>Изоляция измерений:</b> реальный мир, D4C и Black Sun полностью изолированы от чужих взрывов, снарядов и Чёрной дыры.",
             "•  <b>Dimension isolation:</b> Real World, D4C, and Black Sun are isolated from external projectiles, blasts, and Black Holes."},
            {"•  <b>Black Sun:</b> полная неуязвимость кастера внутри измерения (пробивает только Цепь жизни), водный батут и баланс 5 сек.",
             "•  <b>Black Sun:</b> caster invulnerability inside the domain (pierced only by Life Control), water bounce, and 5s balance."},
            {"•  <b>Исправлены баги:</b> убран вечный кружок The Hando, исправлено ложное срабатывание Return by Death на платформе и ошибки при смене уровня.",
             "•  <b>Bug fixes:</b> fixed stuck The Hando indicator, false Return by Death triggers, and level transition issues."},
            {"•  <b>Баланс:</b> скорректирован радиус Метеорита, шанс смерти в Rolling Roll повышен до 18%, Цепь жизни пробивает любую защиту.",
             "•  <b>Balance:</b> tuned Meteorite radius, 18% Rolling Roll curse chance, and true-piercing Life Control."},
            {"◈  v1.0 — ПЕРВАЯ СТАБИЛЬНАЯ ВЕРСИЯ", "◈  v1.0 — INITIAL RELEASE"},
            {"•  Запущено ядро Bopl Anime Pack, добавлены первые пакеты аниме-способностей (The Hando, Boogie Woogie, Kamikaze, Meteorite, Life Control, Fuga, Confusion, ZA WARUDO!, Mandom, Killer Queen, Infinity, Rolling Roll, Black Sun), встроенные иконки и кастомные звуки.",
             "•  Launched the core pack with initial custom abilities (The Hando, Boogie Woogie, Kamikaze, Meteorite, Life Control, Fuga, Confusion, ZA WARUDO!, Mandom, Killer Queen, Infinity, Rolling Roll, Black Sun), icons, and custom audio."},
            {"—  «весь этот мир сплошной calamity»  —", "—  \"this whole world is pure calamity\"  —"},
            // описания достижений
            {"Первая кровь", "First Blood"},{"Убей первого противника в матче.", "Eliminate your first opponent in a match."},
            {"У тебя тоже Сандевистан?", "You Have a Sandevistan Too?"},{"Активируй King Crimson одновременно с другим игроком (в пределах 1 секунды).", "Activate King Crimson within 1 second of another player activating it."},
            {"Не повезло...", "Unlucky..."},{"Погибни от мгновенной смерти в собственной Rolling Roll.", "Die to an instant-death curse from your own Rolling Roll."},
            {"Связаны судьбой", "Bound by Fate"},{"Утяни противника за собой на тот свет Цепью жизни.", "Drag an opponent down with you using Life Control."},
            {"Пироман", "Pyromaniac"},{"Сожги противника дотла пламенем Flamethrower.", "Burn an opponent to ash with Flamethrower."},
            {"Я вернусь снова", "I Will Return"},{"Обмани гибель и откати арену с помощью Return by Death.", "Cheat death and rewind the arena with Return by Death."},
            {"Чемпион арены", "Arena Champion"},{"Одержи победу в 5 раундах.", "Win 5 rounds."},
            {"Время истекло", "Time Is Up"},{"Убей противника во время своей остановки времени ZA WARUDO!", "Eliminate an opponent during your ZA WARUDO! time stop."},
            {"Дуэль между мирами", "Between Worlds"},{"Убей противника внутри параллельной вселенной D4C.", "Eliminate an opponent inside the D4C alternate dimension."},
            {"Пожиратель теней", "Shadow Devourer"},{"Поглоти пойманную жертву в измерении Black Sun.", "Consume your trapped victim inside the Black Sun domain."},
            {"Золотое сечение", "Golden Ratio"},{"Пробей вражескую Бесконечность (Infinity) выстрелом Tusk Act 4.", "Pierce an enemy's Infinity barrier with Tusk Act 4."},
            {"Я уже прикоснулся к ней", "Killer Queen Already Touched That"},{"Подорви противника фейковой способностью-бомбой Killer Queen.", "Eliminate an opponent with a Killer Queen fake ability bomb."},
            {"Я — Атомный", "I Am Atomic"},{"Забери с собой минимум 2 врагов одним взрывом Kamikaze.", "Take out at least 2 enemies with a single Kamikaze blast."},
            {"Сувает пальчик и крутит-крутит", "Time Stop Clash"},{"Когда враг кастует ZA WARUDO!, прожми свой ZA WARUDO! и перебей его остановку времени.", "Counter an enemy's ZA WARUDO! by activating your own time stop."},
            {"Доминация", "Domination"},{"Сделай 3 убийства за один раунд.", "Score 3 kills in a single round."},
            {"Аниме-ветеран", "Overdrive Veteran"},{"Используй кастомные способности 50 раз.", "Cast custom abilities 50 times."},
            {"Парадокс Менгера", "Menger Sponge Paradox"},{"Аннигилируй врага клоном Губки Менгера после выхода из D4C.", "Annihilate an enemy with a Menger Sponge clone after exiting D4C."},
            {"Джекпот!", "Jackpot!"},{"Выбей редчайший Джекпот в рулетке Rolling Roll.", "Hit the rare Jackpot roll in Rolling Roll."},
            {"Скользкий тип", "Slippery Target"},{"Убей врага (или скинь его в воду), пока у него украдено трение твоим Soft & Wet.", "Eliminate or drown an enemy while their friction is stolen by Soft & Wet."},
            {"Лучше бы так везло в крутке", "Should've Rolled Gacha Instead"},{"Шанс 1% получить это достижение каждые 10 минут, проведённых в игре.", "1% chance to unlock every 10 minutes spent playing."},
            {"Инцидент в Сибуе", "Shibuya Incident"},{"Убей 3 игроков за один раунд, используя ТОЛЬКО Fuga.", "Eliminate 3 players in one round using ONLY Fuga."},
            {"Нафармил ауру присутствием", "Aura Farmer"},{"Победи в раунде, вообще ничего не делая: не двигаясь, не прыгая и не юзая способности.", "Win a round doing absolutely nothing: no moving, jumping, or abilities."},
            {"А что насчёт второго?", "What About the Second One?"},{"Убей минимум 2 врагов одним падением Метеорита.", "Eliminate at least 2 enemies with a single Meteorite."},
            {"Три зайца одной стрелой", "Three Birds, One Arrow"},{"Убей 3 противников одним единственным выстрелом из лука.", "Eliminate 3 enemies with a single bow shot."},
            {"Ты как это сделал вообще?", "How Did You Even Do That?"},{"Умри прямо во время действия своей обрезки времени King Crimson.", "Die during your own King Crimson time erasure."},
            {"Квантовое бессмертие", "Quantum Immortality"},{"Переживи гибель с помощью доп. жизни Rolling Roll и Return by Death за один раунд, а затем победи.", "Cheat death with both Rolling Roll's extra life and Return by Death in one round, then win."},
            {"Это... Реквием.", "This Is... Requiem."},{"Обнули чужую атаку или смерть силой Gold Experience Requiem.", "Nullify an enemy attack or death using Gold Experience Requiem."},
            {"Поток бедствий", "Flow of Calamity"},{"Сокруши преследователя бедствием Wonder of U.", "Crush a pursuer with Wonder of U's calamity."},
            {"Ты уже мёртв", "Omae Wa Mou Shindeiru"},{"Убей противника в течение 0.6 секунды после выхода из King Crimson.", "Eliminate an opponent within 0.6 seconds after exiting King Crimson."},
            {"Господин Президент", "Mr. President"},{"Проведи суммарно 60 секунд в параллельном мире D4C.", "Spend 60 total seconds inside the D4C parallel dimension."},
            {"День сурка", "Groundhog Day"},{"Откати время способностью Mandom 3 раза за один раунд.", "Rewind time with Mandom 3 times in a single round."},
            {"Искатель бедствий", "Calamity Seeker"},{"Ты зачем 10 раз тыкал по фразе про calamity в окне обновы?", "Why did you click the calamity quote 10 times in the changelog?"},
            {"Поймай врага в «Око X» или взрывную Марионетку и казни его, пока на нём висит Метка Страха.", "Execute a marked Vessel during Lord X's hunt."},
            {"Убей минимум 2 врагов одним выпадом чёрных рук или Алым Разломом за Lord X.", "Eliminate at least 2 enemies with a single Lord X claw strike."},
            {"Welcome Home... I Miss The Quiet. Собери все 3 Сосуда душ за один раунд за Lord X.", "Welcome Home... I Miss The Quiet. Collect 3 souls in a single round as Lord X."},
            {"Я отомстил тебе", "I Avenged You"},{"Поглоти владельца Hide & Seek (Lord X) внутри измерения Black Sun — убей его в тюрьме, которую создал он сам.", "Consume a Lord X player inside the Black Sun domain."},
            {"Убить ошибку прошлого", "Kill a Past Mistake"},{"Убей владельца Black Sun внутри его же измерения с помощью способностей Lord X.", "Eliminate the Black Sun caster inside their own domain as Lord X."},
            {"Легенда Лагов", "Legend of Lag"},{"Окажись в одном Steam-лобби вместе с ZEPHYRQ.", "Share a Steam lobby with ZEPHYRQ."},
            {"Оправдал айкью", "Big Brain Play"},{"Притяни летающий снаряд или взрывчатку с помощью The Hando и умри от него.", "Pull a projectile or explosive with The Hando and die to it."},
            {"Дух Щибаба предал владельца", "Betrayed by Your Own Bomb"},{"Погибни от собственной фейк-бомбы Killer Queen.", "Die to your own Killer Queen fake bomb."},
            {"Сын кастомки", "Son of Overdrive"},{"Начни раунд с 3 кастомными способностями в своих слотах.", "Start a round with 3 custom abilities equipped."},
            {"Спидран", "Any% Speedrun"},{"Умри меньше чем за 2 секунды от начала раунда.", "Die within 2 seconds of the round starting."},
            {"Герои имеют доп. извилину", "Extra Brain Wrinkle"},{"Поймай противника своим The Hando в момент, когда он падает в воду.", "Grab an opponent with The Hando right as they fall into the water."},
            {"Умри, упав в воду, 10 раз за все раунды.", "Fall into the water and drown 10 times total."},
            {"Гравитация — бессердечная сука", "Gravity Is Cruel"},{"Отправь противника на гибель сменой гравитации C-Moon.", "Send an opponent to their doom with C-Moon's gravity shift."},
            {"Победа смотря с другой стороны", "Victory From Another Angle"},{"Победи в раунде, пока у тебя перевёрнута камера от C-Moon.", "Win a round while your camera is inverted by C-Moon."},
            {"Задавил аурой", "Crushed by Aura"},{"В дуэли 1 на 1 противник должен сам себя убить (упасть в воду или умереть от своего навыка).", "In a 1v1 duel, win by having your opponent eliminate themselves."},
            {"Победи в раунде, используя ТОЛЬКО Killer Queen (и убей бомбой минимум 2 игроков).", "Win a round using ONLY Killer Queen (scoring at least 2 bomb kills)."},
            {"Какой же ты бог?", "What Kind of God Are You?"},{"Выживи внутри вражеского измерения Black Sun 3 раза за все раунды.", "Survive inside an enemy's Black Sun domain 3 times total."},
            {"Обмен любезностями", "Exchange of Courtesies"},{"Поменяйся местами с врагом через Boogie Woogie так, чтобы он погиб за 1.5 секунды.", "Swap places with an enemy using Boogie Woogie so they die within 1.5 seconds."},
            {"Вернул отправителю", "Return to Sender"},{"Притяни своим The Hando чужой снаряд или взрывчатку так, чтобы она убила врага.", "Pull an enemy projectile with The Hando so it kills an opponent."},
            {"База решает", "Back to Basics"},{"Победи в раунде с 3 ванильными способностями против игроков с кастомками.", "Win a round with 3 vanilla abilities against players using custom abilities."},
            {"Без рук", "Look Ma, No Hands"},{"Победи в раунде, ни разу не использовав ни одну способность (двигаться и прыгать можно).", "Win a round without casting any abilities (moving and jumping allowed)."},
            {"Неприкасаемый", "Untouchable"},{"Останови Бесконечностью (Infinity) минимум 5 снарядов или объектов за одно использование.", "Stop at least 5 projectiles or objects with a single Infinity cast."},
            {"Свои люди", "Same Vibe"},{"Надень в Steam-лобби точно такой же бейджик, как у другого игрока.", "Equip the exact same lobby badge as another player in your Steam lobby."},
            {"Гунер Бубов", "Bopl Overlord"},{"Получи абсолютно все остальные достижения мода. Легенда Bopl Anime Pack.", "Unlock every other achievement in the mod. Legend of Bopl: Overdrive."},
            {"Убей владельца Black Sun внутри его измерения способностью Hide & Seek (Lord X).", "Eliminate the Black Sun caster inside their domain using Hide & Seek (Lord X)."},
            {"Чёрная Искра", "Black Spark"},{"Нанеси удар Чёрной Молнией (Black Flash), скомбинировав рывок с Strong Hit.", "Land a Black Flash by combining a dash with Strong Hit."},
            {"Ускорение Вселенной", "Accelerating Universe"},{"Сократи чужую остановку времени вдвое с помощью активного Made in Heaven.", "Cut an enemy's time stop in half while Made in Heaven is active."},
            {"Не сегодня, X", "Not Today, X"},{"Переживи все 8 секунд охоты Lord X или спарируй его засаду «За Спиной».", "Survive all 8 seconds of Lord X's hunt or parry his Behind You ambush."},
            {"Подарок с небес", "Supply Drop"},{"Подбери один из 3 атакующих предметов, упавших с неба во время OVERTIME.", "Pick up one of the 3 offensive sky drops during OVERTIME."},
            {"Победитель Судного Дня", "Doomsday Survivor"},{"Выиграй раунд во время активного OVERTIME до финального катаклизма.", "Win a round during active OVERTIME before the final impact."},
        };

        // ----- регэкспы для динамических строк -----
        private static readonly Regex RxBotCountBtn = new Regex(@"^🤖 БОТЫ \((\d+)\) \[F4\]$", RegexOptions.Compiled);
        /// <summary>
        /// Every pattern in this block is anchored with ^ and $, so it fires only when the whole
        /// trimmed line has that shape; a label with extra text before or after falls through to
        /// later checks. Each regex is built once, during type initialization, with
        /// RegexOptions.Compiled. Here group 1 is the optional status dot plus its space, and it is
        /// empty when absent, so TranslateSingleLine can prepend it directly: "○ БОТ 3" becomes "○
        /// BOT 3" and "БОТ 3" becomes "BOT 3".
        /// </summary>
        private static readonly Regex RxBotTab = new Regex(@"^([●○] )?БОТ (\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// Only a single space and digits may follow the word, so "Цвет 4" becomes "Color 4", while
        /// a colour given as a word does not match and falls through.
        /// </summary>
        private static readonly Regex RxBotColor = new Regex(@"^Цвет (\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// Two numbers are captured and copied back in the same order, for example "КАСТ 2 [F6]"
        /// gives "CAST 2 [F6]"; neither value is checked or related to the other here.
        /// </summary>
        private static readonly Regex RxBotCast = new Regex(@"^КАСТ (\d+) \[F(\d+)\]$", RegexOptions.Compiled);
        /// <summary>
        /// Matches only the enabled form, which has the repeat emoji and the word for on. The plain
        /// numbered label is left to RxBotSpam.
        /// </summary>
        private static readonly Regex RxBotSpamOn = new Regex(@"^🔁 СПАМ (\d+): ВКЛ$", RegexOptions.Compiled);
        /// <summary>
        /// Bare numbered label with no emoji and no state word, for example "СПАМ 1" becomes "SPAM
        /// 1".
        /// </summary>
        private static readonly Regex RxBotSpam = new Regex(@"^СПАМ (\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// The spacing is part of the pattern: two spaces on each side of the bullet. If the
        /// producer of this banner changes that spacing, the line no longer matches, reaches the
        /// killfeed step, finds no verb and comes back in Russian.
        /// </summary>
        private static readonly Regex RxBotTakeover = new Regex(@"^🎮 УПРАВЛЕНИЕ БОТОМ #(\d+)  •  \[F9\] ВЕРНУТЬСЯ$", RegexOptions.Compiled);
        /// <summary>
        /// Counter button such as "ДОСТИЖЕНИЯ (12/61)", with no spaces inside the brackets. The
        /// bare word has its own ExactMap key, which wins because the dictionary lookups run before
        /// any regex.
        /// </summary>
        private static readonly Regex RxAchLobbyBtn = new Regex(@"^ДОСТИЖЕНИЯ \((\d+)/(\d+)\)$", RegexOptions.Compiled);
        /// <summary>
        /// Accepts both "ОТКРЫТО: 5 / 61" and "ОТКРЫТО ДОСТИЖЕНИЙ: 5/61", with any whitespace
        /// around the colon and the slash. The long form is later told apart by a substring test
        /// rather than by a capture group.
        /// </summary>
        private static readonly Regex RxAchOpened = new Regex(@"^ОТКРЫТО(?:\s+ДОСТИЖЕНИЙ)?:\s*(\d+)\s*/\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// Group 1 is everything after the header word and the two-space bullet. It is translated
        /// recursively, so an achievement name there goes through ExactMap and all the other rules.
        /// </summary>
        private static readonly Regex RxAchToastHdr = new Regex(@"^ДОСТИЖЕНИЕ  •  (.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Countdown button, for example "ПОДТВЕРДИТЬ (3)" becomes "CONFIRM (3)".
        /// </summary>
        private static readonly Regex RxConfirmSec = new Regex(@"^ПОДТВЕРДИТЬ \((\d+)\)$", RegexOptions.Compiled);
        /// <summary>
        /// Lazy group followed by a two-space separator and the bracketed word for locked. The name
        /// before it is translated recursively, while the suffix is replaced with a fixed English
        /// one.
        /// </summary>
        private static readonly Regex RxLockedSuffix = new Regex(@"^(.+?)  \(ЗАКРЫТО\)$", RegexOptions.Compiled);
        /// <summary>
        /// Wraps text in one colour tag whose value is a '#' hex code; named colours such as red do
        /// not match. The greedy (.+) runs up to the last closing tag, so any nested tags stay
        /// inside group 2.
        /// </summary>
        private static readonly Regex RxColoredBadge = new Regex(@"^<color=(#[0-9A-Fa-f]+)>(.+)</color>$", RegexOptions.Compiled);
        /// <summary>
        /// Everything after the colon is captured and copied verbatim, so the time format is never
        /// parsed or checked.
        /// </summary>
        private static readonly Regex RxWaterTimer = new Regex(@"^ДО ВОДЫ:\s*(.+)$", RegexOptions.Compiled);
        /// <summary>
        /// Digits, optional spaces, then the Russian abbreviation for milliseconds: "85 мс" and
        /// "85мс" both give "85 ms".
        /// </summary>
        private static readonly Regex RxPingMs = new Regex(@"^(\d+)\s*мс$", RegexOptions.Compiled);
        /// <summary>
        /// No space is allowed between the number and the lower-case letter: "20м" matches and "20
        /// м" does not. The upper-case form inside "БАРЬЕР 20М" is an ExactMap key instead.
        /// </summary>
        private static readonly Regex RxDistM = new Regex(@"^(\d+)м$", RegexOptions.Compiled);
        /// <summary>
        /// Default numbered player name. Names typed by players are not covered by any rule here
        /// and stay as they are.
        /// </summary>
        private static readonly Regex RxPlayerNum = new Regex(@"^Игрок (\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// Profile subtitle with an achievement count and playtime. The optional phrase after the
        /// playtime word is accepted but dropped from the English output. The all-zero version,
        /// with its own spacing, is an ExactMap key and is tried first.
        /// </summary>
        private static readonly Regex RxStatsSub = new Regex(@"^Достижения:\s*(\d+)\s*/\s*(\d+)\s*•\s*В игре(?: с модом)?:\s*(\d+)ч\s*(\d+)м$", RegexOptions.Compiled);
        /// <summary>
        /// Only this one plural ending of the word for casts is recognised, so "14 кастов" becomes
        /// "14 casts"; other endings fall through.
        /// </summary>
        private static readonly Regex RxStatsCasts = new Regex(@"^(\d+)\s*кастов$", RegexOptions.Compiled);
        /// <summary>
        /// This pattern and the stat patterns after it each start with a bullet, allow optional
        /// whitespace, and end in a single integer, which is the only value carried over to the
        /// English line.
        /// </summary>
        private static readonly Regex RxStatWater = new Regex(@"^•\s*Смертей в воде:\s*(\d+)$", RegexOptions.Compiled);
        private static readonly Regex RxStatSuic = new Regex(@"^•\s*Самоубийств и нелепых смертей:\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// The brackets around the ability name are escaped, so they must appear literally in the
        /// source line.
        /// </summary>
        private static readonly Regex RxStatTs = new Regex(@"^•\s*Остановок времени \(ZA WARUDO!\):\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// The slash and its surrounding spaces are literal; the English output keeps the same
        /// bracketed names.
        /// </summary>
        private static readonly Regex RxStatRew = new Regex(@"^•\s*Откатов времени \(Mandom / RbD\):\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// The ability name is already in Latin letters, so only the surrounding words change.
        /// </summary>
        private static readonly Regex RxStatBs = new Regex(@"^•\s*Выжил в измерении Black Sun:\s*(\d+)$", RegexOptions.Compiled);
        /// <summary>
        /// Ends with the abbreviation for seconds, which becomes "sec": "•  Время в других
        /// измерениях: 42 сек" gives "•  Time in other dimensions:  42 sec".
        /// </summary>
        private static readonly Regex RxStatDim = new Regex(@"^•\s*Время в других измерениях:\s*(\d+)\s*сек$", RegexOptions.Compiled);
        // наглядные пары с префиксом — фразы вставляются посреди сообщения
        private static readonly (string, string)[] KillfeedVerbs = new (string, string)[]
        {
            (" СБРОСИЛ В ВОДУ ", " DROWNED "), (" ИСПАРИЛ ЛУЧОМ ", " VAPORIZED "),
            (" ПРОГЛОТИЛ ", " DEVOURED "), (" РАЗДАВИЛ ", " SQUISHED "),
            (" ПОДСТРОИЛ ", " OUTPLAYED "), (" УБИЛ ", " KILLED "),
            (" САМОЛИКВИДАЦИЯ", " SELF-DESTRUCT"), (" РАЗДАВЛЕН", " SQUISHED"),
            (" УТОНУЛ", " DROWNED"), (" ПОГИБ", " DIED")
        };

        /// <summary>
        /// Entry point for any UI string. The checks run in this order: language, whether there is
        /// anything Russian to translate, a whole-string dictionary lookup, and only then line
        /// splitting. Any part that no rule covers is returned untouched, so the output can still
        /// contain Russian.
        /// </summary>
        public static string Translate(string input)
        {
            // Three early exits: the game is Russian, the input is null or empty, or it has no
            // basic Russian letters. Null stays null, so callers get back exactly what they passed
            // in.
            if (IsRussian || string.IsNullOrEmpty(input) || !HasCyrillic(input)) return input;
            // Whole-string lookup with ordinal comparison, so case, spaces, emoji and rich-text
            // tags must match a key exactly. It runs before splitting, so a key containing line
            // breaks would be found as one piece. A duplicate key in the ExactMap initializer
            // throws ArgumentException during class initialization, which surfaces as a
            // TypeInitializationException on first use of ModLoc.
            if (ExactMap.TryGetValue(input, out var hit)) return hit;
            // Only '\n' counts as a line break; a string that uses bare carriage returns stays one
            // line.
            if (input.IndexOf('\n') >= 0)
            {
                // Split keeps empty entries, so blank lines and a trailing newline survive the
                // rebuild.
                var lines = input.Split('\n');
                // The capacity is only a starting size taken from the source length; the builder
                // grows when the English text is longer.
                var sbMl = new System.Text.StringBuilder(input.Length);
                // Every line is visited, including lines with no Russian letters, which
                // TranslateSingleLine returns unchanged.
                for (int i = 0; i < lines.Length; i++)
                {
                    // A separator is written before every line except the first, so the result has
                    // exactly as many '\n' characters as the input.
                    if (i > 0) sbMl.Append('\n');
                    // Removing the trailing carriage return means Windows-style line ends come
                    // back as plain '\n': "ТЕСТ", carriage return, line feed, "ВЫКЛ" becomes
                    // "TEST", line feed, "OFF". Lines without Russian letters lose their carriage
                    // return too.
                    var raw = lines[i].TrimEnd('\r');
                    // Each line goes through the full single-line pipeline on its own, so one
                    // block can mix dictionary text, numbered stats and killfeed lines.
                    sbMl.Append(TranslateSingleLine(raw));
                }
                // The result is always rebuilt, even when no line changed.
                return sbMl.ToString();
            }
            // For single-line input, TranslateSingleLine repeats the raw dictionary lookup, which
            // cannot succeed here; its trimmed lookup, regexes and killfeed step still can.
            return TranslateSingleLine(input);
        }

        // ----- однострочный перевод -----

        private static string TranslateSingleLine(string line)
        {
            // The guard is repeated because this method is also reached per line from Translate
            // and recursively on regex groups, where the piece may have no Russian letters. For
            // example, an already-English name inside a colour tag comes back unchanged.
            if (string.IsNullOrEmpty(line) || !HasCyrillic(line)) return line;
            // An exact hit on the untrimmed line matches keys whose spacing is part of the key
            // itself.
            if (ExactMap.TryGetValue(line, out var hit)) return hit;
            // All regexes below test this trimmed copy; no pattern allows leading or trailing
            // whitespace.
            var trimmed = line.Trim();
            // The second lookup runs only when trimming removed something. On a hit, the line's
            // outer whitespace is lost: "  ВЫКЛ " becomes "OFF".
            if (trimmed.Length != line.Length && ExactMap.TryGetValue(trimmed, out var tHit))
                return tHit;

            // One Match variable is reused by assignment inside each condition. The order of
            // checks decides which rule handles a line, and the first successful match returns.
            Match m;
            // Colour tags are peeled off first, so a coloured name, locked label or header inside
            // them still reaches the other rules through the recursive call.
            // "<color=#FFAA00>Пироман</color>" gives "<color=#FFAA00>Pyromaniac</color>", with the
            // hex value copied unchanged.
            if ((m = RxColoredBadge.Match(trimmed)).Success)
                return "<color=" + m.Groups[1].Value + ">" + TranslateSingleLine(m.Groups[2].Value) + "</color>";
            // "Пироман  (ЗАКРЫТО)" gives "Pyromaniac" from ExactMap plus "  (LOCKED)". If no rule
            // covers the name, it stays Russian but the suffix is still translated.
            if ((m = RxLockedSuffix.Match(trimmed)).Success)
                return TranslateSingleLine(m.Groups[1].Value) + "  (LOCKED)";
            // The numbers are copied exactly as captured, so "ДОСТИЖЕНИЯ (12/61)" gives
            // "ACHIEVEMENTS (12/61)".
            if ((m = RxAchLobbyBtn.Match(trimmed)).Success)
                return "ACHIEVEMENTS (" + m.Groups[1].Value + "/" + m.Groups[2].Value + ")";
            // One pattern produces two English layouts, chosen by whether the optional word was
            // present.
            if ((m = RxAchOpened.Match(trimmed)).Success)
            {
                // The regex is anchored and the rest of the line is only digits, spaces and
                // punctuation, so this substring test is true exactly when the optional word
                // matched. "ОТКРЫТО ДОСТИЖЕНИЙ: 5/61" gives "ACHIEVEMENTS UNLOCKED:  5 / 61", and
                // "ОТКРЫТО: 5 / 61" gives "UNLOCKED: 5 / 61"; the output spacing is fixed whatever
                // the input's spacing was.
                return trimmed.Contains("ДОСТИЖЕНИЙ")
                    ? "ACHIEVEMENTS UNLOCKED:  " + m.Groups[1].Value + " / " + m.Groups[2].Value
                    : "UNLOCKED: " + m.Groups[1].Value + " / " + m.Groups[2].Value;
            }
            // The header can carry any achievement name. Recursion lets a name in a colour tag, or
            // one with a locked suffix, be handled as well.
            if ((m = RxAchToastHdr.Match(trimmed)).Success)
                return "ACHIEVEMENT  •  " + TranslateSingleLine(m.Groups[1].Value);
            if ((m = RxConfirmSec.Match(trimmed)).Success) return "CONFIRM (" + m.Groups[1].Value + ")";
            // Numbered bot button. The variants without a count are ExactMap keys and never reach
            // this check.
            if ((m = RxBotCountBtn.Match(trimmed)).Success) return "🤖 BOTS (" + m.Groups[1].Value + ") [F4]";
            // Group 1 already holds the dot and its trailing space, or is empty, so no separator
            // is added: "● БОТ 2" gives "● BOT 2".
            if ((m = RxBotTab.Match(trimmed)).Success) return m.Groups[1].Value + "BOT " + m.Groups[2].Value;
            // "Цвет 5" gives "Color 5".
            if ((m = RxBotColor.Match(trimmed)).Success) return "Color " + m.Groups[1].Value;
            // Both numbers go back in their original order inside the same bracket layout.
            if ((m = RxBotCast.Match(trimmed)).Success) return "CAST " + m.Groups[1].Value + " [F" + m.Groups[2].Value + "]";
            // Checked before the bare form; the emoji is kept and the state word becomes ON.
            if ((m = RxBotSpamOn.Match(trimmed)).Success) return "🔁 SPAM " + m.Groups[1].Value + ": ON";
            if ((m = RxBotSpam.Match(trimmed)).Success) return "SPAM " + m.Groups[1].Value;
            // The wording changes, not only the words: the English banner reads CONTROLLING BOT
            // and keeps the same number and the two-space spacing around the bullet.
            if ((m = RxBotTakeover.Match(trimmed)).Success) return "🎮 CONTROLLING BOT #" + m.Groups[1].Value + "  •  [F9] RETURN";
            // Only the prefix is translated; a timer value that contains Russian letters stays
            // Russian.
            if ((m = RxWaterTimer.Match(trimmed)).Success) return "WATER IN: " + m.Groups[1].Value;
            // Any whitespace between the number and the unit becomes exactly one space.
            if ((m = RxPingMs.Match(trimmed)).Success) return m.Groups[1].Value + " ms";
            // The output keeps the no-space form, for example "15м" gives "15m".
            if ((m = RxDistM.Match(trimmed)).Success) return m.Groups[1].Value + "m";
            // "Игрок 3" gives "Player 3"; "Игрок" on its own is an ExactMap key.
            if ((m = RxPlayerNum.Match(trimmed)).Success) return "Player " + m.Groups[1].Value;
            // All four numbers are copied as strings, so leading zeros survive: "Достижения: 12 /
            // 61   •   В игре с модом: 3ч 05м" gives "Achievements:  12 / 61    •    Playtime:  3h
            // 05m".
            if ((m = RxStatsSub.Match(trimmed)).Success)
                return "Achievements:  " + m.Groups[1].Value + " / " + m.Groups[2].Value + "    •    Playtime:  "
                       + m.Groups[3].Value + "h " + m.Groups[4].Value + "m";
            // "7 кастов" gives "7 casts".
            if ((m = RxStatsCasts.Match(trimmed)).Success) return m.Groups[1].Value + " casts";
            // Stat lines are rebuilt with a fixed bullet and two spaces after the colon, whatever
            // spacing the source used.
            if ((m = RxStatWater.Match(trimmed)).Success) return "•  Water deaths:  " + m.Groups[1].Value;
            // The count is carried over unchanged; only the label is replaced.
            if ((m = RxStatSuic.Match(trimmed)).Success) return "•  Suicides & accidents:  " + m.Groups[1].Value;
            // The ability name in brackets appears the same in both languages.
            if ((m = RxStatTs.Match(trimmed)).Success) return "•  Time stops (ZA WARUDO!):  " + m.Groups[1].Value;
            // The bracketed names are kept exactly as in the Russian line.
            if ((m = RxStatRew.Match(trimmed)).Success) return "•  Time rewinds (Mandom / RbD):  " + m.Groups[1].Value;
            // The count after the colon is the only value copied.
            if ((m = RxStatBs.Match(trimmed)).Success) return "•  Survived Black Sun:  " + m.Groups[1].Value;
            // The seconds value is copied as an integer string and followed by "sec".
            if ((m = RxStatDim.Match(trimmed)).Success) return "•  Time in other dimensions:  " + m.Groups[1].Value + " sec";
            // Reached only when no exact key or pattern matched. Verbs are tried in table order
            // and the first one found wins. Entries with spaces on both sides come first; the last
            // four need only a leading space, so they also match at the end of a line: "Игрок 2
            // УТОНУЛ" gives "Игрок 2 DROWNED", with the name left as it was.
            for (int i = 0; i < KillfeedVerbs.Length; i++)
            {
                // The search uses the original untrimmed line with ordinal comparison, so case
                // must match, and a verb at the very start of a line has no leading space and is
                // not found. Replace changes every occurrence of that one verb, but a different
                // second verb in the same line stays in Russian.
                if (line.IndexOf(KillfeedVerbs[i].Item1, System.StringComparison.Ordinal) >= 0)
                    return line.Replace(KillfeedVerbs[i].Item1, KillfeedVerbs[i].Item2);
            }
            // The untrimmed original is returned, so outer whitespace is kept on this path, unlike
            // after a trimmed dictionary or regex hit.
            return line; // кириллица осталась (кастомные имена/фразы) — как есть
        }
    }
}
