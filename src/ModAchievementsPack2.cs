/*
 * Defines a second set of mod achievements and decides, from per-round state, when the local
 * player or another player earns them. Harmony patches drive the round: the PreLevelLoad prefix
 * resets state through OnRoundStart, the TickSimulation postfix calls TickSim every simulation
 * tick, and the killPlayer postfix passes each confirmed death to OnPlayerKilled. Ability code
 * reports Hando pulls, Boogie Woogie swaps, C-Moon gravity changes and Killer Queen detonations
 * into dictionaries stamped with the simulation tick. OnPlayerKilled compares those stamps with
 * the tick of the death to credit the right player. Round-end achievements are checked once per
 * round, after the game reports that it has ended. Lobby and badge achievements are checked
 * separately through CheckLobbyAchievements.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace BoplAnimePack
{
    /// <summary>
    /// Сборник достижений (вторая часть).
    /// </summary>
    public static class ModAchievementsPack2
    {
        /// <summary>
        /// One-shot guard, so repeated calls to EnsureRegistered do not register the same
        /// definitions a second time.
        /// </summary>
        private static bool _registered;

        /// <summary>
        /// Registers twenty definitions in a fixed order; the numbers in the comments below do not
        /// follow that order. Each IconGetter is a lambda, so the ModAssets sprite is read when the
        /// icon is requested, not when the definition is registered.
        /// </summary>
        public static void EnsureRegistered()
        {
            if (_registered) return;
            // The flag is set before any Register call, so later calls return at once even if
            // registration is still in progress.
            _registered = true;

            // 3. Legend of Lags (Легенда Лагов) — быть в лобби с NIGHTOWL42
            ModAchievements.Register(new AchievementDef
            {
                Id = "legend_of_lags",
                Title = "Легенда Лагов",
                Description = "Окажись в одном Steam-лобби вместе с NIGHTOWL42.",
                Rarity = AchievementRarity.Easy,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconConfusion
            });

            // 4. Justified (Оправдал айкью) — кастовать хендо хазарда и погибнуть
            ModAchievements.Register(new AchievementDef
            {
                Id = "justified_iq",
                Title = "Оправдал айкью",
                Description = "Притяни летающий снаряд или взрывчатку с помощью The Hando и умри от него.",
                Rarity = AchievementRarity.Easy,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconHando
            });

            // 5. Shibab's Betrayal (Дух Щибаба предал владельца) — кастовать фейк и погибнуть от бомбы
            ModAchievements.Register(new AchievementDef
            {
                Id = "shibab_betrayal",
                Title = "Дух Щибаба предал владельца",
                Description = "Погибни от собственной фейк-бомбы Killer Queen.",
                Rarity = AchievementRarity.Easy,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconKillerQueen
            });

            // 1. Custom Son (Сын кастомки) — с 3 кастомками в начале
            ModAchievements.Register(new AchievementDef
            {
                Id = "custom_son",
                Title = "Сын кастомки",
                Description = "Начни раунд с 3 кастомными способностями в своих слотах.",
                Rarity = AchievementRarity.Easy,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconD4C
            });

            // 2. Speedrun Death (Спидран) — умри в первые 120 активных тиков
            ModAchievements.Register(new AchievementDef
            {
                Id = "speedrun_death",
                Title = "Спидран",
                Description = "Умри меньше чем за 2 секунды от начала раунда.",
                Rarity = AchievementRarity.Easy,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconKamikaze
            });

            // 6. Heroes Are Resourceful (Герои имеют доп. извилину) — поймать падающего в воду
            ModAchievements.Register(new AchievementDef
            {
                Id = "heroes_extra_wrinkle",
                Title = "Герои имеют доп. извилину",
                Description = "Поймай противника своим The Hando в момент, когда он падает в воду.",
                Rarity = AchievementRarity.Normal,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconHando
            });

            // 7. Subnautica (Subnautica) — умереть от воды 10 раз
            ModAchievements.Register(new AchievementDef
            {
                Id = "subnautica",
                Title = "Subnautica",
                Description = "Умри, упав в воду, 10 раз за все раунды.",
                Rarity = AchievementRarity.Normal,
                TargetProgress = 10,
                IconGetter = () => ModAssets.IconSoftAndWet
            });

            // 9. Gravity is Cruel (Гравитация — бессердечная сука) — кастовать CMoon и убить
            ModAchievements.Register(new AchievementDef
            {
                Id = "gravity_cruel",
                Title = "Гравитация — бессердечная сука",
                Description = "Отправь противника на гибель сменой гравитации C-Moon.",
                Rarity = AchievementRarity.Normal,
                TargetProgress = 1,
                IconGetter = () => GetIconByKeyword("CMoon", ModAssets.IconZaWarudo)
            });

            // 8. Victory Upside-down (Победа смотря с другой стороны) — победа с перевернутой камерой
            ModAchievements.Register(new AchievementDef
            {
                Id = "victory_other_side",
                Title = "Победа смотря с другой стороны",
                Description = "Победи в раунде, пока у тебя перевёрнута камера от C-Moon.",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => GetIconByKeyword("CMoon", ModAssets.IconZaWarudo)
            });

            // 10. Aura Crushed (Задавил аурой) — победа в 1v1, где противник убил себя
            ModAchievements.Register(new AchievementDef
            {
                Id = "aura_crushed",
                Title = "Задавил аурой",
                Description = "В дуэли 1 на 1 противник должен сам себя убить (упасть в воду или умереть от своего навыка).",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconInfinity
            });

            // 12. Bites the Dust (Bites the Dust) — победа с 2+ убийствами только Killer Queen
            ModAchievements.Register(new AchievementDef
            {
                Id = "bites_the_dust",
                Title = "Bites the Dust",
                Description = "Победи в раунде, используя ТОЛЬКО Killer Queen (и убей бомбой минимум 2 игроков).",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconKillerQueen
            });

            // 13. What a God (Какой же ты бог?) — пережить Black Sun 3 раза
            ModAchievements.Register(new AchievementDef
            {
                Id = "what_a_god",
                Title = "Какой же ты бог?",
                Description = "Выживи внутри вражеского измерения Black Sun 3 раза за все раунды.",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 3,
                IconGetter = () => ModAssets.IconBlackSun
            });

            // 14. Exchange Courtesies (Обмен любезностями) — умереть из-за обмена через Boogie Woogie
            ModAchievements.Register(new AchievementDef
            {
                Id = "exchange_courtesies",
                Title = "Обмен любезностями",
                Description = "Поменяйся местами с врагом через Boogie Woogie так, чтобы он погиб за 1.5 секунды.",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => GetIconByKeyword("Boogie", ModAssets.IconZaWarudo)
            });

            // 11. Return to Sender (Вернул отправителю) — притянуть летающий предмет и убить врага
            ModAchievements.Register(new AchievementDef
            {
                Id = "return_to_sender",
                Title = "Вернул отправителю",
                Description = "Притяни своим The Hando чужой снаряд или взрывчатку так, чтобы она убила врага.",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconHando
            });

            // 15. Base Solves (База решает) — победа с 3 ванильными против кастомок
            ModAchievements.Register(new AchievementDef
            {
                Id = "base_wins",
                Title = "База решает",
                Description = "Победи в раунде с 3 ванильными способностями против игроков с кастомками.",
                Rarity = AchievementRarity.Hard,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconStrongHit
            });

            // «Без рук»
            ModAchievements.Register(new AchievementDef
            {
                Id = "no_hands",
                Title = "Без рук",
                Description = "Победи в раунде, ни разу не использовав ни одну способность (двигаться и прыгать можно).",
                Rarity = AchievementRarity.Extreme,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconStrongHit
            });

            // 16. Untouchable (Неприкасаемый) — остановить Бесконечностью 5 снарядов
            ModAchievements.Register(new AchievementDef
            {
                Id = "untouchable",
                Title = "Неприкасаемый",
                Description = "Останови Бесконечностью (Infinity) минимум 5 снарядов или объектов за одно использование.",
                Rarity = AchievementRarity.Secret,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconInfinity
            });

            // 17. Same Vibe (Свои люди) — задекорить бейдж, который есть у кого-то другого
            ModAchievements.Register(new AchievementDef
            {
                Id = "same_vibe",
                Title = "Свои люди",
                Description = "Надень в Steam-лобби точно такой же бейджик, как у другого игрока.",
                Rarity = AchievementRarity.Secret,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconD4C
            });

            // 18. Gooner Boobs (Гунер Бубов) — получить все остальные достижения
            ModAchievements.Register(new AchievementDef
            {
                Id = "gooner_boobs",
                Title = "Гунер Бубов",
                Description = "Получи абсолютно все остальные достижения мода. Легенда Bopl Anime Pack.",
                Rarity = AchievementRarity.Secret,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconTusk4
            });

            // 19. I Avenged You (Я отомстил тебе) — убить владельца Black Sun внутри его измерения через Hide and Seek
            ModAchievements.Register(new AchievementDef
            {
                Id = "i_avenged_you",
                Title = "Я отомстил тебе",
                Description = "Убей владельца Black Sun внутри его измерения способностью Hide & Seek (Lord X).",
                Rarity = AchievementRarity.Secret,
                TargetProgress = 1,
                IconGetter = () => ModAssets.IconHideAndSeek
            });
        }

        // ----------------------------------------------------
        // Осколки данных для кросс-проверок
        // ----------------------------------------------------
        private static bool _localAllVanillaVsCustom = false;
        /// <summary>
        /// Set by TickSim on the first ability-button press of the local player from the eighth
        /// active tick on; it blocks no_hands at round end.
        /// </summary>
        private static bool _localUsedAnyAbility = false;
        /// <summary>
        /// Set when a pressed slot does not hold a KillerQueenAbility, or when the slot cannot be
        /// read; it blocks bites_the_dust.
        /// </summary>
        private static bool _localUsedNonKqAbility = false;
        /// <summary>
        /// Set when the local player kills someone outside the 35-tick window after their own
        /// Killer Queen detonation.
        /// </summary>
        private static bool _localKilledNonKq = false;
        /// <summary>
        /// Local Killer Queen kills this round; bites_the_dust needs at least 2.
        /// </summary>
        private static int _localKqKillsThisRound = 0;
        /// <summary>
        /// Becomes true once only two players are alive and one of them is local; it is not cleared
        /// again until the next round start.
        /// </summary>
        private static bool _entered1v1 = false;
        /// <summary>
        /// Id of the other player in the current duel; -1 means no duel has been seen.
        /// </summary>
        private static int _duelEnemyId = -1;
        /// <summary>
        /// Set when the duel opponent dies by their own hand, by an out-of-range killer id, or in
        /// water; aura_crushed also needs a local win.
        /// </summary>
        private static bool _duelEnemySelfDied = false;
        /// <summary>
        /// Instance id of the hazard the Hando hit, or 0 when none is known; OnPlayerKilled prefers
        /// it over ModAchievements.ActiveArrowInstanceId.
        /// </summary>
        private static int _activeCollidingGoId = 0;

        /// <summary>
        /// Maps victim to the swapping caster and the tick of the swap; each new swap overwrites
        /// the earlier one, so only the latest counts.
        /// </summary>
        private static readonly Dictionary<int, (int casterId, int tick)> BoogieSwaps = new Dictionary<int, (int casterId, int tick)>(); // victimId -> casterId
        /// <summary>
        /// Maps victim to the C-Moon caster and the tick of the change; as with swaps, only the
        /// latest entry per victim is kept.
        /// </summary>
        private static readonly Dictionary<int, (int casterId, int tick)> CMoonAffected = new Dictionary<int, (int casterId, int tick)>(); // victimId -> casterId
        /// <summary>
        /// Tick of each owner's latest Killer Queen detonation. It feeds both shibab_betrayal (the
        /// owner dies) and bites_the_dust (the owner kills).
        /// </summary>
        private static readonly Dictionary<int, int> KqDetonateTick = new Dictionary<int, int>(); // ownerId -> tick
        /// <summary>
        /// Maps a pulled object's instance id to the puller and the tick of the pull, so a later
        /// death caused by that object can be traced to the puller.
        /// </summary>
        private static readonly Dictionary<int, (int casterId, int tick)> HandoPulledHazards = new Dictionary<int, (int casterId, int tick)>(); // objectInstanceId -> casterId
        /// <summary>
        /// Tick of each caster's latest hazard pull; it is used for justified_iq when the object
        /// that killed the victim is not known.
        /// </summary>
        private static readonly Dictionary<int, int> HandoLastHazardPullTick = new Dictionary<int, int>(); // casterId -> tick

        /// <summary>
        /// Reflection handles to private game fields. Every use checks them for null before
        /// reading.
        /// </summary>
        private static readonly FieldInfo SteamLobbyField = HarmonyLib.AccessTools.Field(typeof(SteamManager), "currentLobby");
        private static readonly FieldInfo SlimeAbilitiesField = HarmonyLib.AccessTools.Field(typeof(SlimeController), "abilities");

        /// <summary>
        /// Scans the public static Sprite fields of ModAssets for the first one whose name contains
        /// the keyword in any letter case and whose value is not null. If several fields match, the
        /// one returned depends on reflection order. If no field matches, or all matches are still
        /// null, the fallback sprite is returned.
        /// </summary>
        private static Sprite GetIconByKeyword(string keyword, Sprite fallback)
        {
            var fields = typeof(ModAssets).GetFields(BindingFlags.Public | BindingFlags.Static);
            foreach (var f in fields)
            {
                if (f.FieldType == typeof(Sprite) && f.Name.IndexOf(keyword, StringComparison.OrdinalIgnoreCase) >= 0)
                {
                    var s = f.GetValue(null) as Sprite;
                    if (s != null) return s;
                }
            }
            return fallback;
        }

        // ----------------------------------------------------
        // Публичные методы-хуки
        // ----------------------------------------------------

        /// <summary>
        /// Регистрирует попадание Хендо якорем в летящего врага. При подлете ниже воды — проверяем на бездну.
        /// </summary>
        public static void NotifyHandoPulledEnemy(int casterId, SlimeController enemy, Vec2 oldPos)
        {
            // Credits heroes_extra_wrinkle to the caster only if three checks pass: the pulled
            // enemy is airborne, is falling fast, and started near or below the water. Any failing
            // check returns without an unlock.
            if (enemy == null || enemy.body == null) return;
            // Если приземлился - не бездна
            PlayerPhysics physics = enemy.GetComponent<PlayerPhysics>();
            // A grounded enemy is standing on something, so the pull did not save them from a
            // fall.
            if (physics != null && physics.IsGrounded()) return;

            // Если падает недостаточно быстро - не бездна (значит это падение сверху на платформу и т.д.)
            Vec2 finalVel = enemy.body.selfImposedVelocity + enemy.body.externalVelocity;
            // The body's own and external velocities are summed. A y of -0.5 is above the -0.8
            // threshold and returns early; -1.2 passes.
            if (finalVel.y > (Fix)(-0.8)) return;

            Fix waterLevel = ModStats.GetCurrentWaterLevel();
            // The start point must be no more than 10.5 units above the current water level. With
            // water at 0, an oldPos.y of 8 passes and 12 fails; any point under water passes.
            if (oldPos.y <= waterLevel + (Fix)10.5)
            {
                ModAchievements.TryUnlockForPlayer(casterId, "heroes_extra_wrinkle");
            }
        }

        /// <summary>
        /// Регистрирует захват летающего снаряда / взрывчатки якорем.
        /// </summary>
        public static void NotifyHandoPulledHazard(int casterId, int objectInstanceId)
        {
            // Stamps use simulation ticks, so every time window in OnPlayerKilled is counted in
            // ticks.
            int tick = Updater.SimulationTicks;
            // Keyed by object, so a death caused by this object can credit the puller
            // (return_to_sender) or the puller themselves (justified_iq).
            HandoPulledHazards[objectInstanceId] = (casterId, tick);
            // Keyed by caster, for the fallback path in OnPlayerKilled.
            HandoLastHazardPullTick[casterId] = tick;
        }

        /// <summary>
        /// Регистрирует смену позиций через Boogie Woogie.
        /// </summary>
        public static void NotifyBoogieSwap(int casterId, int victimId)
        {
            // A swap with oneself is ignored, so a caster is never credited for their own death
            // through this record.
            if (casterId == victimId) return;
            BoogieSwaps[victimId] = (casterId, Updater.SimulationTicks);
        }

        /// <summary>
        /// Регистрирует смену гравитации через C-Moon.
        /// </summary>
        public static void NotifyCMoonAffected(int victimId, int casterId)
        {
            // Self-targeting is dropped for the same reason as in NotifyBoogieSwap.
            if (victimId == casterId) return;
            CMoonAffected[victimId] = (casterId, Updater.SimulationTicks);
        }

        /// <summary>
        /// Регистрирует активацию взрыва бомбой Killer Queen.
        /// </summary>
        public static void NotifyKqDetonate(int ownerId)
        {
            // Only the latest detonation per owner is kept; the 35-tick windows in OnPlayerKilled
            // are measured from it.
            KqDetonateTick[ownerId] = Updater.SimulationTicks;
        }

        /// <summary>
        /// Проверка бейджиков Steam и пересечения в списке лобби.
        /// Вызывается из пересборки бейджей в лобби.
        /// </summary>
        public static void CheckLobbyAchievements()
        {
            // 1. Legend of Lags (Легенда Лагов)
            if (!ModAchievements.IsUnlocked("legend_of_lags"))
            {
                // Any exception from reflection or the Steam objects is swallowed, so a failure
                // here cannot stop the same_vibe check that follows.
                try
                {
                    SteamManager sm = SteamManager.instance;
                    // The lobby is read from a private field, and its Members and Name properties
                    // are looked up by name at run time, so a missing member just yields null and
                    // skips the check.
                    object lobby = sm != null && SteamLobbyField != null ? SteamLobbyField.GetValue(sm) : null;
                    if (lobby != null)
                    {
                        var membersProp = lobby.GetType().GetProperty("Members", BindingFlags.Public | BindingFlags.Instance);
                        var members = membersProp?.GetValue(lobby) as System.Collections.IEnumerable;
                        if (members != null)
                        {
                            foreach (var mem in members)
                            {
                                if (mem == null) continue;
                                var nameProp = mem.GetType().GetProperty("Name", BindingFlags.Public | BindingFlags.Instance);
                                string name = nameProp?.GetValue(mem) as string;
                                // Case-insensitive substring match on each member's display name
                                // against one fixed name; the first hit unlocks and ends the loop.
                                if (!string.IsNullOrEmpty(name) && name.IndexOf("NIGHTOWL42", StringComparison.OrdinalIgnoreCase) >= 0)
                                {
                                    ModAchievements.UnlockLocal("legend_of_lags");
                                    break;
                                }
                            }
                        }
                    }
                }
                catch { }
            }

            // 2. Same Vibe (Свои люди)
            if (!ModAchievements.IsUnlocked("same_vibe") && !string.IsNullOrEmpty(ModAchievements.EquippedBadgeId))
            {
                // Only runs when an equipped badge exists, so an empty badge id can never produce
                // a match.
                List<SteamConnection> conns = ModAchievements.GetConnectedLobbyPlayers();
                if (conns != null)
                {
                    string myBadge = ModAchievements.EquippedBadgeId;
                    // The local Steam id is used to skip the player's own connection in the loop
                    // below.
                    string mySteam = ModStats.GetLocalSteamId();
                    for (int i = 0; i < conns.Count; i++)
                    {
                        string sid = ModAchievements.GetConnectionSteamId(conns[i]);
                        // Connections with no Steam id, or with the local id, are skipped, so the
                        // local badge is never matched against itself.
                        if (!string.IsNullOrEmpty(sid) && !string.Equals(sid, mySteam, StringComparison.Ordinal))
                        {
                            string badge = ModAchievements.GetRemoteBadge(sid);
                            // Ordinal comparison against a non-empty local badge. A remote player
                            // whose badge is unknown cannot match, because string.Equals with a
                            // null and a non-null string returns false.
                            if (string.Equals(badge, myBadge, StringComparison.Ordinal))
                            {
                                ModAchievements.UnlockLocal("same_vibe");
                                break;
                            }
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Обнуление состояния на старте раунда. Проверка кастомок при старте.
        /// </summary>
        public static void OnRoundStart()
        {
            // Clears every per-round value, including the tick counter, the one-shot guards and
            // the tick-stamped dictionaries. Without this, deaths in a new round could be matched
            // against swaps, pulls or detonations from the previous one.
            _activeTicks = 0;
            _loadoutChecked = false;
            _roundEndChecked = false;
            _roundWasActive = false;
            _localAllVanillaVsCustom = false;
            _localUsedAnyAbility = false;
            _localUsedNonKqAbility = false;
            _localKilledNonKq = false;
            _localKqKillsThisRound = 0;
            _entered1v1 = false;
            _duelEnemyId = -1;
            _duelEnemySelfDied = false;
            _activeCollidingGoId = 0;
            BoogieSwaps.Clear();
            CMoonAffected.Clear();
            KqDetonateTick.Clear();
            HandoPulledHazards.Clear();
            HandoLastHazardPullTick.Clear();
        }

        /// <summary>
        /// Counts ticks since players spawned in the current round; loadout checks, button
        /// tracking, speedrun_death and no_hands all read it.
        /// </summary>
        private static int _activeTicks = 0;
        private static bool _loadoutChecked = false;
        /// <summary>
        /// One-shot guard: round-end achievements are evaluated at most once per round.
        /// </summary>
        private static bool _roundEndChecked = false;
        /// <summary>
        /// Ensures CheckRoundEnd only runs after at least one active tick, so an ended state left
        /// over from before spawning does not count.
        /// </summary>
        private static bool _roundWasActive = false;

        /// <summary>
        /// Вызывается каждый тик симуляции. Сбор данных для проверок типа «без рук» или «задавил аурой».
        /// </summary>
        public static void TickSim()
        {
            // Раунд окончен — только итоговая проверка
            if (GameSessionHandler.HasGameEnded())
            {
                // After the game ends only the final check runs. CheckRoundEnd guards itself, so
                // calling it on every later tick is harmless.
                CheckRoundEnd();
                return;
            }

            // Nothing is counted before players spawn, so _activeTicks starts at the first spawned
            // tick.
            if (!Abilities.MandomReworkManager.ArePlayersSpawned()) return;

            _roundWasActive = true;
            _activeTicks++;

            PlayerHandler ph = PlayerHandler.Get();
            if (ph == null) return;
            List<Player> ps = ph.PlayerList();
            if (ps == null) return;

            // Проверяем стартовые лоадауты через несколько тиков
            if (!_loadoutChecked && _activeTicks >= 12)
            {
                // Loadouts are inspected once, on the twelfth active tick. The flag is set first,
                // so this never repeats within a round.
                _loadoutChecked = true;
                CheckStartingLoadouts(ps);
            }

            // Считаем живых
            int liveCount = 0;
            // otherPlayerId ends up as the last live non-local player in list order.
            bool hasLocal = false;
            int otherPlayerId = -1;

            for (int i = 0; i < ps.Count; i++)
            {
                Player p = ps[i];
                if (p != null && p.IsAlive)
                {
                    liveCount++;
                    if (Abilities.DimensionIsolation.IsPlayerLocalReliable(p.Id))
                    {
                        hasLocal = true;
                    }
                    else
                    {
                        otherPlayerId = p.Id;
                    }
                }
            }

            // 1v1 дуэль отслеживаем
            if (liveCount == 2 && hasLocal && otherPlayerId >= 0)
            {
                // The audit text is written only when the duel first starts or the opponent
                // changes, not on every tick.
                if (!_entered1v1 || _duelEnemyId != otherPlayerId)
                {
                    ModAchievementAudit.SetCondition("aura_crushed", $"OK (1v1 против ID={otherPlayerId})");
                }
                _entered1v1 = true;
                _duelEnemyId = otherPlayerId;
            }

            // Отслеживаем нажатия ГГ в реальном времени (с 8-го тика)
            if (_activeTicks >= 8)
            {
                // Button presses in the first seven active ticks are ignored.
                for (int i = 0; i < ps.Count; i++)
                {
                    Player p = ps[i];
                    if (p != null && p.IsAlive && Abilities.DimensionIsolation.IsPlayerLocalReliable(p.Id))
                    {
                        // A press of any of the three ability slots counts as using an ability.
                        bool pressingAbility = p.AbilityButtonIsDown(0) || p.AbilityButtonIsDown(1) || p.AbilityButtonIsDown(2);
                        if (pressingAbility)
                        {
                            // Only the first press is recorded, together with the tick on which it
                            // happened.
                            if (!_localUsedAnyAbility)
                            {
                                _localUsedAnyAbility = true;
                                ModAchievementAudit.SetCondition("no_hands", $"ПРОВАЛ (тик {_activeTicks}: нажата способность)");
                            }

                            if (!_localUsedNonKqAbility)
                            {
                                // Определяем, нажата ли НЕ-KQ кнопка
                                SlimeController slime = Abilities.VfxHelper.FindSlimeByPlayerId(p.Id);
                                // Reads the slime's private ability list so each pressed slot can
                                // be matched with the ability it holds.
                                var abilities = slime != null ? SlimeAbilitiesField?.GetValue(slime) as System.Collections.IList : null;

                                for (int s = 0; s < 3; s++)
                                {
                                    if (p.AbilityButtonIsDown(s))
                                    {
                                        // A pressed slot counts as non-Killer Queen when the list
                                        // cannot be read, when the slot index is out of range, or
                                        // when the slot holds another ability; in all of these
                                        // cases bites_the_dust is denied.
                                        if (abilities == null || s >= abilities.Count || !(abilities[s] is Abilities.KillerQueenAbility))
                                        {
                                            _localUsedNonKqAbility = true;
                                        }
                                    }
                                }
                            }
                        }
                        // Only the first live local player in the list is examined each tick.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Считает стартовые кастомки у игроков.
        /// </summary>
        private static void CheckStartingLoadouts(List<Player> players)
        {
            bool foundVanillaOnly = false;
            bool foundCustom = false;

            for (int i = 0; i < players.Count; i++)
            {
                Player p = players[i];
                // Dead players are skipped, so only players alive at the check affect custom_son
                // and base_wins.
                if (p == null || !p.IsAlive) continue;

                SlimeController slime = Abilities.VfxHelper.FindSlimeByPlayerId(p.Id);
                var abilities = slime != null ? SlimeAbilitiesField?.GetValue(slime) as System.Collections.IList : null;
                // A player whose ability list cannot be read is skipped entirely.
                if (abilities == null) continue;

                int customCount = 0;
                int slotsTotal = 0;

                for (int j = 0; j < abilities.Count; j++)
                {
                    var a = abilities[j];
                    if (a == null) continue;
                    // slotsTotal counts only non-null slots, so empty slots neither count as
                    // vanilla nor as custom.
                    slotsTotal++;

                    // An ability is custom if it derives from CustomInstantAbility or if its
                    // type's namespace starts with BoplAnimePack; a type with no namespace counts
                    // as vanilla.
                    bool isCustom = (a is Abilities.CustomInstantAbility || (a.GetType().Namespace?.StartsWith("BoplAnimePack", StringComparison.Ordinal) ?? false));
                    if (isCustom) customCount++;
                }

                // Достижение «Сын кастомки»
                if (Abilities.DimensionIsolation.IsPlayerLocalReliable(p.Id))
                {
                    // Three or more custom slots on the local player unlock custom_son
                    // immediately, without waiting for the round to end.
                    if (customCount >= 3)
                    {
                        ModAchievements.UnlockLocal("custom_son");
                    }

                    // Задача «База решает»: локальный игрок — чистый ванильник
                    if (slotsTotal >= 3 && customCount == 0)
                    {
                        // The local player needs at least three filled slots, none of them custom.
                        foundVanillaOnly = true;
                    }
                }
                else
                {
                    if (customCount > 0)
                    {
                        // A single custom ability on any live remote player is enough.
                        foundCustom = true;
                    }
                }
            }

            // Example: the local player has 3 vanilla slots and one opponent has 1 custom slot,
            // giving true. If every opponent is vanilla, the result is false and base_wins cannot
            // unlock this round.
            _localAllVanillaVsCustom = foundVanillaOnly && foundCustom;
        }

        /// <summary>
        /// Сохраняет ID летящего снаряда, в который воткнулось хендо (для хазардных достижений).
        /// </summary>
        internal static void SetActiveCollidingGo(int goInstanceId)
        {
            // Overwritten on each call, and reset to 0 only at round start.
            _activeCollidingGoId = goInstanceId;
        }

        /// <summary>
        /// Вызывается при смерти игрока.
        /// </summary>
        public static void OnPlayerKilled(PlayerCollision victimCol, int killerId, CauseOfDeath cause)
        {
            // Only called for confirmed kills. Each block below is checked on its own, so one
            // death can credit several achievements.
            if (victimCol == null) return;
            int victimId = victimCol.GetPlayerId();
            int tick = Updater.SimulationTicks;

            bool isLocal = Abilities.DimensionIsolation.IsPlayerLocalReliable(victimId);
            // Whether the death counts as a water death is decided by ModStats from the collision
            // and the cause.
            bool inWater = ModStats.IsDeathInWater(victimCol, cause);

            // Speedrun Death
            if (isLocal && _activeTicks > 0 && _activeTicks <= 120)
            {
                // The local player must die within active ticks 1 to 120; a death before any
                // active tick has been counted does not qualify.
                ModAchievements.UnlockLocal("speedrun_death");
            }

            // Subnautica
            if (isLocal && inWater)
            {
                // Adds one step per local water death. Progress carries across rounds, with a
                // target of 10.
                ModAchievements.AddProgressLocal("subnautica", 1);
            }

            // Shibab's Betrayal
            if (KqDetonateTick.TryGetValue(victimId, out int killDetTick))
            {
                // The cause of death is not checked; any death within 35 ticks of the victim's own
                // detonation counts. Detonation at tick 1000 and death at 1030 gives 30, which
                // unlocks; death at 1040 does not.
                if (tick - killDetTick <= 35)
                {
                    ModAchievements.TryUnlockForPlayer(victimId, "shibab_betrayal");
                }
            }

            // Justified (Оправдал айкью) и Вернул отправителю
            int collidingId = _activeCollidingGoId != 0 ? _activeCollidingGoId : ModAchievements.ActiveArrowInstanceId;
            // The colliding object must have been pulled by a Hando within the last 210 ticks.
            if (collidingId != 0 && HandoPulledHazards.TryGetValue(collidingId, out var hazardPull) && tick - hazardPull.tick <= 210)
            {
                // If the victim pulled the object themselves they earn justified_iq; otherwise the
                // puller earns return_to_sender.
                if (victimId == hazardPull.casterId)
                {
                    ModAchievements.TryUnlockForPlayer(victimId, "justified_iq");
                }
                else
                {
                    ModAchievements.TryUnlockForPlayer(hazardPull.casterId, "return_to_sender");
                }
            }
            else if (!inWater && HandoLastHazardPullTick.TryGetValue(victimId, out int lastPull))
            {
                // Fallback when the killing object is unknown: a non-water death within 90 ticks
                // of the victim's own hazard pull still counts as justified_iq.
                if (tick - lastPull <= 90)
                {
                    ModAchievements.TryUnlockForPlayer(victimId, "justified_iq");
                }
            }

            // Exchange Courtesies
            if (BoogieSwaps.TryGetValue(victimId, out var boogie))
            {
                // The swapped victim must die within 90 ticks of the swap for the caster to be
                // credited.
                if (tick - boogie.tick <= 90)
                {
                    ModAchievements.TryUnlockForPlayer(boogie.casterId, "exchange_courtesies");
                }
            }

            // Gravity is Cruel (Гравитация — бессердечная сука)
            if (CMoonAffected.TryGetValue(victimId, out var cmoon))
            {
                // Same check as for swaps, with a 210-tick window after the gravity change.
                if (tick - cmoon.tick <= 210)
                {
                    ModAchievements.TryUnlockForPlayer(cmoon.casterId, "gravity_cruel");
                }
            }

            // 1v1 дуэльный сабмит
            if (_entered1v1 && victimId == _duelEnemyId)
            {
                // The death counts as self-inflicted if the killer is the victim, if the killer id
                // is 0 or lower or is 100 or higher, or if the death is in water. A killerId of 0,
                // for example, qualifies.
                if (killerId == victimId || killerId <= 0 || killerId >= 100 || inWater)
                {
                    _duelEnemySelfDied = true;
                    ModAchievementAudit.SetCondition("aura_crushed", "OK (враг самоуничтожился — ждём победу)");
                }
            }

            // Bites the Dust (Только KQ убийства)
            if (killerId >= 0 && killerId != victimId && Abilities.DimensionIsolation.IsPlayerLocalReliable(killerId))
            {
                // The local killer scores a Killer Queen kill only within 35 ticks of their own
                // latest detonation. Any other kill by them marks the round as failed for
                // bites_the_dust.
                if (KqDetonateTick.TryGetValue(killerId, out int detTick) && tick - detTick <= 35)
                {
                    _localKqKillsThisRound++;
                    ModAchievementAudit.SetCondition("bites_the_dust", $"OK (KQ киллы: {_localKqKillsThisRound}/2)");
                }
                else
                {
                    _localKilledNonKq = true;
                    ModAchievementAudit.SetCondition("bites_the_dust", "ПРОВАЛ (убийство не бомбой KQ)");
                }
            }
        }

        /// <summary>
        /// Резервная проверка конца раунда.
        /// </summary>
        public static void CheckRoundEndBackup()
        {
            // Runs the same round-end check. Because of _roundEndChecked, this call and the
            // per-tick path together unlock each achievement at most once per round.
            CheckRoundEnd();
        }

        private static void CheckRoundEnd()
        {
            // Requires that the check has not run yet, that the round had active ticks, and that
            // the game has ended.
            if (_roundEndChecked || !_roundWasActive || !GameSessionHandler.HasGameEnded()) return;
            // The guard is set before the player checks, so an early return below still ends
            // round-end checking for this round.
            _roundEndChecked = true;

            PlayerHandler ph = PlayerHandler.Get();
            if (ph == null) return;
            List<Player> ps = ph.PlayerList();
            // Fewer than two players means no round-end achievement can unlock.
            if (ps == null || ps.Count < 2) return;

            for (int i = 0; i < ps.Count; i++)
            {
                Player p = ps[i];
                if (p == null || !Abilities.DimensionIsolation.IsPlayerLocalReliable(p.Id)) continue;

                // The local player counts as the winner if flagged as the round's winner or if
                // still alive.
                bool localWon = p.WonThisRound || p.IsAlive;
                // A local loss ends the loop, so no round-end achievement unlocks.
                if (!localWon) break;

                // DeltaAngle maps the z rotation into the range -180 to 180. For example, 350
                // becomes -10, which is within 15 degrees and so not tilted; 180 counts as tilted.
                bool camTilted = Camera.main != null && Mathf.Abs(Mathf.DeltaAngle(0f, Camera.main.transform.eulerAngles.z)) > 15f;
                // An active C-Moon also qualifies, even if the camera is not tilted.
                bool hasUpside = Abilities.JoJoPack2Manager.Instance != null && Abilities.JoJoPack2Manager.Instance.IsCMoonActive;
                if (camTilted || hasUpside)
                {
                    ModAchievements.UnlockLocal("victory_other_side");
                }

                if (_entered1v1 && _duelEnemySelfDied)
                {
                    ModAchievements.UnlockLocal("aura_crushed");
                }

                // Needs two or more Killer Queen kills, no press of a non-Killer Queen slot, and
                // no kill by any other means.
                if (_localKqKillsThisRound >= 2 && !_localUsedNonKqAbility && !_localKilledNonKq)
                {
                    ModAchievements.UnlockLocal("bites_the_dust");
                }

                // The vanilla-versus-custom setup recorded at the twelfth active tick must be
                // combined with a local win.
                if (_localAllVanillaVsCustom)
                {
                    ModAchievements.UnlockLocal("base_wins");
                }

                // No Hands
                if (!_localUsedAnyAbility && _activeTicks >= 20)
                {
                    // Requires no ability press and at least 20 active ticks, so a round that ends
                    // almost immediately does not count.
                    ModAchievements.UnlockLocal("no_hands");
                }
                // Only the first local player in the list is evaluated.
                break;
            }
        }
    }

    /// <summary>
    /// Хуки раунда для сборника достижений 2.
    /// </summary>
    [HarmonyPatch(typeof(Updater))]
    internal static class Patch_AchPack2_Updater
    {
        [HarmonyPatch("PreLevelLoad")]
        [HarmonyPrefix]
        private static void PreLevelLoad()
        {
            // As a prefix, this resets round state before the level loads.
            ModAchievementsPack2.OnRoundStart();
        }

        [HarmonyPatch("TickSimulation")]
        [HarmonyPostfix]
        private static void PostTick()
        {
            // As a postfix, this runs after each simulation tick has been processed.
            ModAchievementsPack2.TickSim();
        }
    }

    /// <summary>
    /// Патч мгновенной смерти игроков.
    /// </summary>
    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_AchPack2_OnKill
    {
        private static void Postfix(PlayerCollision __instance, int killerId, CauseOfDeath causeOfDeath, bool __result)
        {
            // Continues only when killPlayer reported a kill. The base achievements, this pack and
            // the stats handler then see the same death, in that order.
            if (!__result || __instance == null) return;
            ModAchievements.OnPlayerKilled(__instance.GetPlayerId(), killerId);
            ModAchievementsPack2.OnPlayerKilled(__instance, killerId, causeOfDeath);
            ModStats.OnPlayerKilled(__instance, killerId, causeOfDeath);
        }
    }
}
