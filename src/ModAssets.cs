/*
 * Loads the pack's sprites and WAV clips into public static fields and plays those clips through
 * AudioSources that all sit on one hidden, persistent host object. Sounds load once, behind the
 * _soundsLoaded flag. Loading is triggered by the Harmony postfix on AudioManager.Awake or by the
 * first playback call, so no call order is required before playing. PlaySound layers short effects
 * on a ring of six pooled sources and skips fast repeats of the same clip. PlayManagedSound keeps
 * one source per string key, so music and loops can be replaced or stopped by key. Both paths
 * scale volume with GetUnifiedVolume, which reads the game's master volume and returns zero while
 * hearing is stolen.
 */
using System.Collections;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack;

/// <summary>
/// Loads mod icons and sound clips and plays pack audio.
///
/// Icons  : loaded through ResourceLoader.LoadSprite when LoadIcons is called.
/// Sounds : loaded synchronously through ResourceLoader.LoadAudioSync.
///
/// Loading is lazy: the first code path that requests a sound triggers the load.
/// If zawarudo_cast.wav, zawarudo_stop.wav, zawarudo_resume.wav or mandom_rewind.wav
/// cannot be loaded, a synthesized ResourceLoader fallback is used instead.
/// </summary>
public static class ModAssets
{
    // ── One-shot source pool size ─────────────────────────────────────────
    private const int OneShotRingSize = 6;

    /// <summary>
    /// Sources reused by PlaySound, kept at OneShotRingSize entries; entries whose components were
    /// destroyed are pruned and replaced in NextPoolSource.
    /// </summary>
    private static readonly List<AudioSource> OneShotPool = new List<AudioSource>(OneShotRingSize);
    /// <summary>
    /// Maps a clip's Unity instance ID to the Time.unscaledTime of its last accepted PlaySound
    /// call, and holds one entry per distinct clip played.
    /// </summary>
    private static readonly Dictionary<int, float> LastPlayTimeByClip = new Dictionary<int, float>();
    /// <summary>
    /// One AudioSource per channel key, created on demand by PlayManagedSound, reused for every
    /// later clip on that key, and muted together by SetLocalHearingStolen.
    /// </summary>
    private static readonly Dictionary<string, AudioSource> ManagedChannels = new Dictionary<string, AudioSource>();
    /// <summary>
    /// Reflection handle to AudioManager's non-public currentMasterVolume; if the field cannot be
    /// found this is null and GetUnifiedVolume falls back to originalMasterVolume.
    /// </summary>
    private static readonly System.Reflection.FieldInfo CurrentMasterVolField =
        AccessTools.Field(typeof(AudioManager), "currentMasterVolume");

    /// <summary>
    /// Created lazily by EnsureHost; every pooled and managed AudioSource is a component on this
    /// object.
    /// </summary>
    private static GameObject _audioHost;
    /// <summary>
    /// Set at the start of loading rather than the end, so files that fail are not retried by later
    /// EnsureSoundsLoaded calls.
    /// </summary>
    private static bool _soundsLoaded;
    /// <summary>
    /// Round-robin index used only when all pooled sources are busy; it is reduced modulo the pool
    /// size when read.
    /// </summary>
    private static int _oneShotCursor;

    // ── Icons (Pack 1–5) ──────────────────────────────────────────────────
    public static Sprite IconHando;
    /// <summary>
    /// These sprites stay null until LoadIcons runs, and each call of LoadIcons replaces them.
    /// </summary>
    public static Sprite IconBoogie;
    public static Sprite IconKamikaze;
    public static Sprite IconMeteorite;
    public static Sprite IconLifeControl;
    public static Sprite IconFuga;
    public static Sprite IconConfusion;
    public static Sprite IconZaWarudo;
    public static Sprite IconMandom;

    /// <summary>
    /// Second icon group, filled by the same LoadIcons call as the first.
    /// </summary>
    public static Sprite IconKingCrimson;
    public static Sprite IconCMoon;
    public static Sprite IconKillerQueen;
    public static Sprite IconD4C;
    public static Sprite IconInfinity;
    public static Sprite IconRollingRoll;
    public static Sprite IconFlamethrower;
    public static Sprite IconStrongHit;
    public static Sprite IconMadeInHeaven;

