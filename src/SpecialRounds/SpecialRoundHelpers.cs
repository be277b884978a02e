/*
 * Reflection helpers for special rounds that reach private state of the game session, players,
 * slimes, spawners, audio and platforms through FieldInfo and MethodInfo handles resolved once,
 * when the class is first used. Most helpers start from GetSessionHandler, which feeds the
 * throttled arena probe, the platform spawn point search and the sudden-death timer change.
 * Granting an ability chains TryExtractNamedSprite, a FixTransform instantiation and
 * SlimeController.AddAbility. Shared static state is the arena probe cache with its last logged
 * reason and the lazily found NamedSprite fields. A separate path decodes 16-bit PCM WAV resources
 * embedded in the plugin assembly into AudioClips.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Text;
using BoplAnimePack.Abilities;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace BoplAnimePack.SpecialRounds
{
    public static class SpecialRoundHelpers
    {
        /// <summary>
        /// AccessTools yields null when a named member is absent, so each handle can be null; the
        /// helpers here test a handle before use or reach it through "?.".
        /// </summary>
        public static readonly FieldInfo SessionSelfRefField = AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        public static readonly FieldInfo SessionSuddenDeathField = AccessTools.Field(typeof(GameSessionHandler), "TimeBeforeSuddenDeath");
        public static readonly FieldInfo SessionSuddenDeathStampField = AccessTools.Field(typeof(GameSessionHandler), "SuddenDeathTimeStamp");
        /// <summary>
        /// Resolved by scanning FixTransform's public static methods; null sends
        /// TryGrantAbilityToSlot to plain Instantiate.
        /// </summary>
        private static readonly MethodInfo FixInstMethod = FindFixInstantiateMethod();
        public static readonly FieldInfo SessionGroundsField = AccessTools.Field(typeof(GameSessionHandler), "grounds");

        /// <summary>
        /// Targets the backing field of the Team auto-property, so the team can be written even
        /// with no public setter.
        /// </summary>
        public static readonly FieldInfo PlayerTeamField = AccessTools.Field(typeof(Player), "<Team>k__BackingField");

        public static readonly FieldInfo PhysicsMaxSpeedField = AccessTools.Field(typeof(PlayerPhysics), "maxSpeed");

        public static readonly FieldInfo PhysicsJumpField = AccessTools.Field(typeof(PlayerPhysics), "jumpStrength");

        public static readonly FieldInfo PhysicsGravityAccelField = AccessTools.Field(typeof(PlayerPhysics), "gravity_accel");

        public static readonly FieldInfo PhysicsGravityModField = AccessTools.Field(typeof(PlayerPhysics), "gravity_modifier");

        public static readonly FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");

        public static readonly FieldInfo SlimeCooldownsField = AccessTools.Field(typeof(SlimeController), "abilityCooldownTimers");

        public static readonly FieldInfo SlimeIndicatorsField = AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");

        public static readonly FieldInfo SlimeNextPickupField = AccessTools.Field(typeof(SlimeController), "nextAbiltityToChangeOnPickup");

        public static readonly FieldInfo SpawnerDelayField = AccessTools.Field(typeof(AbilitySpawner), "SpawnDelay");

        public static readonly FieldInfo SpawnerMaxField = AccessTools.Field(typeof(AbilitySpawner), "MaxSpawns");

        public static readonly FieldInfo AudioMasterVolField = AccessTools.Field(typeof(AudioManager), "currentMasterVolume");

        public static readonly MethodInfo StickyTotalHeightMethod = AccessTools.Method(typeof(StickyRoundedRectangle), "totalHeight");

        public static readonly FieldInfo StickyExtentsField = AccessTools.Field(typeof(StickyRoundedRectangle), "extents");
        private static readonly FieldInfo GameSessionInMenusField = AccessTools.Field(typeof(GameSession), "inMenus");
        /// <summary>
        /// Starting at -10 makes the first probe run at once, since any unscaledTime is at least
        /// 0.2 past it.
        /// </summary>
        private static float _arenaProbeTime = -10f;
        private static FieldInfo _nsGoField;
        private static FieldInfo _nsSpriteField;
        /// <summary>
        /// Last probe result, returned unchanged between probes.
        /// </summary>
        private static bool _arenaProbeCached;
        /// <summary>
        /// Held so a repeated "not in arena" reason is logged once rather than on every probe.
        /// </summary>
        private static string _lastLoggedFalseReason;

        /// <summary>
        /// Prefers the static selfRef while its GameObject is active in the hierarchy, else falls
        /// back to a scene search.
        /// </summary>
        public static GameSessionHandler GetSessionHandler()
        {
            if (SessionSelfRefField != null)
            {
                GameSessionHandler selfRef = SessionSelfRefField.GetValue(null) as GameSessionHandler;
                if (selfRef != null && selfRef.gameObject != null && selfRef.gameObject.activeInHierarchy)
                {
                    return selfRef;
                }
            }
            return UnityEngine.Object.FindObjectOfType<GameSessionHandler>();
        }

        /// <summary>
        /// The handler check runs on every call, but the scene and menu test runs at most once per
        /// 0.2 s of unscaled time. A probe also runs when the clock reads earlier than the stamp.
        /// </summary>
        public static bool IsInActiveBattleArena(out GameSessionHandler gsh)
        {
            gsh = GetSessionHandler();
            if (gsh == null || gsh.gameObject == null || !gsh.gameObject.activeInHierarchy)
            {
                return false;
            }
            float now = Time.unscaledTime;
            if (now - _arenaProbeTime >= 0.2f || now < _arenaProbeTime)
            {
                _arenaProbeTime = now;
                string sceneName = SceneManager.GetActiveScene().name ?? string.Empty;
                // Case-insensitive substring tests, so a scene named "CharacterSelect" or
                // "MainMenu" counts as a non-battle scene.
                bool badScene =
                    (sceneName.IndexOf("Menu", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (sceneName.IndexOf("Select", StringComparison.OrdinalIgnoreCase) >= 0) ||
                    (sceneName.IndexOf("Lobby", StringComparison.OrdinalIgnoreCase) >= 0);
                bool inMenus = false;
                if (GameSessionInMenusField != null)
                {
                    // A failed read or cast leaves inMenus false, so only the scene name decides.
                    try
                    {
                        inMenus = (bool)GameSessionInMenusField.GetValue(null);
                    }
                    catch
                    {
                    }
                }
                _arenaProbeCached = !badScene && !inMenus;
                if (!_arenaProbeCached)
                {
                    string reason = $"scene='{sceneName}', inMenus={inMenus}";
                    // Only a reason different from the last one is logged; clearing it on a
                    // positive probe lets the same reason log again later.
                    if (_lastLoggedFalseReason != reason)
                    {
                        _lastLoggedFalseReason = reason;
                        Plugin.Log?.LogInfo("[ArenaProbe] Not in battle arena: " + reason);
                    }
                }
                else
                {
                    _lastLoggedFalseReason = null;
                }
            }
            return _arenaProbeCached;
        }

        /// <summary>
        /// Forces the next IsInActiveBattleArena call to re-probe instead of returning the cached
        /// result.
        /// </summary>
        public static void InvalidateArenaProbe()
        {
            _arenaProbeTime = -10f;
        }

        /// <summary>
        /// A standing point 1 above the top of a platform whose top clears the water, picked with
        /// two draws: the platform, then x within 80% of its half-width. Platforms come in the
        /// session's grounds order, else sorted by x and y. With none, (0, water + 8).
        /// </summary>
        public static Vec2 FindSafePlatformPoint(ref DeterministicRng rng)
        {
            Fix water = ModStats.GetCurrentWaterLevel();
            List<StickyRoundedRectangle> plats = new List<StickyRoundedRectangle>();
            GameSessionHandler gsh = GetSessionHandler();
            if (gsh != null && SessionGroundsField?.GetValue(gsh) is IEnumerable grounds)
            {
                foreach (object g in grounds)
                {
                    // A grounds entry may be the rectangle itself, a component on the same object,
                    // or a GameObject carrying one.
                    StickyRoundedRectangle r = g as StickyRoundedRectangle ?? (g as Component)?.GetComponent<StickyRoundedRectangle>() ?? (g as GameObject)?.GetComponent<StickyRoundedRectangle>();
                    if (r != null) plats.Add(r);
                }
            }
            if (plats.Count == 0)
            {
                // The scene search gives no stated order, so sorting by x then y makes a given rng
                // state pick the same platform.
                plats.AddRange(UnityEngine.Object.FindObjectsOfType<StickyRoundedRectangle>());
                plats.Sort((a, b) => a.transform.position.x != b.transform.position.x
                    ? a.transform.position.x.CompareTo(b.transform.position.x)
                    : a.transform.position.y.CompareTo(b.transform.position.y));
            }
            List<Vec2> tops = new List<Vec2>(plats.Count);
            List<Fix> halfWidths = new List<Fix>(plats.Count);
            for (int i = 0; i < plats.Count; i++)
            {
                StickyRoundedRectangle r = plats[i];
                // Destroyed or inactive platforms are skipped here, after the rng-facing list is
                // built, so they never occupy an index.
                if (r == null || r.IsDestroyed || !r.gameObject.activeInHierarchy) continue;
                FixTransform ft = r.GetComponent<FixTransform>();
                Vec2 c = ft != null ? ft.position : new Vec2((Fix)r.transform.position.x, (Fix)r.transform.position.y);
                // half is half the total height, or 1 when the method or its result is missing;
                // halfW likewise falls back to 1.
                Fix half = StickyTotalHeightMethod?.Invoke(r, null) is Fix h ? h / (Fix)2 : Fix.One;
                Fix halfW = StickyExtentsField?.GetValue(r) is Vec2 e ? e.x : Fix.One;
                // The top must clear water by 1.5: a platform centred at y 2 with height 4 has its
                // top at 4, so with water at 3 it needs 4.5 and is skipped.
                if (c.y + half < water + (Fix)1.5) continue;
                tops.Add(new Vec2(c.x, c.y + half + Fix.One));
                halfWidths.Add(halfW);
            }
            if (tops.Count == 0) return new Vec2(Fix.Zero, water + (Fix)8);
            int idx = rng.NextInt(0, tops.Count);
            // Maps a draw in [0, 1) to a factor in [-0.8, 0.8); with halfW 5 and a draw of 0.75
            // the factor is 0.4 and dx is 2.
            Fix dx = halfWidths[idx] * (Fix)(rng.NextFloat() * 1.6f - 0.8f);
            return new Vec2(tops[idx].x + dx, tops[idx].y);
        }

        /// <summary>
        /// Sets the sudden-death countdown to the given seconds and, when a stamp is already set
        /// above zero, moves it by the same change. Example: old 60, target 30, stamp 100 gives a
        /// new stamp of 70.
        /// </summary>
        public static void ApplySuddenDeathSeconds(int seconds)
        {
            GameSessionHandler gsh = GetSessionHandler();
            if (gsh == null || SessionSuddenDeathField == null)
            {
                return;
            }
            Fix old = (Fix)SessionSuddenDeathField.GetValue(gsh);
            Fix target = (Fix)seconds;
            SessionSuddenDeathField.SetValue(gsh, target);
            if (SessionSuddenDeathStampField != null)
            {
                Fix stamp = (Fix)SessionSuddenDeathStampField.GetValue(gsh);
                if (stamp > Fix.Zero)
                {
                    SessionSuddenDeathStampField.SetValue(gsh, stamp + (target - old));
                }
            }
        }

        /// <summary>
        /// Accepts only the non-generic InstantiateFixed overload taking (GameObject, Vec2); any
        /// other shape yields null.
        /// </summary>
        private static MethodInfo FindFixInstantiateMethod()
        {
            MethodInfo[] methods = typeof(FixTransform).GetMethods(BindingFlags.Public | BindingFlags.Static);
            for (int i = 0; i < methods.Length; i++)
            {
                if (methods[i].Name != "InstantiateFixed" || methods[i].IsGenericMethod)
                {
                    continue;
                }
                ParameterInfo[] param = methods[i].GetParameters();
                if (param.Length == 2 && param[0].ParameterType == typeof(GameObject) && param[1].ParameterType == typeof(Vec2))
                {
                    return methods[i];
                }
            }
            return null;
        }

        /// <summary>
        /// Locates NamedSprite's fields by type, not name, on the first call and caches them; the
        /// search repeats while either is still null. With several fields of one type, the last one
        /// wins. Returns true only when a prefab was read; sprite may stay null.
        /// </summary>
        public static bool TryExtractNamedSprite(NamedSprite ns, out GameObject prefab, out Sprite sprite)
        {
            prefab = null;
            sprite = null;
            if (_nsGoField == null || _nsSpriteField == null)
            {
                FieldInfo[] fields = typeof(NamedSprite).GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                for (int i = 0; i < fields.Length; i++)
                {
                    if (fields[i].FieldType == typeof(GameObject))
                    {
                        _nsGoField = fields[i];
                    }
                    else if (fields[i].FieldType == typeof(Sprite))
                    {
                        _nsSpriteField = fields[i];
                    }
                }
            }
            if (_nsGoField != null)
            {
                prefab = _nsGoField.GetValue(ns) as GameObject;
            }
            if (_nsSpriteField != null)
            {
                sprite = _nsSpriteField.GetValue(ns) as Sprite;
            }
            return prefab != null;
        }

        /// <summary>
        /// Instantiates the ability prefab at Vec2.zero, needs an AbilityMonoBehaviour on the
        /// result, then hands it to AddAbility. Any exception on this path yields false.
        /// </summary>
        public static bool TryGrantAbilityToSlot(SlimeController sc, int slotIndex, NamedSprite ns)
        {
            GameObject prefab;
            Sprite sprite;
            if (sc == null || !TryExtractNamedSprite(ns, out prefab, out sprite))
            {
                return false;
            }
            try
            {
                GameObject go = FixInstMethod != null
                    ? FixInstMethod.Invoke(null, new object[] { prefab, Vec2.zero }) as GameObject
                    : UnityEngine.Object.Instantiate(prefab);
                AbilityMonoBehaviour behaviour = go != null ? go.GetComponent<AbilityMonoBehaviour>() : null;
                if (behaviour == null)
                {
                    return false;
                }
                // The slot index is written before AddAbility runs, so AddAbility reads it during
                // the same call.
                SlimeNextPickupField?.SetValue(sc, slotIndex);
                sc.AddAbility(behaviour, sprite, prefab);
                return true;
            }
            catch
            {
                return false;
            }
        }

        /// <summary>
        /// Ignored when the player is null or the Team field was not found.
        /// </summary>
        public static void SetPlayerTeam(Player p, int team)
        {
            if (p == null || PlayerTeamField == null)
            {
                return;
            }
            PlayerTeamField.SetValue(p, team);
        }

        /// <summary>
        /// Returns a new list, never null, with null entries dropped, sorted by ascending Id; empty
        /// when there is no PlayerHandler.
        /// </summary>
        public static List<Player> GetSortedPlayers()
        {
            List<Player> list = new List<Player>(4);
            List<Player> raw = PlayerHandler.Get()?.PlayerList();
            if (raw == null)
            {
                return list;
            }
            for (int i = 0; i < raw.Count; i++)
            {
                if (raw[i] != null)
                {
                    list.Add(raw[i]);
                }
            }
            list.Sort((Player a, Player b) => a.Id.CompareTo(b.Id));
            return list;
        }

        /// <summary>
        /// An empty list counts as not spawned; null entries are skipped rather than failing the
        /// check.
        /// </summary>
        public static bool AreAllPlayersSpawned()
        {
            List<SlimeController> slimes = VfxHelper.GetAliveSlimes();
            if (slimes.Count == 0)
            {
                return false;
            }
            for (int i = 0; i < slimes.Count; i++)
            {
                if (slimes[i] != null && !slimes[i].HasSpawned)
                {
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Returns the manager's volume clamped to 0..1, or 0.85 when the manager, the field or a
        /// float value is unavailable or reading throws.
        /// </summary>
        public static float GetMasterVolume()
        {
            try
            {
                AudioManager am = AudioManager.Get();
                if (am != null && AudioMasterVolField != null)
                {
                    object raw = AudioMasterVolField.GetValue(am);
                    if (raw is float f)
                    {
                        return Mathf.Clamp01(f);
                    }
                }
            }
            catch
            {
            }
            return 0.85f;
        }
        
        /// <summary>
        /// Advances cooldowns by extraDt; zero or negative amounts are ignored. The timer array is
        /// a reference, so adding to its elements changes the controller's own timers.
        /// </summary>
        public static void BoostCooldowns(SlimeController sc, Fix extraDt)
        {
            if (sc == null || extraDt <= Fix.Zero)
            {
                return;
            }
            if (SlimeCooldownsField != null)
            {
                Fix[] cd = SlimeCooldownsField.GetValue(sc) as Fix[];
                if (cd != null)
                {
                    for (int i = 0; i < cd.Length; i++)
                    {
                        cd[i] += extraDt;
                    }
                }
            }
            if (SlimeAbilitiesField != null)
            {
                IList list = SlimeAbilitiesField.GetValue(sc) as IList;
                if (list != null)
                {
                    for (int i = 0; i < list.Count; i++)
                    {
                        object item = list[i];
                        if (item == null)
                        {
                            continue;
                        }
                        // Fields are looked up by reflection for every ability on every call; only
                        // Fix fields whose name contains "timeSince", in any case, are advanced.
                        FieldInfo[] f = item.GetType().GetFields(BindingFlags.Instance | BindingFlags.NonPublic | BindingFlags.Public);
                        for (int j = 0; j < f.Length; j++)
                        {
                            if (f[j].FieldType != typeof(Fix))
                            {
                                continue;
                            }
                            if (f[j].Name.IndexOf("timeSince", StringComparison.OrdinalIgnoreCase) < 0)
                            {
                                continue;
                            }
                            f[j].SetValue(item, (Fix)f[j].GetValue(item) + extraDt);
                        }
                    }
                }
            }
        }

        /// <summary>
        /// Uses the Steam friend name when the player's steamId is neither empty nor "0" and the
        /// name is not empty. Otherwise, or on any exception, falls back to a 1-based label, so id
        /// 0 gives number 1.
        /// </summary>
        public static string GetPlayerLabel(int playerId)
        {
            try
            {
                Player p = PlayerHandler.Get()?.GetPlayer(playerId);
                if (p != null)
                {
                    string sid = p.steamId.ToString();
                    if (!string.IsNullOrEmpty(sid) && sid != "0")
                    {
                        Steamworks.Friend f = new Steamworks.Friend(p.steamId);
                        if (!string.IsNullOrEmpty(f.Name))
                        {
                            return f.Name;
                        }
                    }
                }
            }
            catch
            {
            }
            return $"Игрок {playerId + 1}";
        }

        /// <summary>
        /// Loads the first manifest resource whose name ends with the suffix, ignoring case, and
        /// decodes it as 16-bit PCM WAV. Returns null when nothing matches, when the data is
        /// shorter than a 44-byte minimal header, or when the format is rejected; exceptions are
        /// logged as warnings and also return null.
        /// </summary>
        public static AudioClip LoadEmbeddedPcmWav(string fileNameSuffix, string clipName)
        {
            try
            {
                Assembly asm = typeof(Plugin).Assembly;
                string[] names = asm.GetManifestResourceNames();
                string full = null;
                for (int i = 0; i < names.Length; i++)
                {
                    if (names[i].EndsWith(fileNameSuffix, StringComparison.OrdinalIgnoreCase))
                    {
                        full = names[i];
                        break;
                    }
                }
                if (full == null)
                {
                    return null;
                }
                byte[] data;
                using (Stream s = asm.GetManifestResourceStream(full))
                {
                    if (s == null || s.Length < 44)
                    {
                        return null;
                    }
                    data = new byte[s.Length];
                    int read = 0;
                    // Stream.Read may return fewer bytes than asked, so reading loops until the
                    // buffer is full or the stream ends.
                    while (read < data.Length)
                    {
                        int r = s.Read(data, read, data.Length - read);
                        if (r <= 0)
                        {
                            break;
                        }
                        read += r;
                    }
                }
                if (data[0] != (byte)'R' || data[1] != (byte)'I' || data[2] != (byte)'F' || data[3] != (byte)'F')
                {
                    return null;
                }
                int channels = 1;
                int rate = 44100;
                int bits = 16;
                int dataStart = -1;
                int dataBytes = 0;
                // Chunk walk starts at 12, past the RIFF tag, the size and the form type; each
                // chunk has a 4-byte tag and a 4-byte size.
                int pos = 12;
                while (pos + 8 <= data.Length)
                {
                    string tag = Encoding.ASCII.GetString(data, pos, 4);
                    int size = BitConverter.ToInt32(data, pos + 4);
                    int bodyStart = pos + 8;
                    // In the fmt chunk, channels sit at offset 2, the sample rate at 4 and bits
                    // per sample at 14; chunks before "fmt " keep the defaults of 1, 44100 and 16.
                    if (tag == "fmt " && bodyStart + 16 <= data.Length)
                    {
                        channels = BitConverter.ToInt16(data, bodyStart + 2);
                        rate = BitConverter.ToInt32(data, bodyStart + 4);
                        bits = BitConverter.ToInt16(data, bodyStart + 14);
                    }
                    else if (tag == "data")
                    {
                        dataStart = bodyStart;
                        // The data length is clamped to the bytes actually present, so a header
                        // claiming more data cannot read past the buffer.
                        dataBytes = Math.Min(size, data.Length - bodyStart);
                        break;
                    }
                    // Chunk bodies are padded to even length, so an odd size of 7 moves on by 8
                    // bytes.
                    pos = bodyStart + size + (size & 1);
                }
                // Only 16-bit data with at least one channel and a rate of 8000 or more is
                // accepted.
                if (dataStart < 0 || bits != 16 || channels < 1 || rate < 8000)
                {
                    return null;
                }
                int samples = dataBytes / 2;
                float[] floats = new float[samples];
                for (int i = 0; i < samples; i++)
                {
                    // Dividing by 32768 maps a sample from -32768..32767 onto [-1, 1).
                    floats[i] = (BitConverter.ToInt16(data, dataStart + i * 2)) / 32768f;
                }
                // Frames count per-channel groups: 88200 data bytes in stereo give 44100 samples
                // and 22050 frames.
                int frames = samples / channels;
                AudioClip clip = AudioClip.Create(clipName, frames, channels, rate, false);
                clip.SetData(floats, 0);
                // HideAndDontSave keeps the clip out of the hierarchy and out of scene unloading,
                // so it lives until destroyed by hand.
                clip.hideFlags = HideFlags.HideAndDontSave;
                return clip;
            }
            catch (Exception e)
            {
                Plugin.Log?.LogWarning("[SpecialRounds] WAV load failed (" + fileNameSuffix + "): " + e.Message);
                return null;
            }
        }
    }
}
