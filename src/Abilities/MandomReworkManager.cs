/*
 * Records the world once per simulation tick and, when Mandom is cast, plays that record backwards
 * over a short eased animation until it reaches the state from up to 360 frames earlier. UpdateSim
 * drives everything. While idle it pushes a WorldSnapshot into _history. While rewinding it calls
 * StepRewindPlayback, which picks a frames-ago index and passes it to ApplyWorldSnapshot.
 * Intermediate frames only move objects, with zero velocity. The last frame also restores
 * velocities and cooldowns, destroys bodies spawned since, rebuilds slimes of players who died,
 * and recounts who is alive. Private game fields are reached through reflection handles, and a
 * null handle makes its step a no-op.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using BoplFixedMath;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Used as a lazily created singleton through Instance, and expects UpdateSim once per
    /// simulation step and CastMandom when the ability fires.
    /// </summary>
    public class MandomReworkManager
    {
        /// <summary>
        /// Static and shared by all players, it is filled from the first live slime's collision and
        /// cleared in ResetRound so each round re-reads it.
        /// </summary>
        private static ReviveEffect _cachedRevivePrefab;
        /// <summary>
        /// Counts ticks of the current rewind, from 1 up to _playbackTotalTicks on the final tick.
        /// </summary>
        private int _playbackTick;
        /// <summary>
        /// Depth in frames chosen at cast time, and the frames-ago value the eased playback ends
        /// on.
        /// </summary>
        private int _playbackMaxAgo;
        /// <summary>
        /// The snapshot picked at cast, applied on the last tick and pushed back as the sole entry
        /// of the cleared history.
        /// </summary>
        private WorldSnapshot _finalTargetSnap;

        public static MandomReworkManager Instance { get; private set; }
        /// <summary>
        /// While true, UpdateSim records nothing and CastMandom ignores new casts.
        /// </summary>
        public bool IsRewinding { get; private set; }

        public static MandomReworkManager EnsureInstance()
        {
            if (Instance == null)
                Instance = new MandomReworkManager();
            return Instance;
        }

        /// <summary>
        /// Drops all snapshots and cached revive data so nothing from an earlier round can be
        /// replayed or used to rebuild a slime.
        /// </summary>
        public void ResetRound()
        {
            IsRewinding = false;
            _rewindCasterId = -1;
            _rewindSlotIndex = -1;
            _playbackTick = 0;
            _playbackMaxAgo = 0;
            _finalTargetSnap = null;
            _history.Clear();
            MandomReworkVfx.ForceClearAll();

            _cachedRevivePrefab = null;
            _cachedLoadouts.Clear();
        }

        public void UpdateSim(Fix dt)
        {
            // Once the game has ended any running rewind is stopped with its VFX cleared, and no
            // more frames are recorded.
            if (GameSessionHandler.HasGameEnded())
            {
                if (IsRewinding)
                {
                    IsRewinding = false;
                    MandomReworkVfx.ForceClearAll();
                }
                return;
            }

            // A zero or negative step records nothing, so the history holds one snapshot per real
            // advancing tick.
            if (dt <= Fix.Zero)
                return;

            if (IsRewinding)
            {
                StepRewindPlayback();
                return;
            }

            // No frames are taken during a time stop, so the rewind depth counts only ticks
            // outside it.
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
                return;

            // Recording waits until players have spawned, so a rewind can never reach back to
            // before the spawn.
            if (ArePlayersSpawned())
                _history.Push(CaptureWorldSnapshot());
        }

        public void CastMandom(PlayerInfo info)
        {
            if (GameSessionHandler.HasGameEnded() || IsRewinding)
                return;

            // The sound and the achievement notice fire even when the rewind below falls back to
            // the VFX-only path.
            ModAssets.PlaySound(ModAssets.SfxMandomRewind, new Vector3((float)info.position.x, (float)info.position.y, 0f), 1f);

            ModAchievements.NotifyMandomCast(info.playerId);

            int historyCount = _history.Count;
            // One entry is held back so the index stays within the buffer, and the result is
            // capped at 360. With 100 snapshots this gives 99 frames ago, and with a full buffer
            // of 361 it gives 360.
            int maxDesired = Math.Min(historyCount - 1, 360);

            // With fewer than four snapshots, unspawned players or a failed lookup, only a 0.75
            // second clock effect plays and the world is left untouched.
            if (!ArePlayersSpawned() || maxDesired <= 2 || !_history.TryGetFramesAgo(maxDesired, out WorldSnapshot snap) || snap == null)
            {
                MandomReworkVfx.EnsureInstance().StartRewindClock(info.playerId, info.position, 0.75f);
                return;
            }

            // Transient objects from the other ability packs are cleared before playback starts
            // moving things.
            AnimePackManager.Instance?.ClearTransientHazardsForRewind();
            AbilityPack4Manager.Instance?.ResetRound();
            AbilityPack5Manager.Instance?.ClearTransientsForRewind();

            IsRewinding = true;
            _rewindCasterId = info.playerId;
            // The slot used to cast is remembered so the final restore leaves that slot's current
            // cooldown in place.
            _rewindSlotIndex = info.AbilityButtonUsedIndex012;
            _playbackTick = 0;
            // 12.5 × 3.6 = 45, which rounds to 45, and Max(18, 45) gives 45 ticks. Divided by 60
            // below, that is 0.75 seconds, the same length as the fallback clock.
            _playbackTotalTicks = Math.Max(18, Mathf.RoundToInt(12.5f * 3.6f));
            _playbackMaxAgo = maxDesired;
            _finalTargetSnap = snap;

            float totalSeconds = _playbackTotalTicks / 60f;
            MandomReworkVfx.EnsureInstance().StartRewindClock(info.playerId, info.position, totalSeconds);
        }

        private void StepRewindPlayback()
        {
            _playbackTick++;
            // t is linear progress, for example tick 9 of 45 gives 0.2.
            float t = Mathf.Clamp01((float)_playbackTick / (float)_playbackTotalTicks);
            // Quadratic ease-in-out. With 360 frames, t = 0.2 eases to 0.08 and gives 29 frames
            // ago, while t = 0.8 eases to 1 − 0.4² × 0.5 = 0.92 and gives 331 frames ago.
            float easedT = t < 0.5f ? (2f * t * t) : (1f - Mathf.Pow(-2f * t + 2f, 2f) * 0.5f);
            int nextFramesAgo = Mathf.Clamp(Mathf.RoundToInt(easedT * (float)_playbackMaxAgo), 0, _playbackMaxAgo);

            bool isFinal = _playbackTick >= _playbackTotalTicks;
            WorldSnapshot target = null;

            // The last tick uses the snapshot fixed at cast time rather than a fresh lookup.
            if (isFinal)
            {
                target = _finalTargetSnap;
            }
            else
            {
                // If the lookup returns nothing, target stays null and this tick moves nothing.
                _history.TryGetFramesAgo(nextFramesAgo, out target);
            }

            if (target != null)
            {
                ApplyWorldSnapshot(target, !isFinal, _rewindCasterId, _rewindSlotIndex);
                // Afterimages spawn on every third non-final tick, which over 45 ticks is ticks 3
                // through 42, 14 times in all.
                if (!isFinal && (_playbackTick % 3 == 0))
                    MandomReworkVfx.EnsureInstance().SpawnRewindAfterimages(t);
            }

            if (isFinal)
            {
                IsRewinding = false;
                // Reseeding with only the target means a later cast cannot reach past the rewound
                // moment, and needs at least three more recorded ticks before maxDesired exceeds
                // 2.
                _history.Clear();
                if (_finalTargetSnap != null)
                    _history.Push(_finalTargetSnap);
                _finalTargetSnap = null;
                _rewindCasterId = -1;
                _rewindSlotIndex = -1;
            }
        }

        /// <summary>
        /// Returns true when at least one live slime has spawned and no active slime is still
        /// unspawned. Inactive unspawned slimes are ignored. Without the hasSpawned handle every
        /// live slime counts as spawned.
        /// </summary>
        public static bool ArePlayersSpawned()
        {
            var slimes = VfxHelper.GetAllSessionSlimes();
            if (slimes == null || slimes.Length == 0)
                return false;

            bool anySpawned = false;
            for (int i = 0; i < slimes.Length; i++)
            {
                var slime = slimes[i];
                if (slime == null || slime.IsDestroyed)
                    continue;

                bool hasSpawned = SlimeHasSpawnedField == null || (bool)SlimeHasSpawnedField.GetValue(slime);
                if (hasSpawned)
                {
                    anySpawned = true;
                }
                else if (slime.gameObject.activeInHierarchy)
                {
                    return false;
                }
            }
            return anySpawned;
        }

        /// <summary>
        /// Without a PlayerHandler an empty snapshot is returned, and applying it changes nothing.
        /// </summary>
        public static WorldSnapshot CaptureWorldSnapshot()
        {
            var snap = new WorldSnapshot();
            var ph = PlayerHandler.Get();
            if (ph == null) return snap;

            var players = ph.PlayerList();
            var slimesArr = VfxHelper.GetAllSessionSlimes();

            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;

                var sc = FindSlimeInArray(slimesArr, p.Id);
                // A player counts as alive only when its own flag is set and its slime still
                // exists undestroyed.
                bool isAlive = p.IsAlive && sc != null && !sc.IsDestroyed;

                // The loadout is cached while the slime is alive so ApplyWorldSnapshot can rebuild
                // abilities if that player later dies and is rewound.
                if (isAlive)
                    CacheReviveTemplateAndLoadout(p, sc);

                // With no slime, the player's stored Position is used and both velocities are
                // zero.
                Vec2 pos = sc != null ? VfxHelper.GetSlimePosition(sc) : p.Position;
                var body = sc != null ? VfxHelper.GetActivePlayerBody(sc) : null;
                Vec2 sVel = body != null ? body.selfImposedVelocity : Vec2.zero;
                Vec2 eVel = body != null ? body.externalVelocity : Vec2.zero;

                Fix[] cd = null;
                if (sc != null && CooldownTimersField != null)
                {
                    // The live cooldown array is copied into a new one, because holding the
                    // reference would let later ticks overwrite the recorded values.
                    var liveCd = CooldownTimersField.GetValue(sc) as Fix[];
                    if (liveCd != null)
                    {
                        cd = new Fix[liveCd.Length];
                        Array.Copy(liveCd, cd, liveCd.Length);
                    }
                }

                snap.Players.Add(new PlayerSnap
                {
                    PlayerId = p.Id,
                    IsAlive = isAlive,
                    Position = pos,
                    SelfVel = sVel,
                    ExtVel = eVel,
                    Scale = p.Scale,
                    Cooldowns = cd
                });
            }

            // Every active BoplBody is stored by GameObject reference, including platforms and
            // slimes, so an object destroyed later cannot be restored from it.
            var bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
            for (int i = 0; i < bodies.Length; i++)
            {
                var b = bodies[i];
                if (b == null || b.IsDestroyed || !b.gameObject.activeInHierarchy)
                    continue;

                var ft = b.GetFixTransform();
                if (ft == null || ft.IsDestroyed)
                    continue;

                // A body is treated as a platform if it has either of the two rounded-rectangle
                // components.
                bool isPlatform = b.GetComponent<StickyRoundedRectangle>() != null
                               || b.GetComponent<DPhysicsRoundedRect>() != null;

                snap.Bodies.Add(new BodySnap
                {
                    Go = b.gameObject,
                    Position = ft.position,
                    Velocity = VfxHelper.GetObjectVelocity(b.gameObject),
                    IsPlatform = isPlatform
                });
            }

            var holes = UnityEngine.Object.FindObjectsOfType<BlackHole>();
            for (int i = 0; i < holes.Length; i++)
            {
                var h = holes[i];
                if (h == null || h.IsDestroyed || !h.gameObject.activeInHierarchy)
                    continue;

                var ft = h.GetComponent<FixTransform>();
                if (ft == null || ft.IsDestroyed)
                    continue;

                snap.BlackHoles.Add(new BlackHoleSnap
                {
                    Hole = h,
                    Position = ft.position,
                    Velocity = VfxHelper.GetObjectVelocity(h.gameObject)
                });
            }

            return snap;
        }

        /// <summary>
        /// Intermediate calls only reposition objects with zero velocity. A final call also
        /// restores velocities and cooldowns, except the keepCooldownOwnerId/keepCooldownSlot pair,
        /// removes newer bodies and recounts living players.
        /// </summary>
        public static void ApplyWorldSnapshot(WorldSnapshot snap, bool isIntermediatePlayback, int keepCooldownOwnerId, int keepCooldownSlot)
        {
            if (snap == null) return;
            var ph = PlayerHandler.Get();
            if (ph == null) return;

            var slimesArr = VfxHelper.GetAllSessionSlimes();

            for (int i = 0; i < snap.Players.Count; i++)
            {
                var rec = snap.Players[i];
                var p = ph.GetPlayer(rec.PlayerId);
                if (p == null) continue;

                var sc = FindSlimeInArray(slimesArr, rec.PlayerId);

                // Records with IsAlive false are skipped, so a player who was dead in the snapshot
                // but is alive now keeps living.
                if (rec.IsAlive)
                {
                    if (sc == null || sc.IsDestroyed || sc.body == null)
                    {
                        // The refreshed array lets later lookups in this call see the rebuilt
                        // slime. If rebuilding fails, the player is skipped.
                        sc = RecreateDeadSlimeForRewind(p, rec.Position);
                        if (sc == null) continue;
                        slimesArr = VfxHelper.GetAllSessionSlimes();
                    }
                    else if (!p.IsAlive || !p.stillAliveThisRound || p.playersAndClonesStillAlive <= 0 || (!sc.gameObject.activeInHierarchy && sc.GetActivePlayerCollision() == null))
                    {
                        // The slime still exists but the player is counted dead or the slime is
                        // hidden. Round flags are reset with cause Rewind and kill time zero, and
                        // the slime is reactivated and respawned in place.
                        p.stillAliveThisRound = true;
                        if (p.playersAndClonesStillAlive < 1) p.playersAndClonesStillAlive = 1;
                        p.CauseOfDeath = CauseOfDeath.Rewind;
                        TimestampKilledField?.SetValue(p, 0L);
                        p.WonThisRound = false;
                        sc.gameObject.SetActive(true);
                        sc.ReSpawn(rec.Position);
                        SlimeHasSpawnedField?.SetValue(sc, true);
                        SlimeSuppressInputField?.SetValue(sc, false);
                    }

                    p.Scale = rec.Scale;
                    // Playback frames carry no velocity, so objects do not drift between the
                    // discrete jumps.
                    Vec2 sVel = isIntermediatePlayback ? Vec2.zero : rec.SelfVel;
                    Vec2 eVel = isIntermediatePlayback ? Vec2.zero : rec.ExtVel;
                    VfxHelper.TeleportSlime(sc, rec.Position, sVel, eVel);
                    // Physics scale is refreshed after p.Scale is restored so the collider matches
                    // the recorded size.
                    sc.playerPhysics?.UpdateScale();

                    if (!isIntermediatePlayback && rec.Cooldowns != null && CooldownTimersField != null)
                    {
                        var livecd = CooldownTimersField.GetValue(sc) as Fix[];
                        if (livecd != null)
                        {
                            // Using the shorter length tolerates arrays of different size, such as
                            // a rebuilt slime's array of Max(3, abilities).
                            int sz = Math.Min(livecd.Length, rec.Cooldowns.Length);
                            for (int k = 0; k < sz; k++)
                            {
                                // For example, with caster 2 and slot 1, player 2 keeps its
                                // current slot 1 timer while slots 0 and 2 are restored. With −1
                                // nothing is skipped.
                                if (rec.PlayerId == keepCooldownOwnerId && k == keepCooldownSlot)
                                    continue;
                                livecd[k] = rec.Cooldowns[k];
                            }
                        }
                    }
                }
            }

            if (!isIntermediatePlayback)
                RecalculateAlivePlayers(ph);

            if (!isIntermediatePlayback)
            {
                // Any active body absent from the snapshot appeared after it. Those that are
                // neither platforms nor slimes are removed through the game's DestroyFix when
                // available, or otherwise deactivated.
                var keep = new HashSet<GameObject>();
                for (int i = 0; i < snap.Bodies.Count; i++)
                    if (snap.Bodies[i].Go != null) keep.Add(snap.Bodies[i].Go);

                var curBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                for (int i = 0; i < curBodies.Length; i++)
                {
                    var cb = curBodies[i];
                    if (cb == null || cb.IsDestroyed || !cb.gameObject.activeInHierarchy || keep.Contains(cb.gameObject))
                        continue;

                    bool isPlat = cb.GetComponent<StickyRoundedRectangle>() != null || cb.GetComponent<DPhysicsRoundedRect>() != null;
                    bool isSlime = cb.GetComponent<PlayerBody>() != null || cb.GetComponent<SlimeController>() != null;

                    if (!isPlat && !isSlime)
                    {
                        if (DestroyFixGoMethod != null)
                            DestroyFixGoMethod.Invoke(null, new object[] { cb.gameObject });
                        else
                            cb.gameObject.SetActive(false);
                    }
                }
            }

            for (int i = 0; i < snap.Bodies.Count; i++)
            {
                var rec = snap.Bodies[i];
                // Objects destroyed or deactivated since capture are skipped, since the snapshot
                // holds only a reference to them.
                if (rec.Go == null || !rec.Go.activeInHierarchy)
                    continue;

                var ft = rec.Go.GetComponent<FixTransform>();
                if (ft == null || ft.IsDestroyed)
                    continue;

                // Platforms already within 0.03 units of their recorded spot are left untouched.
                if (rec.IsPlatform && SafeDist(ft.position, rec.Position) < 0.03f)
                    continue;

                Vec2 vel = isIntermediatePlayback ? Vec2.zero : rec.Velocity;
                VfxHelper.SetObjectPositionAndVelocity(rec.Go, rec.Position, vel);

                if (rec.IsPlatform)
                {
                    // The rounded-rect physics keeps its own velocity, so it is set directly, but
                    // only once the component is initialised and enabled.
                    var dp = rec.Go.GetComponent<DPhysicsRoundedRect>();
                    if (dp != null && dp.initHasBeenCalled && dp.enabled && !dp.IsDestroyed)
                        dp.velocity = vel;
                }
            }

            for (int i = 0; i < snap.BlackHoles.Count; i++)
            {
                var rec = snap.BlackHoles[i];
                if (rec.Hole == null || rec.Hole.IsDestroyed || !rec.Hole.gameObject.activeInHierarchy)
                    continue;

                // Black holes are only repositioned, and they are never removed or recreated.
                Vec2 vel = isIntermediatePlayback ? Vec2.zero : rec.Velocity;
                VfxHelper.SetObjectPositionAndVelocity(rec.Hole.gameObject, rec.Position, vel);
            }
        }

        /// <summary>
        /// For each player, counts slimes that are active or still hold an undestroyed collision,
        /// and stores the count and the alive flag. A main slime plus one active clone gives 2.
        /// With zero, a cause of Rewind is reset to Unknown.
        /// </summary>
        private static void RecalculateAlivePlayers(PlayerHandler ph)
        {
            var slimes = VfxHelper.GetAllSessionSlimes();
            var players = ph.PlayerList();

            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p == null) continue;

                int aliveCount = 0;
                if (slimes != null)
                {
                    for (int j = 0; j < slimes.Length; j++)
                    {
                        var sc = slimes[j];
                        if (sc == null || sc.IsDestroyed || sc.GetPlayerId() != p.Id)
                            continue;

                        if (sc.gameObject.activeInHierarchy || (sc.GetActivePlayerCollision() != null && !sc.GetActivePlayerCollision().IsDestroyed))
                            aliveCount++;
                    }
                }

                p.playersAndClonesStillAlive = aliveCount;
                p.stillAliveThisRound = aliveCount > 0;
                if (aliveCount == 0 && p.CauseOfDeath == CauseOfDeath.Rewind)
                    p.CauseOfDeath = CauseOfDeath.Unknown;
            }
        }

        /// <summary>
        /// Returns the first slime whose player id matches, or null for a null array or no match.
        /// </summary>
        private static SlimeController FindSlimeInArray(SlimeController[] arr, int playerId)
        {
            if (arr == null) return null;
            for (int i = 0; i < arr.Length; i++)
                if (arr[i] != null && arr[i].GetPlayerId() == playerId)
                    return arr[i];
            return null;
        }

        /// <summary>
        /// Parallel lists where Icons[i] belongs to Prefabs[i]. An icon may be null when filled
        /// from the player's ability list.
        /// </summary>
        private sealed class SavedLoadout
        {
            public readonly List<GameObject> Prefabs = new List<GameObject>(3);
            public readonly List<Sprite> Icons = new List<Sprite>(3);
        }
        /// <summary>
        /// Keyed by player id, the first non-empty loadout captured in a round is kept until
        /// ResetRound.
        /// </summary>
        private static readonly Dictionary<int, SavedLoadout> _cachedLoadouts = new Dictionary<int, SavedLoadout>();

        private static void CacheReviveTemplateAndLoadout(Player p, SlimeController sc)
        {
            if (p == null || sc == null || sc.IsDestroyed) return;

            if (_cachedRevivePrefab == null && ColRevivePrefabField != null)
            {
                // Only the first found revive prefab is kept.
                var col = sc.GetPlayerCollision() ?? sc.GetComponent<PlayerCollision>();
                if (col != null)
                    _cachedRevivePrefab = ColRevivePrefabField.GetValue(col) as ReviveEffect;
            }

            // Once a player has a cached loadout, later captures in the round do not change it.
            if (_cachedLoadouts.ContainsKey(p.Id)) return;

            var loadout = new SavedLoadout();

            // Each indicator's current sprite is looked up in the icon list, and that entry's
            // associated GameObject is taken as the ability prefab.
            var indicators = SlimeIndicatorsArrField?.GetValue(sc) as AbilityReadyIndicator[];
            var iconList = sc.abilityIconsFull != null ? sc.abilityIconsFull : sc.abilityIconsDemo;

            if (indicators != null && iconList != null && iconList.sprites != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    var ind = indicators[i];
                    if (ind == null) continue;

                    var currentSprite = ind.GetPrimarySprite();
                    if (currentSprite == null) continue;

                    int idx = iconList.IndexOf(currentSprite);
                    if (idx >= 0 && idx < iconList.sprites.Count)
                    {
                        var go = iconList.sprites[idx].associatedGameObject;
                        if (go != null)
                        {
                            loadout.Prefabs.Add(go);
                            loadout.Icons.Add(currentSprite);
                        }
                    }
                }
            }

            // If no indicator resolved, the player's own ability and icon lists are used instead.
            if (loadout.Prefabs.Count == 0 && p.Abilities != null)
            {
                for (int i = 0; i < p.Abilities.Count; i++)
                {
                    var go = p.Abilities[i];
                    if (go == null) continue;
                    loadout.Prefabs.Add(go);
                    Sprite ico = (p.AbilityIcons != null && i < p.AbilityIcons.Count) ? p.AbilityIcons[i] : null;
                    loadout.Icons.Add(ico);
                }
            }

            // Empty results are not stored, so a later capture can try again.
            if (loadout.Prefabs.Count > 0)
                _cachedLoadouts[p.Id] = loadout;
        }

        /// <summary>
        /// Rebuilds a slime for a player whose slime is gone, using the revive effect's empty
        /// player prefab plus the cached loadout. Any missing piece or exception returns null, and
        /// exceptions are logged.
        /// </summary>
        private static SlimeController RecreateDeadSlimeForRewind(Player p, Vec2 respawnPos)
        {
            try
            {
                ReviveEffect revive = _cachedRevivePrefab;
                // With nothing cached, the first living slime whose collision exposes a revive
                // prefab supplies it, and it is cached.
                if (revive == null && ColRevivePrefabField != null)
                {
                    var slimes = VfxHelper.GetAliveSlimes();
                    for (int i = 0; i < slimes.Count; i++)
                    {
                        var col = slimes[i]?.GetPlayerCollision() ?? slimes[i]?.GetComponent<PlayerCollision>();
                        if (col != null)
                        {
                            revive = ColRevivePrefabField.GetValue(col) as ReviveEffect;
                            if (revive != null)
                            {
                                _cachedRevivePrefab = revive;
                                break;
                            }
                        }
                    }
                }
                if (revive == null) return null;

                var template = ReviveEmptyPrefabField?.GetValue(revive) as SlimeController;
                if (template == null) return null;

                p.stillAliveThisRound = true;
                if (p.playersAndClonesStillAlive < 1) p.playersAndClonesStillAlive = 1;
                p.CauseOfDeath = CauseOfDeath.Rewind;
                TimestampKilledField?.SetValue(p, 0L);
                p.WonThisRound = false;

                // The new slime is created at the recorded position.
                var sc = FixTransform.InstantiateFixed(template, respawnPos);
                if (sc == null) return null;

                // The player number is set so GetPlayerId on the new slime returns this player.
                SlimePlayerNumberField?.SetValue(sc, p.Id);

                var sr = sc.GetPlayerSprite();
                if (sr != null && p.Color != null) sr.material = p.Color;

                bool hasLoadout = _cachedLoadouts.TryGetValue(p.Id, out var loadout);
                // The cached loadout is preferred, and the player's current lists are used when
                // none was stored.
                var prefabs = (hasLoadout && loadout.Prefabs.Count > 0) ? loadout.Prefabs : p.Abilities;
                var icons = (hasLoadout && loadout.Icons.Count > 0) ? loadout.Icons : p.AbilityIcons;

                var absBehaviors = new List<AbilityMonoBehaviour>(3);
                var revIndicatorPrefabs = ReviveIndicatorsField?.GetValue(revive) as GameObject[];
                // One indicator slot is made per indicator prefab on the revive effect, or 3 if
                // that array is unavailable.
                var newIndicators = new AbilityReadyIndicator[revIndicatorPrefabs != null ? revIndicatorPrefabs.Length : 3];

                Color indicatorColor = Color.white;
                var teamSet = ReviveTeamColorsField?.GetValue(revive) as TeamColors;
                // The fill colour of the player's team is used when the team index is in range,
                // and white otherwise.
                if (teamSet != null && teamSet.teamColors != null && p.Team >= 0 && p.Team < teamSet.teamColors.Length)
                    indicatorColor = teamSet.teamColors[p.Team].fill;

                if (prefabs != null)
                {
                    int count = Math.Min(prefabs.Count, newIndicators.Length);
                    for (int i = 0; i < count; i++)
                    {
                        var prefab = prefabs[i];
                        if (prefab == null) continue;

                        var instObj = FixTransform.InstantiateFixed(prefab, Vec2.zero);
                        if (instObj == null) continue;

                        // Ability instances are switched off at once so they do not act before the
                        // slime uses them.
                        instObj.SetActive(false);
                        var absBehaviour = instObj.GetComponent<AbilityMonoBehaviour>();
                        if (absBehaviour == null) continue;

                        absBehaviors.Add(absBehaviour);

                        if (revIndicatorPrefabs != null && i < revIndicatorPrefabs.Length && revIndicatorPrefabs[i] != null)
                        {
                            var indObj = UnityEngine.Object.Instantiate(revIndicatorPrefabs[i]);
                            var newInd = indObj.GetComponent<AbilityReadyIndicator>();
                            if (newInd != null)
                            {
                                var icon = (icons != null && i < icons.Count) ? icons[i] : null;
                                if (icon != null) newInd.SetSprite(icon, true);
                                newInd.Init();
                                newInd.SetColor(indicatorColor);

                                var fol = indObj.GetComponent<FollowTransform>();
                                if (fol != null && FollowLeaderField != null)
                                    FollowLeaderField.SetValue(fol, sc.transform);

                                indObj.SetActive(true);
                                // Indexing by the ability count keeps indicators aligned with the
                                // abilities list when prefabs are skipped. If prefab 0 is null and
                                // prefab 1 is valid, the ability and its indicator both land at
                                // index 0.
                                newIndicators[absBehaviors.Count - 1] = newInd;
                            }
                        }
                    }
                }

                SlimeAbilitiesListField?.SetValue(sc, absBehaviors);
                SlimeIndicatorsArrField?.SetValue(sc, newIndicators);
                // The fresh cooldown array is zero-filled and at least three long.
                CooldownTimersField?.SetValue(sc, new Fix[Math.Max(3, absBehaviors.Count)]);

                // PrepareToRevive is called before ReSpawn, and the spawn, input, physics, body
                // and sprite flags are switched on after.
                sc.PrepareToRevive(respawnPos);
                sc.ReSpawn(respawnPos);

                SlimeHasSpawnedField?.SetValue(sc, true);
                SlimeSuppressInputField?.SetValue(sc, false);

                if (sc.playerPhysics != null) sc.playerPhysics.enabled = true;
                if (sc.body != null) sc.body.simulated = true;
                if (sr != null) sr.enabled = true;

                // The new slime is inserted into the session handler's slime array.
                RegisterRevivedSlimeInSession(sc, p.Id);

                return sc;
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogError("[Mandom] RecreateDeadSlimeForRewind error: " + ex);
                return null;
            }
        }

        private static void RegisterRevivedSlimeInSession(SlimeController sc, int playerId)
        {
            // The handler comes from the static selfRef field, or failing that from a scene
            // search.
            if (sc == null || SessionSlimesArrField == null) return;

            var handler = SessionSelfRefField?.GetValue(null) as GameSessionHandler
                          ?? UnityEngine.Object.FindObjectOfType<GameSessionHandler>();
            if (handler == null) return;

            var arr = SessionSlimesArrField.GetValue(handler) as SlimeController[];
            if (arr == null)
            {
                // A missing array is replaced by one holding just this slime.
                SessionSlimesArrField.SetValue(handler, new SlimeController[] { sc });
                return;
            }

            for (int i = 0; i < arr.Length; i++)
            {
                // Reuses the first empty or destroyed slot, or the slot already holding this
                // player's id.
                if (arr[i] == null || arr[i].IsDestroyed || arr[i].GetPlayerId() == playerId)
                {
                    arr[i] = sc;
                    return;
                }
            }

            // Otherwise the array grows by one. Four live slimes of other players become five.
            var grown = new SlimeController[arr.Length + 1];
            Array.Copy(arr, grown, arr.Length);
            grown[arr.Length] = sc;
            SessionSlimesArrField.SetValue(handler, grown);
        }

        /// <summary>
        /// Computes a Euclidean distance in float from the fixed-point coordinates, used only for
        /// the platform tolerance check.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)b.x - (float)a.x, dy = (float)b.y - (float)a.y;
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// 361 slots allow 360 frames ago at most, which the cast's 60-ticks-per-second conversion
        /// treats as six seconds.
        /// </summary>
        private readonly RingBuffer<WorldSnapshot> _history = new RingBuffer<WorldSnapshot>(361);
        private int _rewindCasterId = -1;
        private int _rewindSlotIndex = -1;
        /// <summary>
        /// The default is replaced at every successful cast.
        /// </summary>
        private int _playbackTotalTicks = 45;

        /// <summary>
        /// AccessTools returns null for a missing member, and each use below checks for null or
        /// uses a null-conditional call.
        /// </summary>
        private static readonly FieldInfo ColRevivePrefabField = AccessTools.Field(typeof(PlayerCollision), "reviveEffectPrefab");
        private static readonly FieldInfo ReviveEmptyPrefabField = AccessTools.Field(typeof(ReviveEffect), "emptyPlayerPrefab");
        private static readonly FieldInfo ReviveIndicatorsField = AccessTools.Field(typeof(ReviveEffect), "AbilityReadyIndicators");
        private static readonly FieldInfo ReviveTeamColorsField = AccessTools.Field(typeof(ReviveEffect), "teamColors");
        private static readonly FieldInfo SlimePlayerNumberField = AccessTools.Field(typeof(SlimeController), "playerNumber");
        private static readonly FieldInfo SlimeAbilitiesListField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeIndicatorsArrField = AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");

        private static readonly FieldInfo SessionSelfRefField = AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        private static readonly FieldInfo SessionSlimesArrField = AccessTools.Field(typeof(GameSessionHandler), "slimeControllers");

        private static readonly FieldInfo FollowLeaderField = AccessTools.Field(typeof(FollowTransform), "Leader");

        private static readonly FieldInfo CooldownTimersField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");

        /// <summary>
        /// The auto-property's backing field is written directly so the kill timestamp can be reset
        /// to zero.
        /// </summary>
        private static readonly FieldInfo TimestampKilledField = AccessTools.Field(typeof(Player), "<TimestampWhenKilled>k__BackingField");
        private static readonly FieldInfo SlimeHasSpawnedField = AccessTools.Field(typeof(SlimeController), "hasSpawned");
        private static readonly FieldInfo SlimeSuppressInputField = AccessTools.Field(typeof(SlimeController), "suppressInput");
        /// <summary>
        /// DestroyFix is static and is invoked with a null target.
        /// </summary>
        private static readonly MethodInfo DestroyFixGoMethod = AccessTools.Method(typeof(Updater), "DestroyFix", new Type[] { typeof(GameObject) });

        /// <summary>
        /// Holds live object references alongside copied positions, velocities and cooldowns.
        /// Entries whose objects are later destroyed are skipped when applied.
        /// </summary>
        public class WorldSnapshot
        {
            public readonly List<PlayerSnap> Players = new List<PlayerSnap>(4);
            public readonly List<BodySnap> Bodies = new List<BodySnap>(28);
            public readonly List<BlackHoleSnap> BlackHoles = new List<BlackHoleSnap>(4);
        }

        public struct BlackHoleSnap
        {
            public BlackHole Hole;
            public Vec2 Position;
            public Vec2 Velocity;
        }

        public struct BodySnap
        {
            public GameObject Go;
            public Vec2 Position;
            public Vec2 Velocity;
            public bool IsPlatform;
        }

        public struct PlayerSnap
        {
            public int PlayerId;
            public bool IsAlive;
            public Vec2 Position;
            public Vec2 SelfVel;
            public Vec2 ExtVel;
            public Fix Scale;
            /// <summary>
            /// A private copy of the slime's timers, or null when they could not be read.
            /// </summary>
            public Fix[] Cooldowns;
        }
    }
}
