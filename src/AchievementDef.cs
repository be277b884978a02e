using System;
using UnityEngine;

namespace BoplAnimePack
{
    /// <summary>
    /// Plain data holder. Id is the key for unlock lookups in the audit dump.
    /// </summary>
    public sealed class AchievementDef
    {
        public string Id;
        public string Title;
        public string Description;
        public AchievementRarity Rarity;
        public int TargetProgress;       // 0 = one-shot; >0 = кол-во событий до разблокировки счётчика
        public Func<Sprite> IconGetter;  // ленивый геттер, чтобы спрайт создавался при первом показе
    }
}