    /// <summary>
    /// Third icon group; RoyalPower and HideAndSeek are the only icons here with generated
    /// fallbacks.
    /// </summary>
    public static Sprite IconBlackSun;
    public static Sprite IconTusk4;
    public static Sprite IconSoftAndWet;
    public static Sprite IconReturnByDeath;
    public static Sprite IconRoyalPower;
    public static Sprite IconHideAndSeek;
    public static Sprite IconParry;
    public static Sprite IconHierophant;

    // ── SFX ───────────────────────────────────────────────────────────────
    public static AudioClip SfxHandoErase;
    /// <summary>
    /// Clips stay null until LoadAllSoundsSync runs; a file that fails to load leaves its field
    /// null, except the four ZaWarudo and Mandom clips that get synthesized replacements.
    /// </summary>
    public static AudioClip SfxBoogieClap;
    public static AudioClip SfxKamikazeCharge;
    public static AudioClip SfxMeteorCast;
    public static AudioClip SfxChainLink;
    public static AudioClip SfxChainBreak;
    public static AudioClip SfxFugaCharge;
    public static AudioClip SfxFugaShot;
    public static AudioClip SfxConfusionSmoke;
    public static AudioClip SfxZaWarudoCast;
    public static AudioClip SfxZaWarudoStop;
    public static AudioClip SfxZaWarudoShort;
    public static AudioClip SfxZaWarudoResume;
    public static AudioClip SfxMandomRewind;

    /// <summary>
    /// Set by the same single load pass as the clips above.
    /// </summary>
    public static AudioClip SfxKingCrimsonErase;
    public static AudioClip SfxKingCrimsonResume;
    public static AudioClip SfxCMoonCast;
    public static AudioClip SfxKillerQueenPlant;
    public static AudioClip SfxKillerQueenDetonate;
    public static AudioClip SfxD4CEnter;
    public static AudioClip SfxD4CExit;
    public static AudioClip SfxD4CAnnihilate;
    public static AudioClip SfxInfinityCast;
    public static AudioClip SfxRollSpin;
    public static AudioClip SfxRollGood;
    public static AudioClip SfxRollBad;
    public static AudioClip SfxRollDeath;
    public static AudioClip SfxFlamethrowerLoop;
    public static AudioClip SfxStrongHitCharge;
    public static AudioClip SfxStrongHitImpact;

    /// <summary>
    /// Set by the same single load pass as the clips above.
    /// </summary>
    public static AudioClip SfxBlackSunSelect;
    public static AudioClip SfxBlackSunEnter;
    public static AudioClip SfxBlackSunExit;
    public static AudioClip SfxBlackSunMusic;
    public static AudioClip SfxTusk4Cast;
    public static AudioClip SfxTusk4Hit;
    public static AudioClip SfxSoftWetCast;
    public static AudioClip SfxSoftWetPop;
    public static AudioClip SfxRbdSet;
    public static AudioClip SfxRbdTrigger;
    public static AudioClip SfxGerUnlock;
    public static AudioClip SfxGerActivate;
    public static AudioClip SfxGerRtz;
    public static AudioClip SfxWouUnlock;
    public static AudioClip SfxWouActivate;
    public static AudioClip SfxWouCalamity;
    public static AudioClip SfxRoyalCast;
    public static AudioClip SfxRoyalBetray;
    public static AudioClip SfxLordXLaugh;
    public static AudioClip SfxLordXLunge;
    public static AudioClip SfxGodFail;
    public static AudioClip SfxParryDeflect;
    public static AudioClip SfxParryPlayer;
    public static AudioClip SfxHierophantPlace;
    public static AudioClip SfxHierophantSplash;
    public static AudioClip SfxOvertimeTheme;
    public static AudioClip SfxBlackFlash;
    public static AudioClip SfxMihAccelerate;
    public static AudioClip SfxLordXHunt;
    public static AudioClip SfxLordXExecute;

    // ── Diagnostic counters ───────────────────────────────────────────────
    /// <summary>How many WAVs are loaded right now.</summary>
    public static int LoadedWavCount { get; private set; }

    /// <summary>True while this machine should not hear pack SFX/music (host stole hearing, or Black Sun god window).</summary>
    public static bool IsLocalHearingStolen { get; private set; }

