/*
 * Holds the catalog of slime colours and trails, the local style choice and the host network
 * options, and loads and saves them to style.cfg with EnhancementsConfig's path and line reader.
 * EnsureInitialized loads the file once, then ensures the runtime and UI components on every call.
 * The local style goes out as a lobby chat message. A Harmony prefix on the Steam chat callback
 * passes each message to HandleSteamChatMessage, which stores remote styles by sender Steam id and
 * consumes them. GetEffectiveStyleForPlayer merges the local choice and that table, falling back
 * to vanilla with no trail.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Text;
using BoplAnimePack.SpecialRounds;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Enhancements
{
    /// <summary>
    /// One catalog colour, created through Def.
    /// </summary>
    public sealed class SlimeColorDef
    {
        public string Id;
        public string Name;
        /// <summary>
        /// Selects the Evaluate branch and whether HasNeonGlow is true.
        /// </summary>
        public ColorVisualKind Kind;
        public Color Primary;
        /// <summary>Second end of the gradient kinds.</summary>
        public Color Secondary;
        /// <summary>
        /// Primary with alpha 0.5, as set by Def.
        /// </summary>
        public Color GlowColor;

        public bool HasNeonGlow => Kind == ColorVisualKind.Neon || Kind == ColorVisualKind.NeonGradient || Kind == ColorVisualKind.Rainbow;

        /// <summary>
        /// Gradients swing between Primary and Secondary every 2 s; the rainbow runs the hue wheel
        /// every 4 s. Other kinds are Primary.
        /// </summary>
        public Color Evaluate(float time)
        {
            switch (Kind)
            {
                case ColorVisualKind.Gradient:
                case ColorVisualKind.NeonGradient:
                    // PingPong(time × 0.5, 1) reaches Secondary at 2 s and returns to Primary at 4
                    // s; at 1 s it is halfway.
                    return Color.Lerp(Primary, Secondary, Mathf.PingPong(time * 0.5f, 1f));
                case ColorVisualKind.Rainbow:
                    // The hue advances 0.25 per second, a full turn in 4 s, at saturation 0.8 and
                    // full value; Primary is not used.
                    return Color.HSVToRGB(Mathf.Repeat(time * 0.25f, 1f), 0.8f, 1f);
                default:
                    return Primary;
            }
        }
    }

    public sealed class TrailDef
    {
        /// <summary>
        /// The key FindTrail matches on.
        /// </summary>
        public TrailStyleId Id;
        public string Name;
        public Color PreviewColor;
        /// <summary>Null for a trail that is always open.</summary>
        public string UnlockAchievementId;
        public string UnlockHint;
    }

    /// <summary>
    /// Slime colours, trails and the host network options, with the local choice kept as key=value
    /// lines in persistentDataPath/BoplAnimePack/save/style.cfg. The local style reaches the lobby
    /// as "[BAP_STYLE]:colorId|trail" over lobby chat, like the badges.
    /// </summary>
    public static class StyleCatalogAndConfig
    {
        /// <summary>
        /// The payload is a colour id, '|' and the trail as its integer value; the receiver
        /// validates both parts.
        /// </summary>
        public const string StyleMsgPrefix = "[BAP_STYLE]:";

        /// <summary>
        /// Colors[0] must stay the vanilla entry: FindColor and GetEffectiveStyleForPlayer fall
        /// back to it. Ids are matched case-insensitively.
        /// </summary>
        public static readonly SlimeColorDef[] Colors =
        {
            Def("vanilla", "Ванильный", ColorVisualKind.Vanilla, new Color(0.85f, 0.9f, 0.95f, 1f)),
            Def("red", "Алый", ColorVisualKind.Solid, new Color(0.92f, 0.22f, 0.24f, 1f)),
            Def("orange", "Оранжевый", ColorVisualKind.Solid, new Color(1f, 0.56f, 0.12f, 1f)),
            Def("yellow", "Жёлтый", ColorVisualKind.Solid, new Color(1f, 0.86f, 0.2f, 1f)),
            Def("green", "Зелёный", ColorVisualKind.Solid, new Color(0.3f, 0.82f, 0.34f, 1f)),
            Def("sky", "Голубой", ColorVisualKind.Solid, new Color(0.3f, 0.74f, 1f, 1f)),
            Def("purple", "Фиолетовый", ColorVisualKind.Solid, new Color(0.6f, 0.36f, 0.9f, 1f)),
            Def("pink", "Розовый", ColorVisualKind.Solid, new Color(1f, 0.5f, 0.74f, 1f)),
            Def("neon_cyan", "Неон: циан", ColorVisualKind.Neon, new Color(0.1f, 0.95f, 1f, 1f)),
            Def("neon_pink", "Неон: розовый", ColorVisualKind.Neon, new Color(1f, 0.2f, 0.72f, 1f)),
            Def("neon_lime", "Неон: лайм", ColorVisualKind.Neon, new Color(0.6f, 1f, 0.16f, 1f)),
            Def("neon_violet", "Неон: фиолет", ColorVisualKind.Neon, new Color(0.66f, 0.3f, 1f, 1f)),
            Def("sunset", "Закат", ColorVisualKind.Gradient, new Color(1f, 0.5f, 0.12f, 1f), new Color(0.96f, 0.24f, 0.52f, 1f)),
            Def("ocean", "Океан", ColorVisualKind.Gradient, new Color(0.16f, 0.86f, 0.92f, 1f), new Color(0.14f, 0.3f, 0.86f, 1f)),
            Def("toxic", "Токсик", ColorVisualKind.Gradient, new Color(0.66f, 1f, 0.2f, 1f), new Color(0.1f, 0.64f, 0.5f, 1f)),
            Def("cyberpunk", "Киберпанк", ColorVisualKind.NeonGradient, new Color(1f, 0.2f, 0.7f, 1f), new Color(0.1f, 0.9f, 1f, 1f)),
            Def("plasma", "Плазма", ColorVisualKind.NeonGradient, new Color(0.6f, 0.24f, 1f, 1f), new Color(1f, 0.54f, 0.12f, 1f)),
            Def("rainbow", "Радуга", ColorVisualKind.Rainbow, new Color(1f, 0.3f, 0.3f, 1f))
        };

        /// <summary>
        /// Trails[0] is the no-trail entry that FindTrail falls back to.
        /// </summary>
        public static readonly TrailDef[] Trails =
        {
            new TrailDef { Id = TrailStyleId.None, Name = "Без шлейфа", PreviewColor = new Color(0.7f, 0.76f, 0.84f, 1f) },
            new TrailDef { Id = TrailStyleId.NeonRibbon, Name = "Неоновая лента", PreviewColor = new Color(0.2f, 0.9f, 1f, 1f) },
            new TrailDef { Id = TrailStyleId.GoldDust, Name = "Золотая пыль", PreviewColor = new Color(1f, 0.84f, 0.28f, 1f), UnlockAchievementId = "jackpot_lucky", UnlockHint = "Ачивка «Джекпот!»" },
            new TrailDef { Id = TrailStyleId.DarkSmoke, Name = "Тёмный дым", PreviewColor = new Color(0.3f, 0.12f, 0.2f, 1f), UnlockAchievementId = "shibuya_incident", UnlockHint = "Ачивка «Инцидент в Сибуе»" },
            new TrailDef { Id = TrailStyleId.OverdriveSparks, Name = "Искры перегрузки", PreviewColor = new Color(1f, 0.66f, 0.16f, 1f), UnlockAchievementId = "od_doomsday_winner", UnlockHint = "Ачивка «Победитель Судного Дня»" },
            new TrailDef { Id = TrailStyleId.ChronoAfterimage, Name = "Хроно-след", PreviewColor = new Color(0.25f, 0.92f, 1f, 1f), UnlockAchievementId = "quantum_immortality", UnlockHint = "Ачивка «Квантовое бессмертие»" },
            new TrailDef { Id = TrailStyleId.GlitchPixels, Name = "Глитч-пиксели", PreviewColor = new Color(1f, 0.18f, 0.72f, 1f), UnlockAchievementId = "how_did_you_do_that", UnlockHint = "Ачивка «Ты как это сделал вообще?»" },
            new TrailDef { Id = TrailStyleId.AbsoluteAura, Name = "Абсолютная аура", PreviewColor = new Color(1f, 0.94f, 0.42f, 1f), UnlockAchievementId = "gooner_boobs", UnlockHint = "Платина: все ачивки" }
        };

        /// <summary>
        /// Load passes the saved id through FindColor, so an unknown id becomes "vanilla".
        /// </summary>
        public static string LocalColorId = "vanilla";
        /// <summary>
        /// It may name a locked trail; the unlock is checked when the style is applied, not here.
        /// </summary>
        public static TrailStyleId LocalTrail = TrailStyleId.None;
        /// <summary>0 = the game's buffer, above 0 = fixed frames, below 0 = auto from ping.</summary>
        public static int HostLockstepBufferMode = -1;
        public static bool OptimizeGcOnLoad = true;

        /// <summary>
        /// Makes Load run at most once.
        /// </summary>
        private static bool _initialized;
        /// <summary>Styles received over lobby chat, keyed by the sender's Steam id.</summary>
        private static readonly Dictionary<string, KeyValuePair<string, TrailStyleId>> RemoteStyles = new Dictionary<string, KeyValuePair<string, TrailStyleId>>();

        private static SlimeColorDef Def(string id, string name, ColorVisualKind kind, Color primary, Color? secondary = null)
        {
            Color glow = new Color(primary.r, primary.g, primary.b, 0.5f);
            // Without a second colour, Secondary equals Primary.
            return new SlimeColorDef { Id = id, Name = name, Kind = kind, Primary = primary, Secondary = secondary ?? primary, GlowColor = glow };
        }

        public static void EnsureInitialized()
        {
            if (!_initialized)
            {
                _initialized = true;
                // Only the first call loads the file; the EnsureInstance calls below run on every
                // call.
                Load();
            }
            PlayerStyleRuntime.EnsureInstance();
            StyleAndNetUi.EnsureInstance();
        }

        private static string ConfigPath() => EnhancementsConfig.SettingsPath("style.cfg");

        private static void Load()
        {
            try
            {
                string path = ConfigPath();
                // With no file, the defaults stay.
                if (!File.Exists(path)) return;
                foreach ((string key, string val) in EnhancementsConfig.ReadSettings(path))
                {
                    switch (key)
                    {
                        // FindColor normalises the id: "OCEAN" becomes "ocean", and an unknown id
                        // becomes "vanilla".
                        case "color": LocalColorId = FindColor(val).Id; break;
                        case "trail": LocalTrail = ParseTrail(val); break;
                        case "lockstep":
                            // A non-numeric value is ignored; 12 is stored as 8 and −5 as −1.
                            if (int.TryParse(val, NumberStyles.Integer, CultureInfo.InvariantCulture, out int mode))
                                HostLockstepBufferMode = Mathf.Clamp(mode, -1, 8);
                            break;
                        // Any value except "0" turns the option on.
                        case "gc_on_load": OptimizeGcOnLoad = val != "0"; break;
                    }
                }
                Plugin.Log?.LogInfo($"[Style] Style loaded: color={LocalColorId}, trail={LocalTrail}");
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Style] Style load error: " + ex.Message);
            }
        }

        public static void Save()
        {
            try
            {
                StringBuilder sb = new StringBuilder();
                sb.AppendLine("# BoplAnimePack Style Config");
                sb.AppendLine("color=" + LocalColorId);
                // The trail is written by name; ParseTrail reads it back through Enum.TryParse.
                sb.AppendLine("trail=" + LocalTrail);
                sb.AppendLine("lockstep=" + HostLockstepBufferMode.ToString(CultureInfo.InvariantCulture));
                sb.AppendLine("gc_on_load=" + (OptimizeGcOnLoad ? "1" : "0"));
                // The whole file is rewritten on each save.
                File.WriteAllText(ConfigPath(), sb.ToString(), Encoding.UTF8);
            }
            catch (Exception ex)
            {
                Plugin.Log?.LogWarning("[Style] Style save error: " + ex.Message);
            }
        }

        private static TrailStyleId ParseTrail(string val)
            => Enum.TryParse(val, out TrailStyleId t) && Enum.IsDefined(typeof(TrailStyleId), t) ? t : TrailStyleId.None;

        /// <summary>Unknown ids give the vanilla entry, never null.</summary>
        public static SlimeColorDef FindColor(string id)
        {
            // A null or unknown id matches nothing and gets the vanilla entry.
            for (int i = 0; i < Colors.Length; i++)
                if (string.Equals(Colors[i].Id, id, StringComparison.OrdinalIgnoreCase)) return Colors[i];
            return Colors[0];
        }

        public static TrailDef FindTrail(TrailStyleId id)
        {
            for (int i = 0; i < Trails.Length; i++)
                if (Trails[i].Id == id) return Trails[i];
            // An id not in the table gets the no-trail entry.
            return Trails[0];
        }

        public static bool IsTrailUnlocked(TrailStyleId id)
        {
            string ach = FindTrail(id).UnlockAchievementId;
            // A trail with no achievement is always open.
            return ach == null || ModAchievements.IsUnlocked(ach);
        }

        /// <summary>AUTO → game → 2 … 8 frames → AUTO.</summary>
        public static int NextLockstepMode(int mode)
        {
            // The cycle is −1 → 0 → 2 → 3 … → 8 → −1; any negative mode goes to 0.
            if (mode < 0) return 0;
            if (mode == 0) return 2;
            return mode >= 8 ? -1 : mode + 1;
        }

        public static string LockstepModeLabel(int mode)
            => mode < 0 ? "АВТО" : mode == 0 ? "КАК В ИГРЕ" : mode + "к";

        /// <summary>
        /// The local choice belongs to the first local player (lowest id), so the other players of a
        /// shared screen keep the game's colours. Remote players show what their machine broadcast.
        /// </summary>
        public static void GetEffectiveStyleForPlayer(Player p, out SlimeColorDef color, out TrailStyleId trail)
        {
            color = Colors[0];
            trail = TrailStyleId.None;
            // A null player gets vanilla with no trail.
            if (p == null) return;
            if (p.IsLocalPlayer)
            {
                List<Player> players = PlayerHandler.Get()?.PlayerList();
                for (int i = 0; players != null && i < players.Count; i++)
                    if (players[i] != null && players[i].IsLocalPlayer && players[i].Id < p.Id) return;
                color = FindColor(LocalColorId);
                // A locked trail is replaced by None here, while the saved choice stays the same.
                trail = IsTrailUnlocked(LocalTrail) ? LocalTrail : TrailStyleId.None;
                return;
            }
            // Remote players are looked up by their Steam id string; a null key or no entry leaves
            // the defaults.
            string key = ModAchievements.ExtractSteamIdString(p.steamId);
            if (key != null && RemoteStyles.TryGetValue(key, out var style))
            {
                color = FindColor(style.Key);
                trail = style.Value;
            }
        }

        public static void BroadcastLocalStyle()
        {
            // The trail is sent as its integer value, which HandleSteamChatMessage checks with
            // Enum.IsDefined.
            SpecialRoundManager.SendLobbyChat(StyleMsgPrefix + LocalColorId + "|" + (int)LocalTrail);
        }

        /// <summary>
        /// Consumes style messages. A badge request also makes us send our style, so styles travel
        /// whenever badges do.
        /// </summary>
        public static bool HandleSteamChatMessage(object sender, string msg)
        {
            if (string.IsNullOrEmpty(msg)) return false;
            // Answers an exact badge request with our style but returns false, so the badge
            // handling still receives the message.
            if (string.Equals(msg, ModAchievements.BadgeReqPrefix, StringComparison.Ordinal))
            {
                BroadcastLocalStyle();
                return false;
            }
            // Messages without the style prefix are left to other handlers.
            if (!msg.StartsWith(StyleMsgPrefix, StringComparison.Ordinal)) return false;
            // Split always yields at least one part, so parts[0] exists even with no '|'.
            string[] parts = msg.Substring(StyleMsgPrefix.Length).Split('|');
            string key = ModAchievements.ExtractSteamIdString(sender);
            // Without a sender id the message is still consumed, but nothing is stored.
            if (!string.IsNullOrEmpty(key))
            {
                // A missing, non-numeric or undefined trail part becomes None; the sender's
                // unlocks are not checked here.
                TrailStyleId trail = parts.Length > 1 && int.TryParse(parts[1], out int t) && Enum.IsDefined(typeof(TrailStyleId), t) ? (TrailStyleId)t : TrailStyleId.None;
                RemoteStyles[key] = new KeyValuePair<string, TrailStyleId>(FindColor(parts[0].Trim()).Id, trail);
            }
            // True means consumed: the prefix then returns false and the original callback is
            // skipped.
            return true;
        }
    }

    /// <summary>
    /// Hooks lobby chat so style messages are handled before the game's callback.
    /// </summary>
    [HarmonyPatch(typeof(SteamManager), "OnChatMessageCallback")]
    internal static class Patch_Style_LobbyChat
    {
        /// <summary>First, as the badge prefix consumes the badge request and later prefixes are skipped.</summary>
        [HarmonyPriority(Priority.First)]
        private static bool Prefix(object sender, string msg) => !StyleCatalogAndConfig.HandleSteamChatMessage(sender, msg);
    }
}
