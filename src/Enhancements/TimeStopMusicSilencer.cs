/*
 * Mutes and pauses music while a time stop is active in a battle arena, then restores it once the
 * stop ends. A single persistent component checks each LateUpdate whether the custom time-stop
 * flag is set or any registered vanilla TimeStop is still alive. If so, it silences the
 * AudioManager music players, the king HUD source and the managed channels that carry music, and
 * remembers each source it paused. Harmony patches create the component when SteamManager wakes
 * and register or unregister TimeStop instances when SetPlayerId and End run. They also clear
 * registrations and restore silenced sources on entering menus and before a level loads.
 */
using System;
using System.Collections.Generic;
using BoplAnimePack.Abilities;
using BoplAnimePack.SpecialRounds;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Enhancements;

public sealed class TimeStopMusicSilencer : MonoBehaviour
{
    /// <summary>
    /// These private fields are read by reflection. If a lookup fails the field is null, so the ?.
    /// reads below yield null, which TrySilence ignores.
    /// </summary>
    private static readonly System.Reflection.FieldInfo MusicPlayerField =
        AccessTools.Field(typeof(AudioManager), "musicPlayer");
    
    private static readonly System.Reflection.FieldInfo IntroMusicPlayerField =
        AccessTools.Field(typeof(AudioManager), "introMusicPlayer");
    
    private static readonly System.Reflection.FieldInfo ManagedChannelsField =
        AccessTools.Field(typeof(ModAssets), "ManagedChannels");

    private static TimeStopMusicSilencer _instance;
    /// <summary>
    /// Holds only the sources this component paused and muted itself, so a restore never unmutes or
    /// resumes audio that was silenced by something else.
    /// </summary>
    private readonly List<AudioSource> _silencedSources = new List<AudioSource>(6);
    private bool _wasSilenced;
    private static readonly List<TimeStop> ActiveVanillaTimeStops = new List<TimeStop>(4);

    public static bool IsTimeStopped
    {
        get
        {
            // The getter also prunes the list, walking backward so RemoveAt does not skip the next
            // entry. For example, with two registered stops where one object was deactivated, the
            // count drops to 1 and the result is still true.
            if (AnimePackManager.Instance != null && AnimePackManager.Instance.IsZaWarudoActive)
                return true;
            // Vanilla stops (Stop ability, engineer slow gadget) keep refs while Frozen/Slowed.
            for (int i = ActiveVanillaTimeStops.Count - 1; i >= 0; i--)
            {
                TimeStop ts = ActiveVanillaTimeStops[i];
                if (ts == null || ts.IsDestroyed || !ts.gameObject.activeInHierarchy)
                    ActiveVanillaTimeStops.RemoveAt(i);
            }
            return ActiveVanillaTimeStops.Count > 0;
        }
    }

    public static TimeStopMusicSilencer EnsureInstance()
    {
        // Unity's null check also catches a destroyed instance. A replacement is then built,
        // hidden and kept across scene loads.
        if (_instance != null && _instance.gameObject != null)
            return _instance;

        var go = new GameObject("BoplAnimePack_TimeStopMusicSilencer");
        go.hideFlags = HideFlags.HideAndDontSave;
        UnityEngine.Object.DontDestroyOnLoad(go);
        _instance = go.AddComponent<TimeStopMusicSilencer>();
        return _instance;
    }

    public static void RegisterTimeStop(TimeStop ts)
    {
        if (ts == null)
            return;
        EnsureInstance();
        // The Contains check prevents duplicates, so the single Remove from End clears a stop even
        // if SetPlayerId ran more than once.
        if (!ActiveVanillaTimeStops.Contains(ts))
            ActiveVanillaTimeStops.Add(ts);
    }

    public static void UnregisterTimeStop(TimeStop ts)
    {
        if (ts != null)
            ActiveVanillaTimeStops.Remove(ts);
    }

    public static void ResetOnSceneChange()
    {
        ActiveVanillaTimeStops.Clear();
        _instance?.RestoreAllSilenced();
    }

    private void LateUpdate()
    {
        // The corner pill is hidden on every frame spent outside an arena.
        bool inArena = SpecialRoundHelpers.IsInActiveBattleArena(out _);
        if (!inArena)
            SpecialRoundBannerUi.HideCornerPill();
        // _wasSilenced makes the restore run once, on the first frame after the stop ends, instead
        // of on every frame.
        if (inArena && IsTimeStopped)
        {
            // This runs every frame during the stop, so music sources that start mid-stop are
            // caught as well.
            SilenceAllMusicSources();
            _wasSilenced = true;
        }
        else if (_wasSilenced)
        {
            RestoreAllSilenced();
            _wasSilenced = false;
        }
    }