    // ====================================================================
    // Icons
    // ====================================================================

    public static void LoadIcons(int targetSize = 256, float pixelsPerUnit = 100f)
    {
        // Every icon is reloaded on each call, with the same size and pixels-per-unit passed to
        // ResourceLoader.LoadSprite.
        IconHando          = ResourceLoader.LoadSprite("hando.png",            targetSize, pixelsPerUnit);
        IconBoogie         = ResourceLoader.LoadSprite("boogie.png",           targetSize, pixelsPerUnit);
        IconKamikaze       = ResourceLoader.LoadSprite("kamikaze.png",         targetSize, pixelsPerUnit);
        IconMeteorite      = ResourceLoader.LoadSprite("meteorite.png",        targetSize, pixelsPerUnit);
        IconLifeControl    = ResourceLoader.LoadSprite("lifecontrol.png",      targetSize, pixelsPerUnit);
        IconFuga           = ResourceLoader.LoadSprite("fuga.png",             targetSize, pixelsPerUnit);
        IconConfusion      = ResourceLoader.LoadSprite("confusion.png",        targetSize, pixelsPerUnit);
        IconZaWarudo       = ResourceLoader.LoadSprite("zawarudo.png",         targetSize, pixelsPerUnit);
        IconMandom         = ResourceLoader.LoadSprite("mandom.png",           targetSize, pixelsPerUnit);

        IconKingCrimson    = ResourceLoader.LoadSprite("icon_king_crimson.png",       targetSize, pixelsPerUnit);
        IconCMoon          = ResourceLoader.LoadSprite("icon_cmoon.png",             targetSize, pixelsPerUnit);
        IconKillerQueen    = ResourceLoader.LoadSprite("icon_killer_queen.png",      targetSize, pixelsPerUnit);
        IconD4C            = ResourceLoader.LoadSprite("icon_d4c.png",                targetSize, pixelsPerUnit);
        IconInfinity       = ResourceLoader.LoadSprite("icon_infinity.png",           targetSize, pixelsPerUnit);
        IconRollingRoll    = ResourceLoader.LoadSprite("icon_rolling_roll.png",        targetSize, pixelsPerUnit);
        IconFlamethrower   = ResourceLoader.LoadSprite("icon_flamethrower.png",      targetSize, pixelsPerUnit);
        IconStrongHit      = ResourceLoader.LoadSprite("icon_strong_hit.png",         targetSize, pixelsPerUnit);
        IconMadeInHeaven   = ResourceLoader.LoadSprite("icon_made_in_heaven.png",    targetSize, pixelsPerUnit);

        IconBlackSun       = ResourceLoader.LoadSprite("icon_black_sun.png",          targetSize, pixelsPerUnit);
        IconTusk4          = ResourceLoader.LoadSprite("icon_tusk4.png",               targetSize, pixelsPerUnit);
        IconSoftAndWet     = ResourceLoader.LoadSprite("icon_soft_and_wet.png",       targetSize, pixelsPerUnit);
        IconReturnByDeath  = ResourceLoader.LoadSprite("icon_return_by_death.png",   targetSize, pixelsPerUnit);
        // A null from LoadSprite here is replaced by a sprite from AbilityPack6Icons, so these two
        // fields can be non-null even when the PNG is absent.
        IconRoyalPower     = ResourceLoader.LoadSprite("royal_power.png",           targetSize, pixelsPerUnit)
                             ?? Abilities.AbilityPack6Icons.GetRoyalPowerFallback();
        IconHideAndSeek    = ResourceLoader.LoadSprite("hide_and_seek.png",         targetSize, pixelsPerUnit)
                             ?? Abilities.AbilityPack6Icons.GetHideAndSeekFallback();
        IconParry          = ResourceLoader.LoadSprite("icon_parry.png",              targetSize, pixelsPerUnit);
        IconHierophant     = ResourceLoader.LoadSprite("icon_hierophant.png",           targetSize, pixelsPerUnit);
    }

    // ====================================================================
    // Sounds (synchronous)
    // ====================================================================

    /// <summary>
    /// Loads all sounds if they have not been loaded yet. Safe to call from Awake,
    /// projectile Update, FixedUpdate, gameplay events, or the main-menu detector.
    /// </summary>
    public static void EnsureSoundsLoaded()
    {
        // Cheap flag check, so this can run at the top of every play call.
        if (!_soundsLoaded)
            LoadAllSoundsSync();
    }

