namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Достижения особых раундов. Each text states the condition checked where the mode unlocks it.
    /// </summary>
    public static class SpecialRoundAchievements
    {
        private static bool _registered;

        /// <summary>
        /// Guard flag so repeated calls register each definition only once.
        /// </summary>
        public static void EnsureRegistered()
        {
            if (_registered) return;
            _registered = true;

            Add("king_teamwork", "Свергнуть короля", "Будь в отряде, когда Король Бублов падёт.", AchievementRarity.Normal, SpecialRoundType.KingOfBopls);
            Add("king_flawless_team", "Без потерь", "Свергни Короля Бублов, не потеряв ни одного бойца отряда.", AchievementRarity.Hard, SpecialRoundType.KingOfBopls);
            Add("king_no_ballast", "Без балласта", "Перебей весь свой отряд, а затем добей Короля Бублов сам.", AchievementRarity.Extreme, SpecialRoundType.KingOfBopls);
            Add("king_sweet", "Сладкая парочка", "Останьтесь вдвоём: Король на последней жизни и боец, перебивший весь свой отряд.", AchievementRarity.Extreme, SpecialRoundType.KingOfBopls);
            Add("king_absolute_ruler", "Абсолютный монарх", "Будучи Королём Бублов, доживи до конца раунда.", AchievementRarity.Hard, SpecialRoundType.KingOfBopls);
            Add("chaos_seen_all", "Повидал всё", "Увидь 30 разных событий Хаоса.", AchievementRarity.Hard, SpecialRoundType.Chaos);
            Add("chaos_survivor", "Дитя хаоса", "Доживи до конца раунда Хаоса.", AchievementRarity.Normal, SpecialRoundType.Chaos);
            Add("conspiracy_regicide", "Цареубийца", "Убей Короля заговора первым убийством раунда, не будучи его Телохранителем.", AchievementRarity.Hard, SpecialRoundType.Conspiracy);
            Add("conspiracy_friendly_fire", "Неблагодарный король", "Будучи Королём заговора, убей своего Телохранителя.", AchievementRarity.Normal, SpecialRoundType.Conspiracy);
            Add("conspiracy_bodyguard", "Верный щит", "Будучи Телохранителем, сохрани Короля живым до конца раунда.", AchievementRarity.Normal, SpecialRoundType.Conspiracy);
            Add("timeglitch_survivor", "Вне времени", "Переживи 4 временных сбоя за один раунд.", AchievementRarity.Normal, SpecialRoundType.TimeGlitch);
            Add("timeglitch_dejavu", "Дежавю", "Добей игрока, которого от тебя уже спас временной сбой.", AchievementRarity.Hard, SpecialRoundType.TimeGlitch);
            Add("mirror_master", "Мастер зеркал", "Победи в 3 разных пресетах Аниме-Зеркала.", AchievementRarity.Hard, SpecialRoundType.AnimeMirror);
            Add("hunger_brink", "На грани истощения", "Доживи до конца раунда Голода с массой ниже 38%.", AchievementRarity.Hard, SpecialRoundType.Hunger);
            Add("overdrive_titan", "Титан", "Закончи раунд Овердрайва живым, раздувшись до 2x.", AchievementRarity.Normal, SpecialRoundType.Overdrive);
            Add("shadows_hunter", "Охотник во тьме", "Убей 2 игроков за раунд Теней, ни разу не ударив по фальшивой тени.", AchievementRarity.Hard, SpecialRoundType.Shadows);
            Add("shadows_impostor", "Самозванец", "Доживи до конца раунда Теней, не применив ни одной способности.", AchievementRarity.Normal, SpecialRoundType.Shadows);
            Add("koth_pacifist", "Мирный царь", "Захвати зону Царя Горы, никого не убив своими руками.", AchievementRarity.Normal, SpecialRoundType.KingOfTheHill);
        }

        private static void Add(string id, string title, string description, AchievementRarity rarity, SpecialRoundType mode)
        {
            ModAchievements.Register(new AchievementDef
            {
                Id = id,
                Title = title,
                Description = description,
                Rarity = rarity,
                TargetProgress = 1,
                IconGetter = () => SpecialRoundBannerArt.GetEmblemSprite(mode)
            });
        }
    }
}
