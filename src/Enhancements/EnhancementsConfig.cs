using System;
using System.Collections.Generic;
using System.Globalization;
using System.IO;
using System.Reflection;
using System.Text;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Enhancements;

/// <summary>
/// Options of the F7 window: the mod's own mixer, mouse rebinds and overtime. Kept as key=value
/// lines in persistentDataPath/BoplAnimePack/save/enhancements.cfg.
/// </summary>
public static class EnhancementsConfig
{
    // Fields, not properties: the options window passes them by ref. 1 is 100%, the range 0..1.5.
    public static float SfxVolume = 1f;
    public static float MusicVolume = 1f;
    public static float UiVolume = 1f;

    public static MouseBindAction Mouse3Bind;
    public static MouseBindAction Mouse4Bind;
    public static MouseBindAction Mouse5Bind;

    public static bool ClassicOvertimeEnabled = true;

    private static bool _initialized;

    private static readonly FieldInfo ManagedChannelsField = AccessTools.Field(typeof(ModAssets), "ManagedChannels");
    /// <summary>
    /// Per music source: the volume PlayManagedSound gave it, and the volume last written here.
    /// </summary>
    private static readonly Dictionary<AudioSource, (float Base, float Written)> MusicVolumes = new Dictionary<AudioSource, (float, float)>();

    public static void EnsureInitialized()
    {
        if (!_initialized)
        {
            _initialized = true;
            Load();
        }
        EnhancementsUi.EnsureInstance();
    }

    private static string ConfigPath() => SettingsPath("enhancements.cfg");

    /// <summary>A settings file beside the mod's other save files.</summary>
    internal static string SettingsPath(string fileName)
    {
        string dir = Path.Combine(Application.persistentDataPath, "BoplAnimePack", "save");
        Directory.CreateDirectory(dir);
        return Path.Combine(dir, fileName);
    }

    /// <summary>The key=value lines of a settings file; blank lines, '#' comments and lines without a key are skipped.</summary>
    internal static IEnumerable<(string Key, string Value)> ReadSettings(string path)
    {
        foreach (string raw in File.ReadAllLines(path, Encoding.UTF8))
        {
            string line = raw?.Trim();
            if (string.IsNullOrEmpty(line) || line.StartsWith("#", StringComparison.Ordinal)) continue;
            int eq = line.IndexOf('=');
            if (eq <= 0) continue;
            yield return (line.Substring(0, eq).Trim(), line.Substring(eq + 1).Trim());
        }
    }

    private static void Load()
    {
        try
        {
            string path = ConfigPath();
            if (!File.Exists(path)) return;
            foreach ((string key, string val) in ReadSettings(path))
            {
                switch (key)
                {
                    case "sfx_volume": SfxVolume = ParseVolume(val, SfxVolume); break;
                    case "music_volume": MusicVolume = ParseVolume(val, MusicVolume); break;
                    case "ui_volume": UiVolume = ParseVolume(val, UiVolume); break;
                    case "mouse3": Mouse3Bind = ParseBind(val); break;
                    case "mouse4": Mouse4Bind = ParseBind(val); break;
                    case "mouse5": Mouse5Bind = ParseBind(val); break;
                    case "classic_overtime": ClassicOvertimeEnabled = val != "0"; break;
                }
            }
            Plugin.Log?.LogInfo($"[Enhancements] Options loaded: {path}");
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Enhancements] Options load error: " + ex.Message);
        }
    }

    public static void Save()
    {
        try
        {
            StringBuilder sb = new StringBuilder();
            sb.AppendLine("# BoplAnimePack Enhancements Config");
            sb.AppendLine("sfx_volume=" + SfxVolume.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("music_volume=" + MusicVolume.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("ui_volume=" + UiVolume.ToString(CultureInfo.InvariantCulture));
            sb.AppendLine("mouse3=" + Mouse3Bind);
            sb.AppendLine("mouse4=" + Mouse4Bind);
            sb.AppendLine("mouse5=" + Mouse5Bind);
            sb.AppendLine("classic_overtime=" + (ClassicOvertimeEnabled ? "1" : "0"));
            File.WriteAllText(ConfigPath(), sb.ToString(), Encoding.UTF8);
        }
        catch (Exception ex)
        {
            Plugin.Log?.LogWarning("[Enhancements] Options save error: " + ex.Message);
        }
    }

    private static float ParseVolume(string val, float fallback)
        => float.TryParse(val, NumberStyles.Float, CultureInfo.InvariantCulture, out float v) ? Mathf.Clamp(v, 0f, 1.5f) : fallback;

    private static MouseBindAction ParseBind(string val)
        => Enum.TryParse(val, out MouseBindAction a) && Enum.IsDefined(typeof(MouseBindAction), a) ? a : MouseBindAction.None;

    /// <summary>None → Slot1 → Slot2 → Slot3 → Jump → None.</summary>
    public static MouseBindAction NextAction(MouseBindAction a) => (MouseBindAction)(((int)a + 1) % 5);

    public static string ActionLabel(MouseBindAction a)
    {
        switch (a)
        {
            case MouseBindAction.Slot1: return "СЛОТ 1";
            case MouseBindAction.Slot2: return "СЛОТ 2";
            case MouseBindAction.Slot3: return "СЛОТ 3";
            case MouseBindAction.Jump: return "ПРЫЖОК";
            default: return "ВЫКЛ";
        }
    }

    /// <summary>
    /// The mixer multiplier for a sound effect, one-shot or channel: achievement jingles and
    /// unlock stings follow the UI slider, everything else the SFX slider.
    /// </summary>
    public static float VolumeFor(AudioClip clip)
    {
        string n = clip != null ? clip.name ?? string.Empty : string.Empty;
        bool ui = n.StartsWith("BAP_Achievement", StringComparison.Ordinal) || n.IndexOf("unlock", StringComparison.OrdinalIgnoreCase) >= 0;
        return ui ? UiVolume : SfxVolume;
    }

    public static bool IsMusicClipOrChannel(string channelKey, AudioClip clip)
    {
        if (clip != null && (clip == ModAssets.SfxBlackSunMusic || clip == ModAssets.SfxOvertimeTheme)) return true;
        return channelKey == "blacksun_music" || channelKey == "bap_mixer_music_preview";
    }

    /// <summary>
    /// Scales the managed music channels by MusicVolume. PlayManagedSound writes a fresh volume on
    /// every start, so a volume that differs from the one last written here is taken as the new
    /// base.
    /// </summary>
    public static void ApplyLiveMusicVolume()
    {
        if (!(ManagedChannelsField?.GetValue(null) is Dictionary<string, AudioSource> channels)) return;
        foreach (KeyValuePair<string, AudioSource> kv in channels)
        {
            AudioSource src = kv.Value;
            if (src == null || !IsMusicClipOrChannel(kv.Key, src.clip)) continue;
            float baseVol = MusicVolumes.TryGetValue(src, out var known) && Mathf.Abs(known.Written - src.volume) < 0.0001f
                ? known.Base
                : src.volume;
            float vol = Mathf.Clamp01(baseVol * MusicVolume);
            src.volume = vol;
            MusicVolumes[src] = (baseVol, vol);
        }
    }
}