    /// <summary>
    /// Loads every sound once. This is called lazily from the
    /// first sound/hook use rather than directly from coroutine startup.
    /// </summary>
    public static void LoadAllSoundsSync()
    {
        // Second guard so a direct call after the first load does nothing and does not reset
        // LoadedWavCount.
        if (_soundsLoaded)
            return;

        _soundsLoaded = true;
        // Counts only clips that LoadOneSync actually loaded; synthesized fallbacks are not
        // counted.
        LoadedWavCount = 0;

            // Each lambda writes its loaded clip, or null on failure, into the matching public
            // field, so one helper serves every file.
            LoadOneSync("hando_erase.wav",         c => SfxHandoErase          = c);
            LoadOneSync("boogie_clap.wav",         c => SfxBoogieClap          = c);
            LoadOneSync("kamikaze_charge.wav",     c => SfxKamikazeCharge      = c);
            LoadOneSync("meteor_cast.wav",        c => SfxMeteorCast         = c);
            LoadOneSync("chain_link.wav",          c => SfxChainLink           = c);
            LoadOneSync("chain_break.wav",         c => SfxChainBreak          = c);
            LoadOneSync("fuga_charge.wav",         c => SfxFugaCharge          = c);
            LoadOneSync("fuga_shot.wav",           c => SfxFugaShot            = c);
            LoadOneSync("confusion_smoke.wav",     c => SfxConfusionSmoke      = c);
            LoadOneSync("zawarudo_cast.wav",       c => SfxZaWarudoCast        = c);
            LoadOneSync("zawarudo_stop.wav",       c => SfxZaWarudoStop        = c);
            LoadOneSync("zawarudo_short.wav",      c => SfxZaWarudoShort       = c);
            LoadOneSync("zawarudo_resume.wav",     c => SfxZaWarudoResume      = c);
            LoadOneSync("mandom_rewind.wav",       c => SfxMandomRewind        = c);

            LoadOneSync("kc_erase.wav",            c => SfxKingCrimsonErase    = c);
            LoadOneSync("kc_resume.wav",           c => SfxKingCrimsonResume   = c);
            LoadOneSync("cmoon_cast.wav",          c => SfxCMoonCast           = c);
            LoadOneSync("kq_plant.wav",            c => SfxKillerQueenPlant    = c);
            LoadOneSync("kq_detonate.wav",         c => SfxKillerQueenDetonate = c);
            LoadOneSync("d4c_enter.wav",           c => SfxD4CEnter            = c);
            LoadOneSync("d4c_exit.wav",            c => SfxD4CExit             = c);
            LoadOneSync("d4c_annihilate.wav",      c => SfxD4CAnnihilate       = c);
            LoadOneSync("infinity_cast.wav",       c => SfxInfinityCast        = c);
            LoadOneSync("roll_spin.wav",           c => SfxRollSpin            = c);
            LoadOneSync("roll_good.wav",           c => SfxRollGood            = c);
            LoadOneSync("roll_bad.wav",            c => SfxRollBad             = c);
            LoadOneSync("roll_death.wav",          c => SfxRollDeath           = c);
            LoadOneSync("flamethrower_loop.wav",   c => SfxFlamethrowerLoop    = c);
            LoadOneSync("strong_hit_charge.wav",   c => SfxStrongHitCharge     = c);
            LoadOneSync("strong_hit_impact.wav",   c => SfxStrongHitImpact     = c);
            LoadOneSync("black_sun_select.wav",      c => SfxBlackSunSelect      = c);
            LoadOneSync("black_sun_enter.wav",       c => SfxBlackSunEnter       = c);
            LoadOneSync("black_sun_exit.wav",        c => SfxBlackSunExit        = c);
            LoadOneSync("black_sun_music.wav",       c => SfxBlackSunMusic       = c);
            LoadOneSync("tusk4_cast.wav",            c => SfxTusk4Cast           = c);
            LoadOneSync("tusk4_hit.wav",             c => SfxTusk4Hit            = c);
            LoadOneSync("soft_wet_cast.wav",         c => SfxSoftWetCast         = c);
            LoadOneSync("soft_wet_pop.wav",          c => SfxSoftWetPop          = c);
            LoadOneSync("rbd_set.wav",               c => SfxRbdSet              = c);
            LoadOneSync("rbd_trigger.wav",           c => SfxRbdTrigger          = c);
            LoadOneSync("ger_unlock.wav",            c => SfxGerUnlock           = c);
            LoadOneSync("ger_activate.wav",          c => SfxGerActivate         = c);
            LoadOneSync("ger_rtz.wav",               c => SfxGerRtz              = c);
            LoadOneSync("wou_unlock.wav",            c => SfxWouUnlock           = c);
            LoadOneSync("wou_activate.wav",          c => SfxWouActivate         = c);
            LoadOneSync("wou_calamity.wav",          c => SfxWouCalamity         = c);
            LoadOneSync("royal_cast.wav",          c => SfxRoyalCast         = c);
            LoadOneSync("royal_betray.wav",        c => SfxRoyalBetray       = c);
            LoadOneSync("lordx_laugh.wav",         c => SfxLordXLaugh        = c);
            LoadOneSync("lordx_lunge.wav",         c => SfxLordXLunge        = c);
            LoadOneSync("blacksun_god_fail.wav",   c => SfxGodFail           = c);
            LoadOneSync("parry_deflect.wav",       c => SfxParryDeflect      = c);
            LoadOneSync("parry_player.wav",        c => SfxParryPlayer       = c);
            LoadOneSync("hierophant_place.wav",     c => SfxHierophantPlace    = c);
            LoadOneSync("hierophant_splash.wav",    c => SfxHierophantSplash = c);
            LoadOneSync("overtime_theme.wav",          c => SfxOvertimeTheme = c);
            LoadOneSync("black_flash.wav",              c => SfxBlackFlash = c);
            LoadOneSync("mih_accelerate.wav",           c => SfxMihAccelerate = c);
            LoadOneSync("lord_x_hunt.wav",              c => SfxLordXHunt = c);
            LoadOneSync("lord_x_execute.wav",           c => SfxLordXExecute = c);

            // ── Synthesized fallbacks ────────────────────────────────────
            if (SfxZaWarudoCast == null) SfxZaWarudoCast = ResourceLoader.SynthesizeZaWarudoCast();
            // These checks run after every file load, so a synthesized clip only fills a slot that
            // LoadOneSync left null.
            if (SfxZaWarudoStop == null) SfxZaWarudoStop = ResourceLoader.SynthesizeZaWarudoStop();
            if (SfxZaWarudoResume == null) SfxZaWarudoResume = ResourceLoader.SynthesizeZaWarudoResume();
            if (SfxMandomRewind == null) SfxMandomRewind = ResourceLoader.SynthesizeMandomRewind();

        // The logged number is LoadedWavCount, which excludes synthesized fallbacks, followed by
        // fixed text.
        Plugin.Log?.LogInfo(
            $"[SFX] Sync load COMPLETE: {LoadedWavCount}/50 WAV loaded directly from DLL.");
    }

