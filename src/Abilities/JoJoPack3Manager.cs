using System;
using System.Collections;
using System.Collections.Generic;
using System.Reflection;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Simulation des trois capacités : D4C (passage dans un univers caché, clone Menger à la sortie),
    /// Infinity (zone qui ralentit et repousse tout ce qui approche) et Rolling Roll (tirage aléatoire
    /// de bonus, malus, vie supplémentaire, jackpot ou mort).
    /// </summary>
    public class JoJoPack3Manager
    {
        /// <summary>
        /// Assigned only by EnsureInstance, so it stays null until the first call there.
        /// </summary>
        public static JoJoPack3Manager Instance { get; private set; }

        /// <summary>
        /// A player is in D4C exactly while its id is a key here; every D4C query and the
        /// shared-invulnerability sync read this count.
        /// </summary>
        private readonly Dictionary<int, D4CState> _d4cActive = new Dictionary<int, D4CState>();
        /// <summary>
        /// Renderers turned off so that a local D4C caster stops seeing the normal world. The set
        /// is shared by all casters and is emptied by RestoreD4CWorldRenderers.
        /// </summary>
        private readonly HashSet<Renderer> _d4cHiddenWorldRenderers = new HashSet<Renderer>();
        /// <summary>
        /// Live clones; UpdateMengerClones walks this list backwards so it can remove entries by
        /// index as it goes.
        /// </summary>
        private readonly List<MengerCloneState> _mengerClones = new List<MengerCloneState>();
        /// <summary>
        /// Starts at 1 and rises by one per clone. ResetRound does not reset it, so clone ids keep
        /// growing across rounds and stay unique as visual keys.
        /// </summary>
        private int _nextMengerId = 1;

        private readonly Dictionary<int, InfinityState> _infinityActive = new Dictionary<int, InfinityState>();
        /// <summary>
        /// Each body's gravity scale from before it was first trapped. It is written only when the
        /// body has no entry yet, so later ticks cannot replace the original with the zero set
        /// during trapping.
        /// </summary>
        private readonly Dictionary<BoplBody, Fix> _infinitySavedGravity = new Dictionary<BoplBody, Fix>();
        /// <summary>
        /// Bodies found inside any Infinity zone during the current tick; bodies missing from it
        /// get their saved gravity back at the end of UpdateInfinity.
        /// </summary>
        private readonly HashSet<BoplBody> _infinityTrappedThisTick = new HashSet<BoplBody>();

        private readonly Dictionary<int, RollSpinState> _rollSpins = new Dictionary<int, RollSpinState>();
        private readonly Dictionary<int, RollStatState> _rollStats = new Dictionary<int, RollStatState>();
        /// <summary>
        /// Seconds of ability silence left per player. ShouldBlockAbilityCast reports true while an
        /// entry exists.
        /// </summary>
        private readonly Dictionary<int, Fix> _rollSilences = new Dictionary<int, Fix>();
        /// <summary>
        /// A set, so rolling a second extra life before using the first still leaves only one life
        /// stored.
        /// </summary>
        private readonly HashSet<int> _rollExtraLives = new HashSet<int>();
        /// <summary>
        /// Seconds left of the post-revive invulnerability bit set by TryConsumeExtraLife.
        /// </summary>
        private readonly Dictionary<int, Fix> _reviveInvulnTimers = new Dictionary<int, Fix>();
        /// <summary>
        /// Seconds left of jackpot immortality; IsJackpotImmortal and the aura and contact-kill
        /// logic read this.
        /// </summary>
        private readonly Dictionary<int, Fix> _jackpotImmortalTimers = new Dictionary<int, Fix>();
        /// <summary>
        /// One pulsing aura sprite per jackpot player, created on demand and destroyed when the
        /// timer ends or the round resets.
        /// </summary>
        private readonly Dictionary<int, SpriteRenderer> _jackpotAuraRings = new Dictionary<int, SpriteRenderer>();

        /// <summary>
        /// The first search result is kept for the whole round. The flag below stops the scene from
        /// being searched again even when no kill zone was found.
        /// </summary>
        private KillZone _cachedKillZone;
        private bool _killZoneSearched;
        /// <summary>
        /// Counts EnforceD4CLateUpdate calls so the costly body and smoke scans run only on every
        /// second call.
        /// </summary>
        private int _d4cWorldScanTick;
        /// <summary>
        /// D4C and revive pass different values as the second SetInvulnerable argument, so each
        /// feature sets and clears its own value.
        /// </summary>
        private const uint D4CInvulnMask = 1u << 16;
        private const uint ReviveInvulnMask = 1u << 17;

        public bool IsJackpotImmortal(int playerId) => _jackpotImmortalTimers.ContainsKey(playerId);

        /// <summary>
        /// Creates the singleton on first use and returns the same object afterwards.
        /// </summary>
        public static JoJoPack3Manager EnsureInstance()
        {
            if (Instance == null)
            {
                Instance = new JoJoPack3Manager();
            }
            return Instance;
        }

        /// <summary>
        /// Undoes every change this manager made to game objects and then empties all state. Each
        /// restore runs before its collection is cleared, because once the state is gone the
        /// original values and renderer lists are lost.
        /// </summary>
        public void ResetRound()
        {
            // Turns the caster's renderers back on and clears its D4C invulnerability bit while
            // the state still lists them.
            foreach (KeyValuePair<int, D4CState> kv in _d4cActive)
            {
                RestoreD4CCaster(kv.Key, kv.Value);
            }
            _d4cActive.Clear();
            RestoreD4CWorldRenderers();

            // Clones are dropped without removing their visuals one by one;
            // JoJoPack3Vfx.ForceClearAll at the end of this method clears the visuals.
            _mengerClones.Clear();
            RestoreAllInfinityGravity();
            _infinityActive.Clear();
            // Puts max speed and jump strength back to the recorded originals; without this a buff
            // or debuff would stay on the physics component into the next round.
            foreach (KeyValuePair<int, RollStatState> kv in _rollStats)
            {
                RestoreRollStat(kv.Value);
            }
            _rollStats.Clear();
            _rollSpins.Clear();
            _rollSilences.Clear();
            _rollExtraLives.Clear();
            _jackpotImmortalTimers.Clear();
            foreach (KeyValuePair<int, SpriteRenderer> kv in _jackpotAuraRings)
            {
                if (kv.Value != null) UnityEngine.Object.Destroy(kv.Value.gameObject);
            }
            _jackpotAuraRings.Clear();
            // Clears the revive invulnerability bit for each player that still has a timer, when
            // their slime can be found.
            foreach (KeyValuePair<int, Fix> kv in _reviveInvulnTimers)
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                PlayerCollision col = sc != null ? sc.GetComponent<PlayerCollision>() : null;
                if (col != null && PlayerColSetInvulnMethod != null)
                    PlayerColSetInvulnMethod.Invoke(col, new object[] { false, ReviveInvulnMask });
            }
            _reviveInvulnTimers.Clear();
            // Forces a new kill-zone search, because the cached object belongs to the round that
            // just ended.
            _cachedKillZone = null;
            _killZoneSearched = false;
            JoJoPack3Vfx.ForceClearAll();
        }

        /// <summary>
        /// Skips the tick when the game has ended or dt is zero or negative. D4C runs before the
        /// clones, so a clone created by a D4C exit this tick is advanced by dt in the same tick.
        /// </summary>
        public void UpdateSim(Fix dt)
        {
            if (GameSessionHandler.HasGameEnded()) return;
            if (dt <= Fix.Zero) return;

            UpdateD4C(dt);
            UpdateMengerClones(dt);
            UpdateInfinity(dt);
            UpdateRollingRoll(dt);
        }

        /// <summary>
        /// Counts players whose IsAlive is true, and returns 0 when there is no player handler or
        /// list; the D4C duration rules depend on this count.
        /// </summary>
        private static int CountAlivePlayers()
        {
            PlayerHandler handler = PlayerHandler.Get();
            if (handler == null) return 0;
            int alive = 0;
            List<Player> playerList = handler.PlayerList();
            if (playerList != null)
            {
                for (int i = 0; i < playerList.Count; i++)
                {
                    if (playerList[i] != null && playerList[i].IsAlive) alive++;
                }
            }
            return alive;
        }

        /// <summary>
        /// Acts as a toggle: casting again while already in D4C exits with a chance of a clone. On
        /// entry it clears the caster's debuffs and negative roll effects, grants the D4C
        /// invulnerability bit and hides the caster from non-D4C viewers.
        /// </summary>
        public void CastD4C(PlayerInfo info)
        {
            int casterId = info.playerId;
            if (_d4cActive.ContainsKey(casterId))
            {
                ExitD4C(casterId, tryMengerSponge: true);
                return;
            }

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc)) return;
            if (AnimePackManager.Instance != null) AnimePackManager.Instance.ClearDebuffsFor(casterId);
            ClearNegativeRollEffects(casterId);

            bool isLocal = DimensionIsolation.IsPlayerLocalReliable(casterId);
            // The button used for this cast is stored so a later press can end the phase early; if
            // none is given, the slot holding D4CAbility is searched, and -1 turns manual exit
            // off.
            int btn = info.AbilityButtonUsedIndex012 >= 0
                ? info.AbilityButtonUsedIndex012
                : FindAbilitySlot<D4CAbility>(sc);
            // With 4 players alive the phase can last 20 s; with 2 alive it lasts 4.5 s. UpdateD4C
            // also cuts a long remaining time down to 4.5 s once only two players are left.
            Fix maxDuration = CountAlivePlayers() > 2 ? new Fix(20.0) : new Fix(4.5);
            // PrevButtonDown starts true, so the press that cast D4C is not taken as an exit press
            // on the first tick.
            D4CState st = new D4CState
            {
                CasterId = casterId,
                ButtonIndex = btn,
                Remaining = maxDuration,
                Elapsed = Fix.Zero,
                PrevButtonDown = true,
                IsLocalCaster = isLocal
            };

            // Sets the bit now; the sync call below turns it off again if another player is
            // already in D4C.
            PlayerCollision col = sc.GetComponent<PlayerCollision>();
            if (col != null && PlayerColSetInvulnMethod != null)
                PlayerColSetInvulnMethod.Invoke(col, new object[] { true, D4CInvulnMask });

            _d4cActive[casterId] = st;
            // Runs after the new caster is added so the count includes it: one caster alone is
            // invulnerable, two or more are not.
            SyncD4CSharedUniverseInvuln();
            // Remote casters are hidden at once; a local caster stays visible to itself.
            ApplyD4CVisibility(sc, st);

            Vec2 pos = VfxHelper.GetSlimePosition(sc);
            JoJoPack3Vfx.EnsureInstance().StartD4C(casterId, pos, isLocal);
            ModAssets.PlaySound(JoJoPack3Audio.D4CEnter,
                new Vector3((float)pos.x, (float)pos.y, 0f), 1.0f);
        }

        public bool IsInD4C(int playerId) => _d4cActive.ContainsKey(playerId);

        /// <summary>
        /// Protection holds only while the target is in D4C. It is lost to a killer who is also in
        /// D4C (they share the universe) and when the target is within 0.25 above the water level.
        /// A killerId of -1, or the target's own id, does not cancel protection.
        /// </summary>
        public bool IsD4CProtected(PlayerCollision col, int killerId = -1)
        {
            if (col == null || _d4cActive.Count == 0) return false;
            int targetId = col.GetPlayerId();
            if (!_d4cActive.ContainsKey(targetId)) return false;

            if (killerId >= 0 && killerId != targetId && _d4cActive.ContainsKey(killerId)) return false;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(targetId);
            if (sc != null && VfxHelper.GetSlimePosition(sc).y <= GetCurrentWaterLevel() + new Fix(0.25))
                return false;
            return true;
        }

        /// <summary>
        /// True only when the target is the single player in D4C and IsD4CProtected holds with no
        /// killer given.
        /// </summary>
        public bool IsD4CSoloProtected(PlayerCollision col)
        {
            return _d4cActive.Count == 1 && IsD4CProtected(col, -1);
        }

        /// <summary>
        /// Gives the D4C bit to casters only while exactly one is active. Example: A alone gets it;
        /// when B enters both lose it so they can hit each other; when B exits, A gets it back.
        /// Destroyed collisions are skipped.
        /// </summary>
        private void SyncD4CSharedUniverseInvuln()
        {
            if (PlayerColSetInvulnMethod == null) return;
            bool soloInvuln = _d4cActive.Count == 1;
            foreach (KeyValuePair<int, D4CState> kv in _d4cActive)
            {
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                PlayerCollision col = sc != null ? sc.GetComponent<PlayerCollision>() : null;
                if (col == null || col.IsDestroyed) continue;
                PlayerColSetInvulnMethod.Invoke(col, new object[] { soloInvuln, D4CInvulnMask });
            }
        }

        /// <summary>
        /// Silence lasts as long as the entry in _rollSilences, which UpdateRollingRoll counts
        /// down.
        /// </summary>
        public bool ShouldBlockAbilityCast(int playerId) => _rollSilences.ContainsKey(playerId);

        /// <summary>
        /// Advances each caster's clock, exits those whose slime is gone (with no clone), caps the
        /// time left when the match is down to two players, and exits on an early button press or
        /// on timeout.
        /// </summary>
        private void UpdateD4C(Fix dt)
        {
            if (_d4cActive.Count == 0) return;
            // Read once per tick and applied to every caster in the loop below.
            bool soloRemaining = CountAlivePlayers() <= 2;
            Fix soloCapSeconds = new Fix(4.5);

            // The keys are copied because ExitD4C removes entries from the dictionary during the
            // loop.
            List<int> ids = new List<int>(_d4cActive.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int casterId = ids[i];
                // Skips any id that is no longer in D4C when its turn comes.
                if (!_d4cActive.TryGetValue(casterId, out D4CState st)) continue;

                SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(sc))
                {
                    ExitD4C(casterId, tryMengerSponge: false);
                    continue;
                }

                st.Elapsed += dt;
                st.Remaining -= dt;
                ModAchievements.AddD4CTimeForPlayer(casterId, (float)dt);
                // Example: with 15 s left and only two players alive, Remaining becomes 4.5 and
                // the phase ends 4.5 s later.
                if (soloRemaining && st.Remaining > soloCapSeconds) st.Remaining = soloCapSeconds;

                bool pressPressed = false;
                // For the first 0.35 s button presses are ignored, so a held or repeated cast
                // press cannot end the phase at once.
                if (st.ButtonIndex >= 0 && st.Elapsed >= new Fix(0.35))
                {
                    Player p = PlayerHandler.Get()?.GetPlayer(casterId);
                    if (p != null)
                    {
                        bool down = p.AbilityButtonIsDown(st.ButtonIndex);
                        // Only a change from up to down counts, so holding the button does not
                        // exit.
                        if (down && !st.PrevButtonDown) pressPressed = true;
                        st.PrevButtonDown = down;
                    }
                }
                if (pressPressed || st.Remaining <= Fix.Zero)
                {
                    ExitD4C(casterId, tryMengerSponge: true);
                }
            }
        }

        /// <summary>
        /// Removes the caster first so the invulnerability sync counts only the players still in
        /// D4C. Restores the caster's renderers and bit, and for a local caster turns the whole
        /// hidden world back on. Other local casters in D4C get it hidden again on the next
        /// EnforceD4CLateUpdate pass.
        /// </summary>
        private void ExitD4C(int casterId, bool tryMengerSponge)
        {
            if (!_d4cActive.TryGetValue(casterId, out D4CState st)) return;
            _d4cActive.Remove(casterId);

            // The slime's position at exit, or zero if the slime is gone, is used for the VFX, the
            // sound and the clone search.
            Vec2 exitPos = RestoreD4CCaster(casterId, st);
            SyncD4CSharedUniverseInvuln();
            if (st.IsLocalCaster) RestoreD4CWorldRenderers();

            JoJoPack3Vfx.EnsureInstance().EndD4C(casterId, exitPos, st.IsLocalCaster);
            ModAssets.PlaySound(JoJoPack3Audio.D4CExit,
                new Vector3((float)exitPos.x, (float)exitPos.y, 0f), 1.0f);

            if (tryMengerSponge)
            {
                TryTriggerMengerSponge(casterId, exitPos);
            }
        }

        /// <summary>
        /// Exits every caster with tryMengerSponge false, so forced exits never spawn clones.
        /// </summary>
        public void ForceEndAllD4C()
        {
            List<int> ids = new List<int>(_d4cActive.Keys);
            for (int i = 0; i < ids.Count; i++) ExitD4C(ids[i], false);
        }

        /// <summary>
        /// Turns the recorded renderers back on even if the slime is gone, then clears the D4C bit
        /// when the collision exists. Returns the slime position, or Vec2.zero when no slime is
        /// found.
        /// </summary>
        private Vec2 RestoreD4CCaster(int casterId, D4CState st)
        {
            foreach (Renderer r in st.HiddenCasterRenderers)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            st.HiddenCasterRenderers.Clear();

            Vec2 exitPos = Vec2.zero;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (sc == null) return exitPos;
            exitPos = VfxHelper.GetSlimePosition(sc);

            PlayerCollision col = sc.GetComponent<PlayerCollision>();
            if (col != null && PlayerColSetInvulnMethod != null)
                PlayerColSetInvulnMethod.Invoke(col, new object[] { false, D4CInvulnMask });
            return exitPos;
        }

        /// <summary>
        /// Picks the nearest living other player who is not in D4C and lies strictly within 3.8
        /// units of the exit point. It then spawns a clone beyond that victim, away from the exit
        /// point, and the clone chases the victim back.
        /// </summary>
        private void TryTriggerMengerSponge(int casterId, Vec2 exitPos)
        {
            const float range = 3.8f;
            SlimeController target = null;
            // Starting at the range limit means only candidates strictly closer than 3.8 can
            // become the target.
            float best = range;
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController s = slimes[i];
                if (s == null) continue;
                int pid = s.GetPlayerId();
                if (pid == casterId) continue;
                if (s.body == null) continue;
                if (_d4cActive.ContainsKey(pid)) continue; // pas de cible parmi les autres joueurs en D4C
                float dist = SafeDist(exitPos, s.body.position);
                if (dist < best)
                {
                    best = dist;
                    target = s;
                }
            }

            if (target == null) return;
            Vec2 victimPos = target.body.position;
            // SafeDir falls back to (1,0) when the exit point and the victim nearly coincide.
            Vec2 behindDir = SafeDir(exitPos, victimPos);
            // Example: exit (0,0), victim (2,0), direction (1,0), so the clone appears at
            // (6.2,1.2), 4.2 units past the victim and 1.2 units higher.
            Vec2 clonePos = victimPos + (behindDir * new Fix(4.2)) + new Vec2(Fix.Zero, new Fix(1.2));

            // The victim's sprite, colour, world scale and flip are copied once at spawn. With no
            // sprite renderer, the clone uses white and unit scale.
            SpriteRenderer srVictim = target.GetPlayerSprite();
            _mengerClones.Add(new MengerCloneState
            {
                CloneId = _nextMengerId++,
                CasterId = casterId,
                VictimId = target.GetPlayerId(),
                Pos = clonePos,
                Elapsed = Fix.Zero,
                Duration = new Fix(1.8),
                Sprite = srVictim != null ? srVictim.sprite : null,
                BaseColor = srVictim != null ? srVictim.color : Color.white,
                Scale = srVictim != null ? srVictim.transform.lossyScale : Vector3.one,
                FlipX = srVictim != null && srVictim.flipX
            });
        }

        /// <summary>
        /// Moves each clone toward its victim and kills the victim when within 1.35 units,
        /// crediting the caster. A clone ends with no kill after 1.8 s or when the victim is gone
        /// or dead.
        /// </summary>
        private void UpdateMengerClones(Fix dt)
        {
            if (_mengerClones.Count == 0) return;
            // Walks backwards so RemoveAt does not shift entries that have not been visited yet.
            for (int i = _mengerClones.Count - 1; i >= 0; i--)
            {
                MengerCloneState c = _mengerClones[i];
                c.Elapsed += dt;
                SlimeController victim = VfxHelper.FindSlimeByPlayerId(c.VictimId);
                if (!VfxHelper.IsSlimeValidAndAlive(victim) || c.Elapsed >= c.Duration)
                {
                    JoJoPack3Vfx.EnsureInstance().RemoveMengerCloneVisual(c.CloneId, c.Pos, false);
                    _mengerClones.RemoveAt(i);
                    continue;
                }

                // t is the fraction of the clone's lifetime used so far, clamped to 0..1; it sets
                // both the speed and the visual progress.
                float t = Mathf.Clamp01((float)(c.Elapsed / c.Duration));
                Vec2 victimPos = victim.body.position;
                Vec2 chaseDir = SafeDir(c.Pos, victimPos);
                // Speed rises linearly from 9.5 to 14 units per second; at t = 0.5 it is 11.75, so
                // a 0.02 s tick moves the clone 0.235 units.
                Fix chaseSpeed = new Fix(9.5 + (t * 4.5f));
                c.Pos += (chaseDir * (chaseSpeed * dt));
                JoJoPack3Vfx.EnsureInstance().UpdateMengerCloneVisual(c.CloneId, c.Pos, c.Sprite, c.BaseColor, c.Scale, c.FlipX, t);

                // The distance is measured after the move, so a clone can reach its victim in the
                // same tick it closes the gap.
                if (SafeDist(c.Pos, victimPos) <= 1.35f)
                {
                    // Prefers the active collision and falls back to the plain one; if both are
                    // null the kill is skipped, but the clone is still removed.
                    PlayerCollision col = victim.GetActivePlayerCollision() ?? victim.GetPlayerCollision();
                    col?.killPlayer(c.CasterId, true, true);
                    ModAchievements.TryUnlockForPlayer(c.CasterId, "menger_sponge");
                    JoJoPack3Vfx.EnsureInstance().RemoveMengerCloneVisual(c.CloneId, victimPos, true);
                    ModAssets.PlaySound(JoJoPack3Audio.D4CAnnihilate,
                        new Vector3((float)victimPos.x, (float)victimPos.y, 0f), 1.0f);
                    _mengerClones.RemoveAt(i);
                }
            }
        }

        /// <summary>
        /// Reflection handles for private game fields; each is null when the field is not found,
        /// and every reader checks for that.
        /// </summary>
        private static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");
        private static readonly FieldInfo SlimeIndicatorsField = AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");
        private static readonly FieldInfo SessionSelfRefField = AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        private static readonly FieldInfo SessionSlimesField = AccessTools.Field(typeof(GameSessionHandler), "slimeControllers");
        /// <summary>
        /// Reads the session's slime array through its static self reference, and falls back to a
        /// scene-wide search when the handles, the instance or the array are missing or the array
        /// is empty.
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
        /// Includes inactive children. Only renderers that are still drawing get turned off and
        /// recorded, so a later restore never turns on a renderer that was already off before.
        /// </summary>
        private static void HideHierarchyRenderers(GameObject go, HashSet<Renderer> bucket)
        {
            if (go == null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r != null && !r.forceRenderingOff)
                {
                    r.forceRenderingOff = true;
                    bucket.Add(r);
                }
            }
        }

        /// <summary>
        /// Turns on every forced-off renderer under the object, whether or not this manager
        /// recorded it, and removes it from both buckets so later restores do not touch it again.
        /// </summary>
        private static void UnhideHierarchyRenderers(GameObject go, HashSet<Renderer> bucketA, HashSet<Renderer> bucketB)
        {
            if (go == null) return;
            Renderer[] rs = go.GetComponentsInChildren<Renderer>(true);
            for (int i = 0; i < rs.Length; i++)
            {
                Renderer r = rs[i];
                if (r != null && r.forceRenderingOff)
                {
                    r.forceRenderingOff = false;
                    bucketA?.Remove(r);
                    bucketB?.Remove(r);
                }
            }
        }

        /// <summary>
        /// Covers the same three parts as HideSlimeRenderers: the slime's own hierarchy, its ready
        /// indicators and the objects of its abilities.
        /// </summary>
        private void UnhideSlimeRenderers(SlimeController sc, HashSet<Renderer> bucketA, HashSet<Renderer> bucketB)
        {
            if (sc == null) return;
            UnhideHierarchyRenderers(sc.gameObject, bucketA, bucketB);
            AbilityReadyIndicator[] indicators = SlimeIndicatorsField?.GetValue(sc) as AbilityReadyIndicator[];
            if (indicators != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    if (indicators[i] != null) UnhideHierarchyRenderers(indicators[i].gameObject, bucketA, bucketB);
                }
            }
            IList abilities = SlimeAbilitiesField?.GetValue(sc) as IList;
            if (abilities != null)
            {
                for (int i = 0; i < abilities.Count; i++)
                {
                    Component comp = abilities[i] as Component;
                    if (comp != null) UnhideHierarchyRenderers(comp.gameObject, bucketA, bucketB);
                }
            }
        }

        /// <summary>
        /// Keeps D4C visibility right for the local viewer. With no local caster, D4C players and
        /// objects they own are hidden into each caster's bucket. With a local caster the view
        /// flips: D4C players and their objects are shown, and everything else is hidden into the
        /// shared world bucket.
        /// </summary>
        public void EnforceD4CLateUpdate()
        {
            if (_d4cActive.Count == 0) return;

            SlimeController[] slimes = GetAllSessionSlimes();

            bool anyLocal = false;
            foreach (KeyValuePair<int, D4CState> kv in _d4cActive)
            {
                if (kv.Value.IsLocalCaster) { anyLocal = true; break; }
            }

            // Calls alternate: tick 1 skips the world scan, tick 2 runs it and resets to 0, so
            // bodies and smoke are checked every second call.
            _d4cWorldScanTick++;
            bool scanWorld = _d4cWorldScanTick >= 2;
            if (scanWorld) _d4cWorldScanTick = 0;

            // The local viewer is outside D4C; only things belonging to D4C players are hidden,
            // and nothing is shown.
            if (!anyLocal)
            {
                // Aucun caster D4C local : cacher les joueurs en D4C (corps + indicateurs + objets + explosions/fumées)
                foreach (KeyValuePair<int, D4CState> kv in _d4cActive)
                {
                    for (int i = 0; i < slimes.Length; i++)
                    {
                        if (slimes[i] != null && slimes[i].GetPlayerId() == kv.Key)
                        {
                            HideSlimeRenderers(slimes[i], kv.Value.HiddenCasterRenderers);
                        }
                    }
                }
                // Abilities are matched by their own player id; explosions, bodies and smoke need
                // an owner lookup, which gives -1 when no owner is found, and those are left
                // alone.
                Ability[] anyAbilities = UnityEngine.Object.FindObjectsOfType<Ability>();
                for (int i = 0; i < anyAbilities.Length; i++)
                {
                    if (anyAbilities[i] != null && _d4cActive.TryGetValue(anyAbilities[i].GetPlayerId(), out D4CState st))
                        HideHierarchyRenderers(anyAbilities[i].gameObject, st.HiddenCasterRenderers);
                }
                Explosion[] explosions = UnityEngine.Object.FindObjectsOfType<Explosion>();
                for (int i = 0; i < explosions.Length; i++)
                {
                    if (explosions[i] == null) continue;
                    int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(explosions[i].gameObject);
                    if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                        HideHierarchyRenderers(explosions[i].gameObject, st.HiddenCasterRenderers);
                }
                if (scanWorld)
                {
                    BoplBody[] ownedBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                    for (int i = 0; i < ownedBodies.Length; i++)
                    {
                        BoplBody ob = ownedBodies[i];
                        if (ob == null || ob.IsDestroyed) continue;
                        // Bodies with StickyRoundedRectangle or DPhysicsRoundedRect are skipped,
                        // so they stay visible in both modes.
                        if (ob.GetComponent<StickyRoundedRectangle>() != null || ob.GetComponent<DPhysicsRoundedRect>() != null) continue;
                        int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(ob.gameObject);
                        if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                            HideHierarchyRenderers(ob.gameObject, st.HiddenCasterRenderers);
                    }
                    FlammableSmoke[] smokes = UnityEngine.Object.FindObjectsOfType<FlammableSmoke>();
                    for (int i = 0; i < smokes.Length; i++)
                    {
                        if (smokes[i] == null) continue;
                        int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(smokes[i].gameObject);
                        if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                            HideHierarchyRenderers(smokes[i].gameObject, st.HiddenCasterRenderers);
                    }
                }
                return;
            }

            // The local viewer is in D4C: other D4C players are shown, and players outside D4C are
            // hidden.
            for (int i = 0; i < slimes.Length; i++)
            {
                SlimeController sc = slimes[i];
                if (sc == null) continue;
                int pid = sc.GetPlayerId();
                if (_d4cActive.TryGetValue(pid, out D4CState st))
                {
                    // Showing a D4C player also clears its caster bucket, since
                    // UnhideHierarchyRenderers removes each renderer it turns on from both sets.
                    UnhideSlimeRenderers(sc, _d4cHiddenWorldRenderers, st.HiddenCasterRenderers);
                }
                else
                {
                    HideSlimeRenderers(sc, _d4cHiddenWorldRenderers);
                }
            }

            Ability[] abilities = UnityEngine.Object.FindObjectsOfType<Ability>();
            for (int i = 0; i < abilities.Length; i++)
            {
                Ability ab = abilities[i];
                if (ab == null) continue;
                int pid = ab.GetPlayerId();
                if (_d4cActive.TryGetValue(pid, out D4CState st))
                {
                    UnhideHierarchyRenderers(ab.gameObject, _d4cHiddenWorldRenderers, st.HiddenCasterRenderers);
                }
                else
                {
                    HideHierarchyRenderers(ab.gameObject, _d4cHiddenWorldRenderers);
                }
            }

            Explosion[] allExplosions = UnityEngine.Object.FindObjectsOfType<Explosion>();
            for (int i = 0; i < allExplosions.Length; i++)
            {
                if (allExplosions[i] == null) continue;
                int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(allExplosions[i].gameObject);
                if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                    UnhideHierarchyRenderers(allExplosions[i].gameObject, _d4cHiddenWorldRenderers, st.HiddenCasterRenderers);
                else
                    HideHierarchyRenderers(allExplosions[i].gameObject, _d4cHiddenWorldRenderers);
            }

            // Owned bodies and smoke use the same owner rule, with the same rounded-rectangle
            // exemption as the branch above.
            if (scanWorld)
            {
                BoplBody[] bodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                for (int i = 0; i < bodies.Length; i++)
                {
                    BoplBody b = bodies[i];
                    if (b == null || b.IsDestroyed) continue;
                    if (b.GetComponent<StickyRoundedRectangle>() != null || b.GetComponent<DPhysicsRoundedRect>() != null) continue;
                    int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(b.gameObject);
                    if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                        UnhideHierarchyRenderers(b.gameObject, _d4cHiddenWorldRenderers, st.HiddenCasterRenderers);
                    else
                        HideHierarchyRenderers(b.gameObject, _d4cHiddenWorldRenderers);
                }
                FlammableSmoke[] allSmokes = UnityEngine.Object.FindObjectsOfType<FlammableSmoke>();
                for (int i = 0; i < allSmokes.Length; i++)
                {
                    if (allSmokes[i] == null) continue;
                    int ownerId = DimensionIsolation.TryGetEntityOwnerPlayerId(allSmokes[i].gameObject);
                    if (ownerId >= 0 && _d4cActive.TryGetValue(ownerId, out D4CState st))
                        UnhideHierarchyRenderers(allSmokes[i].gameObject, _d4cHiddenWorldRenderers, st.HiddenCasterRenderers);
                    else
                        HideHierarchyRenderers(allSmokes[i].gameObject, _d4cHiddenWorldRenderers);
                }
            }
        }

        /// <summary>
        /// Hides a remote caster at cast time instead of waiting for the next EnforceD4CLateUpdate
        /// pass.
        /// </summary>
        private void ApplyD4CVisibility(SlimeController sc, D4CState st)
        {
            if (st.IsLocalCaster)
            {
                // Le caster local D4C reste visible pour lui-même.
                return;
            }
            HideSlimeRenderers(sc, st.HiddenCasterRenderers);
        }

        /// <summary>
        /// Hides the slime itself, its ability-ready indicators and each ability component's
        /// object, all recorded in the given bucket.
        /// </summary>
        private void HideSlimeRenderers(SlimeController sc, HashSet<Renderer> bucket)
        {
            HideHierarchyRenderers(sc.gameObject, bucket);
            AbilityReadyIndicator[] indicators = SlimeIndicatorsField?.GetValue(sc) as AbilityReadyIndicator[];
            if (indicators != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    if (indicators[i] == null) continue;
                    HideHierarchyRenderers(indicators[i].gameObject, bucket);
                }
            }
            IList abilities = SlimeAbilitiesField?.GetValue(sc) as IList;
            if (abilities != null)
            {
                for (int i = 0; i < abilities.Count; i++)
                {
                    Component comp = abilities[i] as Component;
                    if (comp == null) continue;
                    HideHierarchyRenderers(comp.gameObject, bucket);
                }
            }
        }

        /// <summary>
        /// Turns on every renderer hidden for local D4C viewing and resets the scan counter, so the
        /// next pass starts a fresh alternation.
        /// </summary>
        private void RestoreD4CWorldRenderers()
        {
            foreach (Renderer r in _d4cHiddenWorldRenderers)
            {
                if (r != null) r.forceRenderingOff = false;
            }
            _d4cHiddenWorldRenderers.Clear();
            _d4cWorldScanTick = 0;
        }

        /// <summary>
        /// Per-caster D4C state. Remaining counts down to exit, while Elapsed counts up for the
        /// button grace period.
        /// </summary>
        private class D4CState
        {
            public int CasterId;
            /// <summary>
            /// -1 means no ability slot was found, and then only the timer can end the phase.
            /// </summary>
            public int ButtonIndex;
            public Fix Remaining;
            public Fix Elapsed;
            /// <summary>
            /// Last button reading, used to detect a change from up to down.
            /// </summary>
            public bool PrevButtonDown;
            /// <summary>
            /// Taken from DimensionIsolation at cast; it decides whether the caster is hidden and
            /// which visibility mode EnforceD4CLateUpdate uses.
            /// </summary>
            public bool IsLocalCaster;
            /// <summary>
            /// Renderers turned off to hide this caster from viewers outside D4C; RestoreD4CCaster
            /// turns them back on.
            /// </summary>
            public readonly HashSet<Renderer> HiddenCasterRenderers = new HashSet<Renderer>();
        }

        /// <summary>
        /// A clone moves by direct position updates rather than physics, and its look is a snapshot
        /// of the victim at spawn.
        /// </summary>
        private class MengerCloneState
        {
            public int CloneId;
            public int CasterId;
            public int VictimId;
            public Vec2 Pos;
            public Fix Elapsed;
            public Fix Duration;
            public Sprite Sprite;
            public Color BaseColor;
            public Vector3 Scale;
            public bool FlipX;
        }

        /// <summary>
        /// Recasting while active replaces the state, which resets the time to 3 s and empties the
        /// trapped-body set. Bodies are cached at cast and refreshed every 8 ticks. The 5.8 given
        /// to the VFX matches the radius used in UpdateInfinity.
        /// </summary>
        public void CastInfinity(PlayerInfo info)
        {
            int casterId = info.playerId;
            {
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(caster)) return;
                _infinityActive[casterId] = new InfinityState
                {
                    CasterId = casterId,
                    Remaining = new Fix(3.0),
                    BodyRefreshTicks = 0,
                    CachedBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>()
                };
                Vec2 castPos = caster.body.position;
                JoJoPack3Vfx.EnsureInstance().StartInfinity(casterId, castPos, 3.0f, 5.8f);
                ModAssets.PlaySound(JoJoPack3Audio.InfinityCast,
                    new Vector3((float)castPos.x, (float)castPos.y, 0f), 1.0f);
            }
        }

        /// <summary>
        /// True when pos lies within 5.8 units of a caster with an active Infinity zone, ignoring
        /// the zone belonging to sourcePlayerId.
        /// </summary>
        public bool IsInsideInfinity(Vec2 pos, int sourcePlayerId)
        {
            if (_infinityActive.Count == 0) return false;
            float r = 5.8f;
            foreach (KeyValuePair<int, InfinityState> kv in _infinityActive)
            {
                if (kv.Key == sourcePlayerId) continue;
                SlimeController sc = VfxHelper.FindSlimeByPlayerId(kv.Key);
                if (sc == null || sc.body == null) continue;
                if (SafeDist(sc.body.position, pos) <= r) return true;
            }
            return false;
        }

        /// <summary>
        /// Protects only the Infinity caster. Protection does not apply to Burnt or Water deaths,
        /// to a caster within 0.45 above the water level, or to self-inflicted kills.
        /// </summary>
        public bool IsInfinityProtected(PlayerCollision col, int killerId, CauseOfDeath cause)
        {
            if (col == null || _infinityActive.Count == 0) return false;
            int targetId = col.GetPlayerId();
            if (_infinityActive.ContainsKey(targetId))
            {
                if (cause == CauseOfDeath.Burnt || cause == CauseOfDeath.Water) return false;
                SlimeController targetSc = VfxHelper.FindSlimeByPlayerId(targetId);
                if (targetSc != null && targetSc.body != null && targetSc.body.position.y <= GetCurrentWaterLevel() + new Fix(0.45))
                    return false;
                if (killerId == targetId) return false;
                return true;
            }
            return false;
        }

        private class InfinityState
        {
            public int CasterId;
            public Fix Remaining;
            /// <summary>
            /// Counts ticks since the body cache was last refreshed; the cache is rebuilt at 8.
            /// </summary>
            public int BodyRefreshTicks;
            /// <summary>
            /// Increases once per tick; ripples spawn when it is a multiple of 10.
            /// </summary>
            public int RippleTick;
            public BoplBody[] CachedBodies;
            /// <summary>
            /// Instance ids of distinct bodies this cast has trapped, used for the achievement at
            /// five.
            /// </summary>
            public readonly HashSet<int> TrappedBodyIds = new HashSet<int>();
        }

        /// <summary>
        /// For each live caster it slows nearby slimes and holds nearby physics bodies without
        /// gravity, pushing the closest ones out to a ring. After all casters, gravity is restored
        /// for every body no zone held this tick. With no zone active, leftover saved gravity is
        /// restored at once.
        /// </summary>
        private void UpdateInfinity(Fix dt)
        {
            if (_infinityActive.Count == 0)
            {
                if (_infinitySavedGravity.Count > 0) RestoreAllInfinityGravity();
                return;
            }

            // Cleared first so it records only this tick's trapped bodies for the restore step
            // below.
            _infinityTrappedThisTick.Clear();
            float r = 5.8f;

            // The keys are copied because expired or dead casters are removed inside the loop.
            List<int> ids = new List<int>(_infinityActive.Keys);
            for (int i = 0; i < ids.Count; i++)
            {
                int casterId = ids[i];
                InfinityState st = _infinityActive[casterId];
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(casterId);
                if (!VfxHelper.IsSlimeValidAndAlive(caster))
                {
                    _infinityActive.Remove(casterId);
                    JoJoPack3Vfx.EnsureInstance().EndInfinity(casterId);
                    continue;
                }
                st.Remaining -= dt;
                if (st.Remaining <= Fix.Zero)
                {
                    _infinityActive.Remove(casterId);
                    JoJoPack3Vfx.EnsureInstance().EndInfinity(casterId);
                    continue;
                }

                st.RippleTick++;
                Vec2 castPos = caster.body.position;
                List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
                for (int s = 0; s < slimes.Count; s++)
                {
                    SlimeController sc = slimes[s];
                    if (sc == null || sc.GetPlayerId() == casterId || sc.body == null) continue;
                    // Slimes in another dimension are not affected.
                    if (!DimensionIsolation.AreInSameDimension(casterId, sc.GetPlayerId())) continue;
                    float d = SafeDist(castPos, sc.body.position);
                    if (d >= r) continue;
                    // norm is 1 at 1.9 units or closer and 0 at the 5.8 edge. Example: d = 3.85
                    // gives norm 0.5, so factor = Lerp(0.86, 0.08, 0.5) = 0.47. Because it is
                    // applied every tick, the slowdown compounds.
                    float norm = 1.0f - Mathf.Clamp01((d - 1.9f)
                        / Mathf.Max(0.5f, r - 1.9f));
                    Fix factor = new Fix(Mathf.Lerp(0.86f, 0.08f, norm));
                    sc.body.selfImposedVelocity = sc.body.selfImposedVelocity * factor;
                    sc.body.externalVelocity = sc.body.externalVelocity * factor;
                    // Within 2.25 units a fixed outward push of 4.5 is added after damping, so
                    // slimes near the caster are driven out and do not just stall.
                    if (d < 2.25f)
                    {
                        Vec2 pushDir = SafeDir(castPos, sc.body.position);
                        sc.body.externalVelocity += pushDir * new Fix(4.5);
                    }
                }

                st.BodyRefreshTicks++;
                // Bodies spawned after the last refresh are ignored for up to 8 ticks.
                if (st.CachedBodies == null || st.BodyRefreshTicks >= 8)
                {
                    st.BodyRefreshTicks = 0;
                    st.CachedBodies = UnityEngine.Object.FindObjectsOfType<BoplBody>();
                }
                BoplBody[] bodies = st.CachedBodies;

                for (int b = 0; b < bodies.Length; b++)
                {
                    BoplBody body = bodies[b];
                    if (body == null || body.IsDestroyed || !body.gameObject.activeInHierarchy) continue;
                    // Rounded rectangles and smoke are never trapped.
                    if (body.GetComponent<StickyRoundedRectangle>() != null) continue;
                    if (body.GetComponent<DPhysicsRoundedRect>() != null) continue;
                    if (body.GetComponent<FlammableSmoke>() != null) continue;
                    FixTransform ft = body.GetFixTransform();
                    if (ft == null || ft.IsDestroyed) continue;
                    float dist = SafeDist(castPos, ft.position);
                    if (dist >= r) continue;

                    // Marks the body as held this tick so its gravity is not restored at the end
                    // of the tick.
                    _infinityTrappedThisTick.Add(body);

                    int bodyId = body.GetInstanceID();
                    // HashSet.Add is true only for a new id, so the achievement is tried on the
                    // fifth distinct body and on each new one after that.
                    if (st.TrappedBodyIds.Add(bodyId) && st.TrappedBodyIds.Count >= 5)
                        ModAchievements.TryUnlockForPlayer(casterId, "untouchable");

                    if (BodyGravityScaleField != null)
                    {
                        // Saves the original only once, even when two zones overlap or the body
                        // stays trapped for many ticks.
                        if (!_infinitySavedGravity.ContainsKey(body))
                        {
                            _infinitySavedGravity[body] = (Fix)BodyGravityScaleField.GetValue(body);
                        }
                        BodyGravityScaleField.SetValue(body, Fix.Zero);
                    }

                    // Objects are damped harder than slimes: 0.04 at 2.1 units or closer, up to
                    // 0.75 at the edge.
                    float norm = 1.0f - Mathf.Clamp01((dist - 2.1f)
                        / Mathf.Max(0.5f, r - 2.1f));
                    Fix velFactor = new Fix(Mathf.Lerp(0.75f, 0.04f, norm));
                    Vec2 newV = VfxHelper.GetObjectVelocity(body.gameObject) * velFactor;

                    Vec2 targetPos = ft.position;
                    // Objects closer than 2.2 units are placed on a 2.25 ring and stopped.
                    // Example: caster (0,0) and object (1,0) give (2.25,0); an object exactly on
                    // the caster goes to (2.25,0) through SafeDir's fallback.
                    if (dist < 2.2f)
                    {
                        Vec2 pushDir = SafeDir(castPos, ft.position);
                        targetPos = castPos + pushDir * new Fix(2.25);
                        newV = Vec2.zero;
                    }
                    VfxHelper.SetObjectPositionAndVelocity(body.gameObject, targetPos, newV);
                    // A ripple appears at each trapped object every 10th tick of this caster's
                    // zone.
                    if ((st.RippleTick % 10) == 0)
                        JoJoPack3Vfx.EnsureInstance().SpawnInfinityRipple(targetPos);
                }
            }

            // Bodies that are destroyed or no longer held by any zone are collected first and then
            // removed, because the dictionary cannot change while it is being enumerated.
            if (_infinitySavedGravity.Count > 0)
            {
                List<BoplBody> restore = null;
                foreach (KeyValuePair<BoplBody, Fix> kv in _infinitySavedGravity)
                {
                    if (kv.Key == null || kv.Key.IsDestroyed) { if (restore == null) restore = new List<BoplBody>(); restore.Add(kv.Key); continue; }
                    if (!_infinityTrappedThisTick.Contains(kv.Key)) { if (restore == null) restore = new List<BoplBody>(); restore.Add(kv.Key); }
                }
                if (restore != null)
                {
                    for (int i = 0; i < restore.Count; i++)
                    {
                        BoplBody body = restore[i];
                        if (body != null && !body.IsDestroyed && BodyGravityScaleField != null)
                        {
                            BodyGravityScaleField.SetValue(body, _infinitySavedGravity[body]);
                        }
                        _infinitySavedGravity.Remove(body);
                    }
                }
            }
        }

        /// <summary>
        /// Writes saved gravity back to every body that still exists, then empties both sets; used
        /// when no zone remains and on round reset.
        /// </summary>
        private void RestoreAllInfinityGravity()
        {
            if (BodyGravityScaleField != null)
            {
                foreach (KeyValuePair<BoplBody, Fix> kv in _infinitySavedGravity)
                {
                    if (kv.Key != null && !kv.Key.IsDestroyed)
                        BodyGravityScaleField.SetValue(kv.Key, kv.Value);
                }
            }
            _infinitySavedGravity.Clear();
            _infinityTrappedThisTick.Clear();
        }

        private class RollSpinState
        {
            public int CasterId;
            public Fix Remaining;
            public RollOutcomeType Outcome;
        }

        /// <summary>
        /// Ignored while a spin is already running. The outcome is fixed now and applied after 0.6
        /// s. If the roll gives 0..99, the bands are 5 (jackpot), 28 (buff), 16 (extra life), 18
        /// (debuff), 14 (silence) and 19 (death) values wide.
        /// </summary>
        public void CastRollingRoll(PlayerInfo info)
        {
            int casterId = info.playerId;
            if (_rollSpins.ContainsKey(casterId)) return;
            SlimeController sc = VfxHelper.FindSlimeByPlayerId(casterId);
            if (!VfxHelper.IsSlimeValidAndAlive(sc)) return;

            int roll = Updater.RandomInt(0, 100);
            RollOutcomeType outcome;
            if (roll < 5) outcome = RollOutcomeType.Jackpot;
            else if (roll < 33) outcome = RollOutcomeType.SpeedJumpBuff;
            else if (roll < 49) outcome = RollOutcomeType.ExtraLife;
            else if (roll < 67) outcome = RollOutcomeType.HeavyDebuff;
            else if (roll < 81) outcome = RollOutcomeType.AbilitySilence;
            else outcome = RollOutcomeType.InstantDeath;

            // During overtime an extra-life result is turned into the speed and jump buff.
            if (outcome == RollOutcomeType.ExtraLife && BoplAnimePack.SpecialRounds.OvertimeManager.IsOvertimeActive)
                outcome = RollOutcomeType.SpeedJumpBuff;

            _rollSpins[casterId] = new RollSpinState
            {
                CasterId = casterId,
                Remaining = new Fix(0.6),
                Outcome = outcome
            };

            Vec2 pos = sc.body.position;
            JoJoPack3Vfx.EnsureInstance().StartRollSpin(casterId, 0.6f);
            ModAssets.PlaySound(JoJoPack3Audio.RollSpin,
                new Vector3((float)pos.x, (float)pos.y, 0f), 0.9f);
        }

        /// <summary>
        /// Runs five timers in turn: pending spins, stat modifiers, silences, revive
        /// invulnerability, and jackpot immortality with its aura and contact kills.
        /// </summary>
        private void UpdateRollingRoll(Fix dt)
        {
            if (_rollSpins.Count > 0)
            {
                List<int> spinIds = new List<int>(_rollSpins.Keys);
                for (int i = 0; i < spinIds.Count; i++)
                {
                    int playerId = spinIds[i];
                    RollSpinState st = _rollSpins[playerId];
                    SlimeController sc = VfxHelper.FindSlimeByPlayerId(playerId);
                    // If the caster dies mid-spin, the roll is thrown away and never applied.
                    if (!VfxHelper.IsSlimeValidAndAlive(sc))
                    {
                        _rollSpins.Remove(playerId);
                        JoJoPack3Vfx.EnsureInstance().StopRollSpin(playerId);
                        continue;
                    }
                    st.Remaining -= dt;
                    if (st.Remaining <= Fix.Zero)
                    {
                        // The spin is removed before the outcome is applied.
                        _rollSpins.Remove(playerId);
                        ApplyRollOutcome(sc, playerId, st.Outcome);
                    }
                }
            }

            if (_rollStats.Count > 0)
            {
                List<int> statIds = new List<int>(_rollStats.Keys);
                for (int i = 0; i < statIds.Count; i++)
                {
                    int playerId = statIds[i];
                    RollStatState st = _rollStats[playerId];
                    st.Remaining -= dt;
                    // A modifier also ends when its PlayerPhysics reference compares equal to
                    // null, which is how Unity reports a destroyed component.
                    if (st.Remaining <= Fix.Zero || st.Phys == null)
                    {
                        RestoreRollStat(st);
                        _rollStats.Remove(playerId);
                        SyncStatusVisualFor(playerId);
                    }
                }
            }

            if (_rollSilences.Count > 0)
            {
                List<int> silenceIds = new List<int>(_rollSilences.Keys);
                for (int i = 0; i < silenceIds.Count; i++)
                {
                    int playerId = silenceIds[i];
                    // Silences and revive timers are stored back with the reduced value, and
                    // removed with a visual sync or bit clear once they reach zero.
                    Fix nextDuration = _rollSilences[playerId] - dt;
                    if (nextDuration <= Fix.Zero)
                    {
                        _rollSilences.Remove(playerId);
                        SyncStatusVisualFor(playerId);
                    }
                    else
                    {
                        _rollSilences[playerId] = nextDuration;
                    }
                }
            }

            if (_reviveInvulnTimers.Count > 0)
            {
                List<int> reviveIds = new List<int>(_reviveInvulnTimers.Keys);
                for (int i = 0; i < reviveIds.Count; i++)
                {
                    int playerId = reviveIds[i];
                    Fix duration = _reviveInvulnTimers[playerId] - dt;
                    if (duration <= Fix.Zero)
                    {
                        _reviveInvulnTimers.Remove(playerId);
                        SlimeController sc = VfxHelper.FindSlimeByPlayerId(playerId);
                        PlayerCollision col = sc != null ? sc.GetComponent<PlayerCollision>() : null;
                        if (col != null && PlayerColSetInvulnMethod != null)
                            PlayerColSetInvulnMethod.Invoke(col, new object[] { false, ReviveInvulnMask });
                    }
                    else
                    {
                        _reviveInvulnTimers[playerId] = duration;
                    }
                }
            }

            // Both lists are sorted by player id so the order of lifts and kills does not depend
            // on dictionary or scene order. The alive list is taken once, before any kill in this
            // pass.
            if (_jackpotImmortalTimers.Count > 0)
            {
                Fix waterLevel = ModStats.GetCurrentWaterLevel();
                List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
                slimes.Sort(delegate (SlimeController a, SlimeController b) { return a.GetPlayerId().CompareTo(b.GetPlayerId()); });
                List<int> jackpotIds = new List<int>(_jackpotImmortalTimers.Keys);
                jackpotIds.Sort();
                for (int j = 0; j < jackpotIds.Count; j++)
                {
                    int pid = jackpotIds[j];
                    Fix duration = _jackpotImmortalTimers[pid] - dt;
                    SlimeController sc = VfxHelper.FindSlimeByPlayerId(pid);
                    // On expiry or death the timer and aura both go, and a destroyed aura entry is
                    // removed too.
                    if (duration <= Fix.Zero || !VfxHelper.IsSlimeValidAndAlive(sc))
                    {
                        _jackpotImmortalTimers.Remove(pid);
                        SpriteRenderer stale;
                        if (_jackpotAuraRings.TryGetValue(pid, out stale) && stale != null)
                        {
                            UnityEngine.Object.Destroy(stale.gameObject);
                        }
                        _jackpotAuraRings.Remove(pid);
                        continue;
                    }
                    _jackpotImmortalTimers[pid] = duration;

                    Vec2 jackpotPos = VfxHelper.GetSlimePosition(sc);
                    // Keeps an immortal player out of the water: at or below 0.85 above it they
                    // are moved to 1.15 above it and thrown up at 22, keeping horizontal speed.
                    // Example: water -12 and y = -11.3 lead to a lift to -10.85.
                    if (jackpotPos.y <= waterLevel + new Fix(0.85))
                    {
                        Vec2 lifted = new Vec2(jackpotPos.x, waterLevel + new Fix(1.15));
                        VfxHelper.TeleportSlime(sc, lifted, new Vec2(sc.body.selfImposedVelocity.x, new Fix(22.0)), Vec2.zero);
                        jackpotPos = lifted;
                    }

                    SpriteRenderer rend;
                    // The aura is created on the first tick, and again if the old one has been
                    // destroyed.
                    if (!_jackpotAuraRings.TryGetValue(pid, out rend) || rend == null)
                    {
                        rend = VfxHelper.CreateCircleVisual(
                            "JackpotImmortalAura_" + pid,
                            jackpotPos, 3.4f,
                            new Color(1f, 0.86f, 0.14f, 0.95f), 35, true, false);
                        _jackpotAuraRings[pid] = rend;
                    }
                    // The scale pulses between 2.65 and 3.55 using frame time, so this is visual
                    // only.
                    float pulse = 3.1f + (0.45f * Mathf.Sin(Time.time * 14.0f));
                    rend.transform.position = new Vector3((float)jackpotPos.x, (float)jackpotPos.y, -1.2f);
                    rend.transform.localScale = new Vector3(pulse, pulse, 1f);
                    rend.color = Color.Lerp(
                        new Color(1f, 0.84f, 0.12f, 0.95f),
                        new Color(1f, 1f, 0.72f, 1f),
                        0.5f + (0.5f * Mathf.Sin(Time.time * 18.0f)));

                    // Any living player in the same dimension within 2.25 units is killed and
                    // credited to the jackpot player.
                    for (int i = 0; i < slimes.Count; i++)
                    {
                        SlimeController other = slimes[i];
                        if (other == null || other.GetPlayerId() == pid) continue;
                        if (!DimensionIsolation.AreInSameDimension(pid, other.GetPlayerId())) continue;
                        if (Vec2.Distance(jackpotPos, VfxHelper.GetSlimePosition(other)) <= new Fix(2.25))
                        {
                            PlayerCollision col = other.GetActivePlayerCollision() ?? other.GetPlayerCollision();
                            col?.killPlayer(pid, true);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Shows the result, applies it with a sound and refreshes the status icons. Stat outcomes
        /// call ApplyRollStatModifier with mode +1 or -1.
        /// </summary>
        private void ApplyRollOutcome(SlimeController sc, int playerId, RollOutcomeType outcome)
        {
            Vec2 pos = sc.body.position;
            UnityEngine.Vector3 vpos = new UnityEngine.Vector3((float)pos.x, (float)pos.y, 0f);

            JoJoPack3Vfx.EnsureInstance().ShowRollOutcome(playerId, outcome, pos);

            switch (outcome)
            {
                case RollOutcomeType.SpeedJumpBuff:
                    // Speed ×1.45 and jump ×1.35 for 6 s.
                    ApplyRollStatModifier(sc, playerId, +1, new Fix(1.45),
                        new Fix(1.35), new Fix(6.0));
                    ModAssets.PlaySound(JoJoPack3Audio.RollGood, vpos, 1.0f);
                    break;
                case RollOutcomeType.ExtraLife:
                    _rollExtraLives.Add(playerId);
                    ModAssets.PlaySound(JoJoPack3Audio.RollGood, vpos, 1.0f);
                    break;
                case RollOutcomeType.Jackpot:
                    // Smaller stat boost than the plain buff (×1.35 and ×1.25), but it lasts 10 s
                    // and comes with 10 s of immortality.
                    ApplyRollStatModifier(sc, playerId, +1, new Fix(1.35),
                        new Fix(1.25), new Fix(10.0));
                    _jackpotImmortalTimers[playerId] = new Fix(10.0);
                    ModAchievements.TryUnlockForPlayer(playerId, "jackpot_lucky");
                    ModAssets.PlaySound(JoJoPack3Audio.RollGood, vpos, 1.0f);
                    break;
                case RollOutcomeType.HeavyDebuff:
                    // Speed ×0.55 and jump ×0.6 for 5 s.
                    ApplyRollStatModifier(sc, playerId, -1, new Fix(0.55),
                        new Fix(0.6), new Fix(5.0));
                    ModAssets.PlaySound(JoJoPack3Audio.RollBad, vpos, 1.0f);
                    break;
                case RollOutcomeType.AbilitySilence:
                    // Blocks casting for 3.5 s via ShouldBlockAbilityCast.
                    _rollSilences[playerId] = new Fix(3.5);
                    ModAssets.PlaySound(JoJoPack3Audio.RollBad, vpos, 1.0f);
                    break;
                case RollOutcomeType.InstantDeath:
                    ModAchievements.TryUnlockForPlayer(playerId, "unlucky_roll");
                    ModAssets.PlaySound(JoJoPack3Audio.RollDeath, vpos, 1.0f);
                    // The player is killed and credited as their own killer.
                    PlayerCollision col = sc.GetActivePlayerCollision() ?? sc.GetPlayerCollision();
                    col?.killPlayer(playerId, true, false, CauseOfDeath.Default);
                    break;
            }
            // Runs after every outcome, so the icons already show a new extra life, stat mode or
            // silence.
            SyncStatusVisualFor(playerId);
        }

        /// <summary>
        /// Multiplies the recorded original values, never the current ones, so outcomes do not
        /// compound; a new outcome replaces the old one and its timer. Example: speed 10, a buff
        /// makes 14.5, and a debuff before expiry makes 10 × 0.55 = 5.5, not 7.975.
        /// </summary>
        private void ApplyRollStatModifier(SlimeController sc, int playerId, int mode, Fix speedMul, Fix jumpMul, Fix duration)
        {
            PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
            if (phys == null || PhysicsMaxSpeedField == null || PhysicsJumpStrengthField == null) return;

            Fix origSpeed;
            Fix origJump;
            RollStatState prev;
            if (_rollStats.TryGetValue(playerId, out prev) && prev.Phys == phys)
            {
                origSpeed = prev.OrigMaxSpeed;
                origJump = prev.OrigJump;
            }
            else
            {
                // A stored entry for a different PlayerPhysics is restored on that component
                // first; the current values are then read as the new originals.
                if (prev != null) RestoreRollStat(prev);
                origSpeed = (Fix)PhysicsMaxSpeedField.GetValue(phys);
                origJump = (Fix)PhysicsJumpStrengthField.GetValue(phys);
            }

            PhysicsMaxSpeedField.SetValue(phys, origSpeed * speedMul);
            PhysicsJumpStrengthField.SetValue(phys, origJump * jumpMul);
            _rollStats[playerId] = new RollStatState
            {
                Phys = phys,
                OrigMaxSpeed = origSpeed,
                OrigJump = origJump,
                Remaining = duration,
                Mode = mode
            };
        }

        /// <summary>
        /// Writes the originals back; it does nothing when the state or its component is gone.
        /// </summary>
        private static void RestoreRollStat(RollStatState st)
        {
            if (st == null || st.Phys == null) return;
            if (PhysicsMaxSpeedField != null) PhysicsMaxSpeedField.SetValue(st.Phys, st.OrigMaxSpeed);
            if (PhysicsJumpStrengthField != null) PhysicsJumpStrengthField.SetValue(st.Phys, st.OrigJump);
        }

        /// <summary>
        /// Used when D4C is cast: removes a debuff and any silence but keeps a buff.
        /// </summary>
        private void ClearNegativeRollEffects(int playerId)
        {
            RollStatState stat;
            if (_rollStats.TryGetValue(playerId, out stat) && stat.Mode < 0)
            {
                RestoreRollStat(stat);
                _rollStats.Remove(playerId);
            }
            _rollSilences.Remove(playerId);
            SyncStatusVisualFor(playerId);
        }

        /// <summary>
        /// Uses up the stored life, and returns true whenever one was stored, even if the slime
        /// cannot be found to move. The player is lifted clear of the water if needed, launched
        /// upward and made invulnerable for 1.5 s.
        /// </summary>
        public bool TryConsumeExtraLife(PlayerCollision col)
        {
            if (col == null || _rollExtraLives.Count == 0) return false;
            int playerId = col.GetPlayerId();
            if (!_rollExtraLives.Contains(playerId)) return false;
            _rollExtraLives.Remove(playerId);
            ModAchievements.NotifyExtraLifeUsed(playerId);
            SyncStatusVisualFor(playerId);

            SlimeController sc = VfxHelper.FindSlimeByPlayerId(playerId);
            Player p = PlayerHandler.Get()?.GetPlayer(playerId);
            if (sc != null && sc.body != null)
            {
                Fix waterLevel = GetCurrentWaterLevel();
                Vec2 safePos = sc.body.position;
                // A position less than 2.2 above the water is not kept; the player goes to 2 units
                // above their spawn, or to (0,8) when the spawn is exactly the origin.
                if (safePos.y < waterLevel + new Fix(2.2))
                {
                    Vec2 spawn = p != null ? p.SpawnPosition : Vec2.zero;
                    safePos = (spawn.x != Fix.Zero || spawn.y != Fix.Zero)
                        ? spawn + new Vec2(Fix.Zero, new Fix(2.0))
                        : new Vec2(Fix.Zero, new Fix(8.0));
                }
                PlayerPhysics phys = sc.GetComponent<PlayerPhysics>();
                // The player is taken off the ground before the teleport.
                if (phys != null && phys.IsGrounded()) phys.UnGround(true, false);
                VfxHelper.TeleportSlime(sc, safePos, new Vec2(Fix.Zero, new Fix(15.0)), Vec2.zero);
                if (PlayerColSetInvulnMethod != null)
                    PlayerColSetInvulnMethod.Invoke(col, new object[] { true, ReviveInvulnMask });
                _reviveInvulnTimers[playerId] = new Fix(1.5);
                JoJoPack3Vfx.EnsureInstance().PlayReviveBurst(safePos);
                ModAssets.PlaySound(JoJoPack3Audio.RollGood, new UnityEngine.Vector3((float)safePos.x, (float)safePos.y, 0f), 1.0f);
            }
            return true;
        }

        /// <summary>
        /// Sends the current extra-life, stat mode (+1, -1, or 0 when none) and silence state to
        /// the status visuals.
        /// </summary>
        private void SyncStatusVisualFor(int playerId)
        {
            bool extra = _rollExtraLives.Contains(playerId);
            int stat;
            RollStatState st;
            stat = _rollStats.TryGetValue(playerId, out st) ? st.Mode : 0;
            bool silence = _rollSilences.ContainsKey(playerId);
            JoJoPack3Vfx.EnsureInstance().SyncRollStatusVisual(playerId, extra, stat, silence);
        }

        /// <summary>
        /// Prefers the kill zone's WaterHeight, but accepts it only strictly between -60 and -1.
        /// Next it tries the static scene-bounds value, as Fix or float, and falls back to -12.
        /// </summary>
        private Fix GetCurrentWaterLevel()
        {
            if (!_killZoneSearched)
            {
                _killZoneSearched = true;
                _cachedKillZone = UnityEngine.Object.FindObjectOfType<KillZone>();
            }
            if (_cachedKillZone != null && KillZoneWaterHeightField != null)
            {
                float waterHeight = (float)KillZoneWaterHeightField.GetValue(_cachedKillZone);
                if (waterHeight < -1f && waterHeight > -60f) return new Fix(waterHeight);
            }
            if (SceneBoundsWaterHeightField != null)
            {
                object boundsWater = SceneBoundsWaterHeightField.GetValue(null);
                if (boundsWater is Fix) return (Fix)boundsWater;
                if (boundsWater is float) return new Fix((float)boundsWater);
            }
            return new Fix(-12.0);
        }

        /// <summary>
        /// Returns the index of the first ability of type T in the slime's list, or -1 when there
        /// is no slime, handle, list or match.
        /// </summary>
        private static int FindAbilitySlot<T>(SlimeController sc) where T : class
        {
            if (sc == null || SlimeAbilitiesField == null) return -1;
            IList abilities = SlimeAbilitiesField.GetValue(sc) as IList;
            if (abilities == null) return -1;
            for (int i = 0; i < abilities.Count; i++)
            {
                if (abilities[i] is T) return i;
            }
            return -1;
        }

        private static readonly FieldInfo PhysicsMaxSpeedField = AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");
        private static readonly FieldInfo PhysicsJumpStrengthField = AccessTools.Field(typeof(PlayerPhysics), "jumpStrength");
        private static readonly FieldInfo BodyGravityScaleField = AccessTools.Field(typeof(BoplBody), "gravityScale");
        /// <summary>
        /// The bool argument turns invulnerability on or off; the uint is one of the two mask
        /// constants above.
        /// </summary>
        private static readonly MethodInfo PlayerColSetInvulnMethod = AccessTools.Method(typeof(PlayerCollision), "SetInvulnerable");
        private static readonly FieldInfo KillZoneWaterHeightField = AccessTools.Field(typeof(KillZone), "WaterHeight");
        private static readonly FieldInfo SceneBoundsWaterHeightField = AccessTools.Field(typeof(SceneBounds), "waterHeight");

        /// <summary>
        /// Holds the values to restore for one player's active roll stat change.
        /// </summary>
        private class RollStatState
        {
            public PlayerPhysics Phys;
            public Fix OrigMaxSpeed;
            public Fix OrigJump;
            public Fix Remaining;
            /// <summary>
            /// ClearNegativeRollEffects reads the sign to tell debuffs apart, and the status visual
            /// receives it unchanged.
            /// </summary>
            public int Mode; // +1 buff / -1 debuff
        }

        /// <summary>
        /// Computed in float, not fixed point, and used only for range and threshold checks.
        /// </summary>
        private static float SafeDist(Vec2 a, Vec2 b)
        {
            float dx = (float)(b.x - a.x);
            float dy = (float)(b.y - a.y);
            return Mathf.Sqrt(dx * dx + dy * dy);
        }

        /// <summary>
        /// Returns a unit vector from from to to. Below 0.01 units apart it returns (1,0), so
        /// pushes and spawns always get a direction.
        /// </summary>
        private static Vec2 SafeDir(Vec2 from, Vec2 to)
        {
            float dx = (float)(to.x - from.x);
            float dy = (float)(to.y - from.y);
            float d = Mathf.Sqrt(dx * dx + dy * dy);
            if (d < 0.01f) return new Vec2(Fix.One, Fix.Zero);
            return new Vec2((Fix)(dx / d), (Fix)(dy / d));
        }
    }
}
