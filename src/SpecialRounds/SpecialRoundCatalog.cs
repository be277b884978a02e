/*
 * Static table of display text, round counts, player minimums, sudden-death times and colours for
 * each round type, plus bit helpers for the enable mask. GetMeta reads the table and falls back to
 * the Classic entry. ModeBit assigns each special type its own bit, which is how
 * SpecialRoundConfig stores toggles. AllSpecialModesMask, the twelve-entry SpecialModes array and
 * the 0..11 range in ModeBit all describe the same twelve modes.
 */
using System.Collections.Generic;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Read-only by convention: every entry is built once in MetaMap and shared by all callers, so
    /// changing a field on a returned object changes it for everyone.
    /// </summary>
    public sealed class SpecialRoundMeta
    {
        /// <summary>
        /// Matches the key the entry is stored under in MetaMap.
        /// </summary>
        public SpecialRoundType Type;
        /// <summary>
        /// Full heading string; each entry holds a different one.
        /// </summary>
        public string Title;
        /// <summary>
        /// One-line rule summary shown with the title.
        /// </summary>
        public string Subtitle;
        /// <summary>
        /// Compact label for the mode.
        /// </summary>
        public string ShortTag;
        /// <summary>
        /// Across the entries this is 10 for Classic and 4 or 5 for every special mode.
        /// </summary>
        public int DefaultRounds;
        /// <summary>
        /// Across the entries this is 2, except 3 for KingOfBopls and 4 for Conspiracy.
        /// </summary>
        public int MinPlayers;
        /// <summary>
        /// Across the entries this is 120, 180 or 240.
        /// </summary>
        public int SuddenDeathSeconds;
        /// <summary>
        /// Unity colours with components in 0..1. PrimaryColor and SecondaryColor are fully opaque
        /// in every entry.
        /// </summary>
        public Color PrimaryColor;
        public Color SecondaryColor;
        /// <summary>
        /// BgColor has alpha 0.96 or 0.97 in every entry, so it is slightly translucent.
        /// </summary>
        public Color BgColor;
    }

    /// <summary>
    /// Adding a mode needs an entry in MetaMap, a place in SpecialModes, and a widened mask and bit
    /// range if it goes past twelve.
    /// </summary>
    public static class SpecialRoundCatalog
    {
        /// <summary>
        /// 4095 is 2^12 − 1, which sets bits 0..11, the same twelve bits that ModeBit can return.
        /// </summary>
        public const int AllSpecialModesMask = 4095;

        /// <summary>
        /// An unknown type gets Classic's metadata instead of null. A MetaMap without Classic would
        /// therefore throw here.
        /// </summary>
        public static SpecialRoundMeta GetMeta(SpecialRoundType type)
        {
            SpecialRoundMeta meta;
            // TryGetValue keeps a missing type from throwing, and only the fallback indexer needs
            // Classic to be present.
            if (!MetaMap.TryGetValue(type, out meta))
                return MetaMap[SpecialRoundType.Classic];
            return meta;
        }

        public static int ModeBit(SpecialRoundType type)
        {
            // The bit index is the enum value minus one. For example, a type with value 9 gets
            // index 8 and bit 256.
            int index = (int)type - 1;
            // A type outside the twelve indexes gets 0, which callers treat as having no bit.
            // SetModeEnabled ignores it, and IsModeEnabled reads it as off.
            if (index < 0 || index >= 12) return 0;
            // Each valid type maps to exactly one bit, so bits OR into a mask without clashing.
            return 1 << index;
        }

        /// <summary>
        /// Lists the same twelve types that have MetaMap entries, that is, every entry except
        /// Classic.
        /// </summary>
        public static readonly SpecialRoundType[] SpecialModes = new SpecialRoundType[]
        {
            SpecialRoundType.KingOfBopls,
            SpecialRoundType.OnePocket,
            SpecialRoundType.Chaos,
            SpecialRoundType.Mercenaries,
            SpecialRoundType.Conspiracy,
            SpecialRoundType.TickTockKQ,
            SpecialRoundType.TimeGlitch,
            SpecialRoundType.Shadows,
            SpecialRoundType.AnimeMirror,
            SpecialRoundType.Hunger,
            SpecialRoundType.Overdrive,
            SpecialRoundType.KingOfTheHill,
        };

        /// <summary>
        /// The indexer-style initializer assigns entries one by one, so a repeated key would
        /// silently replace an earlier entry instead of throwing.
        /// </summary>
        private static readonly Dictionary<SpecialRoundType, SpecialRoundMeta> MetaMap =
            new Dictionary<SpecialRoundType, SpecialRoundMeta>
        {
            [SpecialRoundType.Classic] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Classic,
                Title = "КЛАССИЧЕСКИЙ РАУНД",
                Subtitle = "Обычные правила Bopl Battle — без модификаторов",
                ShortTag = "КЛАССИКА",
                DefaultRounds = 10,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(1f, 0.62f, 0.14f, 1f),
                SecondaryColor = new Color(0.24f, 0.72f, 1f, 1f),
                BgColor = new Color(0.11f, 0.24f, 0.42f, 0.96f),
            },
            [SpecialRoundType.KingOfBopls] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.KingOfBopls,
                Title = "КОРОЛЬ БУБЛОВ",
                Subtitle = "1 босс с 3 жизнями против команды. Не бей своих!",
                ShortTag = "КОРОЛЬ БУБЛОВ",
                DefaultRounds = 4,
                MinPlayers = 3,
                SuddenDeathSeconds = 240,
                PrimaryColor = new Color(1f, 0.82f, 0.2f, 1f),
                SecondaryColor = new Color(0.95f, 0.3f, 0.22f, 1f),
                BgColor = new Color(0.18f, 0.07f, 0.1f, 0.97f),
            },
            [SpecialRoundType.OnePocket] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.OnePocket,
                Title = "ОДНОКАРМАННИКИ",
                Subtitle = "Только один слот способности. Дропы меняют его на лету",
                ShortTag = "1 КАРМАН",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(0.16f, 0.92f, 0.86f, 1f),
                SecondaryColor = new Color(0.24f, 0.56f, 1f, 1f),
                BgColor = new Color(0.06f, 0.14f, 0.22f, 0.96f),
            },
            [SpecialRoundType.Chaos] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Chaos,
                Title = "ХАОС",
                Subtitle = "Способок нет — случайное безумное событие каждые 10 сек",
                ShortTag = "ХАОС",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(1f, 0.16f, 0.68f, 1f),
                SecondaryColor = new Color(0.12f, 0.95f, 1f, 1f),
                BgColor = new Color(0.12f, 0.04f, 0.18f, 0.97f),
            },
            [SpecialRoundType.Mercenaries] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Mercenaries,
                Title = "НАЁМНИКИ",
                Subtitle = "Выбирай контракты, копи стаки усилений — провал = смерть",
                ShortTag = "НАЁМНИКИ",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 240,
                PrimaryColor = new Color(0.96f, 0.18f, 0.2f, 1f),
                SecondaryColor = new Color(1f, 0.72f, 0.22f, 1f),
                BgColor = new Color(0.12f, 0.11f, 0.13f, 0.97f),
            },
            [SpecialRoundType.Conspiracy] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Conspiracy,
                Title = "ТАЙНЫЙ ЗАГОВОР",
                Subtitle = "Король, Телохранитель и Убийцы — роли скрыты",
                ShortTag = "ЗАГОВОР",
                DefaultRounds = 4,
                MinPlayers = 4,
                SuddenDeathSeconds = 180,
                PrimaryColor = new Color(0.76f, 0.34f, 1f, 1f),
                SecondaryColor = new Color(1f, 0.82f, 0.24f, 1f),
                BgColor = new Color(0.13f, 0.05f, 0.2f, 0.97f),
            },
            [SpecialRoundType.TickTockKQ] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.TickTockKQ,
                Title = "ТИК-ТАК, KILLER QUEEN",
                Subtitle = "Передай Первую Бомбу другому, пока таймер не дошёл до нуля",
                ShortTag = "ТИК-ТАК KQ",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(1f, 0.36f, 0.74f, 1f),
                SecondaryColor = new Color(1f, 0.84f, 0.26f, 1f),
                BgColor = new Color(0.18f, 0.06f, 0.16f, 0.97f),
            },
            [SpecialRoundType.TimeGlitch] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.TimeGlitch,
                Title = "ВРЕМЕННОЙ СБОЙ",
                Subtitle = "Каждые 15 сек арена ловит откат Mandom, стоп времени или сброс КД",
                ShortTag = "СБОЙ ВРЕМЕНИ",
                DefaultRounds = 4,
                MinPlayers = 2,
                SuddenDeathSeconds = 180,
                PrimaryColor = new Color(0.28f, 0.88f, 1f, 1f),
                SecondaryColor = new Color(1f, 0.8f, 0.26f, 1f),
                BgColor = new Color(0.05f, 0.12f, 0.2f, 0.97f),
            },
            [SpecialRoundType.Shadows] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Shadows,
                Title = "ТЕНИ ВО ТЬМЕ",
                Subtitle = "Все в чёрных силуэтах среди фальшивых теней — не выдай себя",
                ShortTag = "ТЕНИ",
                DefaultRounds = 4,
                MinPlayers = 2,
                SuddenDeathSeconds = 180,
                PrimaryColor = new Color(0.95f, 0.12f, 0.18f, 1f),
                SecondaryColor = new Color(0.55f, 0.42f, 0.62f, 1f),
                BgColor = new Color(0.04f, 0.03f, 0.06f, 0.97f),
            },
            [SpecialRoundType.AnimeMirror] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.AnimeMirror,
                Title = "АНИМЕ-ЗЕРКАЛО",
                Subtitle = "Всем выдан один и тот же безумный билд способностей с КД -45%",
                ShortTag = "ЗЕРКАЛО",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(0.52f, 0.94f, 1f, 1f),
                SecondaryColor = new Color(0.82f, 0.62f, 1f, 1f),
                BgColor = new Color(0.08f, 0.13f, 0.22f, 0.96f),
            },
            [SpecialRoundType.Hunger] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Hunger,
                Title = "ГОЛОД",
                Subtitle = "Твой бубл тает — собирай сферы энергии или убивай, чтобы не исчезнуть",
                ShortTag = "ГОЛОД",
                DefaultRounds = 4,
                MinPlayers = 2,
                SuddenDeathSeconds = 180,
                PrimaryColor = new Color(0.36f, 0.98f, 0.34f, 1f),
                SecondaryColor = new Color(0.84f, 1f, 0.24f, 1f),
                BgColor = new Color(0.05f, 0.15f, 0.08f, 0.97f),
            },
            [SpecialRoundType.Overdrive] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.Overdrive,
                Title = "ОВЕРДРАЙВ",
                Subtitle = "КД -75% и мощная отдача — каждый каст раздувает тебя до гиганта!",
                ShortTag = "ОВЕРДРАЙВ",
                DefaultRounds = 5,
                MinPlayers = 2,
                SuddenDeathSeconds = 120,
                PrimaryColor = new Color(1f, 0.5f, 0.12f, 1f),
                SecondaryColor = new Color(1f, 0.88f, 0.22f, 1f),
                BgColor = new Color(0.19f, 0.08f, 0.03f, 0.97f),
            },
            [SpecialRoundType.KingOfTheHill] = new SpecialRoundMeta
            {
                Type = SpecialRoundType.KingOfTheHill,
                Title = "ЦАРЬ ГОРЫ",
                Subtitle = "Удерживай золотую зону до 100%, чтобы сокрушить всех остальных",
                ShortTag = "ЦАРЬ ГОРЫ",
                DefaultRounds = 4,
                MinPlayers = 2,
                SuddenDeathSeconds = 180,
                PrimaryColor = new Color(1f, 0.84f, 0.2f, 1f),
                SecondaryColor = new Color(0.28f, 0.82f, 1f, 1f),
                BgColor = new Color(0.09f, 0.14f, 0.24f, 0.97f),
            },
        };
    }
}
