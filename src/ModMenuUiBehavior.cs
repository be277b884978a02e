/*
 * Adds three buttons to the primary main menu and opens one modal window at a time over it: an
 * achievement grid with rarity filters, equip and reset, a scrollable changelog, and a read-only
 * profile page. A single instance, on its own overlay canvas, is created on the first attach and
 * rebound to any primary menu that attaches later; it destroys itself once the bound menu is gone.
 * Achievement state changes, filter clicks and menu toggles only set a dirty flag. Update then
 * refreshes the button label and grid, and handles ESC, the reset countdown and wheel scrolling.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.InputSystem;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// The mod's buttons on the primary main menu ("ДОСТИЖЕНИЯ (n/m)", "ОБНОВА", "СТАТИСТИКА") and
    /// the modal windows they open. While a window is open IsModalOpen blocks the menu's own
    /// navigation; ESC or ✕ closes it. Bound to one menu like the title tag, and gone with it.
    /// </summary>
    public sealed class ModMenuUiBehavior : MonoBehaviour
    {
        /// <summary>
        /// Card rows shown at once; LayoutCards deactivates every card outside this window of rows.
        /// </summary>
        private const int VisibleRows = 4;
        /// <summary>
        /// Seconds the reset confirm button stays disabled after the dialog opens.
        /// </summary>
        private const float ConfirmSeconds = 3f;
        /// <summary>
        /// Anchor and pivot used by Label, Button and the cards. Positions are measured from the
        /// parent's top-left corner, and negative y goes down.
        /// </summary>
        private static readonly Vector2 TopLeft = new Vector2(0f, 1f);

        /// <summary>
        /// Changelog entries, one per line of text. Scrolling drops whole entries from the top, so
        /// an entry that wraps over several lines moves by one step.
        /// </summary>
        private static readonly string[] ChangelogLines =
        {
            "★  СЛОВО ОТ АВТОРА",
            "Изначально этот мод создавался просто для фановых каток с друзьями — без планов на публикацию. Со временем он оброс десятками способностей, эффектов, достижений и механик, поэтому я решил выложить его в открытый доступ: посмотреть на реакцию других игроков и дать вам возможность устроить такой же хаос на арене.",
            "Спасибо всем, кто скачал и пробует <b>Бопл: Перегрузка</b>! Если мод вам зайдёт — буду развивать его дальше, дорабатывать баланс и добавлять новый контент.",
            "⚡  ЧТО ВОШЛО В РЕЛИЗ v1.0",
            "•  <b>25+ кастомных способностей</b> — со своими иконками, звуками и процедурными визуальными эффектами.",
            "•  <b>Апокалиптический OVERTIME</b> — сужающиеся смертельные границы арены и 3 атакующих дропа с неба в затянувшихся раундах.",
            "•  <b>Сетка способностей 4×8</b> — аккуратное разделение на страницы с переключением стрелками и колёсиком мыши.",
            "•  <b>Профили, статистика и достижения</b> — клик по аватарке игрока в Steam-лобби, 61 достижение и редкие бейджики.",
            "•  <b>Локальные ИИ-боты и Режиссёр (F4)</b> — от 1 до 3 ботов в локальной игре, 5 режимов поведения, приказы и перехват управления.",
            "•  <b>Опции мода (F7) и автоперевод RU / EN</b> — независимый аудио-микшер, бинды кнопок мыши и автоматический язык интерфейса.",
            "BOPL ANIME PACK v2.2 — «КОРОЛЬ, ТЕНЬ И СИНХРОНИЗАЦИЯ»",
            "2 новые способности (Royal Power и Hide & Seek), сетевая админка, реворки и полный фикс звуков",
            "★  ЧТО НОВОГО В v2.2",
            "•  <b>Royal Power (Королевская сила)</b> — 1 раз за раунд помечает ближайшего врага подданным. Подданный не может убить короля (попытка мгновенно убивает подданного) и не может связать его Цепью Жизни. Асимметричные ауры, штраф скорости за раннюю смерть подданного и чистое снятие связи в 1v1.",
            "•  <b>Hide & Seek (Lord X — «Игра Сосудов»)</b> — 2 режима через удержание: короткое нажатие открывает «Алый Разлом» с провалом сквозь платформы, ударом чёрных рук и ловушкой «Око X» при промахе; удержание запускает «Прятки» с proximity-хоррором для врагов, взрывной Марионеткой и дальним выпадом когтями. Убийства собирают до 3 Сосудов душ с щупальцами-замедлителями и усилением способностей.",
            "•  <b>5 новых достижений v2.2</b> — «You Must Answer», «I Did That», «Sinister Minds» (за сбор 3 Сосудов душ в раунде) и 2 секретных: «Я отомстил тебе» и «Убить ошибку прошлого».",
            "•  <b>Обновлённая панель админа (F9)</b> — полный перевод команд и тумблеров (Бессмертие, Без откатов, Заморозка, СКМ-телепорт, выстраивание и зачистка врагов) на сетевую синхронизацию через Steam-лобби без рассинхрона. Добавлены 6 синхронных кнопок: Гигант 2x, Микро 0.45x, Размер 1x всем, Подбросить всех, Свап местами и Сброс КД всем.",
            "⚡  РЕВОРКИ СПОСОБНОСТЕЙ v2.2",
            "•  <b>Black Sun</b> — 3-ступенчатая система наказаний за провал убийства в измерении: 1-й провал — замедление 5 сек, 2-й — блок способностей на 20 сек, 3-й — мгновенная казнь и красный баннер «ТЫ НЕ ДОСТОИН БЫТЬ БОГОМ».",
            "•  <b>C-Moon</b> — переработана физика смены гравитации и визуальные эффекты; убрано искажение камеры на ультрашироких экранах.",
            "•  <b>Killer Queen</b> — фейковые пикапы, дистанционное минирование и перенос метки.",
            "•  <b>Soft & Wet</b> — 3 режима работы и переработанная физика пузырей.",
            "•  <b>Rolling Roll</b> — 5% шанс на Jackpot (бессмертие и баф статов на 10 сек с золотой аурой).",
            "•  <b>Confusion</b> — граната теперь наследует физическую инерцию движения и прыжка игрока.",
            "•  <b>Mandom</b> — глубокий откат времени теперь удаляет камни, мины и другие объекты, заспавненные после точки отката.",
            "•  <b>Boogie Woogie и Tusk Act 4</b> — защита от свапа в пропасть (anti-void) и проверка прямой видимости (LoS).",
            "🛠  ИСПРАВЛЕНИЯ v2.2",
            "•  Введён единый контроллер удержания <b>AbilityHoldController</b> — устранены рассинхроны, наслоение ивентов и спам способностей в мультиплеере.",
            "•  Синхронная загрузка чистых 16-bit PCM WAV прямо из DLL — звуки стабильно работают у всех игроков независимо от кириллицы в пути Windows, выровнена нормализация громкости.",
            "•  Исправлен краш <b>NullReferenceException</b> в Updater.TickSimulation (убрана лишняя пересборка префабов между сценами и защищены процедурные иконки от выгрузки).",
            "◈  v2.1 — «МЕТЕОРИТ И СТАТИСТИКА»",
            "•  <b>Реворк Meteorite</b> — кастуется только с земли, фиксирует игрока на месте с красными частицами зарядки и рисует стрелку направления на землю. Требует 1 сек зарядки (отмена раньше 1 сек не тратит КД), после чего запускает тяжёлый физический камень-метеорит с высокой инерцией, который сносит врагов и катится по платформам.",
            "•  <b>Профили и статистика</b> — новая кнопка <b>СТАТИСТИКА</b> рядом с Discord в главном меню и кнопки <b>СТАТ</b> на аватарках в Steam-лобби (скрыты в матче). Отслеживает победы, поражения, винрейт, K/D, серии, Топ-3 любимых способностей с иконками, время в игре и аниме-метрики с синхронизацией по лобби.",
            "•  <b>+19 новых достижений (всего 51)</b> — включая «Легенда Лагов», «Subnautica», «Bites the Dust», «Задавил аурой», «Без рук», «Неприкасаемый», «Свои люди» и платиновое достижение <b>«Гунер Бубов»</b> за сбор всех остальных ачивок с уникальным космическим стилем и чёрными звёздами вокруг рамки игрока.",
            "•  <b>Сворачиваемые титулы в лобби</b> — кнопка <b>▲ / ▼</b> прямо под названием достижения позволяет мгновенно свернуть длинный титул в катке и вернуть его обратно.",
            "🛠  ИСПРАВЛЕНИЯ v2.1",
            "•  Исправлен баг <b>Fuga</b>, из-за которого снаряд бесконечно взрывался и отталкивался на месте.",
            "•  Исправлен детектор окончания раунда и побед — стабильно засчитываются «Нафармил ауру присутствием», «Без рук», «Чемпион арены», «Задавил аурой» и победы в статистике.",
            "•  Исправлено точное определение падения в воду для <b>Subnautica</b>, «Герои имеют доп. извилину» и учёта смертей в воде.",
            "•  Сохранение прогресса на диск и перестройка UI достижений вынесены из шага физики — убраны микрофризы при одновременных убийствах.",
            "•  Исправлены ID стрел для взаимодействия с <b>The Hando</b> и расширено окно засчёта взрыва <b>Killer Queen</b>.",
            "◈  v2.0 — «ВРЕМЯ И СПИРАЛЬ»",
            "★  ЧТО НОВОГО ДОБАВЛЕНО",
            "•  <b>Tusk Act 4</b> — золотой вращающийся ноготь с мягким самонаведением; пробивает вражескую Бесконечность (Infinity), вкручивает жертву вниз по спирали и режет прыжок.",
            "•  <b>Soft & Wet</b> — радужный мыльный пузырь, крадущий трение: превращает платформы в абсолютный лёд или лишает игрока сцепления и усиливает отбрасывание.",
            "•  <b>Return by Death</b> — скрытая точка сохранения (1 раз за раунд): при гибели отменяет смерть и откатывает арену назад.",
            "•  <b>Достижения и бейджики</b> — 32 испытания на 6 сложностях (от Лёгкого до Невозможного и Секретных), отдельное сохранение на диске и круглый бейджик в Steam-лобби.",
            "•  <b>Сетка выбора способностей</b> расширена до 7 колонок с удобной прокруткой колёсиком мыши.",
            "⚡  РЕВОРКИ СПОСОБНОСТЕЙ",
            "•  <b>D4C</b> — анимированный флаг при входе/выходе, общая параллельная вселенная с полноценными дуэлями внутри, динамическое время (20 сек при 3+ живых, 4.5 сек в дуэли 1 на 1) и досрочный выход по повторному нажатию.",
            "•  <b>King Crimson</b> — живой двойник с реальной idle-анимацией, падением, телепортом на ближайший остров из воды и живыми иконками КД.",
            "•  <b>C-Moon</b> — переключение направления гравитации по удержанию (Вправо / Вверх / Влево каждые 2 сек без траты КД) и плавный поворот камеры под новую гравитацию.",
            "•  <b>Mandom</b> — плавная видимая перемотка времени назад (0.75 сек) с часами, послеобразами и откатом игроков, объектов и Чёрных дыр.",
            "•  <b>Confusion</b> — 1-в-1 физика ванильной дымовой гранаты с негорючим фиолетовым дымом и инверсией управления.",
            "•  <b>The Hando, Flamethrower, Strong Hit</b> — стрелка направления владельцу у Хэнда, вертикальный анти-прыжковый столб огня и усиленный импакт удара с пробитием анимаций.",
            "🛠  ИСПРАВЛЕНИЯ И ФИКСЫ",
            "•  <b>Звуки в онлайне:</b> переведены на синхронную загрузку WAV и 6-канальный пул без затухания — все друзья слышат звуки и музыку.",
            "•  <b>Попадания по анимациям:</b> кастомные атаки, взрывы и толчки корректно бьют игроков даже во время каста других способностей.",
            "•  <b>Изоляция измерений:</b> реальный мир, D4C и Black Sun полностью изолированы от чужих взрывов, снарядов и Чёрной дыры.",
            "•  <b>Black Sun:</b> полная неуязвимость кастера внутри измерения (пробивает только Цепь жизни), водный батут и баланс 5 сек.",
            "•  <b>Исправлены баги:</b> убран вечный кружок The Hando, исправлено ложное срабатывание Return by Death на платформе и ошибки при смене уровня.",
            "•  <b>Баланс:</b> скорректирован радиус Метеорита, шанс смерти в Rolling Roll повышен до 18%, Цепь жизни пробивает любую защиту.",
            "◈  v1.0 — ПЕРВАЯ СТАБИЛЬНАЯ ВЕРСИЯ",
            "•  Запущено ядро Bopl Anime Pack, добавлены первые пакеты аниме-способностей (The Hando, Boogie Woogie, Kamikaze, Meteorite, Life Control, Fuga, Confusion, ZA WARUDO!, Mandom, Killer Queen, Infinity, Rolling Roll, Black Sun), встроенные иконки и кастомные звуки."
        };

        /// <summary>
        /// The one live instance. It is set on the first attach and cleared in OnDestroy, which
        /// lets the next attach build a fresh one.
        /// </summary>
        private static ModMenuUiBehavior _instance;
        /// <summary>
        /// Menu the buttons are bound to. Once Unity destroys it, Update destroys this object too.
        /// </summary>
        private MainMenu _menu;
        private GameObject _buttonsRoot;
        private Text _achButtonLabel;
        private GameObject _window;
        private RectTransform _windowBody;
        /// <summary>
        /// True only while the achievement window is open. It decides whether Update rebuilds the
        /// grid and which layout the wheel drives.
        /// </summary>
        private bool _achWindowOpen;
        private GameObject _achContent;
        private Text _changelogText;
        /// <summary>
        /// Card roots for the current filter, in ModAchievements.All order. Index i goes to column
        /// i % 2 and row i / 2.
        /// </summary>
        private readonly List<GameObject> _cards = new List<GameObject>();
        /// <summary>
        /// Undefined means no filter; it is the value set by the "ВСЕ" button.
        /// </summary>
        private AchievementRarity _filter = AchievementRarity.Undefined;
        /// <summary>
        /// Shared scroll position: the first visible card row in the achievement window, or the
        /// first shown entry in the changelog. It is reset to 0 whenever either window opens.
        /// </summary>
        private int _scrollRow;
        /// <summary>
        /// Set by state changes, filter clicks and visibility toggles, and consumed once per frame
        /// in Update.
        /// </summary>
        private bool _dirty;
        private GameObject _confirm;
        private BoplPillButton _confirmButton;
        private Text _confirmLabel;
        /// <summary>
        /// Seconds left before reset can be confirmed, counted down in unscaled time.
        /// </summary>
        private float _confirmLeft;

        /// <summary>
        /// CloseWindow nulls _window at once, so this turns false in the same frame even though
        /// Unity finishes the Destroy later.
        /// </summary>
        public static bool IsModalOpen => _instance != null && _instance._window != null;

        public static void AttachToMainMenu(MainMenu menu)
        {
            // Any menu other than the primary one is ignored, so the buttons appear only there.
            if (!MainMenuTagBehavior.IsPrimaryMainMenu(menu)) return;
            // The event subscription happens only inside this branch, so it is made once and
            // matches the single unsubscribe in OnDestroy.
            if (_instance == null)
            {
                _instance = new GameObject("BoplAnimePack_ModMenuUi").AddComponent<ModMenuUiBehavior>();
                _instance.BuildButtons();
                ModAchievements.OnStateChanged += _instance.MarkDirty;
            }
            // A later primary menu rebinds the existing instance rather than creating a second
            // one.
            _instance._menu = menu;
            _instance.SetMenuVisible(true);
        }

        public static void OnMainMenuStateChanged(MainMenu menu, bool enabled)
        {
            // Only events from the bound menu toggle the buttons; events from other menus are
            // dropped.
            if (_instance != null && _instance._menu == menu) _instance.SetMenuVisible(enabled);
        }

        private void MarkDirty() => _dirty = true;

        private void SetMenuVisible(bool visible)
        {
            // Hiding the menu also closes any open window, so a modal never stays up without its
            // buttons.
            if (!visible) CloseWindow();
            _buttonsRoot.SetActive(visible);
            // Marking dirty refreshes the achievement count label on the next Update. The label
            // starts empty, so this also fills it the first time.
            _dirty = true;
        }

        private void BuildButtons()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            // Above the title tag (120), below the toasts (640) and the audit HUD (650).
            canvas.sortingOrder = 300;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // With a match of 1, scaling follows screen height, so the 1080-high reference layout
            // keeps its vertical size on any aspect ratio.
            scaler.matchWidthOrHeight = 1f;
            gameObject.AddComponent<GraphicRaycaster>();

            _buttonsRoot = new GameObject("ModMenuButtons");
            _buttonsRoot.transform.SetParent(transform, false);
            RectTransform rt = Stretch(_buttonsRoot);
            Vector2 bl = Vector2.zero;
            // The three buttons are anchored bottom-left and stacked 70 units apart, at y 180, 110
            // and 40. This one's label text is written by Update.
            ModUiStyle.CreateBoplButton(rt, "AchievementsBtn", string.Empty, new Vector2(40f, 180f), new Vector2(330f, 58f), bl, bl, bl, 24, OpenAchievements, out _achButtonLabel);
            ModUiStyle.CreateBoplButton(rt, "ChangelogBtn", "ОБНОВА", new Vector2(40f, 110f), new Vector2(330f, 58f), bl, bl, bl, 24, OpenChangelog, out _);
            ModUiStyle.CreateBoplButton(rt, "StatsBtn", "СТАТИСТИКА", new Vector2(40f, 40f), new Vector2(330f, 58f), bl, bl, bl, 24, OpenStats, out _);
        }

        /// <summary>
        /// Makes a RectTransform that exactly covers its parent. Used for the button root, window
        /// dimmer, grid content and confirm overlay.
        /// </summary>
        private static RectTransform Stretch(GameObject go)
        {
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            return rt;
        }

        /// <summary>
        /// Every label is bold and placed from the parent's top-left corner; callers switch to
        /// FontStyle.Normal where they need body text.
        /// </summary>
        private static Text Label(Transform parent, string text, int size, Color color, TextAnchor align, Vector2 pos, Vector2 sizeDelta)
        {
            return ModUiStyle.CreateText(parent, "Label", text, ModUiStyle.GetFont(), size, FontStyle.Bold, color, align, pos, sizeDelta, TopLeft, TopLeft, TopLeft);
        }

        /// <summary>
        /// Leaving normalBg null lets ModUiStyle pick its default button colour; the reset buttons
        /// and the quote pass their own.
        /// </summary>
        private static BoplPillButton Button(Transform parent, string name, string label, Vector2 pos, Vector2 size, Action onClick, out Text labelOut, Color? normalBg = null)
        {
            return ModUiStyle.CreateBoplButton(parent, name, label, pos, size, TopLeft, TopLeft, TopLeft, 18, onClick, out labelOut, normalBg);
        }

        /// <summary>
        /// Closes any current window first, so only one window ever exists. It returns the panel
        /// body for the caller to fill, and sets _achWindowOpen before any content is built.
        /// </summary>
        private RectTransform OpenWindow(string title, bool achievements)
        {
            CloseWindow();
            _achWindowOpen = achievements;
            _window = new GameObject("ModMenuWindow");
            _window.transform.SetParent(transform, false);
            RectTransform dim = Stretch(_window);
            // The dimmer takes every click, so nothing behind the window can be pressed.
            _window.AddComponent<Image>().color = new Color(0.02f, 0.05f, 0.1f, 0.6f);
            Vector2 c = new Vector2(0.5f, 0.5f);
            // The panel is a fixed 1200 by 880 box centred on screen; every content position in
            // the windows is measured from its top-left corner.
            ModUiStyle.CreateRoundedBox(dim, "Panel", Vector2.zero, new Vector2(1200f, 880f), c, c, c,
                ModUiStyle.BoplSkyBg, ModUiStyle.BoplNavy, 5f, false, out _windowBody);
            Label(_windowBody, title, 36, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, new Vector2(0f, -16f), new Vector2(1190f, 50f));
            // At x 1120 with a width of 54, the close button sits inside the right edge of the
            // 1200-wide panel.
            Button(_windowBody, "CloseBtn", "✕", new Vector2(1120f, -14f), new Vector2(54f, 54f), CloseWindow, out _);
            return _windowBody;
        }

        private void CloseWindow()
        {
            // The confirm dialog, grid content and cards are all children of the window, so one
            // Destroy removes them and only the references need clearing.
            if (_window != null) Destroy(_window);
            _window = null;
            _confirm = null;
            _achContent = null;
            _changelogText = null;
            // Clearing this flag stops Update from rebuilding or scrolling a grid that no longer
            // exists.
            _achWindowOpen = false;
            _cards.Clear();
        }

        private void OpenAchievements()
        {
            OpenWindow("ДОСТИЖЕНИЯ", true);
            // Scroll is reset before the build so LayoutCards starts at the top row.
            _scrollRow = 0;
            RebuildAchievements();
        }

        /// <summary>
        /// Rebuilt whole on every change of state or filter, one frame after it, so a button
        /// is never destroyed inside its own click.
        /// </summary>
        private void RebuildAchievements()
        {
            // The old content root is dropped and a new one is built under the same body. The list
            // of cards is refilled from scratch below, so no reference to an old card survives.
            if (_achContent != null) Destroy(_achContent);
            _achContent = new GameObject("AchContent");
            _achContent.transform.SetParent(_windowBody, false);
            RectTransform root = Stretch(_achContent);

            Label(root, $"ОТКРЫТО ДОСТИЖЕНИЙ: {ModAchievements.UnlockedCount} / {ModAchievements.All.Count}", 22, ModUiStyle.BoplNavy,
                TextAnchor.MiddleLeft, new Vector2(40f, -76f), new Vector2(480f, 40f));
            AchievementDef badge = ModAchievements.FindById(ModAchievements.EquippedBadgeId);
            Label(root, "Бейджик в лобби:", 18, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft, new Vector2(520f, -76f), new Vector2(170f, 40f));
            Label(root, badge != null ? badge.Title : "<color=#3D6694>Не выбран</color>", 18,
                badge != null ? ModAchievements.GetRarityColor(badge.Rarity) : ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(690f, -76f), new Vector2(180f, 40f));
            // Unequip is enabled only when the equipped id resolves to a known achievement.
            Button(root, "UnequipBtn", "СНЯТЬ", new Vector2(870f, -76f), new Vector2(140f, 40f), () => ModAchievements.EquipBadge(null), out _).SetInteractable(badge != null);
            // This only opens the timed confirm dialog; progress is erased in ConfirmReset.
            Button(root, "ResetBtn", "СБРОСИТЬ", new Vector2(1020f, -76f), new Vector2(140f, 40f), OpenResetConfirm, out _, ModUiStyle.BoplRed);

            // Walks every integer from Undefined to Secret and makes one filter button for each,
            // spaced 160 units apart.
            for (int i = (int)AchievementRarity.Undefined; i <= (int)AchievementRarity.Secret; i++)
            {
                // r is declared inside the loop, so each click lambda captures its own value
                // rather than the shared counter i.
                var r = (AchievementRarity)i;
                string label = r == AchievementRarity.Undefined ? "ВСЕ" : r == AchievementRarity.Secret ? "СЕКРЕТНЫЕ" : ModAchievements.GetRarityLabel(r);
                Button(root, "Filter_" + r, label, new Vector2(40f + (i + 1) * 160f, -130f), new Vector2(150f, 40f),
                    () => { _filter = r; _scrollRow = 0; _dirty = true; }, out _).SetSelected(_filter == r);
            }

            // Undefined lets every achievement through; any other filter keeps only the cards of
            // that rarity.
            _cards.Clear();
            foreach (AchievementDef def in ModAchievements.All)
                if (_filter == AchievementRarity.Undefined || def.Rarity == _filter) _cards.Add(BuildCard(root, def));
            LayoutCards();
            // The hint sits at y -830, below the fourth card row, which ends at -186 - 3 * 150 -
            // 130 = -766.
            Label(root, "Колёсико — прокрутка  •  ESC — закрыть", 16, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleCenter, new Vector2(0f, -830f), new Vector2(1190f, 30f));
        }

        /// <summary>
        /// Builds one card at the origin and returns the outer box's GameObject; LayoutCards later
        /// positions it and shows or hides it.
        /// </summary>
        private GameObject BuildCard(RectTransform parent, AchievementDef def)
        {
            bool unlocked = ModAchievements.IsUnlocked(def.Id);
            // Only Secret achievements hide their title and condition while locked; other locked
            // cards still show both.
            bool secretLocked = def.Rarity == AchievementRarity.Secret && !unlocked;
            // Equipped also requires unlocked, so an equipped id that points to a locked
            // achievement never marks a card.
            bool equipped = unlocked && def.Id == ModAchievements.EquippedBadgeId;
            Color rarityColor = ModAchievements.GetRarityColor(def.Rarity);
            Color bg = unlocked ? ModUiStyle.BoplCardBg : secretLocked ? ModUiStyle.BoplSecretLockedBg : ModUiStyle.BoplCardLockedBg;
            Image fill = ModUiStyle.CreateRoundedBox(parent, "Card_" + def.Id, Vector2.zero, new Vector2(550f, 130f), TopLeft, TopLeft, TopLeft,
                bg, rarityColor, 4f, false, out RectTransform inner);
            // The fill's parent is the outer bordered box. Its RectTransform and Image are what
            // the VFX and the layout work on.
            var outer = (RectTransform)fill.transform.parent;

            Vector2 left = new Vector2(0f, 0.5f);
            Image ringFill = ModUiStyle.CreateRoundedBox(inner, "IconRing", new Vector2(12f, 0f), new Vector2(84f, 84f), left, left, left,
                Color.white, rarityColor, 3f, true, out RectTransform ringInner);
            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(ringInner, false);
            iconGo.AddComponent<RectTransform>().sizeDelta = new Vector2(62f, 62f);
            var icon = iconGo.AddComponent<Image>();
            icon.sprite = ModAchievements.GetIcon(def);
            icon.preserveAspect = true;
            icon.raycastTarget = false;
            // Locked icons show as a dark silhouette.
            if (!unlocked) icon.color = new Color(0.16f, 0.2f, 0.3f, 0.7f);

            // Locked secret cards use the light platinum text color to stand out on their own
            // darker background.
            Color textCol = secretLocked ? ModAchievementVfx.PlatinumTextLight : ModUiStyle.BoplNavy;
            Text title = Label(inner, secretLocked ? "???  (СЕКРЕТНОЕ ДОСТИЖЕНИЕ)" : def.Title, 20, textCol, TextAnchor.MiddleLeft, new Vector2(110f, -6f), new Vector2(290f, 30f));
            Text diff = Label(inner, ModAchievements.GetRarityLabel(def.Rarity), 14, rarityColor, TextAnchor.MiddleRight, new Vector2(400f, -6f), new Vector2(130f, 30f));
            Label(inner, secretLocked ? "Условие получения неизвестно." : def.Description, 14, textCol, TextAnchor.UpperLeft, new Vector2(110f, -38f), new Vector2(420f, 50f)).fontStyle = FontStyle.Normal;
            Label(inner, unlocked ? "ОТКРЫТО ✓" : "ЗАКРЫТО", 15, unlocked ? ModUiStyle.BoplGreen : ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft, new Vector2(110f, -90f), new Vector2(130f, 26f));
            // The progress counter is shown only for achievements whose target is above 1.
            if (def.TargetProgress > 1)
                Label(inner, ModAchievements.GetProgress(def.Id) + " / " + def.TargetProgress, 15, textCol, TextAnchor.MiddleLeft, new Vector2(250f, -90f), new Vector2(120f, 26f));
            // Only unlocked cards get an equip button. Clicking an already equipped card equips it
            // again.
            if (unlocked)
                Button(inner, "EquipBtn", equipped ? "НАДЕТ ✓" : "НАДЕТЬ", new Vector2(380f, -84f), new Vector2(150f, 34f), () => ModAchievements.EquipBadge(def.Id), out _).SetSelected(equipped);

            ModAchievementVfx.ApplyToCard(outer, inner, (RectTransform)ringFill.transform.parent, title, diff, outer.GetComponent<Image>(),
                def.Rarity, unlocked, equipped, def.Id);
            return outer.gameObject;
        }

        /// <summary>
        /// Two cards a row and four rows in view. There is no mask, so rows outside the view are
        /// hidden rather than clipped.
        /// </summary>
        private void LayoutCards()
        {
            // Rounds up, so 5 cards need 3 rows.
            int rows = (_cards.Count + 1) / 2;
            // Keeps the last page full. For example, 9 cards make 5 rows, so scrolling stops at 1;
            // with 8 cards or fewer it stays at 0.
            _scrollRow = Mathf.Clamp(_scrollRow, 0, Mathf.Max(0, rows - VisibleRows));
            for (int i = 0; i < _cards.Count; i++)
            {
                // Row is counted relative to the scroll position. For example, with scroll 1 card
                // 5 lands on row 1, column 1, at x 610 and y -336.
                int row = i / 2 - _scrollRow;
                _cards[i].SetActive(row >= 0 && row < VisibleRows);
                ((RectTransform)_cards[i].transform).anchoredPosition = new Vector2(40f + (i % 2) * 570f, -186f - row * 150f);
            }
        }

        private void OpenResetConfirm()
        {
            // A second click while the dialog exists is ignored.
            if (_confirm != null) return;
            _confirm = new GameObject("ResetConfirm");
            // The dialog is parented to the window, so closing the window removes it too.
            _confirm.transform.SetParent(_window.transform, false);
            RectTransform rt = Stretch(_confirm);
            // This second dimmer covers the achievement window, so its buttons cannot be pressed
            // while the dialog is open.
            _confirm.AddComponent<Image>().color = new Color(0.02f, 0.05f, 0.1f, 0.6f);
            Vector2 c = new Vector2(0.5f, 0.5f);
            ModUiStyle.CreateRoundedBox(rt, "Panel", Vector2.zero, new Vector2(760f, 380f), c, c, c,
                ModUiStyle.BoplCardBg, ModUiStyle.BoplRed, 5f, false, out RectTransform body);
            Label(body, "СБРОСИТЬ ВЕСЬ ПРОГРЕСС?", 32, ModUiStyle.BoplRed, TextAnchor.MiddleCenter, new Vector2(0f, -24f), new Vector2(750f, 46f));
            Label(body, "Вы уверены, что хотите стереть ВСЕ открытые достижения,\nсчётчики прогресса и экипированный бейджик?\nЭто действие нельзя отменить!",
                20, ModUiStyle.BoplNavy, TextAnchor.UpperCenter, new Vector2(0f, -96f), new Vector2(750f, 120f));
            Button(body, "CancelBtn", "ОТМЕНА", new Vector2(90f, -280f), new Vector2(260f, 58f), CloseConfirm, out _);
            _confirmButton = Button(body, "ConfirmBtn", string.Empty, new Vector2(400f, -280f), new Vector2(260f, 58f), ConfirmReset, out _confirmLabel, ModUiStyle.BoplRed);
            // Starts the countdown; UpdateConfirm then shows "(3)" and disables the button.
            _confirmLeft = ConfirmSeconds;
            UpdateConfirm();
        }

        private void UpdateConfirm()
        {
            // Rounded up, so 2.1 seconds left shows 3. The button unlocks only when the countdown,
            // clamped at 0 in Update, reaches exactly 0.
            int sec = Mathf.CeilToInt(_confirmLeft);
            _confirmLabel.text = sec > 0 ? $"ПОДТВЕРДИТЬ ({sec})" : "СТЕРЕТЬ ВСЁ";
            _confirmButton.SetInteractable(sec <= 0);
        }

        private void ConfirmReset()
        {
            // Repeats the button's disabled state, so an early click cannot erase progress.
            if (_confirmLeft > 0f) return;
            // The dialog is closed before progress is erased.
            CloseConfirm();
            ModAchievements.ResetAllProgress();
        }

        private void CloseConfirm()
        {
            if (_confirm != null) Destroy(_confirm);
            _confirm = null;
        }

        private void OpenChangelog()
        {
            RectTransform body = OpenWindow("БОПЛ: ПЕРЕГРУЗКА v1.0 — ОФИЦИАЛЬНЫЙ РЕЛИЗ", false);
            Label(body, "Крупное расширение для Bopl Battle: 25+ способностей, апокалиптический OVERTIME, боты, профили и достижения", 18, ModUiStyle.BoplMutedNavy,
                TextAnchor.MiddleCenter, new Vector2(0f, -62f), new Vector2(1190f, 30f));
            // A fixed 1100 by 580 text box; LayoutChangelog writes its text.
            _changelogText = Label(body, string.Empty, 20, ModUiStyle.BoplNavy, TextAnchor.UpperLeft, new Vector2(50f, -100f), new Vector2(1100f, 580f));
            _changelogText.fontStyle = FontStyle.Normal;
            // Lines below the box are cut off; the wheel moves the first line shown.
            _changelogText.verticalOverflow = VerticalWrapMode.Truncate;
            // Scroll is reset so the changelog always opens at its first entry.
            _scrollRow = 0;
            LayoutChangelog();
            // The quote is the easter egg: ten clicks in one session unlock secret_calamity_seeker.
            Button(body, "CalamityQuote", "—  «весь этот мир сплошной calamity»  —", new Vector2(245f, -700f), new Vector2(700f, 56f),
                ModAchievements.NotifyEasterEggClick, out _, ModUiStyle.BoplSkyBg);
            // The footer lines at y -784 and -820 sit below the quote button, which spans y -700
            // to -756.
            Label(body, "Колёсико — прокрутка  •  ESC — закрыть", 16, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleCenter, new Vector2(0f, -784f), new Vector2(1190f, 30f));
            Label(body, "Сохранение лежит отдельно в папке save — не слетает при обновлении", 16, ModUiStyle.BoplMutedNavy,
                TextAnchor.MiddleCenter, new Vector2(0f, -820f), new Vector2(1190f, 30f));
        }

        private void LayoutChangelog()
        {
            // The upper bound is Length - 1, so at least the last entry always stays visible.
            _scrollRow = Mathf.Clamp(_scrollRow, 0, ChangelogLines.Length - 1);
            // Joins the entries from the scroll position to the end. With _scrollRow at 2, every
            // entry but the first two is shown.
            _changelogText.text = string.Join("\n", ChangelogLines, _scrollRow, ChangelogLines.Length - _scrollRow);
        }

        private void OpenStats()
        {
            RectTransform body = OpenWindow("ПРОФИЛЬ И СТАТИСТИКА", false);
            // The profile is read once when the window opens; the page is not refreshed while it
            // stays open.
            PlayerStatProfile p = ModStats.GetLocalProfile();
            Label(body, p.Name, 28, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, new Vector2(0f, -74f), new Vector2(1190f, 40f));
            Label(body, $"Достижения: {ModAchievements.UnlockedCount} / {ModAchievements.All.Count}   •   В игре: {p.PlayTimeSeconds / 3600}ч {p.PlayTimeSeconds / 60 % 60:00}м",
                20, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleCenter, new Vector2(0f, -116f), new Vector2(1190f, 30f));

            // When no games are recorded the win rate is shown as 0, which avoids dividing by
            // zero.
            int games = p.Wins + p.Losses;
            string[,] tiles =
            {
                { "ПОБЕДЫ", p.Wins.ToString() }, { "ПОРАЖЕНИЯ", p.Losses.ToString() },
                { "ВИНРЕЙТ", (games > 0 ? p.Wins * 100 / games : 0) + "%" }, { "СЕРИЯ / РЕКОРД", p.CurrentStreak + " / " + p.BestStreak },
                { "УБИЙСТВА", p.Kills.ToString() }, { "СМЕРТИ", p.Deaths.ToString() }, { "МАКС. ЗА РАУНД", p.MaxKillsInRound.ToString() }
            };
            // Seven tiles spaced 162 units apart; the last starts at x 1012 and ends at 1162,
            // inside the 1200-wide panel.
            for (int i = 0; i < tiles.GetLength(0); i++)
            {
                ModUiStyle.CreateRoundedBox(body, "Stat_" + i, new Vector2(40f + i * 162f, -170f), new Vector2(150f, 100f), TopLeft, TopLeft, TopLeft,
                    ModUiStyle.BoplCardBg, ModUiStyle.BoplBlue, 3f, false, out RectTransform tile);
                Label(tile, tiles[i, 0], 14, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleCenter, new Vector2(0f, -6f), new Vector2(142f, 24f));
                Label(tile, tiles[i, 1], 30, ModUiStyle.BoplNavy, TextAnchor.MiddleCenter, new Vector2(0f, -36f), new Vector2(142f, 46f));
            }

            Label(body, "ТОП-3 ЛЮБИМЫХ СПОСОБНОСТЕЙ", 22, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(40f, -300f), new Vector2(560f, 32f));
            // An empty list shows the placeholder; otherwise the loop below lists the entries.
            if (p.Top3Abilities.Count == 0)
                Label(body, "Пока нет данных", 18, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft, new Vector2(40f, -340f), new Vector2(560f, 30f));
            // Shows at most three entries, even if the list holds more.
            for (int i = 0; i < p.Top3Abilities.Count && i < 3; i++)
            {
                Label(body, (i + 1) + ".  " + p.Top3Abilities[i].Key, 20, ModUiStyle.BoplNavy, TextAnchor.MiddleLeft, new Vector2(40f, -340f - i * 40f), new Vector2(380f, 32f));
                Label(body, p.Top3Abilities[i].Value + " кастов", 18, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleRight, new Vector2(420f, -340f - i * 40f), new Vector2(180f, 32f));
            }

            Label(body, $"•  Смертей в воде: {p.WaterDeaths}\n•  Самоубийств и нелепых смертей: {p.Suicides}\n•  Остановок времени (ZA WARUDO!): {p.TimeStops}\n" +
                $"•  Откатов времени (Mandom / RbD): {p.Rewinds}\n•  Выжил в измерении Black Sun: {p.BlackSunSurvived}\n•  Время в других измерениях: {p.OtherDimSeconds} сек",
                18, ModUiStyle.BoplNavy, TextAnchor.UpperLeft, new Vector2(640f, -300f), new Vector2(520f, 220f));

            // The same equipped-badge lookup as the achievement window, showing a placeholder when
            // the id matches no achievement.
            AchievementDef badge = ModAchievements.FindById(ModAchievements.EquippedBadgeId);
            Label(body, "ДОСТИЖЕНИЕ В ПРОФИЛЕ:", 20, ModUiStyle.BoplMutedNavy, TextAnchor.MiddleLeft, new Vector2(40f, -540f), new Vector2(300f, 32f));
            Label(body, badge != null ? badge.Title : "Не выбрано", 22, badge != null ? ModAchievements.GetRarityColor(badge.Rarity) : ModUiStyle.BoplNavy,
                TextAnchor.MiddleLeft, new Vector2(340f, -540f), new Vector2(600f, 32f));
        }

        private void Update()
        {
            // Unity's null check: the bound menu is gone after a scene change.
            if (_menu == null)
            {
                // Destroying the object runs OnDestroy, which unsubscribes and clears _instance,
                // so the next attach builds a fresh instance.
                Destroy(gameObject);
                return;
            }
            if (_dirty)
            {
                // The flag is cleared before the rebuild, so a change raised during the rebuild
                // triggers one more pass on the next frame.
                _dirty = false;
                _achButtonLabel.text = $"ДОСТИЖЕНИЯ ({ModAchievements.UnlockedCount}/{ModAchievements.All.Count})";
                // Only the achievement window is rebuilt; the changelog and profile windows keep
                // their content.
                if (_achWindowOpen) RebuildAchievements();
            }
            // Everything below is modal input and runs only while a window exists.
            if (_window == null) return;

            var kb = Keyboard.current;
            if (kb != null && kb.escapeKey.wasPressedThisFrame)
            {
                // ESC closes the confirm dialog first; a second press closes the window.
                if (_confirm != null) CloseConfirm();
                else CloseWindow();
                // Returning here keeps the same frame from also ticking the countdown or
                // scrolling.
                return;
            }
            if (_confirm != null)
            {
                int before = Mathf.CeilToInt(_confirmLeft);
                // Unscaled time keeps the countdown running even when time scale is 0. The label
                // is redrawn only when the whole second changes, for example from 3 to 2.
                _confirmLeft = Mathf.Max(0f, _confirmLeft - Time.unscaledDeltaTime);
                if (Mathf.CeilToInt(_confirmLeft) != before) UpdateConfirm();
            }
            else if (_achWindowOpen || _changelogText != null)
            {
                // Wheel scrolling is read only when no confirm dialog is open and a scrollable
                // window is showing.
                int step = AbilityUiScrollHelper.ConsumeScrollStep();
                if (step != 0)
                {
                    // Only the sign of the step is used, so each step moves exactly one row or
                    // entry. Going past either end is clamped by the layout call.
                    _scrollRow += step > 0 ? 1 : -1;
                    if (_achWindowOpen) LayoutCards();
                    else LayoutChangelog();
                }
            }
        }

        private void OnDestroy()
        {
            // Removes the handler added on creation, so the event no longer holds a destroyed
            // instance.
            ModAchievements.OnStateChanged -= MarkDirty;
            // _instance is cleared only if it still points to this object.
            if (_instance == this) _instance = null;
        }
    }
}
