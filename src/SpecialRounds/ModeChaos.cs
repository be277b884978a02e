/*
 * Runs the chaos special round. While the round is active, each simulation tick counts down to the
 * next random event, fires that event through a large switch, and applies any lasting effect until
 * its timer runs out or the next event clears it. Lasting effects live in instance fields (flags,
 * time scale, wind, physics backups, water and camera state), and ClearActiveEventEffects resets
 * all of them in one place. Public static properties expose a few of these fields outside the
 * class. Stripped ability slots are kept as per-player bitmasks, and their indicators are hidden
 * again on every tick. OnRoundStart begins with a full cleanup, and event ids seen by a local
 * player are saved to a file across sessions.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using Object = UnityEngine.Object;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Раунд хаоса: 35 случайных событий, интервал между которыми
    /// сокращается с 10 до 1 сек.
    /// </summary>
    public sealed class ModeChaos : ISpecialRoundMode
    {
        /// <summary>
        /// Set by the constructor, so it refers to the most recently constructed ModeChaos; the
        /// static properties below read through it.
        /// </summary>
        public static ModeChaos Instance { get; private set; }

        public ModeChaos()
        {
            Instance = this;
        }

        public SpecialRoundType ModeType => SpecialRoundType.Chaos;

        public bool IsActive { get; private set; }

        /// <summary>
        /// False when no instance exists or the mode is inactive, so a flag still set after the
        /// round has no effect through this property.
        /// </summary>
        public static bool IsControlsInverted =>
            Instance != null && Instance.IsActive && Instance._invertControls;

        public static bool IsSilenced =>
            Instance != null && Instance.IsActive && Instance._silenced;

        /// <summary>
        /// Gives Fix.One outside an active round; otherwise the scale set by the slow-motion (0.55)
        /// or fast-forward (1.45) events, reset to one when effects clear.
        /// </summary>
        public static Fix ActiveTimeScale =>
            (Instance == null || !Instance.IsActive) ? Fix.One : Instance._timeScale;

        /// <summary>
        /// Slipperiness fields are accessed by reflection; if a lookup fails the field is null,
        /// backups fall back to fixed defaults, and the ?. writes are skipped.
        /// </summary>
        private static readonly FieldInfo SlipField = AccessTools.Field(typeof(PlayerPhysics), "PlatformSlipperyness01");
        private static readonly FieldInfo IceSlipField = AccessTools.Field(typeof(PlayerPhysics), "IcePlatformSlipperyness01");
        /// <summary>
        /// Resolved once when the class loads; when it is null, abilities are created with plain
        /// Object.Instantiate instead.
        /// </summary>
        private static readonly MethodInfo FixInstMethod = FindFixInstantiateMethod();
        private static readonly MethodInfo SlimeEnterAbilityMethod =
            AccessTools.Method(typeof(SlimeController), "EnterAbility", new[] { typeof(int), typeof(bool) });
        private static readonly MethodInfo SpawnerSpawnMethod =
            AccessTools.Method(typeof(AbilitySpawner), "Spawn");
        /// <summary>
        /// Event ids seen by the local player, shared across rounds and instances and mirrored in
        /// the save file.
        /// </summary>
        private static readonly HashSet<int> SeenEventsPersistent = new HashSet<int>();

        /// <summary>
        /// Original physics values per player, captured once per round so the Set* helpers can
        /// derive from them and RestoreAllPhysics can return to them.
        /// </summary>
        private sealed class PhysicsBackup
        {
            public PlayerPhysics Phys;
            public Fix OrigSpeed;
            public Fix OrigGravMod;
            public Fix OrigSlip;
            public Fix OrigIceSlip;
            public Fix OrigScale;
        }

        /// <summary>
        /// A falling meteor or boulder simulated here in Fix math; Sr only mirrors its position for
        /// display.
        /// </summary>
        private sealed class ChaosProjectile
        {
            public Vec2 Pos;
            public Vec2 Vel;
            public Fix Radius;
            public Fix Life;
            public bool Lethal;
            public SpriteRenderer Sr;
        }

        /// <summary>
        /// A short ring effect that grows from StartScale to EndScale and fades from StartCol to
        /// EndCol over Life seconds.
        /// </summary>
        private sealed class TimedVisual
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public float Age;
            public float Life;
            public float StartScale;
            public float EndScale;
            public Color StartCol;
            public Color EndCol;
        }

        /// <summary>
        /// Per-player bitmask of hidden ability slots: bit 0 is slot 0, value 2 is the middle slot
        /// only, and 7 is all three; a missing key means nothing is stripped.
        /// </summary>
        private readonly Dictionary<int, int> _strippedSlotMask = new Dictionary<int, int>();
        private readonly Dictionary<int, PhysicsBackup> _backups = new Dictionary<int, PhysicsBackup>();
        /// <summary>
        /// Seconds each player has stood on ground during the lava event, keyed by player id.
        /// </summary>
        private readonly Dictionary<int, Fix> _lavaGroundTime = new Dictionary<int, Fix>();
        private readonly List<ChaosProjectile> _projectiles = new List<ChaosProjectile>(12);
        private readonly List<TimedVisual> _visuals = new List<TimedVisual>(24);
        private readonly List<GameObject> _fogClouds = new List<GameObject>(4);

        /// <summary>
        /// Seeded in OnRoundStart and also passed by ref to FindSafePlatformPoint, so those calls
        /// advance the same sequence as the event picks.
        /// </summary>
        private DeterministicRng _rng;
        private Fix _eventTimer;
        private Fix _currentInterval;
        /// <summary>
        /// Time left on the current lasting effect; once it reaches zero or below, effects are
        /// cleared once and it stays non-positive until an event sets it again.
        /// </summary>
        private Fix _effectRemaining;
        private bool _initialStripDone;
        private int _lastEventId;

        private bool _invertControls;
        private bool _silenced;
        private bool _ultraCooldowns;
        private bool _floorIsLava;
        private bool _magnetActive;
        private bool _stormActive;
        private bool _singularityActive;
        private bool _tideActive;
        private Fix _timeScale = Fix.One;
        private Fix _windDir;
        /// <summary>
        /// -1 means nobody is chosen; otherwise this is the player id that ShouldProtectPlayer
        /// protects.
        /// </summary>
        private int _chosenInvulnId = -1;
        /// <summary>
        /// While positive, ShouldProtectPlayer protects every player, not just one.
        /// </summary>
        private Fix _gatherGraceTimer;
        private Vec2 _singularityCenter;
        private GameObject _singularityGo;
        private GameObject _chosenAuraGo;
        private KillZone _cachedKillZone;
        /// <summary>
        /// Water state saved the first time the tide runs in a round, so later tides and the
        /// restore work from the original level rather than a raised one.
        /// </summary>
        private float _origWaterHeight;
        private Vector3 _origWaterTransformPos;
        private bool _waterSaved;
        /// <summary>
        /// Camera size saved by the storm event so ClearActiveEventEffects can undo the zoom.
        /// </summary>
        private float _origCamSize;
        private bool _camSaved;
        private int _fxTick;
        /// <summary>
        /// NamedSprite fields found by their field type on first use and cached for later calls.
        /// </summary>
        private static FieldInfo _nsGoField;
        private static FieldInfo _nsSpriteField;
        /// <summary>
        /// Process-wide flag so the save file is parsed at most once.
        /// </summary>
        private static bool _seenLoaded;

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Clears anything left from a previous round, including physics, water and camera
            // restores, before the state is reinitialised.
            OnCleanup();
            LoadSeenEventsOnce();
            IsActive = true;
            // Every random pick in this mode, including wind side, shared ability index and hazard
            // positions, comes from this generator in call order; it is derived from the round
            // seed XORed with a fixed constant.
            _rng = new DeterministicRng(ctx.Seed ^ 0x4348_414F);
            _currentInterval = (Fix)10;
            _eventTimer = _currentInterval;
            _effectRemaining = Fix.Zero;
            _initialStripDone = false;
            _lastEventId = 0;

            var ui = ChaosHudUi.EnsureInstance();
            ui.SetVisible(true);
            ui.SetEventDisplay("ХАОС: РАЗГОН (10с → 1с)", "2 боковые способки активны • центральный слот пуст");
            ui.SetTimer(10f, 10f);
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;
            // Backups and the middle-slot strip wait until all players are spawned, because both
            // only touch slimes alive at that moment; this runs once per round.
            if (!_initialStripDone && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _initialStripDone = true;
                BackupAllPhysics();
                StripMiddleSlotOnly();
            }

            // Timers advance by dt divided by the scale: at 0.55 a dt of 0.02 counts as about
            // 0.036, and at 1.45 as about 0.0138. At or below 0.1 the raw dt is used, which also
            // avoids dividing by a tiny scale.
            var realDt = _timeScale > (Fix)0.1 ? (dt / _timeScale) : dt;
            if (_gatherGraceTimer > Fix.Zero) _gatherGraceTimer -= realDt;

            // Expiry clears all lasting effects at once, not only those of the last event.
            if (_effectRemaining > Fix.Zero)
            {
                _effectRemaining -= realDt;
                if (_effectRemaining <= Fix.Zero) ClearActiveEventEffects();
            }

            _eventTimer -= realDt;
            ChaosHudUi.EnsureInstance().SetTimer((float)_eventTimer, (float)_currentInterval);

            // Gaps run 10, 9, 8 … 2, 1, 1, 1 seconds. The previous event's effects are cleared
            // right before the new event fires, so effects never stack across events.
            if (_eventTimer <= Fix.Zero)
            {
                _currentInterval = Fix.Max((Fix)1, _currentInterval - (Fix)1);
                _eventTimer = _currentInterval;
                ClearActiveEventEffects();

                int pickedEvId = PickNextEventId();
                TriggerEvent(pickedEvId, isSecondary: false);
            }

            // Forces and projectiles scale with the raw dt, while timers and ring visuals use
            // realDt. Indicators are enforced every tick, so stripped slots stay hidden even if an
            // indicator is switched back on.
            TickContinuousEffects(dt, realDt);
            TickProjectiles(dt);
            TickTimedVisuals((float)realDt);
            EnforceStrippedIndicators();
        }

        /// <summary>
        /// A repeat of the previous id steps to the next id with wrap-around: a repeat of 7 becomes
        /// 8, and a repeat of 35 becomes 1.
        /// </summary>
        private int PickNextEventId()
        {
            int evId = _rng.NextInt(1, 36);
            if (evId == _lastEventId) evId = ((evId % 35) + 1);
            _lastEventId = evId;
            return evId;
        }

        /// <summary>
        /// Applies one event and shows its title. Secondary calls come only from the double-chaos
        /// case. Lasting events set _effectRemaining, while instant ones leave it at the
        /// non-positive value it already has.
        /// </summary>
        private void TriggerEvent(int evId, bool isSecondary)
        {
            // Recorded before the switch, so both sub-events of a double chaos are counted as
            // seen, along with 35 itself.
            RecordSeenEventForAliveLocal(evId);

            string title = $"#{evId}";
            string desc = "";

            switch (evId)
            {
                case 1: title = "ПРЫЖОК ВЕРЫ"; desc = "Всех подбрасывает в небо!";
                    // Each living player is ungrounded and then given an upward push of 24.
                    ForEachAlive(sc =>
                    {
                        sc.playerPhysics?.UnGround(true, false);
                        if (sc.body != null) sc.body.externalVelocity += new Vec2(Fix.Zero, (Fix)24);
                    });
                    break;
                case 2: title = "ЛУНА"; desc = "Гравитация снижена в 2.5 раза (10с)";
                    // Gravity is set to an absolute value rather than multiplied, so 0.4 is 2.5
                    // times weaker only when the original modifier is one.
                    SetAllGravityMod((Fix)0.4); _effectRemaining = (Fix)10; break;
                case 3: title = "ГРАВИПРЕСС"; desc = "Гравитация ×2 (10с)";
                    SetAllGravityMod((Fix)2); _effectRemaining = (Fix)10; break;
                case 4: title = "ТУРБО-БУБЛЫ"; desc = "Скорость бега ×1.8 (10с)";
                    // Speed is the backed-up original times the factor, so repeated speed events
                    // never compound.
                    SetAllSpeedMul((Fix)1.8); _effectRemaining = (Fix)10; break;
                case 5: title = "КИСЕЛЬ"; desc = "Скорость бега ×0.45 (10с)";
                    SetAllSpeedMul((Fix)0.45); _effectRemaining = (Fix)10; break;
                case 6: title = "АБСОЛЮТНЫЙ ЛЁД"; desc = "Трение платформ = 0 (10с)";
                    // The same 0.996 is written to both normal and ice slipperiness.
                    SetAllSlippery((Fix)0.996); _effectRemaining = (Fix)10; break;
                case 7: title = "ГИГАНТЫ"; desc = "Все выросли до 1.75x (10с)";
                    SetAllScale((Fix)1.75); _effectRemaining = (Fix)10; break;
                case 8: title = "МИКРОБЫ"; desc = "Все сжались до 0.48x (10с)";
                    SetAllScale((Fix)0.48); _effectRemaining = (Fix)10; break;
                case 9: title = "НЕВЕСОМОСТЬ"; desc = "Гравитация отключена (8с)";
                    SetAllGravityMod(Fix.Zero);
                    ForEachAlive(sc =>
                    {
                        sc.playerPhysics?.UnGround(true, false);
                        if (sc.body != null) sc.body.externalVelocity += new Vec2(Fix.Zero, (Fix)4.5);
                    });
                    _effectRemaining = (Fix)8; break;
                // Picks -1 or 1; while the value is non-zero, TickContinuousEffects adds 28 × dt
                // per tick in that direction.
                case 10: _windDir = (_rng.NextInt(0, 2) == 0 ? (Fix)(-1f) : (Fix)1f);
                    title = "УРАГАН"; desc = _windDir > Fix.Zero ? "Шквалистый ветер ВПРАВО (10с)" : "Шквалистый ветер ВЛЕВО (10с)";
                    _effectRemaining = (Fix)10; break;
                case 11: title = "ПОДАРОК СУДЬБЫ"; desc = "Каждый получает случайную способность!";
                    // Each player draws its own random icon index.
                    ForEachAlive(sc => GrantRandomAbilityToSlot0(sc));
                    break;
                case 12: title = "ОГРАБЛЕНИЕ"; desc = "У всех забрали все способности!";
                    StripAllAbilities();
                    break;
                case 13: title = "УЛЬТРА-РЕЖИМ"; desc = "Откат способностей -80% (10с)";
                    _ultraCooldowns = true; _effectRemaining = (Fix)10; break;
                case 14: title = "НЕМОТА"; desc = "Все способности заблокированы (8с)";
                    _silenced = true; _effectRemaining = (Fix)8; break;
                case 15: title = "ОБМЕН КАРМАНАМИ"; desc = "Игроки обменялись способностями по кругу!";
                    RotateAbilitiesBetweenPlayers();
                    break;
                case 16: title = "ЗВЕЗДОПАД ДРОПОВ"; desc = "Над ареной посыпались парящие способности!";
                    SpawnFloatingDrops(6);
                    break;
                case 17: title = "НЕРВНЫЙ ТИК"; desc = "Принудительное нажатие 1-го слота!";
                    ForEachAlive(sc =>
                    {
                        // Slot 0 is only forced when it is not stripped; invocation errors are
                        // swallowed so one failing player does not stop the rest.
                        if (!IsSlotStripped(sc.GetPlayerId(), 0))
                        {
                            try { SlimeEnterAbilityMethod?.Invoke(sc, new object[] { 0, false }); } catch { }
                        }
                    });
                    break;
                case 18: title = "КЛОНЫ МЕТЫ"; desc = "Всем выдана одна и та же случайная способность!";
                    // One index is drawn and reduced modulo each player's icon count, so players
                    // whose lists have the same length get the same ability.
                    int sharedIdx = _rng.NextInt(0, 10000);
                    ForEachAlive(sc => GrantRandomAbilityToSlot0(sc, sharedIdx));
                    break;
                case 19: title = "КАРУСЕЛЬ"; desc = "Все живые игроки поменялись местами!";
                    RotatePositions();
                    break;
                case 20: title = "ОБЩИЙ СБОР"; desc = "Телепорт всех в центр (0.8с защиты)!";
                    GatherAllToCenter();
                    break;
                case 21: title = "ВЗРЫВНАЯ ВОЛНА"; desc = "Ударная волна раскидывает всех от центра!";
                    TriggerCenterBlast();
                    break;
                case 22: title = "ЗЕРКАЛЬНЫЙ МОЗГ"; desc = "Управление влево/вправо инвертировано (10с)";
                    _invertControls = true; _effectRemaining = (Fix)10; break;
                case 23: title = "ШТОРМ"; desc = "Арену качает на волнах (10с)";
                    _stormActive = true; _effectRemaining = (Fix)10;
                    // Camera size is saved only once until effects clear, so the storm zoom can be
                    // undone.
                    if (Camera.main != null && !_camSaved) { _origCamSize = Camera.main.orthographicSize; _camSaved = true; }
                    break;
                case 24: title = "БЛЭКАУТ"; desc = "Свет погас на 8 секунд!";
                    ChaosHudUi.EnsureInstance().SetBlackout(true);
                    _effectRemaining = (Fix)8; break;
                case 25: title = "МАГНИТ"; desc = "Игроков притягивает друг к другу (8с)";
                    _magnetActive = true; _effectRemaining = (Fix)8; break;
                case 26: title = "МЕТЕОРИТНЫЙ ДОЖДЬ"; desc = "С неба падают 3 огненных метеорита!";
                    // Hazards are not tied to _effectRemaining; they keep falling until they hit,
                    // expire or drop below the water.
                    SpawnFallingHazards(3, lethal: true); break;
                case 27: title = "МИНИ-СИНГУЛЯРНОСТЬ"; desc = "Чёрная дыра в центре арены (7с)!";
                    SpawnSingularity();
                    _effectRemaining = (Fix)7; break;
                case 28: title = "ТУМАН ВОЙНЫ"; desc = "Арену заволокло густым дымом (10с)";
                    SpawnFogClouds(); _effectRemaining = (Fix)10; break;
                case 29: title = "ПРИЛИВ"; desc = "Уровень воды поднялся на +4 (10с)!";
                    StartTide(4f); _effectRemaining = (Fix)10; break;
                case 30: title = "МАТРИЦА"; desc = "Время замедлено до 0.55x (8с)";
                    // The tint is removed together with the time scale by ClearActiveEventEffects.
                    _timeScale = (Fix)0.55; ChaosHudUi.EnsureInstance().SetScreenTint(new Color(0.08f, 0.72f, 0.92f, 0.14f), true);
                    _effectRemaining = (Fix)8; break;
                case 31: title = "ПЕРЕМОТКА ВПЕРЁД"; desc = "Время ускорено до 1.45x (8с)";
                    _timeScale = (Fix)1.45; ChaosHudUi.EnsureInstance().SetScreenTint(new Color(1f, 0.58f, 0.10f, 0.14f), true);
                    _effectRemaining = (Fix)8; break;
                case 32: title = "ПОЛ — ЭТО ЛАВА"; desc = "Не стой на земле дольше 1.2 сек (10с)!";
                    // Ground timers restart from zero for this event.
                    _floorIsLava = true; _lavaGroundTime.Clear(); _effectRemaining = (Fix)10; break;
                case 33: title = "ИЗБРАННЫЙ"; desc = "Один случайный игрок неуязвим 6 сек!";
                    PickChosenOne(); _effectRemaining = (Fix)6; break;
                case 34: title = "КАМНЕПАД"; desc = "Сверху падают 6 тяжёлых валунов!";
                    SpawnFallingHazards(6, lethal: false); break;
                case 35:
                    // Only the top-level call expands into two sub-events, so double chaos cannot
                    // nest; as a secondary id it does nothing.
                    if (!isSecondary)
                    {
                        // Both ids use upper bound 35, and a collision steps ev2 to the next id,
                        // wrapping 34 to 1. If both sub-events set _effectRemaining, the later
                        // assignment wins.
                        int ev1 = _rng.NextInt(1, 35);
                        int ev2 = _rng.NextInt(1, 35);
                        if (ev2 == ev1) ev2 = (ev2 % 34) + 1;
                        TriggerEvent(ev1, isSecondary: true);
                        TriggerEvent(ev2, isSecondary: true);
                        title = "ДВОЙНОЙ ХАОС!!";
                        desc = $"Запущены сразу события #{ev1} и #{ev2}!";
                    }
                    break;
            }

            // Secondary calls skip the HUD so the combined double-chaos title is shown; the pickup
            // sound plays on every call, three times for a double chaos.
            if (!isSecondary)
            {
                ChaosHudUi.EnsureInstance().SetEventDisplay("ХАОС: " + title, desc);
            }
            AudioManager.Get()?.Play("abilityPickup");
        }

        /// <summary>
        /// Resets every lasting effect in one pass. It runs when an effect expires, before each new
        /// event, and from OnCleanup. Falling hazards and ring visuals are left running.
        /// </summary>
        private void ClearActiveEventEffects()
        {
            _invertControls = false;
            _silenced = false;
            _ultraCooldowns = false;
            _floorIsLava = false;
            _magnetActive = false;
            _stormActive = false;
            _singularityActive = false;
            _windDir = Fix.Zero;
            _timeScale = Fix.One;
            _chosenInvulnId = -1;
            _lavaGroundTime.Clear();

            // Restores only players captured in _backups at round start.
            RestoreAllPhysics();

            // Water is put back only if its original state was saved this round.
            if (_tideActive)
            {
                if (_cachedKillZone != null && _waterSaved)
                {
                    _cachedKillZone.WaterHeight = _origWaterHeight;
                    _cachedKillZone.transform.position = _origWaterTransformPos;
                }
                _tideActive = false;
            }

            // Undoes the storm roll and zoom only when the size was saved.
            if (_camSaved && Camera.main != null)
            {
                Camera.main.transform.rotation = Quaternion.identity;
                Camera.main.orthographicSize = _origCamSize;
                _camSaved = false;
            }

            if (_singularityGo != null) { Object.Destroy(_singularityGo); }
            _singularityGo = null;

            if (_chosenAuraGo != null) { Object.Destroy(_chosenAuraGo); }
            _chosenAuraGo = null;

            for (int i = 0; i < _fogClouds.Count; i++)
            {
                if (_fogClouds[i] != null) { Object.Destroy(_fogClouds[i]); }
            }
            _fogClouds.Clear();

            var ui = ChaosHudUi.EnsureInstance();
            ui.SetBlackout(false);
            ui.SetScreenTint(Color.clear, false);
        }

        private void TickContinuousEffects(Fix dt, Fix realDt)
        {
            _fxTick++;
            var alive = VfxHelper.GetAliveSlimes();

            if (_ultraCooldowns)
            {
                // Boosts each living player's cooldowns by four times dt on every tick.
                for (int i = 0; i < alive.Count; i++) SpecialRoundHelpers.BoostCooldowns(alive[i], dt * (Fix)4f);
            }

            if (_windDir != Fix.Zero)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    if (alive[i]?.body != null) alive[i].body.externalVelocity += new Vec2(_windDir * (Fix)28f * dt, Fix.Zero);
                }
            }

            if (_magnetActive && alive.Count >= 2)
            {
                // Pulls players toward the mean position of all living players at 22 × dt per tick
                // along the unit direction. Anyone within 1.5 units is left alone, which also
                // avoids dividing by a near-zero distance.
                Vec2 center = Vec2.zero;
                for (int i = 0; i < alive.Count; i++) center += VfxHelper.GetSlimePosition(alive[i]);
                center /= (Fix)alive.Count;
                for (int i = 0; i < alive.Count; i++)
                {
                    if (alive[i]?.body == null) continue;
                    Vec2 dir = center - VfxHelper.GetSlimePosition(alive[i]);
                    Fix dist = Vec2.Magnitude(dir);
                    if (dist > (Fix)1.5) alive[i].body.externalVelocity += (dir / dist) * (Fix)22f * dt;
                }
            }

            if (_singularityActive)
            {
                if (_singularityGo != null)
                {
                    _singularityGo.transform.Rotate(0f, 0f, 240f * (float)realDt);
                    // Spins and pulses the scale between 4.1 and 5.1 using wall-clock Time.time.
                    float pulse = 4.6f + 0.5f * Mathf.Sin(Time.time * 12f);
                    _singularityGo.transform.localScale = new Vector3(pulse, pulse, 1f);
                }
                for (int i = 0; i < alive.Count; i++)
                {
                    if (alive[i]?.body == null) continue;
                    Vec2 dir = _singularityCenter - VfxHelper.GetSlimePosition(alive[i]);
                    Fix dist = Vec2.Magnitude(dir);
                    // The pull acts only between 0.8 and 26 units from the centre, so players at
                    // the core are not divided by a tiny distance and distant ones are unaffected.
                    if (dist > (Fix)0.8 && dist < (Fix)26f)
                    {
                        alive[i].body.externalVelocity += (dir / dist) * (Fix)32f * dt;
                    }
                }
            }

            if (_floorIsLava)
            {
                for (int i = 0; i < alive.Count; i++)
                {
                    var sc = alive[i];
                    if (sc == null || sc.body == null) continue;
                    int pid = sc.GetPlayerId();
                    if (sc.playerPhysics != null && sc.playerPhysics.IsGrounded())
                    {
                        // Missing entries read as zero. For example, with realDt 0.02, after 60
                        // grounded ticks gt reaches 1.2, the player is launched upward by 25, and
                        // the timer restarts.
                        _lavaGroundTime.TryGetValue(pid, out Fix gt);
                        gt += realDt;
                        if (gt >= (Fix)1.2)
                        {
                            gt = Fix.Zero;
                            sc.playerPhysics.UnGround(true, false);
                            sc.body.externalVelocity += new Vec2(Fix.Zero, (Fix)25f);
                            SpawnRingFx(VfxHelper.GetSlimePosition(sc), 0.8f, 4.4f, new Color(1f, 0.36f, 0.06f, 0.95f), 0.28f);
                        }
                        _lavaGroundTime[pid] = gt;
                    }
                    else
                    {
                        // Leaving the ground resets the timer, so only continuous standing counts.
                        _lavaGroundTime[pid] = Fix.Zero;
                    }
                }
            }

            if (_chosenInvulnId >= 0 && _chosenAuraGo != null)
            {
                var victim = VfxHelper.FindSlimeByPlayerId(_chosenInvulnId);
                // The aura is hidden once the chosen player is gone or dead; protection still
                // depends only on _chosenInvulnId.
                if (VfxHelper.IsSlimeValidAndAlive(victim))
                {
                    var p = VfxHelper.GetSlimePosition(victim);
                    _chosenAuraGo.transform.position = new Vector3((float)p.x, (float)p.y, -1.1f);
                }
                else _chosenAuraGo.SetActive(false);
            }

            if (_stormActive && Camera.main != null)
            {
                // Rolls the camera up to ±11.5 degrees on a sine of wall-clock time and zooms to
                // 92% of the saved size.
                float shake = Mathf.Sin(Time.time * 2.4f) * 11.5f;
                Camera.main.transform.rotation = Quaternion.Euler(0f, 0f, shake);
                if (_camSaved) Camera.main.orthographicSize = _origCamSize * 0.92f;
            }
        }

        /// <summary>
        /// Moves each hazard under a downward acceleration of 26 with explicit Euler steps on the
        /// simulation dt, and resolves at most one hit per hazard.
        /// </summary>
        private void TickProjectiles(Fix dt)
        {
            if (_projectiles.Count == 0) return;
            Fix waterY = ModStats.GetCurrentWaterLevel();
            var alive = VfxHelper.GetAliveSlimes();

            // Iterates backwards so RemoveAt does not skip entries.
            for (int i = _projectiles.Count - 1; i >= 0; i--)
            {
                var proj = _projectiles[i];
                proj.Life -= dt;
                proj.Vel.y -= (Fix)26f * dt;
                proj.Pos += proj.Vel * dt;
                if (proj.Sr != null)
                {
                    proj.Sr.transform.position = new Vector3((float)proj.Pos.x, (float)proj.Pos.y, -1.1f);
                    proj.Sr.transform.Rotate(0f, 0f, 260f * (float)dt);
                }

                for (int s = 0; s < alive.Count; s++)
                {
                    var sc = alive[s];
                    if (sc == null || sc.body == null) continue;
                    var tp = VfxHelper.GetSlimePosition(sc);
                    // The hit range is the hazard radius plus 0.85; for example, a meteor of
                    // radius 1.65 hits any slime within 2.5 units.
                    if (Vec2.Distance(proj.Pos, tp) > (proj.Radius + (Fix)0.85)) continue;

                    if (proj.Lethal)
                    {
                        var pc = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                        // Meteors kill through the active collision component, falling back to the
                        // plain one.
                        pc?.killPlayer(sc.GetPlayerId(), true, false, CauseOfDeath.Player);
                        SpawnRingFx(proj.Pos, 1f, 5.2f, new Color(1f, 0.42f, 0.08f, 0.95f), 0.28f);
                    }
                    else
                    {
                        // Boulders push away from the impact point by 24, plus 8 upward.
                        Vec2 pushDir = Vec2.NormalizedSafe(tp - proj.Pos);
                        sc.body.externalVelocity += (pushDir * (Fix)24f) + new Vec2(Fix.Zero, (Fix)8f);
                        SpawnRingFx(proj.Pos, 0.8f, 3.6f, new Color(0.8f, 0.8f, 0.85f, 0.85f), 0.24f);
                    }
                    // Zeroing Life removes the hazard in this same tick, and break stops it from
                    // hitting a second player.
                    proj.Life = Fix.Zero;
                    break;
                }

                // A hazard is also removed at 2 units below the current water level or when its
                // 6-unit life runs out.
                if (proj.Life <= Fix.Zero || proj.Pos.y < waterY - (Fix)2f)
                {
                    if (proj.Sr != null) Object.Destroy(proj.Sr.gameObject);
                    _projectiles.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Entries whose GameObject or renderer no longer exists are dropped; the others grow and
        /// fade linearly until Age reaches Life.
        /// </summary>
        private void TickTimedVisuals(float dt)
        {
            for (int i = _visuals.Count - 1; i >= 0; i--)
            {
                var fx = _visuals[i];
                if (fx.Go == null || fx.Sr == null) { _visuals.RemoveAt(i); continue; }
                fx.Age += dt;
                if (fx.Age >= fx.Life) { Object.Destroy(fx.Go); _visuals.RemoveAt(i); continue; }
                // For example, with life 0.28 and age 0.14, frac is 0.5, so the scale is halfway
                // between start and end and alpha is half the start alpha.
                float frac = Mathf.Clamp01(fx.Age / fx.Life);
                float scale = Mathf.Lerp(fx.StartScale, fx.EndScale, frac);
                fx.Go.transform.localScale = new Vector3(scale, scale, 1f);
                fx.Sr.color = Color.Lerp(fx.StartCol, fx.EndCol, frac);
            }
        }

        /// <summary>
        /// Captures speed, gravity modifier, both slipperiness values and scale for each living
        /// slime. If a reflection field is missing, the fallbacks are 15, 1, 0.1 and 0.95; a
        /// missing player record gives scale 1.
        /// </summary>
        private void BackupAllPhysics()
        {
            _backups.Clear();
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                var sc = alive[i];
                if (sc == null || sc.playerPhysics == null) continue;
                int id = sc.GetPlayerId();
                var ply = PlayerHandler.Get()?.GetPlayer(id);
                _backups[id] = new PhysicsBackup
                {
                    Phys = sc.playerPhysics,
                    OrigSpeed = SpecialRoundHelpers.PhysicsMaxSpeedField != null ? (Fix)SpecialRoundHelpers.PhysicsMaxSpeedField.GetValue(sc.playerPhysics) : (Fix)15f,
                    OrigGravMod = SpecialRoundHelpers.PhysicsGravityModField != null ? (Fix)SpecialRoundHelpers.PhysicsGravityModField.GetValue(sc.playerPhysics) : Fix.One,
                    OrigSlip = SlipField != null ? (Fix)SlipField.GetValue(sc.playerPhysics) : (Fix)0.1,
                    OrigIceSlip = IceSlipField != null ? (Fix)IceSlipField.GetValue(sc.playerPhysics) : (Fix)0.95,
                    OrigScale = ply != null ? ply.Scale : Fix.One
                };
            }
        }

        /// <summary>
        /// Writes the backed-up values back and calls UpdateScale after restoring Scale; backups
        /// whose physics object is gone are skipped.
        /// </summary>
        private void RestoreAllPhysics()
        {
            var handler = PlayerHandler.Get();
            foreach (var kv in _backups)
            {
                var backup = kv.Value;
                if (backup.Phys == null) continue;
                SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(backup.Phys, backup.OrigSpeed);
                SpecialRoundHelpers.PhysicsGravityModField?.SetValue(backup.Phys, backup.OrigGravMod);
                SlipField?.SetValue(backup.Phys, backup.OrigSlip);
                IceSlipField?.SetValue(backup.Phys, backup.OrigIceSlip);
                var ply = handler?.GetPlayer(kv.Key);
                if (ply != null) { ply.Scale = backup.OrigScale; backup.Phys.UpdateScale(); }
            }
        }

        /// <summary>
        /// Affects only players in _backups, that is, those alive when the backup ran.
        /// </summary>
        private void SetAllGravityMod(Fix mod)
        {
            foreach (var kv in _backups) if (kv.Value.Phys != null) SpecialRoundHelpers.PhysicsGravityModField?.SetValue(kv.Value.Phys, mod);
        }

        private void SetAllSpeedMul(Fix mul)
        {
            foreach (var kv in _backups) if (kv.Value.Phys != null) SpecialRoundHelpers.PhysicsMaxSpeedField?.SetValue(kv.Value.Phys, kv.Value.OrigSpeed * mul);
        }

        private void SetAllSlippery(Fix slip)
        {
            foreach (var kv in _backups)
            {
                if (kv.Value.Phys == null) continue;
                SlipField?.SetValue(kv.Value.Phys, slip);
                IceSlipField?.SetValue(kv.Value.Phys, slip);
            }
        }

        /// <summary>
        /// UpdateScale follows each Scale write, and players without a physics backup are left as
        /// they are.
        /// </summary>
        private void SetAllScale(Fix scale)
        {
            var handler = PlayerHandler.Get();
            foreach (var kv in _backups)
            {
                var ply = handler?.GetPlayer(kv.Key);
                if (ply != null && kv.Value.Phys != null)
                {
                    ply.Scale = scale;
                    kv.Value.Phys.UpdateScale();
                }
            }
        }

        /// <summary>
        /// Replaces each living player's mask with 2, marking only the middle slot, and sets the
        /// next-pickup index to 1, then hides the indicators immediately.
        /// </summary>
        private void StripMiddleSlotOnly()
        {
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                _strippedSlotMask[alive[i].GetPlayerId()] = 2;
                SpecialRoundHelpers.SlimeNextPickupField?.SetValue(alive[i], 1);
            }
            EnforceStrippedIndicators();
        }

        /// <summary>
        /// Mask 7 marks all three slots; only the masks and indicators change here.
        /// </summary>
        private void StripAllAbilities()
        {
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++) _strippedSlotMask[alive[i].GetPlayerId()] = 7;
            EnforceStrippedIndicators();
        }

        /// <summary>
        /// Out-of-range slots and unknown players read as not stripped. For example, mask 2 with
        /// slot 1 gives 2 &amp; 2 ≠ 0, so the slot is stripped.
        /// </summary>
        public bool IsSlotStripped(int playerId, int slotIndex)
        {
            if (slotIndex < 0 || slotIndex > 2) return false;
            return _strippedSlotMask.TryGetValue(playerId, out int mask) && ((mask & (1 << slotIndex)) != 0);
        }

        /// <summary>
        /// Unstrips the slot one before the current next-pickup index, with wrap-around: index 2
        /// gives slot 1, and index 0 gives slot 2. If the field is missing, slot 0 is assumed.
        /// </summary>
        public void OnPlayerPickedUpAbility(SlimeController sc)
        {
            if (!IsActive || sc == null) return;
            int pid = sc.GetPlayerId();
            if (!_strippedSlotMask.TryGetValue(pid, out int mask) || mask == 0) return;
            int filled = 0;
            if (SpecialRoundHelpers.SlimeNextPickupField != null) filled = ((int)SpecialRoundHelpers.SlimeNextPickupField.GetValue(sc) + 2) % 3;
            mask &= ~(1 << filled);
            _strippedSlotMask[pid] = mask;
            EnforceStrippedIndicators();
        }

        /// <summary>
        /// Shows each slot indicator whose bit is clear and hides those whose bit is set, for up to
        /// three slots per player; SetActive is called only when the state differs.
        /// </summary>
        private void EnforceStrippedIndicators()
        {
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                var sc = alive[i];
                if (sc == null) continue;
                int pid = sc.GetPlayerId();
                _strippedSlotMask.TryGetValue(pid, out int mask);
                if (!(SpecialRoundHelpers.SlimeIndicatorsField?.GetValue(sc) is AbilityReadyIndicator[] indicators)) continue;
                for (int slot = 0; slot < indicators.Length && slot < 3; slot++)
                {
                    if (indicators[slot] == null) continue;
                    bool shouldShow = (mask & (1 << slot)) == 0;
                    if (indicators[slot].gameObject.activeSelf != shouldShow) indicators[slot].gameObject.SetActive(shouldShow);
                }
            }
        }

        /// <summary>
        /// Uses the small icon list if present, otherwise the full one. On success it sets the
        /// next-pickup index to 0 before AddAbility. Slot 0 is unstripped and cooldowns are boosted
        /// by 30 even when extraction or instantiation fails.
        /// </summary>
        private void GrantRandomAbilityToSlot0(SlimeController sc, int fixedIndex = -1)
        {
            if (sc == null) return;
            NamedSpriteList list = sc.abilityIcons ?? sc.abilityIconsFull;
            if (list == null || list.sprites == null || list.sprites.Count == 0) return;
            int idx = (fixedIndex >= 0) ? (fixedIndex % list.sprites.Count) : _rng.NextInt(0, list.sprites.Count);
            if (TryExtractNamedSprite(list.sprites[idx], out GameObject prefab, out Sprite icon) && TryInstantiateAbility(prefab, out AbilityMonoBehaviour ability))
            {
                SpecialRoundHelpers.SlimeNextPickupField?.SetValue(sc, 0);
                sc.AddAbility(ability, icon, prefab);
            }
            int plyId = sc.GetPlayerId();
            _strippedSlotMask.TryGetValue(plyId, out int m);
            _strippedSlotMask[plyId] = m & (~1);
            SpecialRoundHelpers.BoostCooldowns(sc, (Fix)30);
        }

        /// <summary>
        /// Players are sorted by id and each takes the next player's first ability and mask. For
        /// example, with ids 1, 2 and 3: 1 gets 2's, 2 gets 3's, and 3 gets 1's. Fewer than two
        /// players does nothing.
        /// </summary>
        private void RotateAbilitiesBetweenPlayers()
        {
            var alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            if (alive.Count < 2) return;

            int[] masks = new int[alive.Count];
            GameObject[] prefabs = new GameObject[alive.Count];
            Sprite[] icons = new Sprite[alive.Count];
            var handler = PlayerHandler.Get();

            // Takes a snapshot of masks and first abilities before any writes, so every player
            // receives its neighbour's state from before the swap.
            for (int i = 0; i < alive.Count; i++)
            {
                int pid = alive[i].GetPlayerId();
                _strippedSlotMask.TryGetValue(pid, out masks[i]);
                var ply = handler?.GetPlayer(pid);
                if (ply != null && ply.Abilities != null && ply.Abilities.Count > 0)
                {
                    prefabs[i] = ply.Abilities[0];
                    icons[i] = (ply.AbilityIcons != null && ply.AbilityIcons.Count > 0) ? ply.AbilityIcons[0] : null;
                }
            }

            for (int i = 0; i < alive.Count; i++)
            {
                int src = (i + 1) % alive.Count;
                _strippedSlotMask[alive[i].GetPlayerId()] = masks[src];
                // A neighbour with no ability leaves the receiver's abilities unchanged, but the
                // mask is still replaced.
                if (prefabs[src] != null && TryInstantiateAbility(prefabs[src], out AbilityMonoBehaviour ability))
                {
                    SpecialRoundHelpers.SlimeNextPickupField?.SetValue(alive[i], 0);
                    alive[i].AddAbility(ability, icons[src], prefabs[src]);
                }
            }
        }

        /// <summary>
        /// Uses only the first spawner found. Its maximum is raised by count + 2, then Spawn is
        /// invoked count times, stopping at the first exception.
        /// </summary>
        private void SpawnFloatingDrops(int count)
        {
            var spawners = Object.FindObjectsOfType<AbilitySpawner>();
            if (spawners == null || spawners.Length == 0) return;
            var sp = spawners[0];
            if (SpecialRoundHelpers.SpawnerMaxField != null)
            {
                int curMax = (int)SpecialRoundHelpers.SpawnerMaxField.GetValue(sp);
                SpecialRoundHelpers.SpawnerMaxField.SetValue(sp, curMax + count + 2);
            }
            for (int i = 0; i < count; i++)
            {
                try { SpawnerSpawnMethod?.Invoke(sp, null); } catch { break; }
            }
        }

        /// <summary>
        /// Sorted by id, player i moves to player i+1's old spot and the last moves to the first's.
        /// Positions are copied first so no move reads an already-moved player.
        /// </summary>
        private void RotatePositions()
        {
            var alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            if (alive.Count < 2) return;
            Vec2[] positions = new Vec2[alive.Count];
            for (int i = 0; i < alive.Count; i++) positions[i] = VfxHelper.GetSlimePosition(alive[i]);
            for (int i = 0; i < alive.Count; i++)
            {
                Vec2 target = positions[(i + 1) % alive.Count];
                VfxHelper.TeleportSlime(alive[i], target, Vec2.zero, Vec2.zero);
                SpawnRingFx(target, 0.8f, 3.8f, new Color(0.16f, 0.95f, 1f, 0.92f), 0.30f);
            }
        }

        /// <summary>
        /// Starts the 0.85 grace, then lines players up 1.4 apart, centred on the point and 0.6
        /// above it; with 3 players the offsets are -1.4, 0 and 1.4.
        /// </summary>
        private void GatherAllToCenter()
        {
            Vec2 center = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            _gatherGraceTimer = (Fix)0.85;
            var alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            for (int i = 0; i < alive.Count; i++)
            {
                Fix offX = (Fix)(((float)i - (float)(alive.Count - 1) * 0.5f) * 1.4f);
                VfxHelper.TeleportSlime(alive[i], center + new Vec2(offX, (Fix)0.6), Vec2.zero, Vec2.zero);
            }
            SpawnRingFx(center, 1f, 6.5f, new Color(1f, 0.22f, 0.72f, 0.92f), 0.36f);
        }

        /// <summary>
        /// Pushes each player 26 away from the centre, plus 9 upward. Within √0.05, about 0.22, of
        /// the centre the direction is straight up, which avoids normalising a near-zero vector.
        /// </summary>
        private void TriggerCenterBlast()
        {
            Vec2 center = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            SpawnRingFx(center, 1.2f, 14f, new Color(1f, 0.72f, 0.16f, 0.92f), 0.42f);
            ForEachAlive(sc =>
            {
                if (sc.body == null) return;
                sc.playerPhysics?.UnGround(true, false);
                Vec2 away = VfxHelper.GetSlimePosition(sc) - center;
                Vec2 dir = Vec2.SqrMagnitude(away) > (Fix)0.05 ? Vec2.NormalizedSafe(away) : Vec2.up;
                sc.body.externalVelocity += (dir * (Fix)26f) + new Vec2(Fix.Zero, (Fix)9f);
            });
        }

        /// <summary>
        /// With NextFloat in [0,1), hazards spawn at x between -17 and 17, at heights 28, 31.5, 35…
        /// above the water, so they arrive staggered. Each starts falling at 16 with up to ±3
        /// sideways, and its visual diameter is 2.1 times the radius.
        /// </summary>
        private void SpawnFallingHazards(int count, bool lethal)
        {
            Fix waterY = ModStats.GetCurrentWaterLevel();
            for (int i = 0; i < count; i++)
            {
                Fix spawnX = (Fix)(_rng.NextFloat() * 34f - 17f);
                Fix spawnY = waterY + (Fix)(28f + i * 3.5f);
                Vec2 pos = new Vec2(spawnX, spawnY);
                Fix size = lethal ? (Fix)1.65 : (Fix)1.35;
                Color col = lethal ? new Color(1f, 0.34f, 0.08f, 0.96f) : new Color(0.52f, 0.50f, 0.56f, 0.96f);
                var sr = VfxHelper.CreateCircleVisual(lethal ? "ChaosMeteor" : "ChaosRock", pos, (float)size * 2.1f, col, 260, false, false);
                _projectiles.Add(new ChaosProjectile
                {
                    Pos = pos,
                    Vel = new Vec2((Fix)(_rng.NextFloat() * 6f - 3f), (Fix)(-16f)),
                    Radius = size,
                    Life = (Fix)6,
                    Lethal = lethal,
                    Sr = sr
                });
            }
        }

        /// <summary>
        /// The centre sits 2.5 above a safe platform point and stays fixed while the pull runs.
        /// </summary>
        private void SpawnSingularity()
        {
            _singularityCenter = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng) + new Vec2(Fix.Zero, (Fix)2.5f);
            _singularityActive = true;
            var sr = VfxHelper.CreateCircleVisual("ChaosSingularity", _singularityCenter, 4.6f, new Color(0.56f, 0.12f, 1f, 0.82f), 255, true, false);
            _singularityGo = sr.gameObject;
        }

        /// <summary>
        /// Places three clouds 10 apart horizontally around one point, each offset vertically by -1
        /// to 3.
        /// </summary>
        private void SpawnFogClouds()
        {
            Vec2 center = SpecialRoundHelpers.FindSafePlatformPoint(ref _rng);
            for (int i = 0; i < 3; i++)
            {
                Vec2 p = center + new Vec2((Fix)((i - 1) * 10f), (Fix)(_rng.NextFloat() * 4f - 1f));
                var sr = VfxHelper.CreateCircleVisual("ChaosFog", p, 14.5f, new Color(0.74f, 0.78f, 0.86f, 0.9f), 275, false, true);
                _fogClouds.Add(sr.gameObject);
            }
        }

        /// <summary>
        /// Looks up the kill zone on each call; if none exists, nothing changes and _tideActive
        /// stays false. Height and transform are raised from the saved original, so two tides in
        /// one round do not add up to +8.
        /// </summary>
        private void StartTide(float deltaY)
        {
            _cachedKillZone = Object.FindObjectOfType<KillZone>();
            if (_cachedKillZone == null) return;
            if (!_waterSaved)
            {
                _origWaterHeight = _cachedKillZone.WaterHeight;
                _origWaterTransformPos = _cachedKillZone.transform.position;
                _waterSaved = true;
            }
            _cachedKillZone.WaterHeight = _origWaterHeight + deltaY;
            _cachedKillZone.transform.position = _origWaterTransformPos + new Vector3(0f, deltaY, 0f);
            _tideActive = true;
        }

        /// <summary>
        /// Sorting by id before the random pick keeps the choice independent of the order
        /// GetAliveSlimes returns.
        /// </summary>
        private void PickChosenOne()
        {
            var alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            if (alive.Count == 0) return;
            var chosen = alive[_rng.NextInt(0, alive.Count)];
            _chosenInvulnId = chosen.GetPlayerId();
            var aura = VfxHelper.CreateCircleVisual("ChaosChosenAura", VfxHelper.GetSlimePosition(chosen), 3.1f, new Color(1f, 0.88f, 0.22f, 0.92f), 264, true, false);
            _chosenAuraGo = aura.gameObject;
        }

        /// <summary>
        /// Protects everyone during the gather grace, and the chosen player while that effect
        /// lasts.
        /// </summary>
        public bool ShouldProtectPlayer(int playerId)
        {
            if (!IsActive) return false;
            return _gatherGraceTimer > Fix.Zero || (_chosenInvulnId >= 0 && _chosenInvulnId == playerId);
        }

        /// <summary>
        /// Registers the ring so TickTimedVisuals fades it to zero alpha in the same colour.
        /// </summary>
        private void SpawnRingFx(Vec2 pos, float s0, float s1, Color col, float life)
        {
            var sr = VfxHelper.CreateCircleVisual("ChaosRingFx", pos, s0, col, 270, true, false);
            _visuals.Add(new TimedVisual
            {
                Go = sr.gameObject,
                Sr = sr,
                Age = 0f,
                Life = life,
                StartScale = s0,
                EndScale = s1,
                StartCol = col,
                EndCol = new Color(col.r, col.g, col.b, 0f)
            });
        }

        /// <summary>
        /// Calls act in player-id order, so any RNG draws inside act happen in the same order for
        /// the same set of players.
        /// </summary>
        private static void ForEachAlive(Action<SlimeController> act)
        {
            var alive = VfxHelper.GetAliveSlimes();
            alive.Sort((a, b) => a.GetPlayerId().CompareTo(b.GetPlayerId()));
            for (int i = 0; i < alive.Count; i++) if (alive[i] != null) act(alive[i]);
        }

        /// <summary>
        /// Looks for the non-generic static InstantiateFixed overload that takes (GameObject,
        /// Vec2); returns null when there is none.
        /// </summary>
        private static MethodInfo FindFixInstantiateMethod()
        {
            var methods = typeof(FixTransform).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "InstantiateFixed" || methods[i].IsGenericMethod) continue;
                var parms = methods[i].GetParameters();
                if (parms.Length == 2 && parms[0].ParameterType == typeof(GameObject) && parms[1].ParameterType == typeof(Vec2)) return methods[i];
            }
            return null;
        }

        /// <summary>
        /// If several fields share a type, the last one in reflection order wins. Returns true only
        /// when a prefab is found; the sprite may still be null.
        /// </summary>
        private static bool TryExtractNamedSprite(NamedSprite ns, out GameObject prefab, out Sprite sprite)
        {
            prefab = null;
            sprite = null;
            if (_nsGoField == null || _nsSpriteField == null)
            {
                var fields = typeof(NamedSprite).GetFields(BindingFlags.Public | BindingFlags.NonPublic | BindingFlags.Instance);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType == typeof(GameObject)) _nsGoField = fields[i];
                    else if (fields[i].FieldType == typeof(Sprite)) _nsSpriteField = fields[i];
                }
            }
            if (_nsGoField != null) prefab = _nsGoField.GetValue(ns) as GameObject;
            if (_nsSpriteField != null) sprite = _nsSpriteField.GetValue(ns) as Sprite;
            return prefab != null;
        }

        /// <summary>
        /// Returns false for a null prefab, a failed instantiation or a missing
        /// AbilityMonoBehaviour; exceptions are swallowed.
        /// </summary>
        private static bool TryInstantiateAbility(GameObject prefab, out AbilityMonoBehaviour ability)
        {
            ability = null;
            if (prefab == null) return false;
            try
            {
                var inst = (FixInstMethod != null) ? (GameObject)FixInstMethod.Invoke(null, new object[] { prefab, Vec2.zero }) : Object.Instantiate(prefab);
                if (inst != null) { ability = inst.GetComponent<AbilityMonoBehaviour>(); return ability != null; }
            }
            catch { }
            return false;
        }

        /// <summary>
        /// Creates a save folder beside the plugin assembly if needed, using the current directory
        /// when the location has no directory part.
        /// </summary>
        private static string GetSeenSavePath()
        {
            string asmDir = Path.GetDirectoryName(typeof(Plugin).Assembly.Location) ?? ".";
            string saveDir = Path.Combine(asmDir, "save");
            if (!Directory.Exists(saveDir)) Directory.CreateDirectory(saveDir);
            return Path.Combine(saveDir, "chaos_seen.dat");
        }

        /// <summary>
        /// Reads ids separated by commas, semicolons, spaces or line breaks, keeping only 1 to 35.
        /// The flag is set before reading, so a failed read is not retried.
        /// </summary>
        private static void LoadSeenEventsOnce()
        {
            if (_seenLoaded) return;
            _seenLoaded = true;
            try
            {
                string path = GetSeenSavePath();
                if (!File.Exists(path)) return;
                foreach (string tok in File.ReadAllText(path, Encoding.UTF8).Split(new[] { ',', ';', '\n', '\r', ' ' }, StringSplitOptions.RemoveEmptyEntries))
                {
                    if (int.TryParse(tok, out int evId) && evId >= 1 && evId <= 35) SeenEventsPersistent.Add(evId);
                }
            }
            catch { }
        }

        /// <summary>
        /// Records only when a living player is reliably local. The file is rewritten as a comma
        /// list only when the id is new. Once 30 or more distinct ids are stored, the achievement
        /// is attempted on every call.
        /// </summary>
        private static void RecordSeenEventForAliveLocal(int evId)
        {
            var alive = VfxHelper.GetAliveSlimes();
            int localPlyId = -1;
            for (int i = 0; i < alive.Count; i++)
            {
                int pid = alive[i].GetPlayerId();
                if (DimensionIsolation.IsPlayerLocalReliable(pid)) { localPlyId = pid; break; }
            }
            if (localPlyId < 0) return;
            if (SeenEventsPersistent.Add(evId))
            {
                try { File.WriteAllText(GetSeenSavePath(), string.Join(",", SeenEventsPersistent), Encoding.UTF8); } catch { }
            }
            if (SeenEventsPersistent.Count >= 30) ModAchievements.TryUnlockForPlayer(localPlyId, "chaos_seen_all");
        }

        /// <summary>
        /// Every player still alive when an active round ends gets an attempt at the survivor
        /// unlock.
        /// </summary>
        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive) return;
            var alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++) ModAchievements.TryUnlockForPlayer(alive[i].GetPlayerId(), "chaos_survivor");
        }

        /// <summary>
        /// ClearActiveEventEffects must run before _backups is cleared, because it restores physics
        /// from them. Resetting _waterSaved lets the next round capture fresh water state.
        /// </summary>
        public void OnCleanup()
        {
            ClearActiveEventEffects();
            IsActive = false;
            _strippedSlotMask.Clear();
            _backups.Clear();
            for (int i = 0; i < _projectiles.Count; i++) { if (_projectiles[i].Sr != null) Object.Destroy(_projectiles[i].Sr.gameObject); }
            _projectiles.Clear();
            for (int i = 0; i < _visuals.Count; i++) { if (_visuals[i].Go != null) Object.Destroy(_visuals[i].Go); }
            _visuals.Clear();
            _waterSaved = false;
            ChaosHudUi.EnsureInstance().SetVisible(false);
        }
    }
}