    private void SilenceAllMusicSources()
    {
        // Arena BGM / boss theme are AudioManager.musicPlayer (Music slider).
        var audioManager = AudioManager.Get();
        if (audioManager != null)
        {
            TrySilence(MusicPlayerField?.GetValue(audioManager) as AudioSource);
            TrySilence(IntroMusicPlayerField?.GetValue(audioManager) as AudioSource);
        }

        var kingHud = GameObject.Find("BoplAnimePack_KingBossHud");
        if (kingHud != null)
            TrySilence(kingHud.GetComponent<AudioSource>());

        // Managed channels that carry music.
        if (ManagedChannelsField != null)
        {
            try
            {
                // The type pattern skips anything that is not a Dictionary<string, AudioSource>.
                // The empty catch swallows any reflection or iteration failure so the frame
                // continues.
                if (ManagedChannelsField.GetValue(null) is Dictionary<string, AudioSource> dict)
                {
                    foreach (KeyValuePair<string, AudioSource> kvp in dict)
                    {
                        AudioSource src = kvp.Value;
                        if (src != null && EnhancementsConfig.IsMusicClipOrChannel(kvp.Key, src.clip))
                            TrySilence(src);
                    }
                }
            }
            catch { }
        }
    }

    /// <summary>Pause as well as mute.</summary>
    private void TrySilence(AudioSource src)
    {
        if (src == null)
            return;
        // For a source already tracked, mute and pause are reapplied in case other code unmuted or
        // resumed it during the stop.
        if (_silencedSources.Contains(src))
        {
            if (!src.mute)
                src.mute = true;
            if (src.isPlaying)
                src.Pause();
            return;
        }
        // Sources that are already muted or not playing stay untracked, so a restore will not
        // unmute or resume them.
        if (src.mute || !src.isPlaying)
            return;
        src.Pause();
        src.mute = true;
        _silencedSources.Add(src);
    }

    private void RestoreAllSilenced()
    {
        for (int i = 0; i < _silencedSources.Count; i++)
        {
            AudioSource src = _silencedSources[i];
            if (src == null)
                continue;
            // UnPause resumes the clip from where Pause left it.
            src.mute = false;
            src.UnPause();
        }
        _silencedSources.Clear();
        // Re-apply Music slider to managed channels after unmute.
        EnhancementsConfig.ApplyLiveMusicVolume();
    }
}

// ── Persistent audio silencer, created when SteamManager wakes.
[HarmonyPatch(typeof(SteamManager), "Awake")]
internal static class Patch_Fixes_Init
{
    /// <summary>
    /// Creates the persistent silencer early, before any arena or time stop exists.
    /// </summary>
    private static void Postfix()
    {
        TimeStopMusicSilencer.EnsureInstance();
    }
}

[HarmonyPatch(typeof(AudioManager), nameof(AudioManager.OnEnteredMenus))]
internal static class Patch_Fixes_MenuHidePill
{
    private static void Postfix()
    {
        SpecialRoundBannerUi.HideCornerPill();
        TimeStopMusicSilencer.ResetOnSceneChange();
    }
}

[HarmonyPatch(typeof(Updater), nameof(Updater.PreLevelLoad))]
internal static class Patch_Fixes_PreLoad
{
    private static void Prefix()
    {
        TimeStopMusicSilencer.ResetOnSceneChange();
    }
}

// ── Vanilla TimeStop (Stop + Engineer slow gadget).
[HarmonyPatch(typeof(TimeStop))]
internal static class Patch_Fixes_VanillaTimeStopAudio
{
    /// <summary>
    /// SetPlayerId serves as the start hook. Stops destroyed without End ever running are dropped
    /// by the pruning in IsTimeStopped.
    /// </summary>
    [HarmonyPatch(nameof(TimeStop.SetPlayerId))]
    [HarmonyPostfix]
    private static void PostStart(TimeStop __instance) => TimeStopMusicSilencer.RegisterTimeStop(__instance);

    [HarmonyPatch(nameof(TimeStop.End))]
    [HarmonyPostfix]
    private static void PostEnd(TimeStop __instance) => TimeStopMusicSilencer.UnregisterTimeStop(__instance);
}