    /// <summary>
    /// Compatibility coroutine for existing callers. It performs the lazy load
    /// immediately.
    /// </summary>
    public static IEnumerator LoadSoundsCoroutine()
    {
        // As an iterator, the body runs on the first MoveNext, so loading happens when the
        // coroutine is first stepped, not when this method is called; it then ends in that same
        // step.
        LoadAllSoundsSync();
        yield break;
    }

    private static void LoadOneSync(string fileName, System.Action<AudioClip> assign)
    {
        // The error text from ResourceLoader is used only in the failure warning.
        var clip = ResourceLoader.LoadAudioSync(fileName, out string error);
        if (clip != null)
        {
            // HideAndDontSave keeps the clip out of the hierarchy and out of
            // Resources.UnloadUnusedAssets, so clips survive scene changes for the life of the
            // process.
            clip.hideFlags = HideFlags.HideAndDontSave;
            assign(clip);
            LoadedWavCount++;
        }
        else
        {
            // Writing null on failure is what lets the fallback checks in LoadAllSoundsSync see
            // the missing clip.
            assign(null);
            Plugin.Log?.LogWarning($"[SFX] FAILED {fileName}: {error}");
        }
    }

    /// <summary>
    /// Creates the hidden, persistent GameObject that hosts the pack's AudioSources.
    /// </summary>
    private static GameObject EnsureHost()
    {
        // Unity's overloaded null check also catches a destroyed host, in which case a new host is
        // created and the stale sources are pruned or recreated by their callers.
        if (_audioHost != null)
            return _audioHost;

        _audioHost = new GameObject("BoplAnimePack_AudioHost");
        _audioHost.hideFlags = HideFlags.HideAndDontSave;
        // DontDestroyOnLoad keeps the host and its sources alive across scene loads, so managed
        // music is not cut by a scene change.
        Object.DontDestroyOnLoad(_audioHost);
        return _audioHost;
    }

