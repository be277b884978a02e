/*
 * Runs two abilities on the shared manager: a time stop and a match rewind. ActivateZaWarudo marks
 * the stop active, records the caster, and drives a hidden TimeStop component set up through
 * reflection fields. Each frame, UpdateZaWarudo counts down the stop and each player's counter
 * window, and calls EndZaWarudo once time runs out or that component is gone.
 * RegisterTimeStopCounter gives other players a short window in which CanMoveDuringZaWarudo lets
 * them act. For the rewind, RecordMandomSnapshot pushes player and body state into a history
 * buffer, and CastMandom restores the oldest usable snapshot and starts a clock effect that
 * UpdateMandomClocks animates and removes.
 */
using BepInEx.Configuration;
using BoplFixedMath;
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.Audio;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    public partial class AnimePackManager : MonoUpdatable
    {

        // Timers & Managers
        private readonly List<TimedVfx> _vfxs = new List<TimedVfx>();
        /// <summary>
        /// Per-ability state for the manager; the int keys in the dictionaries and sets below are
        /// player ids.
        /// </summary>
        private readonly List<HandoState> _handos = new List<HandoState>();
        private readonly Dictionary<int, BoogieHighlight> _boogieHighlights = new Dictionary<int, BoogieHighlight>();
        private readonly Dictionary<int, Vec2> _boogieLastAim = new Dictionary<int, Vec2>();
        private readonly HashSet<int> _boogieActiveCasters = new HashSet<int>();
        private readonly List<KamikazeState> _kamikazes = new List<KamikazeState>();
        private readonly List<MeteorCastState> _meteorCasts = new List<MeteorCastState>();
        private readonly List<FallingMeteor> _meteors = new List<FallingMeteor>();
        private readonly List<LifeLink> _lifeLinks = new List<LifeLink>();
        private readonly List<FugaChargeState> _fugaCharges = new List<FugaChargeState>();
        private readonly List<FugaProjectile> _fugaProjectiles = new List<FugaProjectile>();
        private readonly List<ConfusionThrowCharge> _confThrows = new List<ConfusionThrowCharge>();
        private readonly List<ConfusionProjectile> _confProjectiles = new List<ConfusionProjectile>();
        private readonly List<ConfusionCloud> _confClouds = new List<ConfusionCloud>();
        private readonly List<ConfusionSmokePuff> _confVanillaPuffs = new List<ConfusionSmokePuff>();
        private readonly Dictionary<int, Fix> _confusedTimers = new Dictionary<int, Fix>();
        private readonly Dictionary<int, ConfusedVisual> _confusedVisuals = new Dictionary<int, ConfusedVisual>();

        // Za Warudo Timestop
        public int ZaWarudoCasterId { get; private set; } = -1;
        /// <summary>
        /// Remaining counter time per player id for the current stop. An entry stays after its time
        /// drops to zero or below, so the same player cannot register twice in one stop. The map is
        /// cleared when a stop starts and when it ends.
        /// </summary>
        private readonly Dictionary<int, Fix> _zaWarudoCounterWindows = new Dictionary<int, Fix>();
        /// <summary>
        /// Live rewind clock effects; UpdateMandomClocks advances each one and drops it when its
        /// duration is over or its root is gone.
        /// </summary>
        private readonly List<MandomClockVfx> _mandomClocks = new List<MandomClockVfx>();
        /// <summary>
        /// Built with 361 slots so CastMandom can reach back at most 360 snapshots behind the
        /// newest one.
        /// </summary>
        private readonly RingBuffer<MatchSnapshot> _mandomHistory = new RingBuffer<MatchSnapshot>(361);

        // Boogie Swap
        private readonly List<PendingBoogieSwap> _pendingBoogies = new List<PendingBoogieSwap>();
        
        // Fuga Counter
        private int _nextFugaProjId = 1;
        private readonly Dictionary<FugaProjectile, int> _fugaProjIds = new Dictionary<FugaProjectile, int>();
        private readonly Dictionary<FugaProjectile, float> _fugaProjCharge = new Dictionary<FugaProjectile, float>();
        private readonly HashSet<int> _zaWarudoChargingCasters = new HashSet<int>();

        /// <summary>
        /// Only works while a stop is active and only for players other than the caster. Because of
        /// the ContainsKey check, a player gets one window per stop, even after that window has run
        /// out.
        /// </summary>
        public void RegisterTimeStopCounter(int playerId)
        {
            if (IsZaWarudoActive && playerId != ZaWarudoCasterId)
            {
                if (!_zaWarudoCounterWindows.ContainsKey(playerId))
                {
                    // Two seconds, reduced by rawDt in UpdateZaWarudo; the protection flag set
                    // below is cleared there when this reaches zero, or in EndZaWarudo.
                    _zaWarudoCounterWindows[playerId] = (Fix)2.0;

                    Player p = (PlayerHandler.Get())?.GetPlayer(playerId);
                    if (p != null)
                    {
                        p.isProtectedFromTimeStop = true;
                    }
                }
            }
        }

        /// <summary>
        /// Returns true with no stop active, for the caster, or for a player whose window is still
        /// above zero. A player whose window has run out, or who never registered, gets false.
        /// </summary>
        public bool CanMoveDuringZaWarudo(int playerId)
        {
            if (!IsZaWarudoActive) 
                return true;

            if (playerId == ZaWarudoCasterId) 
                return true;

            // A window of exactly zero already counts as expired.
            return _zaWarudoCounterWindows.TryGetValue(playerId, out Fix window) && window > Fix.Zero;
        }

        private void UpdateZaWarudo(Fix rawDt)
        {
            // Nothing ticks while no stop is active, so windows only run during a stop.
            if (!IsZaWarudoActive) return;

            // Can go below zero; the check at the end of this method then ends the stop.
            _zaWarudoRemaining -= rawDt;

            // tick the 2s counter window for each counter-protected player
            List<int> keys = new List<int>(_zaWarudoCounterWindows.Keys);
            // The keys are copied first because writing dictionary values while enumerating Keys
            // would throw. Expired entries are kept and keep going negative.
            for (int i = 0; i < keys.Count; i++)
            {
                int pid = keys[i];
                Fix w = _zaWarudoCounterWindows[pid] - rawDt;
                _zaWarudoCounterWindows[pid] = w;
                // Once a window has run out, this branch runs every frame and sets the flag to
                // false again.
                if (w <= Fix.Zero)
                {
                    Player p = (PlayerHandler.Get())?.GetPlayer(pid);
                    if (p != null)
                    {
                        p.isProtectedFromTimeStop = false;
                    }
                }
            }

            // Fallback: if TimeStop natively expired without calling EndZaWarudo
            if (_zaWarudoRemaining <= Fix.Zero
                || _vanillaTimeStop == null || _vanillaTimeStop.IsDestroyed)
            {
                // Also reached when the stored TimeStop reference is null or its object was
                // destroyed.
                EndZaWarudo();
            }
        }

        /// <summary>
        /// Starts a stop of durationSec seconds, 4 by default. isShort picks the short sound only
        /// when that clip is loaded; otherwise the normal stop sound plays.
        /// </summary>
        private void ActivateZaWarudo(int casterId, Vec2 origin, double durationSec = 4.0, bool isShort = false)
        {
            // Old stop visuals are removed before the new state is written.
            DestroyZaWarudoVisuals();
            IsZaWarudoActive = true;
            ZaWarudoCasterId = casterId;
            _zaWarudoOrigin = origin;
            ModStats.NotifyTimeStop(casterId);
            _zaWarudoRemaining = (Fix)durationSec;
            // Windows from an earlier stop must not carry over; otherwise those players could not
            // register again.
            _zaWarudoCounterWindows.Clear();

            // ONE fullscreen effect for the whole ability.
            ZaWarudoVfx.StartTimeStop(casterId, origin, (float)durationSec);

            // Create & drive.
            GameObject tsGO = new GameObject("BoplAnimePack_InvisibleTimeStop");
            // The renderer is added but disabled, so the object carries one without drawing
            // anything.
            SpriteRenderer dummy = tsGO.AddComponent<SpriteRenderer>();
            dummy.enabled = false;

            // The TimeStop gets the caster's id so it knows its owner.
            TimeStop ts = tsGO.AddComponent<TimeStop>();
            ts.SetPlayerId(casterId);
            
            // Each reflection field is used only if it was found, so a missing field leaves that
            // TimeStop setting unchanged. Here the inversion-scale curve is set to a constant 0,
            // the exit alpha to a single 0 key, the duration to durationSec and the music fade to
            // 1.
            TsInversionScaleField?.SetValue(ts, AnimationCurve.Constant(0f, 1f, 0f));
            TsExitAlphaField?.SetValue(ts, new AnimationCurve(new Keyframe(0f, 0f)));
            TsDurationField?.SetValue(ts, (float)durationSec);
            TsMusicFadeField?.SetValue(ts, 1.0f);

            // Kept so UpdateZaWarudo can see when it is destroyed and EndZaWarudo can end it.
            _vanillaTimeStop = ts;

            AudioClip clipToPlay = (isShort && ModAssets.SfxZaWarudoShort != null) 
                ? ModAssets.SfxZaWarudoShort 
                : ModAssets.SfxZaWarudoStop;
            ModAssets.PlaySound(clipToPlay, new Vector3((float)origin.x, (float)origin.y, 0f), 1.0f);
        }

        /// <summary>
        /// Shared by the timeout path and both forced-end entry points. It resets every piece of
        /// stop state, even if the TimeStop component has already gone.
        /// </summary>
        private void EndZaWarudo()
        {
            Vec2 resumePos = _zaWarudoOrigin;
            // The caster lookup has to happen before ZaWarudoCasterId is reset to -1 below. If the
            // caster's slime is found, time resumes at its current position; otherwise at the
            // origin of the stop.
            SlimeController caster = VfxHelper.FindSlimeByPlayerId(ZaWarudoCasterId);
            if (caster != null) resumePos = caster.body.position;

            IsZaWarudoActive = false;
            ZaWarudoCasterId = -1;
            PlayerHandler handler = PlayerHandler.Get();
            foreach (KeyValuePair<int, Fix> kv in _zaWarudoCounterWindows)
            {
                // Players whose window already ran out had their flag cleared in UpdateZaWarudo.
                if (kv.Value <= Fix.Zero) continue;
                Player p = handler?.GetPlayer(kv.Key);
                if (p != null) p.isProtectedFromTimeStop = false;
            }
            _zaWarudoCounterWindows.Clear();

            if (_vanillaTimeStop != null)
            {
                // An already destroyed TimeStop is skipped; otherwise its end method is called
                // through reflection before its GameObject is destroyed through Updater.
                if (!_vanillaTimeStop.IsDestroyed)
                {
                    TsEndMethod?.Invoke(_vanillaTimeStop, null);
                    Updater.DestroyFix(_vanillaTimeStop.gameObject);
                }
                _vanillaTimeStop = null;
            }

            // Player time scale and the global _Timestop01 shader value are set back to 1 whatever
            // the end method did.
            GameTime.PlayerTimeScale = Fix.One;
            Shader.SetGlobalFloat("_Timestop01", 1f);

            ZaWarudoVfx.ResumeTime(resumePos);
            ModAssets.PlaySound(ModAssets.SfxZaWarudoResume, 
                new Vector3((float)resumePos.x, (float)resumePos.y, 0f), 1.0f);
        }

        /// <summary>
        /// Guarded because EndZaWarudo would still play the resume effect and sound and reset the
        /// time scale even with no stop active.
        /// </summary>
        public void ForceEndZaWarudo()
        {
            if (IsZaWarudoActive)
            {
                EndZaWarudo();
            }
        }

        /// <summary>
        /// Same guard and effect as ForceEndZaWarudo.
        /// </summary>
        public void ForceCancelZaWarudoByGer()
        {
            if (IsZaWarudoActive)
            {
                EndZaWarudo();
            }
        }

        #region Mandom Rewind

        /// <summary>
        /// Returns true only if at least one live slime has spawned and no active slime is still
        /// unspawned. If the spawned-flag field is missing, every slime counts as spawned. Example:
        /// one spawned slime plus an inactive unspawned slime gives true; an active unspawned slime
        /// gives false; an empty or fully destroyed list gives false.
        /// </summary>
        private bool ArePlayersSpawned()
        {
            SlimeController[] slimes = GetAllSessionSlimes();
            if (slimes == null || slimes.Length == 0) return false;

            bool anySpawned = false;
            for (int i = 0; i < slimes.Length; i++)
            {
                SlimeController s = slimes[i];
                if (s == null || s.IsDestroyed) continue;
                
                bool spawned = SlimeHasSpawnedField == null || (bool)SlimeHasSpawnedField.GetValue(s);
                if (spawned)
                {
                    anySpawned = true;
                }
                else if (s.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            return anySpawned;
        }

        private void RecordMandomSnapshot()
        {
            // Snapshots are skipped during spawning, so a rewind never returns to a state from
            // before spawn.
            if (!ArePlayersSpawned()) return;
            
            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;

            MatchSnapshot snap = new MatchSnapshot();
            List<Player> players = handler.PlayerList();
            SlimeController[] slimes = GetAllSessionSlimes();

            for (int i = 0; i < players.Count; i++)
            {
                Player player = players[i];
                if (player == null) continue;
                SlimeController s = FindSlimeInArray(slimes, player.Id);
                // Counts as alive only if the player is alive and its slime exists, is not
                // destroyed and is active in the hierarchy.
                bool alive = player.IsAlive && s != null && !s.IsDestroyed && s.gameObject.activeInHierarchy;

                Fix[] cds = null;
                if (s != null && CooldownTimersField != null)
                {
                    // GetValue returns the live array itself, so the values are copied; otherwise
                    // later cooldown changes would also change this snapshot.
                    Fix[] t = CooldownTimersField.GetValue(s) as Fix[];
                    if (t != null)
                    {
                        cds = new Fix[t.Length];
                        Array.Copy(t, cds, t.Length);
                    }
                }

                // AliveClones is at least 1 for a living player and 0 otherwise. If the slime has
                // no body, Position falls back to the player's position and both velocities to
                // zero.
                snap.Players.Add(new PlayerSnap
                {
                    PlayerId = player.Id,
                    IsAlive = alive,
                    AliveClones = alive ? Math.Max(1, player.playersAndClonesStillAlive) : 0,
                    Position = s != null && s.body != null ? s.body.position : player.Position,
                    SelfVel = s != null && s.body != null ? s.body.selfImposedVelocity : Vec2.zero,
                    ExtVel = s != null && s.body != null ? s.body.externalVelocity : Vec2.zero,
                    Scale = player.Scale,
                    Cooldowns = cds
                });
            }

            // Every active BoplBody in the scene is recorded by its GameObject, so CastMandom can
            // move the same object back later.
            BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            for (int i = 0; i < bodies.Length; i++)
            {
                BoplBody b = bodies[i];
                if (b == null || !b.gameObject.activeInHierarchy) continue;
                FixTransform ft = b.GetFixTransform();
                if (ft == null || ft.IsDestroyed) continue;

                snap.Bodies.Add(new BodySnap
                {
                    Go = b.gameObject,
                    Position = ft.position,
                    Velocity = VfxHelper.GetObjectVelocity(b.gameObject)
                });
            }

            _mandomHistory.Push(snap);
        }

        /// <summary>
        /// Rewinds the match to the oldest stored snapshot. It revives and moves players who were
        /// alive then, restores their cooldowns, recounts who is alive now and moves recorded
        /// bodies back. If no rewind is possible, only the clock effect plays.
        /// </summary>
        public void CastMandom(PlayerInfo info)
        {
            if (GameSessionHandler.HasGameEnded()) return;

            ModAssets.PlaySound(ModAssets.SfxMandomRewind, new Vector3((float)info.position.x, (float)info.position.y, 0f), 1.0f);

            // The trail is drawn from history before anything is restored.
            SpawnMandomRewindTrail(info.playerId);

            // The oldest reachable snapshot, at most 360 back. Example: 100 stored snapshots give
            // 99, 361 give 360, and a single snapshot gives 0, which takes the fallback below.
            int targetFrames = Math.Min(_mandomHistory.Count - 1, 360);
            
            // Fallback: no state changes, just the clock effect at the cast position.
            if (!ArePlayersSpawned() || targetFrames <= 0 || !_mandomHistory.TryGetFramesAgo(targetFrames, out MatchSnapshot snap) || snap == null)
            {
                SpawnMandomClockAndRedEffect(info.playerId, info.position);
                return;
            }

            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return;

            SlimeController[] slimes = GetAllSessionSlimes();
            Vec2 casterRestorePos = info.position;

            for (int i = 0; i < snap.Players.Count; i++)
            {
                PlayerSnap ps = snap.Players[i];
                Player p = handler.GetPlayer(ps.PlayerId);
                if (p == null) continue;
                SlimeController s = FindSlimeInArray(slimes, ps.PlayerId);
                // A player whose slime is missing or destroyed is not restored.
                if (s == null || s.IsDestroyed) continue;

                // Only players who were alive in the snapshot are touched; a player who was dead
                // then but is alive now is left as is.
                if (ps.IsAlive)
                {
                    if (!p.IsAlive || !s.gameObject.activeInHierarchy)
                    {
                        // Revives a player who has died since the snapshot: it clears the death
                        // data (kill timestamp 0, no round win), reactivates the slime, respawns
                        // it at the saved position and clears its input suppression.
                        p.stillAliveThisRound = true;
                        p.CauseOfDeath = CauseOfDeath.StillAlive;
                        TimestampKilledField?.SetValue(p, 0L);
                        p.WonThisRound = false;

                        s.gameObject.SetActive(true);
                        s.ReSpawn(ps.Position);
                        SlimeHasSpawnedField?.SetValue(s, true);
                        SlimeSuppressInputField?.SetValue(s, false);
                    }

                    p.Scale = ps.Scale;
                    VfxHelper.TeleportSlime(s, ps.Position, ps.SelfVel, ps.ExtVel);
                    // Called after Scale changes so the physics size matches the restored scale.
                    s.playerPhysics?.UpdateScale();

                    if (ps.Cooldowns != null && CooldownTimersField != null)
                    {
                        Fix[] timers = CooldownTimersField.GetValue(s) as Fix[];
                        if (timers != null)
                        {
                            int l = Math.Min(timers.Length, ps.Cooldowns.Length);
                            for (int j = 0; j < l; j++)
                            {
                                // The slot the caster just used keeps its current cooldown.
                                // Example: if the caster cast with button index 1, timers 0 and 2
                                // come from the snapshot and timer 1 stays as it is.
                                if (ps.PlayerId != info.playerId || j != info.AbilityButtonUsedIndex012)
                                {
                                    timers[j] = ps.Cooldowns[j];
                                }
                            }
                        }
                    }

                    if (ps.PlayerId == info.playerId)
                    {
                        casterRestorePos = ps.Position;
                    }
                }
            }

            // Alive counts are rebuilt from the active slimes in the scene, clones included,
            // rather than from the snapshot's AliveClones. A player with no active slime loses the
            // StillAlive cause and gets None.
            SlimeController[] currentSlimes = UnityEngine.Object.FindObjectsOfType<SlimeController>();
            List<Player> allPlayers = handler.PlayerList();
            for (int i = 0; i < allPlayers.Count; i++)
            {
                Player p = allPlayers[i];
                if (p == null) continue;
                int liveCount = 0;
                for (int j = 0; j < currentSlimes.Length; j++)
                {
                    SlimeController s = currentSlimes[j];
                    if (s != null && !s.IsDestroyed && s.gameObject.activeInHierarchy && s.GetPlayerId() == p.Id)
                    {
                        liveCount++;
                    }
                }
                p.playersAndClonesStillAlive = liveCount;
                p.stillAliveThisRound = liveCount > 0;
                if (liveCount == 0 && p.CauseOfDeath == CauseOfDeath.StillAlive)
                {
                    p.CauseOfDeath = CauseOfDeath.None;
                }
            }

            for (int i = 0; i < snap.Bodies.Count; i++)
            {
                var bs = snap.Bodies[i];
                // A recorded object that has since been destroyed compares equal to null in Unity
                // and is skipped, as is an inactive one. Bodies created after the snapshot are not
                // moved.
                if (bs.Go == null || !bs.Go.activeInHierarchy) continue;
                VfxHelper.SetObjectPositionAndVelocity(bs.Go, bs.Position, bs.Velocity);
            }

            // Anchored where the caster was restored to, or at the cast position if the caster was
            // not restored.
            SpawnMandomClockAndRedEffect(info.playerId, casterRestorePos);
        }

        /// <summary>
        /// Leaves up to 15 fading images along the caster's recorded path, from now (g = 0) back to
        /// the oldest reachable snapshot. With fewer than 4 snapshots it draws nothing.
        /// </summary>
        private void SpawnMandomRewindTrail(int casterId)
        {
            if (_mandomHistory.Count < 4) return;

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
            Sprite sprite = caster?.GetPlayerSprite()?.sprite ?? VfxHelper.GetCircleSprite();
            int targetFrames = Math.Min(_mandomHistory.Count - 1, 360);

            const int ghosts = 14;
            bool hasLastGhostPos = false;
            Vec2 lastGhostPos = Vec2.zero;

            for (int g = 0; g <= ghosts; g++)
            {
                // The samples are spread evenly across the history; the multiply is done in long
                // before the divide. Example: targetFrames 360 and g 7 give 7 * 360 / 14 = 180
                // snapshots ago.
                int framesAgo = (int)((long)g * targetFrames / ghosts);
                if (!_mandomHistory.TryGetFramesAgo(framesAgo, out MatchSnapshot past) || past == null) continue;

                for (int i = 0; i < past.Players.Count; i++)
                {
                    if (past.Players[i].PlayerId == casterId && past.Players[i].IsAlive)
                    {
                        Vec2 p = past.Players[i].Position;
                        // A position within 0.4 units of the previous image draws nothing for this
                        // sample; the break leaves only the player loop, so the next sample is
                        // still tried.
                        if (hasLastGhostPos && Vec2.Distance(p, lastGhostPos) < (Fix)0.4) break;

                        hasLastGhostPos = true;
                        lastGhostPos = p;

                        // Older samples shift from the blue start color toward red and last
                        // longer, from 0.45 s at g = 0 up to 0.9 s at g = 14.
                        float age = g / (float)ghosts;
                        Color tail = Color.Lerp(new Color(0.08f, 0.78f, 1f, 0.78f), new Color(0.95f, 0.08f, 0.08f, 0.88f), age);
                        Color faded = new Color(0.85f, 0.02f, 0.02f, 0f);

                        GameObject ghostGO = new GameObject("MandomGhost");
                        ghostGO.transform.position = new Vector3((float)p.x, (float)p.y, -1f);
                        SpriteRenderer sr = ghostGO.AddComponent<SpriteRenderer>();
                        sr.sprite = sprite;
                        sr.color = tail;
                        sr.sortingOrder = 30;

                        _vfxs.Add(new TimedVfx
                        {
                            Go = ghostGO, Sr = sr, Duration = (Fix)(0.45 + age * 0.45),
                            StartScale = 1.05f, EndScale = 0.85f, StartColor = tail, EndColor = faded,
                            IgnoreTimeStop = true
                        });
                        // At most one image per sample, even if the caster appears more than once
                        // in the snapshot.
                        break;
                    }
                }
            }
        }

        /// <summary>
        /// Builds a ring, 12 tick lines and a hand under one root, plus two full-screen overlays
        /// and a ring pulse. The overlays are not parented to the root, so UpdateMandomClocks
        /// destroys them separately. Their placement and colors are set each frame there.
        /// </summary>
        private void SpawnMandomClockAndRedEffect(int casterId, Vec2 anchorPos)
        {
            GameObject clockRoot = new GameObject("MandomClockVfx");

            SpriteRenderer ring = VfxHelper.CreateCircleVisual(
                "MandomRing", anchorPos, 5.2f,
                new Color(0.12f, 0.55f, 1f, 0.88f), sortingOrder: 38, ring: true);
            ring.transform.SetParent(clockRoot.transform, true);

            LineRenderer[] ticks = new LineRenderer[12];
            for (int i = 0; i < ticks.Length; i++)
            {
                ticks[i] = VfxHelper.CreateLineVisual(
                    "MandomTick_" + i, 0.24f,
                    new Color(0.12f, 0.62f, 1f, 0.95f), sortingOrder: 39);
                ticks[i].transform.SetParent(clockRoot.transform, true);
            }

            LineRenderer hand = VfxHelper.CreateLineVisual(
                "MandomHand", 0.28f,
                new Color(1f, 0.28f, 0.08f, 1f), sortingOrder: 40);
            hand.transform.SetParent(clockRoot.transform, true);

            SpriteRenderer redFlashOverlay = VfxHelper.CreateScreenOverlay(
                "MandomRedFlash", new Color(0.75f, 0.02f, 0.02f, 0.45f),
                    vignette: false, sortingOrder: 300);
            SpriteRenderer darkCrimsonVignette = VfxHelper.CreateScreenOverlay(
                "MandomDarkCrimsonVignette", new Color(0.12f, 0.0f, 0.0f, 0.92f), vignette: true, sortingOrder: 301);

            SpawnRingPulse(anchorPos, 16f, 0.6f, new Color(0.95f, 0.08f, 0.08f, 0.95f),
                    0.45, order: 37);

            _mandomClocks.Add(new MandomClockVfx
            {
                CasterId = casterId, AnchorPos = anchorPos,
                Elapsed = Fix.Zero, Duration = (Fix)1.05,
                Root = clockRoot, Ring = ring, Ticks = ticks, Hand = hand,
                RedFlashOverlay = redFlashOverlay,
                DarkCrimsonVignette = darkCrimsonVignette
            });
        }

        /// <summary>
        /// Walks backwards so RemoveAt does not skip entries. t runs from 0 to 1 over the effect's
        /// 1.05 s, and the effect follows the caster's current position if the caster's slime is
        /// found.
        /// </summary>
        private void UpdateMandomClocks(Fix rawDt)
        {
            for (int i = _mandomClocks.Count - 1; i >= 0; i--)
            {
                MandomClockVfx c = _mandomClocks[i];
                c.Elapsed += rawDt;

                // A root destroyed elsewhere also ends the effect and frees its overlays.
                if (c.Elapsed >= c.Duration || c.Root == null)
                {
                    DestroySafe(c.Root);
                    DestroySafe(c.RedFlashOverlay?.gameObject);
                    DestroySafe(c.DarkCrimsonVignette?.gameObject);
                    _mandomClocks.RemoveAt(i);
                    continue;
                }

                float t = Mathf.Clamp01((float)(c.Elapsed / c.Duration));
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(c.CasterId);
                Vec2 center = caster != null ? caster.body.position : c.AnchorPos;

                Vector3 pos = new Vector3((float)center.x, (float)center.y, -1.3f);

                // The radius grows from 2.2 to 3.3 in the first quarter, then shrinks to 0.4.
                // Example: t = 0.5 gives 3.3 + (0.4 - 3.3) * (0.25 / 0.75), which is about 2.33.
                float r = t < 0.25f
                    ? Mathf.Lerp(2.2f, 3.3f, t / 0.25f)
                    : Mathf.Lerp(3.3f, 0.4f, (t - 0.25f) / 0.75f);

                // Fully opaque until t = 0.75, then fading to 0; t = 0.875 gives 0.5. The ring and
                // ticks turn fully red at t of about 0.714 (1 / 1.4).
                float alpha = t < 0.75f ? 1f : Mathf.Clamp01((1f - t) / 0.25f);
                Color blue = new Color(0.12f, 0.65f, 1f, alpha);
                Color red = new Color(1f, 0.12f, 0.12f, alpha);
                Color innerCol = Color.Lerp(blue, red, Mathf.Clamp01(t * 1.4f));

                if (c.Ring != null)
                {
                    c.Ring.transform.position = pos;
                    c.Ring.transform.localScale = new Vector3(r * 2f, r * 2f, 1f);
                    c.Ring.color = innerCol;
                }

                for (int j = 0; j < c.Ticks.Length; j++)
                {
                    // The 12 ticks are spaced 30 degrees apart and span 0.76r to 1.08r, so they
                    // follow the changing radius.
                    float ang = j / 12f * Mathf.PI * 2f;
                    Vector3 dir = new Vector3(Mathf.Cos(ang), Mathf.Sin(ang), 0f);
                    c.Ticks[j].SetPosition(0, pos + dir * (r * 0.76f));
                    c.Ticks[j].SetPosition(1, pos + dir * (r * 1.08f));
                    c.Ticks[j].startColor = innerCol;
                    c.Ticks[j].endColor = innerCol;
                }

                // The hand starts pointing straight up (pi / 2) and turns 2.1 times
                // counterclockwise over the effect.
                float handAngle = Mathf.PI / 2f + t * Mathf.PI * 2f * 2.1f;
                Vector3 handDir = new Vector3(Mathf.Cos(handAngle), Mathf.Sin(handAngle), 0f);
                Color handCol = new Color(1f, Mathf.Lerp(0.38f, 0.05f, t), 0.05f, alpha);
                c.Hand.SetPosition(0, pos);
                c.Hand.SetPosition(1, pos + handDir * (r * 0.92f));
                c.Hand.startColor = handCol;
                c.Hand.endColor = handCol;

                if (c.RedFlashOverlay != null)
                {
                    // Refitted every frame so the overlay keeps covering the camera view.
                    VfxHelper.FitSpriteToCamera(c.RedFlashOverlay);
                    // Drops from 0.52 to 0.32 over the first 18%, then to 0 by the end. This
                    // replaces the 0.45 alpha the overlay was created with.
                    float flashAlpha = t < 0.18f ? Mathf.Lerp(0.52f, 0.32f, t / 0.18f) : Mathf.Lerp(0.32f, 0f, (t - 0.18f) / 0.82f);
                    c.RedFlashOverlay.color = new Color(0.82f, 0.03f, 0.03f, flashAlpha);
                }

                if (c.DarkCrimsonVignette != null)
                {
                    VfxHelper.FitSpriteToCamera(c.DarkCrimsonVignette);
                    // Holds 0.92 for the first quarter, then fades out.
                    float vigAlpha = t < 0.25f ? 0.92f : Mathf.Lerp(0.92f, 0f, (t - 0.25f) / 0.75f);
                    c.DarkCrimsonVignette.color = new Color(0.08f, 0.0f, 0.0f, vigAlpha);
                }
            }
        }
        #endregion

        #region Session & Helper Accessors

        /// <summary>
        /// Uses the slime array held by the session object, read through reflection fields. If a
        /// field is missing, the object is null or the array is null or empty, it falls back to
        /// FindObjectsOfType, which returns only active slimes.
        /// </summary>
        private static SlimeController[] GetAllSessionSlimes()
        {
            if (SessionSelfRefField != null && SessionSlimesField != null)
            {
                object self = SessionSelfRefField.GetValue(null);
                if (self != null)
                {
                    SlimeController[] arr = SessionSlimesField.GetValue(self) as SlimeController[];
                    if (arr != null && arr.Length > 0) return arr;
                }
            }
            return UnityEngine.Object.FindObjectsOfType<SlimeController>();
        }

        /// <summary>
        /// Returns the first slime with a matching player id, so when a player has clones,
        /// whichever comes first in the array is used. A null array or no match gives null.
        /// </summary>
        private static SlimeController FindSlimeInArray(SlimeController[] arr, int playerId)
        {
            if (arr == null) return null;
            for (int i = 0; i < arr.Length; i++)
            {
                if (arr[i] != null && arr[i].GetPlayerId() == playerId) return arr[i];
            }
            return null;
        }

        #endregion
    }
}
