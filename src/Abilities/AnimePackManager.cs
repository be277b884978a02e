/*
 * Runs the abilities for one match from a single manager object that holds each ability's pending
 * state and advances it on every simulation step. EnsureInstance creates the manager and registers
 * it with Updater, and Init marks it as the live Instance. UpdateSim then ticks every subsystem in
 * a fixed order; Za Warudo goes first, and the others read its IsZaWarudoActive flag. Short-lived
 * visuals go through SpawnRingPulse, SpawnGlowDisc and SpawnParticle into _vfxs, which UpdateVfxs
 * animates and removes. Teardown and rewind both destroy the GameObjects that the state lists own
 * and then empty those lists.
 */
using System;
using BepInEx;
using BepInEx.Logging;
using UnityEngine;
using UnityEngine.UI;
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {
        // Кеширование ванильных префабов для Конфузии
        private static FlammableSmoke _cachedVanillaSmokePrefab;
        private static SmokeGrenadeExplode2 _cachedVanillaSmokeGrenadePrefab;
        /// <summary>
        /// Static so it can be read without the instance; ClearAllEffects resets it to false so a
        /// torn-down match cannot leave it raised.
        /// </summary>
        internal static bool IsSpawningConfusionCloud = false;

        /// <summary>
        /// Guards Init so a repeated call does not reset Instance or clear _mandomHistory a second
        /// time.
        /// </summary>
        private bool _initialized = false;
        /// <summary>
        /// Set by both EnsureInstance and Init; the destroy paths clear it only when it still
        /// points at this manager, so destroying an older manager does not null a newer one.
        /// </summary>
        public static AnimePackManager Instance { get; private set; }
        private static Sprite _meteorBoulderSprite;
        private Fix _zaWarudoRemaining = Fix.Zero;
        private Vec2 _zaWarudoOrigin = Vec2.zero;
        /// <summary>
        /// When non-null, DestroyZaWarudoVisuals ends this time stop through TsEndMethod, destroys
        /// its object and then drops the reference.
        /// </summary>
        private TimeStop _vanillaTimeStop;
        /// <summary>
        /// While true, GetPlayerDt gives zero time to players that CanMoveDuringZaWarudo rejects,
        /// and UpdateVfxs stops advancing any visual not marked IgnoreTimeStop.
        /// </summary>
        public bool IsZaWarudoActive { get; private set; } = false;

        public static bool IsLifeControlKillActive { get; private set; } = false;
        public static bool IsFugaKillActive { get; private set; } = false;

        /// <summary>
        /// A null smoke returns false without touching the set; the set is emptied in
        /// ClearAllEffects, so the answer only covers smokes registered since the last teardown.
        /// </summary>
        public static bool IsConfusionSmoke(FlammableSmoke smoke)
        {
            return smoke != null && ConfusionSmokeSet.Contains(smoke);
        }

        internal static bool IsConfusionGrenade(SmokeGrenadeExplode2 g)
        {
            // Same membership test as IsConfusionSmoke, against the grenade set.
            return g != null && ConfusionVanillaGrenades.Contains(g);
        }

        internal static void RegisterSpawnedConfusionSmoke(FlammableSmoke smoke)
        {
            // A null smoke is ignored before it can enter the set, get an owner or be tinted.
            if (smoke == null) return;
            ConfusionSmokeSet.Add(smoke);
            // A negative owner id skips the owner assignment but still registers and tints the
            // smoke.
            if (SpawningConfusionOwnerId >= 0)
            {
                // Invoked with the smoke as target and the owner id as its single argument; the
                // null-conditional skips the call when SmokeSetOwnerMethod is null.
                SmokeSetOwnerMethod?.Invoke(smoke, new object[] { SpawningConfusionOwnerId });
            }
            // Тональность дыма Конфузии - насыщенный сиренево-розовый
            TintConfusionSmoke(smoke, new Color(0.74f, 0.24f, 1f, 0.94f));
        }

        // 12 направлений для лучей Метеорита
        private static Vec2[] BuildMeteorRayDirs()
        {
            // Builds unit vectors 30 degrees apart, counter-clockwise from +x: i=0 gives (1,0),
            // i=3 gives (0,1), i=6 gives (-1,0).
            var d = new Vec2[12];
            for (int i = 0; i < 12; i++)
            {
                double angle = (Math.PI * 2.0) * i / 12.0;
                // The angles are computed in double and then cast to Fix, so each component is as
                // exact as that cast.
                d[i] = new Vec2((Fix)Math.Cos(angle), (Fix)Math.Sin(angle));
            }
            return d;
        }

        public static AnimePackManager EnsureInstance()
        {
            // Unity's overloaded null check treats a destroyed object as null, so a stale
            // reference to a destroyed manager falls through and a new one is built.
            if (Instance != null && Instance.gameObject != null)
            {
                return Instance;
            }

            var go = new GameObject("BoplAnimePack_MatchManager");
            var manager = go.AddComponent<AnimePackManager>();
            // Instance is assigned here as well as in Init, so either path leaves it pointing at
            // the manager that was just created.
            Instance = manager;
            Updater.RegisterUpdatable(manager);
            return manager;
        }

        public override void Init()
        {
            if (_initialized)
            {
                return;
            }

            // The flag is raised before the body runs, so only the first Init clears the history.
            _initialized = true;
            Instance = this;
            _mandomHistory.Clear();
        }

        private void OnDestroy()
        {
            // OnDestroy and OnDestroyUpdatable both run the same reset; whichever comes second
            // finds empty collections and a null time stop, so running it twice does no further
            // work.
            ClearAllEffects();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        public override void OnDestroyUpdatable()
        {
            ClearAllEffects();
            if (Instance == this)
            {
                Instance = null;
            }
        }

        /// <summary>
        /// Stops managed sounds, clears Za Warudo and confusion bookkeeping, destroys each
        /// GameObject that the ability states hold and then empties each collection, restoring time
        /// last.
        /// </summary>
        private void ClearAllEffects()
        {
            ModAssets.StopAllManagedSounds();
            IsZaWarudoActive = false;
            // -1 marks that no player is casting Za Warudo.
            ZaWarudoCasterId = -1;
            _zaWarudoCounterWindows.Clear();
            _confusedTimers.Clear();

            for (int i = 0; i < _vfxs.Count; i++) DestroySafe(_vfxs[i].Go);
            _vfxs.Clear();
            for (int i = 0; i < _handos.Count; i++)
            {
                DestroySafe(_handos[i].AimOuter?.gameObject);
                DestroySafe(_handos[i].AimCore?.gameObject);
                DestroySafe(_handos[i].ChargeSlash?.gameObject);
            }
            _handos.Clear();
            for (int i = 0; i < _kamikazes.Count; i++)
            {
                DestroySafe(_kamikazes[i].AuraRing?.gameObject);
                DestroySafe(_kamikazes[i].CoreGlow?.gameObject);
            }
            _kamikazes.Clear();
            for (int i = 0; i < _meteorCasts.Count; i++)
            {
                DestroySafe(_meteorCasts[i].OuterRing?.gameObject);
                DestroySafe(_meteorCasts[i].FillDisc?.gameObject);
                DestroySafe(_meteorCasts[i].CrossA?.gameObject);
                DestroySafe(_meteorCasts[i].CrossB?.gameObject);
            }
            _meteorCasts.Clear();
            for (int i = 0; i < _meteors.Count; i++)
            {
                DestroySafe(_meteors[i].RockCore?.gameObject);
                DestroySafe(_meteors[i].FlameGlow?.gameObject);
            }
            _meteors.Clear();
            for (int i = 0; i < _lifeLinks.Count; i++)
            {
                DestroyLifeLink(_lifeLinks[i]);
            }
            _lifeLinks.Clear();
            for (int i = 0; i < _fugaCharges.Count; i++)
            {
                DestroySafe(_fugaCharges[i].AuraGlow?.gameObject);
                DestroySafe(_fugaCharges[i].BowArc?.gameObject);
                DestroySafe(_fugaCharges[i].ArrowShaft?.gameObject);
                DestroySafe(_fugaCharges[i].ArcPreview?.gameObject);
            }
            _fugaCharges.Clear();
            for (int i = 0; i < _fugaProjectiles.Count; i++)
            {
                DestroySafe(_fugaProjectiles[i].Core?.gameObject);
                DestroySafe(_fugaProjectiles[i].Glow?.gameObject);
                DestroySafe(_fugaProjectiles[i].Tail?.gameObject);
            }
            _fugaProjectiles.Clear();
            for (int i = 0; i < _confThrows.Count; i++)
            {
                DestroySafe(_confThrows[i].HandDummy?.gameObject);
                DestroySafe(_confThrows[i].AimIndicator?.gameObject);
            }
            _confThrows.Clear();
            ConfusionVanillaGrenades.Clear();
            ConfusionSmokeSet.Clear();
            IsSpawningConfusionCloud = false;
            for (int i = 0; i < _confProjectiles.Count; i++)
            {
                DestroySafe(_confProjectiles[i].Visual?.gameObject);
            }
            _confProjectiles.Clear();
            // Dictionary values may be null; the null-conditional passes null to DestroySafe,
            // which skips it.
            foreach (var kvp in _boogieHighlights) DestroySafe(kvp.Value?.Root);
            _boogieHighlights.Clear();
            _boogieLastAim.Clear();
            _boogieActiveCasters.Clear();
            for (int i = 0; i < _confClouds.Count; i++)
            {
                DestroySafe(_confClouds[i].Outer?.gameObject);
                DestroySafe(_confClouds[i].Inner?.gameObject);
            }
            _confClouds.Clear();
            for (int i = 0; i < _confVanillaPuffs.Count; i++)
            {
                // Vanilla puffs are removed through Updater.DestroyFix rather than Object.Destroy,
                // and only when the smoke has not already destroyed itself.
                if (_confVanillaPuffs[i]?.Smoke != null && !_confVanillaPuffs[i].Smoke.IsDestroyed)
                {
                    Updater.DestroyFix(_confVanillaPuffs[i].Smoke.gameObject);
                }
            }
            _confVanillaPuffs.Clear();
            foreach (var kvp in _confusedVisuals) DestroySafe(kvp.Value?.Root);
            _confusedVisuals.Clear();
            _zaWarudoChargingCasters.Clear();
            for (int x = 0; x < _mandomClocks.Count; x++)
            {
                DestroySafe(_mandomClocks[x].Root);
                DestroySafe(_mandomClocks[x].RedFlashOverlay?.gameObject);
                DestroySafe(_mandomClocks[x].DarkCrimsonVignette?.gameObject);
            }
            _mandomClocks.Clear();
            // Runs after every state list is emptied, so time scale and the shader global end at 1
            // even if an earlier step left them altered.
            DestroyZaWarudoVisuals();
        }

        // Полный сброс визуалов Za Warudo: форсим 1.0 на всех задействованных рычагах, чтобы мир снова бежал в обычном темпе
        private void DestroyZaWarudoVisuals()
        {
            // The empty catch swallows any exception, so the remaining reset steps still run.
            try { ZaWarudoVfx.ForceClear(); } catch { }
            if (_vanillaTimeStop != null)
            {
                try
                {
                    // The time stop is told to end through TsEndMethod before its object is
                    // destroyed; a null method skips the end call, and any exception is swallowed.
                    if (!_vanillaTimeStop.IsDestroyed)
                    {
                        TsEndMethod?.Invoke(_vanillaTimeStop, null);
                        Updater.DestroyFix(_vanillaTimeStop.gameObject);
                    }
                }
                catch { }
                // Cleared even when the end call threw, so a later reset will not try to end it
                // again.
                _vanillaTimeStop = null;
            }
            // Puts both the player time scale and the global _Timestop01 shader value back to 1
            // whatever state Za Warudo left them in.
            GameTime.PlayerTimeScale = Fix.One;
            Shader.SetGlobalFloat("_Timestop01", 1f);
        }

        private static void DestroyLifeLink(LifeLink link)
        {
            // Tolerates a null link; destroys the chain lines, both cuffs and every node, while
            // the caller empties _lifeLinks.
            if (link == null) return;
            DestroySafe(link.ChainOuter?.gameObject);
            DestroySafe(link.ChainCore?.gameObject);
            DestroySafe(link.CuffA?.gameObject);
            DestroySafe(link.CuffB?.gameObject);
            for (int i = 0; i < link.Nodes.Count; i++)
            {
                DestroySafe(link.Nodes[i]?.gameObject);
            }
        }

        private static void DestroySafe(GameObject go)
        {
            // Uses Unity's null check, so null and already-destroyed objects are skipped;
            // Object.Destroy takes effect at the end of the frame, not at once.
            if (go != null) UnityEngine.Object.Destroy(go);
        }

        private void SpawnRingPulse(Vec2 pos, float startScale, float endScale, Color color, double duration, bool ignoreTimeStop = false, int order = 32)
        {
            // The end colour is the start colour with alpha 0, so the ring fades out while it
            // scales; for a start scale of 1.2, an end scale of 10 and a duration of 0.42, it is
            // 5.6 wide at half alpha at 0.21 s.
            var sr = VfxHelper.CreateCircleVisual("AnimeVfx_Ring", pos, startScale, color, order, true, false);
            Color end = color;
            end.a = 0f;
            _vfxs.Add(new TimedVfx
            {
                Go = sr.gameObject,
                Sr = sr,
                Elapsed = Fix.Zero,
                Duration = (Fix)duration,
                StartScale = startScale,
                EndScale = endScale,
                StartColor = color,
                EndColor = end,
                IgnoreTimeStop = ignoreTimeStop
            });
        }

        private void SpawnGlowDisc(Vec2 pos, float startScale, float endScale, Color startColor, Color endColor, double duration, bool soft = true, bool ignoreTimeStop = false, int order = 30)
        {
            // Unlike the ring, the caller chooses both colours, and the soft flag is passed on to
            // the circle visual.
            var sr = VfxHelper.CreateCircleVisual("AnimeVfx_Glow", pos, startScale, startColor, order, false, soft);
            _vfxs.Add(new TimedVfx
            {
                Go = sr.gameObject,
                Sr = sr,
                Elapsed = Fix.Zero,
                Duration = (Fix)duration,
                StartScale = startScale,
                EndScale = endScale,
                StartColor = startColor,
                EndColor = endColor,
                IgnoreTimeStop = ignoreTimeStop
            });
        }

        private void SpawnParticle(Vec2 pos, Vector3 vel, float startSize, float endSize, Color startCol, Color endCol, double duration, float drag = 0.92f, bool soft = true, bool ignoreTimeStop = false, int order = 33)
        {
            // UpdateVfxs applies drag once per step that moves the particle, not per second: with
            // 0.92, speed falls to about 0.92^n after n moving steps.
            var sr = VfxHelper.CreateCircleVisual("AnimeVfx_Part", pos, startSize, startCol, order, false, soft);
            _vfxs.Add(new TimedVfx
            {
                Go = sr.gameObject,
                Sr = sr,
                Elapsed = Fix.Zero,
                Duration = (Fix)duration,
                StartScale = startSize,
                EndScale = endSize,
                StartColor = startCol,
                EndColor = endCol,
                Velocity = vel,
                Drag = drag,
                IgnoreTimeStop = ignoreTimeStop
            });
        }

        private void SpawnSparkBurst(Vec2 center, int count, float minSpeed, float maxSpeed, float size, Color c1, Color c2, double duration, bool ignoreTimeStop = false)
        {
            // Angles are spread evenly around the circle with ±0.22 rad of jitter; count 4 gives
            // bases of 0, 90, 180 and 270 degrees, and count 0 spawns nothing.
            for (int i = 0; i < count; i++)
            {
                float angle = ((float)i / count) * Mathf.PI * 2f + UnityEngine.Random.Range(-0.22f, 0.22f);
                float speed = UnityEngine.Random.Range(minSpeed, maxSpeed);
                Color col = Color.Lerp(c1, c2, UnityEngine.Random.value);
                Color endCol = col;
                endCol.a = 0f;

                SpawnParticle(
                    center,
                    new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed, 0f),
                    size,
                    size * 0.15f,
                    col,
                    endCol,
                    duration * UnityEngine.Random.Range(0.75f, 1.25f),
                    0.91f,
                    true,
                    ignoreTimeStop,
                    35
                );
            }
        }

        private void SpawnBigExplosionVfx(Vec2 pos, float radius, Color coreColor, Color outerColor, int sparks = 20)
        {
            // Layers a hot core disc, a coloured glow, two rings and sparks; radius 5 gives
            // diameter 10, so the core grows to 7.2, the glow to 10.5 and the rings to 11.8 and
            // 8.5, while sparks fly at 5.5 to 13 units/s with size clamp(0.9, 0.55, 1.6) = 0.9.
            float diameter = radius * 2.0f;
            SpawnGlowDisc(pos, 1.5f, diameter * 0.72f, new Color(1f, 1f, 0.92f, 1f), new Color(1f, 0.8f, 0.3f, 0f), 0.28, false, false, 36);
            SpawnGlowDisc(pos, 1.2f, diameter * 1.05f, coreColor, new Color(outerColor.r, outerColor.g, outerColor.b, 0f), 0.48, true, false, 34);
            SpawnRingPulse(pos, 1.2f, diameter * 1.18f, new Color(outerColor.r, outerColor.g, outerColor.b, 0.95f), 0.42, false, 37);
            SpawnRingPulse(pos, 0.8f, diameter * 0.85f, new Color(1f, 0.92f, 0.55f, 0.85f), 0.32, false, 38);
            SpawnSparkBurst(pos, sparks, radius * 1.1f, radius * 2.6f, Mathf.Clamp(radius * 0.18f, 0.55f, 1.6f), Color.white, outerColor, 0.55, false);
        }

        public override void UpdateSim(Fix simDeltaTime)
        {
            // A zero or negative step returns before any subsystem runs, so every ability state
            // and visual holds still.
            if (simDeltaTime <= Fix.Zero) return;

            // UpdateZaWarudo runs before the rest, so any change it makes to IsZaWarudoActive this
            // step is what GetPlayerDt and UpdateVfxs see below.
            UpdateZaWarudo(simDeltaTime);
            UpdateMandomClocks(simDeltaTime);
            UpdateVfxs(simDeltaTime);
            UpdateHandos(simDeltaTime);
            UpdateBoogieHighlights();
            UpdateKamikazes(simDeltaTime);
            UpdateMeteorites(simDeltaTime);
            UpdateLifeLinks();
            UpdatePendingBoogieSwaps(simDeltaTime);
            UpdateFugas(simDeltaTime);
            UpdateConfusion(simDeltaTime);
        }

        // Сбрасывает «живые» хазарды: чтобы Kamikaze или Метеорит не могли переехать в начало вернувшегося мира
        public void ClearTransientHazardsForRewind()
        {
            // Unlike ClearAllEffects, this also stops each hazard's keyed sound and restores each
            // Kamikaze caster's scale and sprite colour; Hando charges, life links, Mandom clocks,
            // confusion clouds and Za Warudo are left alone.
            ClearPendingBoogieSwaps();
            for (int i = 0; i < _kamikazes.Count; i++)
            {
                var k = _kamikazes[i];
                // The key must match the one the Kamikaze sound was started under, or that sound
                // keeps playing.
                ModAssets.StopManagedSound($"kamikaze_{k.CasterId}");
                var caster = PlayerHandler.Get()?.GetPlayer(k.CasterId);
                // Scale and colour are restored before the state goes away, because that state
                // holds the only copy of OriginalScale and OriginalColor.
                if (caster != null) caster.Scale = k.OriginalScale;
                SlimeController slime = VfxHelper.FindSlimeByPlayerId(k.CasterId);
                if (slime != null)
                {
                    var sr = slime.GetPlayerSprite();
                    if (sr != null) sr.color = k.OriginalColor;
                }
                DestroySafe(k.AuraRing?.gameObject);
                DestroySafe(k.CoreGlow?.gameObject);
            }
            _kamikazes.Clear();
            for (int i = 0; i < _meteorCasts.Count; i++)
            {
                DestroySafe(_meteorCasts[i].OuterRing?.gameObject);
                DestroySafe(_meteorCasts[i].FillDisc?.gameObject);
                DestroySafe(_meteorCasts[i].CrossA?.gameObject);
                DestroySafe(_meteorCasts[i].CrossB?.gameObject);
            }
            _meteorCasts.Clear();
            for (int i = 0; i < _meteors.Count; i++)
            {
                // Meteor sounds are keyed per caster, like the Kamikaze ones above.
                ModAssets.StopManagedSound($"meteor_{_meteors[i].CasterId}");
                DestroySafe(_meteors[i].RockCore?.gameObject);
                DestroySafe(_meteors[i].FlameGlow?.gameObject);
            }
            _meteors.Clear();


            for (int i = 0; i < _fugaCharges.Count; i++)
            {
                ModAssets.StopManagedSound($"fuga_{_fugaCharges[i].CasterId}");
                DestroySafe(_fugaCharges[i].AuraGlow?.gameObject);
                DestroySafe(_fugaCharges[i].BowArc?.gameObject);
                DestroySafe(_fugaCharges[i].ArrowShaft?.gameObject);
                DestroySafe(_fugaCharges[i].ArcPreview?.gameObject);
            }
            _fugaCharges.Clear();
            for (int i = 0; i < _fugaProjectiles.Count; i++)
            {
                DestroySafe(_fugaProjectiles[i].Core?.gameObject);
                DestroySafe(_fugaProjectiles[i].Glow?.gameObject);
                DestroySafe(_fugaProjectiles[i].Tail?.gameObject);
            }
            _fugaProjectiles.Clear();
            for (int i = 0; i < _confProjectiles.Count; i++)
            {
                DestroySafe(_confProjectiles[i].Visual?.gameObject);
            }
            _confProjectiles.Clear();
            // Confused timers and their marker visuals are dropped; the thrown confusion state and
            // the clouds are not.
            _confusedTimers.Clear();
            foreach (var kvp in _confusedVisuals) DestroySafe(kvp.Value?.Root);
            _confusedVisuals.Clear();
        }

        /// <summary>
        /// Outside Za Warudo every player gets the raw step; during it, a player that
        /// CanMoveDuringZaWarudo rejects gets zero, which freezes that player's charges.
        /// </summary>
        private Fix GetPlayerDt(int playerId, Fix rawDt)
        {
            if (!IsZaWarudoActive) return rawDt;
            if (!CanMoveDuringZaWarudo(playerId)) return Fix.Zero;
            return rawDt;
        }

        private void UpdateVfxs(Fix rawDt)
        {
            // Walks backwards so RemoveAt does not shift an unvisited entry into the index just
            // processed.
            for (int i = _vfxs.Count - 1; i >= 0; i--)
            {
                var vfx = _vfxs[i];
                // During Za Warudo only visuals flagged IgnoreTimeStop keep ageing; the rest keep
                // their current progress.
                Fix effectiveDt = (vfx.IgnoreTimeStop || !IsZaWarudoActive) ? rawDt : Fix.Zero;
                vfx.Elapsed += effectiveDt;

                // Also drops an entry whose GameObject was destroyed elsewhere, since Unity
                // reports it as null.
                if (vfx.Elapsed >= vfx.Duration || vfx.Go == null)
                {
                    DestroySafe(vfx.Go);
                    _vfxs.RemoveAt(i);
                    continue;
                }

                // Progress from 0 to 1 that drives every lerp below; for a duration of 0.4, an
                // elapsed time of 0.1 gives 0.25.
                float a = Mathf.Clamp01((float)(vfx.Elapsed / vfx.Duration));
                float dtF = (float)effectiveDt;

                // Movement and drag only apply on steps where time advanced, so a frozen particle
                // keeps its speed for when it resumes.
                if (vfx.Velocity.sqrMagnitude > 0.0001f && dtF > 0f)
                {
                    vfx.Go.transform.position += vfx.Velocity * dtF;
                    if (vfx.Drag > 0f) vfx.Velocity *= vfx.Drag;
                }

                if (Mathf.Abs(vfx.SpinSpeed) > 0.01f && dtF > 0f)
                {
                    // Transform.Rotate takes degrees, so SpinSpeed is in degrees per second of
                    // simulation time.
                    vfx.Go.transform.Rotate(0f, 0f, vfx.SpinSpeed * dtF);
                }

                // Camera-fitted sprites are refit every step and only their colour lerps; their
                // scale is not taken from StartScale and EndScale.
                if (vfx.FitToCamera && vfx.Sr != null)
                {
                    VfxHelper.FitSpriteToCamera(vfx.Sr);
                    vfx.Sr.color = Color.Lerp(vfx.StartColor, vfx.EndColor, a);
                }
                else
                {
                    if (vfx.Sr != null)
                    {
                        float s = Mathf.Lerp(vfx.StartScale, vfx.EndScale, a);
                        vfx.Go.transform.localScale = new Vector3(s, s, 1f);
                        vfx.Sr.color = Color.Lerp(vfx.StartColor, vfx.EndColor, a);
                    }
                    if (vfx.Lr != null)
                    {
                        // For line renderers the scale fields serve as line width, applied to both
                        // ends.
                        float w = Mathf.Lerp(vfx.StartScale, vfx.EndScale, a);
                        vfx.Lr.startWidth = w;
                        vfx.Lr.endWidth = w;
                        Color c = Color.Lerp(vfx.StartColor, vfx.EndColor, a);
                        vfx.Lr.startColor = c;
                        vfx.Lr.endColor = c;
                    }
                }
            }
        }

        /// <summary>
        /// Starts a charge: one pending Hando per caster, so a repeat cast returns silently; it
        /// keeps the button index so UpdateHandos can detect the release.
        /// </summary>
        public void CastTheHando(PlayerInfo info)
        {
            // Запрет на дубликация
            for (int i = 0; i < _handos.Count; i++)
            {
                if (_handos[i].CasterId == info.playerId) return;
            }

            Vec2 dir = VfxHelper.GetSafeAimVector(PlayerHandler.Get()?.GetPlayer(info.playerId), info);

            var aimOuter = VfxHelper.CreateLineVisual("HandoAimOuter", 0.55f, new Color(0.02f, 0.72f, 1f, 0.35f), 24, 10);
            var aimCore = VfxHelper.CreateLineVisual("HandoAimCore", 0.14f, new Color(0.85f, 0.97f, 1f, 0.75f), 25, 10);

            // Crescent shown ahead of the caster during charge; UpdateHandos overwrites the 2.2
            // scale on its first step.
            GameObject chargeSlashGo = new GameObject("HandoChargeSlash");
            var chargeSlashSr = chargeSlashGo.AddComponent<SpriteRenderer>();
            chargeSlashSr.sprite = VfxHelper.GetCrescentSprite();
            chargeSlashSr.color = new Color(0.08f, 0.85f, 1f, 0.85f);
            chargeSlashSr.sortingOrder = 29;
            chargeSlashGo.transform.localScale = new Vector3(2.2f, 2.2f, 1f);

            _handos.Add(new HandoState
            {
                CasterId = info.playerId,
                ButtonIndex = info.AbilityButtonUsedIndex012,
                Elapsed = Fix.Zero,
                AimDir = dir,
                AimOuter = aimOuter,
                AimCore = aimCore,
                ChargeSlash = chargeSlashSr
            });
        }

        /// <summary>
        /// A charge fires once it has reached 0.4 s and the button is up, or at 1.8 s whatever the
        /// button; released at 0.25 s, it fires on the first step past 0.4 s.
        /// </summary>
        private void UpdateHandos(Fix rawDt)
        {
            Fix chargeTime = (Fix)0.4;
            Fix maxChargeTime = (Fix)1.8;

            for (int i = _handos.Count - 1; i >= 0; i--)
            {
                var state = _handos[i];
                Fix dt = GetPlayerDt(state.CasterId, rawDt);
                // Handō Erase замирает, пока кастер стоит в остановленном времени.
                if (dt <= Fix.Zero) continue;

                SlimeController caster = VfxHelper.FindSlimeByPlayerId(state.CasterId);
                var casterPlayer = PlayerHandler.Get()?.GetPlayer(state.CasterId);

                // If the caster's slime or player is gone, the charge is dropped without firing.
                if (caster == null || casterPlayer == null)
                {
                    DestroySafe(state.AimOuter?.gameObject);
                    DestroySafe(state.AimCore?.gameObject);
                    DestroySafe(state.ChargeSlash?.gameObject);
                    _handos.RemoveAt(i);
                    continue;
                }

                state.Elapsed += dt;

                Vec2 newAim = casterPlayer.AimVector();
                // Only an aim longer than 0.1 (squared above 0.01) replaces the direction, so a
                // neutral stick keeps the last aim instead of zeroing it.
                if (Vec2.SqrMagnitude(newAim) > (Fix)0.01)
                {
                    state.AimDir = Vec2.NormalizedSafe(newAim);
                }

                Vec2 start = caster.body.position;
                Vector3 startUnity = new Vector3((float)start.x, (float)start.y, -1f);
                Vector3 dirUnity = new Vector3((float)state.AimDir.x, (float)state.AimDir.y, 0f);
                Vector3 perp = new Vector3(-dirUnity.y, dirUnity.x, 0f);

                int segments = 10;
                for (int s = 0; s < segments; s++)
                {
                    // Ten vertices along 55 units at t = s/9; the first and last have no wobble,
                    // which anchors the line at the caster and its tip.
                    float t = (float)s / (segments - 1);
                    float wobble = (s > 0 && s < segments - 1)
                        ? Mathf.Sin(((float)state.Elapsed * 35f) + s * 2.1f) * 0.22f
                        : 0f;

                    Vector3 vertex = startUnity + dirUnity * (t * 55f) + perp * wobble;
                    state.AimOuter?.SetPosition(s, vertex);
                    state.AimCore?.SetPosition(s, vertex);
                }

                if (state.ChargeSlash != null)
                {
                    float angle = Mathf.Atan2(dirUnity.y, dirUnity.x) * Mathf.Rad2Deg;
                    state.ChargeSlash.transform.position = startUnity + dirUnity * 1.4f;
                    state.ChargeSlash.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                    // Grows from 1.8 to 3.4 over the first 0.4 s and then holds; at 0.2 s it is
                    // 2.6.
                    float size = 1.8f + Mathf.Clamp01((float)(state.Elapsed / chargeTime)) * 1.6f;
                    state.ChargeSlash.transform.localScale = new Vector3(size, size, 1f);
                }

                bool holdingBtn = casterPlayer.AbilityButtonIsDown(state.ButtonIndex);

                if ((state.Elapsed >= chargeTime && !holdingBtn) || state.Elapsed >= maxChargeTime)
                {
                    ExecuteHandoErase(caster, state.AimDir);

                    DestroySafe(state.AimOuter?.gameObject);
                    DestroySafe(state.AimCore?.gameObject);
                    DestroySafe(state.ChargeSlash?.gameObject);
                    _handos.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Picks the nearest other slime ahead of the caster within 2.7 units (1.6 + 1.1) of the
        /// aim ray and moves it to a point 2.2 units ahead of the caster; if no slime qualifies, it
        /// moves the nearest qualifying physics body there instead.
        /// </summary>
        private void ExecuteHandoErase(SlimeController caster, Vec2 dir)
        {
            Vec2 origin = caster.body.position;
            Fix slashLen = (Fix)1.6;
            Vec2 park = origin + dir * (Fix)2.2;

            ModAssets.PlaySound(ModAssets.SfxHandoErase, new Vector3((float)origin.x, (float)origin.y, 0f), 1f);

            // The tear visual is 62 long, but the target search has no such limit: any target
            // whose projection is under 9999 can be picked.
            SpawnHandoSpatialTearVfx(origin, dir, 62f);

            SlimeController bestSlime = null;
            Fix bestProj = (Fix)9999.0;
            {
                var allSlimes = VfxHelper.GetAliveSlimes();
                for (int i = 0; i < allSlimes.Count; i++)
                {
                    var s = allSlimes[i];
                    if (s.GetPlayerId() == caster.GetPlayerId()) continue;
                    // The projection is the distance along the ray when dir has unit length; with
                    // origin (0,0) and dir (1,0), a slime at (10,2) has projection 10 and lies 2
                    // from the ray, so it qualifies, while one at (-3,0) is behind and skipped.
                    Fix projLeng = Vec2.Dot(s.body.position - origin, dir);
                    if (projLeng <= Fix.Zero) continue;
                    Vec2 closestPt = origin + dir * projLeng;
                    if (Vec2.Distance(s.body.position, closestPt) <= slashLen + (Fix)1.1 && projLeng < bestProj)
                    {
                        bestProj = projLeng;
                        bestSlime = s;
                    }
                }
            }

            if (bestSlime != null)
            {
                Vec2 tgtPos = bestSlime.body.position;
                SpawnGlowDisc(tgtPos, 3.8f, 0.2f, new Color(0.02f, 0.03f, 0.08f, 0.95f), new Color(0.02f, 0.03f, 0.08f, 0f), 0.34, false, false, 36);
                SpawnRingPulse(tgtPos, 4.4f, 0.3f, new Color(0.05f, 0.88f, 1f, 1f), 0.32, false, 37);
                SpawnSparkBurst(tgtPos, 14, 4f, 13f, 0.7f, Color.white, new Color(0.05f, 0.8f, 1f, 1f), 0.38, false);

                // The target is moved to the park point with both vector arguments zero, so it
                // arrives at the caster's front.
                VfxHelper.TeleportSlime(bestSlime, park, Vec2.zero, Vec2.zero);

                SpawnRingPulse(park, 3.2f, 0.4f, new Color(0.2f, 0.95f, 1f, 1f), 0.28, false, 37);
                SpawnGlowDisc(park, 2.8f, 0.3f, new Color(0.1f, 0.85f, 1f, 0.85f), new Color(0.1f, 0.85f, 1f, 0f), 0.28, true, false, 35);
            }
            else
            {
                GameObject bestArrow = null;
                Vec2 bestArrowPos = Vec2.zero;
                Fix bestArrowProj = (Fix)9999.0;
                // Scans every BoplBody in the scene on each fallback cast; inactive objects and
                // destroyed FixTransforms are skipped.
                var allObjs = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                foreach (var obj in allObjs)
                {
                    if (obj == null || !obj.gameObject.activeInHierarchy) continue;
                    // Bodies with either rounded-rectangle component are excluded, so only other
                    // bodies can be moved.
                    if (obj.GetComponent<StickyRoundedRectangle>() != null || obj.GetComponent<DPhysicsRoundedRect>() != null) continue;
                    FixTransform ft = obj.GetFixTransform();
                    if (ft == null || ft.IsDestroyed) continue;
                    Fix projLeng = Vec2.Dot(ft.position - origin, dir);
                    if (projLeng <= Fix.Zero) continue;
                    Vec2 closestPt = origin + dir * projLeng;
                    if (Vec2.Distance(ft.position, closestPt) <= slashLen + (Fix)1.1 && projLeng < bestArrowProj)
                    {
                        bestArrowProj = projLeng;
                        bestArrow = obj.gameObject;
                        bestArrowPos = ft.position;
                    }
                }

                if (bestArrow != null)
                {
                    SpawnRingPulse(bestArrowPos, 3.4f, 0.3f, new Color(0.05f, 0.88f, 1f, 1f), 0.28, false, 36);
                    // The object is moved to the same park point and its velocity is set to zero.
                    VfxHelper.SetObjectPositionAndVelocity(bestArrow, park, Vec2.zero);
                    SpawnRingPulse(park, 2.8f, 0.4f, new Color(0.2f, 0.95f, 1f, 1f), 0.28, false, 36);
                }
            }
        }
    }
}