    private static AudioSource ConfigureSource(AudioSource src)
    {
        // Every source is set up as 2D audio with no Doppler, effects or reverb. priority 0 is
        // Unity's highest, so pack sounds are the last to be culled. ignoreListenerPause lets them
        // keep playing while AudioListener.pause is set.
        src.playOnAwake      = false;
        src.loop             = false;
        src.mute             = false;
        src.spatialBlend     = 0f;
        src.dopplerLevel     = 0f;
        src.ignoreListenerPause  = true;
        src.ignoreListenerVolume = false;
        src.bypassEffects    = true;
        src.bypassListenerEffects = true;
        src.bypassReverbZones = true;
        src.priority         = 0;
        src.volume           = 1f;
        return src;
    }

    /// <summary>
    /// When true, pack-local audio is muted (e.g. Black Sun hunt host stole the Lord X machine's hearing).
    /// </summary>
    public static void SetLocalHearingStolen(bool stolen)
    {
        // Early return when nothing changes. Only managed channels are muted here; pooled
        // one-shots are blocked in PlaySound, and GetUnifiedVolume returns zero while hearing is
        // stolen.
        if (IsLocalHearingStolen == stolen)
            return;

        IsLocalHearingStolen = stolen;
        foreach (var kv in ManagedChannels)
        {
            if (kv.Value != null)
                kv.Value.mute = stolen;
        }
    }

    /// <summary>
    /// Unified volume scaling: scales pack SFX against the game's current master volume.
    /// </summary>
    private static float GetUnifiedVolume(float volume)
    {
        // Silence wins over every other factor, so sources configured while hearing is stolen get
        // volume 0.
        if (IsLocalHearingStolen)
            return 0f;

        // Starts at 1 so that with no AudioManager the volume is only the pack scale.
        float masterVol = 1f;
        var am = AudioManager.Get();
        if (am != null)
        {
            if (CurrentMasterVolField != null)
            {
                // The unboxing cast requires the reflected field to hold a float.
                float curVol = (float)CurrentMasterVolField.GetValue(am);
                // A live master volume above 0.001 is used directly; near zero falls back to
                // originalMasterVolume, and if that is also near zero the result is silence.
                if (curVol > 0.001f) masterVol = curVol;
                else if (am.originalMasterVolume > 0.001f) masterVol = am.originalMasterVolume;
                else masterVol = 0f;
            }
            else if (am.originalMasterVolume >= 0f)
            {
                // Reached only when the reflected field is missing; a negative
                // originalMasterVolume leaves masterVol at 1.
                masterVol = am.originalMasterVolume;
            }
        }
        // Conservative unified scale for pack audio (keeps parity with game-volume control).
        return Mathf.Clamp(volume * masterVol * 0.65f, 0f, 0.82f);
    }

    private static AudioSource NextPoolSource()
    {
        var host = EnsureHost();
        // Drops entries whose components were destroyed with the host, then tops the pool back up
        // to six on the current host.
        OneShotPool.RemoveAll(s => s == null);
        while (OneShotPool.Count < OneShotRingSize)
            OneShotPool.Add(ConfigureSource(host.AddComponent<AudioSource>()));

        // The first idle source is preferred, so under light load the same few sources are reused.
        for (int i = 0; i < OneShotPool.Count; i++)
        {
            if (!OneShotPool[i].isPlaying)
                return OneShotPool[i];
        }

        // When all six are busy the cursor picks one, for example cursor 7 gives index 1.
        // PlayOneShot then adds a voice to that source without stopping what it is already
        // playing.
        var src = OneShotPool[_oneShotCursor % OneShotPool.Count];
        _oneShotCursor++;
        return src;
    }

    /// <summary>
    /// Fire-and-forget SFX. PlayOneShot adds a voice so it does not
    /// cut managed channels. Repeats of the same clip within 75 ms are skipped.
    /// </summary>
    public static void PlaySound(AudioClip clip, Vector3 position, float volume = 1f)
    {
        // Playback may be the first sound use, so this can trigger the full synchronous load.
        EnsureSoundsLoaded();
        if (clip == null || IsLocalHearingStolen)
            return;

        int id = clip.GetInstanceID();
        float now = Time.unscaledTime;
        // Repeats are measured per clip object in unscaled time, so time-scale changes do not
        // widen the window. For example, plays at 1.000 s and 1.050 s keep only the first, and
        // 1.080 s plays again. A skipped call does not move the timestamp.
        if (LastPlayTimeByClip.TryGetValue(id, out float last) && now - last < 0.075f)
            return;
        LastPlayTimeByClip[id] = now;

        var src = NextPoolSource();
        // Pool sources are shared, so their state is reset here. PlayOneShot's volume argument
        // multiplies src.volume, so setting that to 1 leaves the unified volume as the final
        // level.
        src.enabled = true;
        src.mute = false;
        src.loop = false;
        src.volume = 1f;
        // The caller's volume is multiplied by the per-clip factor from
        // EnhancementsConfig.VolumeFor before unified scaling.
        src.PlayOneShot(clip, GetUnifiedVolume(volume * Enhancements.EnhancementsConfig.VolumeFor(clip)));
    }

    /// <summary>
    /// Channel-keyed audio (background music, stoppable effects), optionally looping.
    /// </summary>
    public static void PlayManagedSound(string channelKey, AudioClip clip, float volume = 1f,
                                        bool loop = false)
    {
        // Unlike PlaySound there is no hearing-stolen return here; the unified volume handles that
        // by returning 0.
        EnsureSoundsLoaded();
        if (clip == null || string.IsNullOrEmpty(channelKey)) return;

        // A missing or destroyed channel source gets a fresh one on the host, stored under the key
        // so later calls replace its clip.
        if (!ManagedChannels.TryGetValue(channelKey, out var src) || src == null)
        {
            var host = EnsureHost();
            src = ConfigureSource(host.AddComponent<AudioSource>());
            ManagedChannels[channelKey] = src;
        }

        // Stopping first means a replay on the same key restarts the clip from the beginning
        // instead of overlapping it.
        src.Stop();
        src.clip = clip;
        src.loop = loop;
        // Clips or channels that IsMusicClipOrChannel accepts skip the per-clip VolumeFor factor
        // and get only unified scaling.
        src.volume = GetUnifiedVolume(Enhancements.EnhancementsConfig.IsMusicClipOrChannel(channelKey, clip) ? volume : volume * Enhancements.EnhancementsConfig.VolumeFor(clip));
        src.Play();
    }

    /// <summary>
    /// Clearing the clip leaves the source in the dictionary for reuse. An unknown key or destroyed
    /// source is ignored.
    /// </summary>
    public static void StopManagedSound(string channelKey)
    {
        if (string.IsNullOrEmpty(channelKey)) return;
        if (ManagedChannels.TryGetValue(channelKey, out var src) && src != null)
        {
            src.Stop();
            src.clip = null;
        }
    }

    /// <summary>
    /// Stops and clears every channel but keeps the sources, the dictionary and their mute state
    /// unchanged.
    /// </summary>
    public static void StopAllManagedSounds()
    {
        foreach (var kv in ManagedChannels)
        {
            if (kv.Value != null)
            {
                kv.Value.Stop();
                kv.Value.clip = null;
            }
        }
    }
}

/// <summary>
/// Makes sure the pack's sounds are loaded once the game's AudioManager has started.
/// </summary>
[HarmonyPatch(typeof(AudioManager), "Awake")]
internal static class Patch_ModAssets_EnsureAudioOnStart
{
    /// <summary>
    /// Runs after each AudioManager.Awake; the load flag makes every call after the first return
    /// immediately.
    /// </summary>
    private static void Postfix()
    {
        ModAssets.EnsureSoundsLoaded();
    }
}
