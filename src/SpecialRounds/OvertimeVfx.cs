/*
 * Drives the whole look and sound of a timed overtime round: a persistent overlay canvas, two
 * audio sources, and a world-space layer of procedurally textured sprites and lines placed behind
 * and over the arena. Callers move it through phases with BeginIntro, BeginOvertime, repeated
 * SyncRemaining, BeginFinalDrop and TriggerDetonationFlash, and end it with ResetAll or
 * StopForEarlyWin. Update reads the current phase and the synced remaining seconds every frame to
 * animate the timer, screen tint, meteors, lightning, barriers and embers. Every texture, the line
 * material and the rumble clip are generated once into static caches shared by all calls. The
 * game's own music is muted and paused through reflected AudioManager fields while the theme
 * plays, then handed back on reset.
 */
using System;
using System.Collections.Generic;
using System.Globalization;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BoplAnimePack.Abilities;
using BoplAnimePack.Enhancements;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// One hidden host object carries this component; HUD pieces hang off the host and every world
    /// object hangs off _worldRoot, so ResetAll can clear the whole world side by destroying that
    /// single root.
    /// </summary>
    public sealed class OvertimeVfx : MonoBehaviour
    {
        /// <summary>
        /// Singleton handed out by EnsureInstance; Unity's overloaded null check makes a destroyed
        /// host compare equal to null, so a new host is built in that case.
        /// </summary>
        private static OvertimeVfx _instance;

        /// <summary>
        /// Gates Update: Inactive skips everything, Intro runs only the intro text and music fade,
        /// Active and FinalDrop run the full world animation, and Detonated runs only the flash
        /// fade, embers and rumble fade.
        /// </summary>
        private OvertimePhase _phase;
        private bool _isSpace;
        /// <summary>
        /// Set to 60 by BeginOvertime and afterwards fed by SyncRemaining; timer digits, progress
        /// bar, tint ramp, meteor and lightning rates and the final-drop animations all read it, so
        /// those visuals stop advancing if the caller stops syncing.
        /// </summary>
        private float _remainingSec;
        /// <summary>
        /// Seconds since BeginIntro; UpdateIntroCinemaText splits its timeline at 2.55 s and the
        /// music fade uses it over 0.85 s.
        /// </summary>
        private float _introElapsed;
        /// <summary>
        /// Seconds since TriggerDetonationFlash; it drives the white-flash fade, the rumble fade
        /// and the answer of IsThemeFinishedForMenu.
        /// </summary>
        private float _detonateElapsed;
        private float _phaseTime;
        /// <summary>
        /// Makes the theme seek in BeginFinalDrop happen at most once per cycle; BeginIntro and
        /// ResetAll clear it.
        /// </summary>
        private bool _jumpedToFinalDrop;

        /// <summary>
        /// Builds the host lazily: HideAndDontSave keeps it out of the hierarchy and out of saved
        /// scenes, DontDestroyOnLoad keeps it across scene loads, and the audio sources and HUD are
        /// built before the texture caches are warmed.
        /// </summary>
        public static OvertimeVfx EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var host = new GameObject("BoplAnimePack_OvertimeVfxHost") { hideFlags = HideFlags.HideAndDontSave };
            DontDestroyOnLoad(host);
            _instance = host.AddComponent<OvertimeVfx>();
            _instance.BuildAudioAndHud();
            PrewarmAssets();
            return _instance;
        }

        // ================================================================
        //  静态资源预热：提前烘焙所有程序纹理、材质与音频
        // ================================================================
        private static bool _assetsPrewarmed;

        /// <summary>
        /// Calling every cached getter once bakes all textures, the shared line material and the
        /// rumble clip up front, so the first overtime frames do not pay for pixel loops such as
        /// the 512×160 timer frame. The flag is raised before baking, and each getter keeps its own
        /// cache, so later calls cost nothing.
        /// </summary>
        public static void PrewarmAssets()
        {
            if (_assetsPrewarmed) return;
            _assetsPrewarmed = true;

            _ = GetLineMaterial();
            _ = GetSkyGradientSprite();
            _ = GetNebulaSprite();
            _ = GetCloudSprite();
            _ = GetMeteorSprite();
            _ = GetStarCoreSprite();
            _ = GetCoronaSprite();
            _ = GetAccretionSprite();
            _ = GetBeamSprite();
            _ = GetDiamondSprite();
            _ = GetVignetteSprite();
            _ = GetHazardGradSprite();
            _ = GetApocFrameSprite();
            _ = GetProceduralRumbleClip();
        }

        /// <summary>
        /// Tells a caller whether the post-detonation presentation may give way to a menu. Outside
        /// Detonated it answers true at once. With the default 3.4: at 1.0 s after detonation it
        /// answers false; at 4.0 s with the theme still before its last 0.65 s it answers false; at
        /// 4.0 s with the theme stopped or inside that tail it answers true; from 5.2 s on the
        /// theme check no longer blocks, so it answers true. A minPostDetonateSec above 5.2
        /// stretches the wait past that point.
        /// </summary>
        public bool IsThemeFinishedForMenu(float minPostDetonateSec = 3.4f)
        {
            if (_phase != OvertimePhase.Detonated)
                return true;
            if (_detonateElapsed < 1.2f)
                return false;
            if (_themeSrc != null && _themeSrc.clip != null && _themeSrc.isPlaying)
            {
                // Start of the theme's final 0.65 s: for a 180 s clip this is 179.35 s; Max keeps
                // it at 0 for clips shorter than 0.65 s.
                float tailStart = Mathf.Max(0f, _themeSrc.clip.length - 0.65f);
                if (_themeSrc.time < tailStart && _detonateElapsed < 5.2f)
                    return false;
            }
            return _detonateElapsed >= minPostDetonateSec;
        }

        /// <summary>
        /// Starts a fresh cycle: ResetAll clears any earlier round first, then the theme plays from
        /// its start at 0.98 scale while Update fades the game's own music out over 0.85 s. The
        /// cinema text root and vignette become visible, the vignette at zero alpha so
        /// UpdateIntroCinemaText can ramp it up.
        /// </summary>
        public void BeginIntro(bool isSpace)
        {
            ResetAll();
            PrewarmAssets();
            _phase = OvertimePhase.Intro;
            _isSpace = isSpace;
            _introElapsed = 0f;
            _phaseTime = 0f;
            _dropTitleTimer = 0f;
            _jumpedToFinalDrop = false;

            // Capturing here, before Update starts lowering the game's music, makes the saved
            // volumes the pre-fade ones that RestoreVanillaMusic later puts back.
            CaptureVanillaMusicVolumes();
            ModAssets.EnsureSoundsLoaded();

            // The theme is restarted only when both the source and the loaded clip exist;
            // otherwise nothing plays here and BeginOvertime tries again.
            if (_themeSrc != null && ModAssets.SfxOvertimeTheme != null)
            {
                _themeSrc.Stop();
                _themeSrc.clip = ModAssets.SfxOvertimeTheme;
                _themeSrc.loop = false;
                _themeSrc.time = 0f;
                _themeSrc.volume = GetTargetMusicVolume(0.98f);
                _themeSrc.Play();
            }

            if (_cinemaTextRoot != null)
            {
                _cinemaTextRoot.SetActive(true);
            }
            if (_screenVignetteImg != null)
            {
                _screenVignetteImg.gameObject.SetActive(true);
                _screenVignetteImg.color = new Color(0.55f, 0.01f, 0.02f, 0f);
            }
        }

        /// <summary>
        /// Moves into the live phase without calling ResetAll, so a theme already playing from the
        /// intro carries on uninterrupted. The four bounds become the red barrier lines and
        /// hasBottom adds a third wall along minY. World visuals are built for the sky or space
        /// variant chosen by isSpace, and the HUD timer is shown with its default title.
        /// </summary>
        public void BeginOvertime(bool isSpace, float minX, float maxX, float minY, float maxY, bool hasBottom)
        {
            PrewarmAssets();
            _phase = OvertimePhase.Active;
            _isSpace = isSpace;
            _phaseTime = 0f;
            // Holds 60 until the first SyncRemaining arrives.
            _remainingSec = 60f;

            _barrierMinX = minX;
            _barrierMaxX = maxX;
            _barrierMinY = minY;
            _barrierMaxY = maxY;
            _barrierHasBottom = hasBottom;

            // First countdowns: a background meteor after 0.05 s, the first lightning after 0.8 s,
            // the first periodic shake after 0.45 s, and the "OVERTIME!" drop title for 1.05 s,
            // the same length UpdateDropTitleOverlay divides by.
            _meteorSpawnTimer = 0.05f;
            _lightningTimer = 0.8f;
            _shakeTimer = 0.45f;
            _dropTitleTimer = 1.05f;

            // Pauses the game's music even when the intro fade never reached 0.99, for example
            // when no intro ran; PauseVanillaMusic returns early if it already paused.
            PauseVanillaMusic();
            // EnsureWorldVisuals reads _isSpace and BuildBarriers reads the bounds, which is why
            // both are stored above before these calls.
            EnsureWorldVisuals();
            BuildBarriers();

            ModAssets.EnsureSoundsLoaded();
            // Starts the theme only if it is not already playing, and then a little way into the
            // clip: a 200 s clip starts at 4.9 s, a 12 s clip at 2 s, and any clip of 10 s or less
            // at 0.
            if (_themeSrc != null && ModAssets.SfxOvertimeTheme != null && !_themeSrc.isPlaying)
            {
                _themeSrc.clip = ModAssets.SfxOvertimeTheme;
                _themeSrc.loop = false;
                _themeSrc.time = Mathf.Min(4.9f, Mathf.Max(0f, _themeSrc.clip.length - 10f));
                _themeSrc.volume = GetTargetMusicVolume(1f);
                _themeSrc.Play();
            }

            // The rumble keeps its generated clip once assigned and loops it; its volume is
            // re-derived every frame in Update.
            if (_rumbleSrc != null)
            {
                if (_rumbleSrc.clip == null) _rumbleSrc.clip = GetProceduralRumbleClip();
                _rumbleSrc.loop = true;
                _rumbleSrc.volume = GetTargetSfxVolume(0.3f);
                if (!_rumbleSrc.isPlaying) _rumbleSrc.Play();
            }

            // A red flash at 0.78 alpha that UpdateScreenOverlays lowers by 1.75 per second, so it
            // is gone after about 0.45 s and its object is then deactivated.
            if (_whiteFlashImg != null)
            {
                _whiteFlashImg.gameObject.SetActive(true);
                _whiteFlashImg.color = new Color(1f, 0.2f, 0.14f, 0.78f);
            }
            TriggerCameraShake(0.42f);
            if (_cinemaTextRoot != null) _cinemaTextRoot.SetActive(true);
            if (_timerRoot != null) _timerRoot.SetActive(true);
            if (_timerTitle != null) _timerTitle.text = "⚠  O V E R T I M E  ⚠";
        }

        /// <summary>
        /// Negative input clamps to 0; there is no upper clamp, so values above 60 appear as such
        /// in the digits while the progress bar stays full.
        /// </summary>
        public void SyncRemaining(float remainingSec)
        {
            _remainingSec = Mathf.Max(0f, remainingSec);
        }

        /// <summary>
        /// Idempotent: a second call, or a call after detonation, changes nothing. It resets
        /// _phaseTime, retitles the timer, and for the sky variant launches the colossal meteor;
        /// the space variant instead lets UpdateBackdropAndSpace swell the star.
        /// </summary>
        public void BeginFinalDrop()
        {
            if (_phase == OvertimePhase.FinalDrop || _phase == OvertimePhase.Detonated)
                return;

            _phase = OvertimePhase.FinalDrop;
            _phaseTime = 0f;

            if (!_jumpedToFinalDrop && _themeSrc != null && _themeSrc.clip != null)
            {
                _jumpedToFinalDrop = true;
                // Seeks to 155 s when the clip is long enough, else to 1.5 s before its end: a 200
                // s clip seeks to 155 s, a 100 s clip to 98.5 s, and a clip under 1.5 s to 0.
                float finalDropMusicPos = Mathf.Clamp(155f, 0f, Mathf.Max(0f, _themeSrc.clip.length - 1.5f));
                _themeSrc.time = finalDropMusicPos;
                _themeSrc.volume = GetTargetMusicVolume(1.06f);
                if (!_themeSrc.isPlaying) _themeSrc.Play();
            }

            if (_timerTitle != null)
                _timerTitle.text = _isSpace ? "☢  S U P E R N O V A  ☢" : "☢  F I N A L   I M P A C T  ☢";

            if (!_isSpace)
                SpawnColossalFinalMeteor();

            TriggerCameraShake(0.44f);
        }

        /// <summary>
        /// Usable from any phase: it hides the timer and cinema text, turns the flash fully white,
        /// raises the rumble and plays the game's explosion sound. Update then holds the white for
        /// 0.85 s, fades it over 2.2 s and fades the rumble to silence over 2.8 s; world objects
        /// stay until ResetAll.
        /// </summary>
        public void TriggerDetonationFlash()
        {
            _phase = OvertimePhase.Detonated;
            _detonateElapsed = 0f;
            _remainingSec = 0f;
            _dropTitleTimer = 0f;
            if (_timerRoot != null) _timerRoot.SetActive(false);
            if (_cinemaTextRoot != null) _cinemaTextRoot.SetActive(false);
            if (_whiteFlashImg != null)
            {
                _whiteFlashImg.gameObject.SetActive(true);
                _whiteFlashImg.color = new Color(1f, 1f, 1f, 1f);
            }
            if (_rumbleSrc != null) _rumbleSrc.volume = GetTargetSfxVolume(0.55f);
            // The null-conditional call skips the sound when no AudioManager exists.
            AudioManager.Get()?.Play("explosion");
            TriggerCameraShake(0.65f);
        }

        /// <summary>
        /// Marks a barrier kill at pos with a red ring growing from 0.8 to 7.6 over 0.34 s, a white
        /// flash disc growing from 0.6 to 4.2, and sixteen diamond shards flung outward, plus
        /// explosion sound and shake. EnsureWorldRoot lets it run in any phase, but embers only
        /// move while Update calls UpdateEmbers, that is in Active, FinalDrop and Detonated.
        /// </summary>
        public void PlayBarrierKillBurst(Vec2 pos)
        {
            EnsureWorldRoot();
            // z of -1.3 places the burst in front of the barrier lines at -1.1.
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.3f);
            SpawnEmber(VfxHelper.GetRingSprite(), p, Vector3.zero, 0.8f, 7.6f, new Color(1f, 0.16f, 0.16f, 1f),
                new Color(1f, 0.04f, 0.04f, 0f), 0.34f, 260);
            SpawnEmber(VfxHelper.GetCircleSprite(), p, Vector3.zero, 0.6f, 4.2f, Color.white,
                new Color(1f, 0.22f, 0.12f, 0f), 0.22f, 261);

            for (int i = 0; i < 16; i++)
            {
                // Shards sit 22.5° apart (2π/16) with up to ±0.15 rad of random offset each, at
                // speeds from 6 to 17 units per second.
                float ang = i * (Mathf.PI * 2f / 16f) + UnityEngine.Random.Range(-0.15f, 0.15f);
                float spd = UnityEngine.Random.Range(6f, 17f);
                Vector3 v = new Vector3(Mathf.Cos(ang) * spd, Mathf.Sin(ang) * spd, 0f);
                // Shards alternate white and red, shrink from 0.58 to 0.08 and fade to transparent
                // red over 0.36 s.
                SpawnEmber(GetDiamondSprite(), p, v, 0.58f, 0.08f, (i % 2 == 0) ? Color.white : new Color(1f, 0.18f, 0.14f, 1f),
                    new Color(1f, 0.05f, 0.05f, 0f), 0.36f, 262);
            }

            AudioManager.Get()?.Play("explosion");
            TriggerCameraShake(0.38f);
        }

        /// <summary>
        /// Does nothing while Inactive. Otherwise it stops theme and rumble, gives the game's music
        /// back and hides the HUD text, while _phase and the world objects stay as they are until
        /// ResetAll.
        /// </summary>
        public void StopForEarlyWin()
        {
            if (_phase == OvertimePhase.Inactive)
                return;
            FadeOutAndStopAudio();
            if (_timerRoot != null) _timerRoot.SetActive(false);
            if (_cinemaTextRoot != null) _cinemaTextRoot.SetActive(false);
        }

        /// <summary>
        /// Returns to Inactive and clears every per-cycle flag and timer. Destroying _worldRoot
        /// removes all world children at once, including backdrop, star, clouds, meteors,
        /// lightning, barriers and embers, which is why the lists are only cleared here. HUD pieces
        /// live on the host and are merely hidden.
        /// </summary>
        public void ResetAll()
        {
            _phase = OvertimePhase.Inactive;
            _barriersBuilt = false;
            _jumpedToFinalDrop = false;
            _remainingSec = 0f;
            _introElapsed = 0f;
            _detonateElapsed = 0f;
            _dropTitleTimer = 0f;

            // Audio is stopped before the game's music is restored, so the two never overlap.
            if (_themeSrc != null) _themeSrc.Stop();
            if (_rumbleSrc != null) _rumbleSrc.Stop();
            RestoreVanillaMusic();

            _bgMeteors.Clear();
            _stormClouds.Clear();
            _lightnings.Clear();
            _embers.Clear();
            _supernovaBeams.Clear();

            if (_worldRoot != null)
            {
                Destroy(_worldRoot);
                _worldRoot = null;
            }
            _skyBackdrop = null;
            _horizonGlow = null;
            _distantFlash = null;
            _loomingMeteorGlow = null;
            _loomingMeteorRock = null;
            _starRoot = null;
            _nebulaBackdrop = null;
            _finalMeteorRoot = null;
            _barrierRoot = null;

            if (_screenTintImg != null) _screenTintImg.gameObject.SetActive(false);
            if (_screenVignetteImg != null) _screenVignetteImg.gameObject.SetActive(false);
            if (_whiteFlashImg != null) _whiteFlashImg.gameObject.SetActive(false);
            if (_cinemaTextRoot != null) _cinemaTextRoot.SetActive(false);
            if (_timerRoot != null) _timerRoot.SetActive(false);
        }

        // ================================================================
        //  初始化：UI / 音频
        // ================================================================
        private AudioSource _themeSrc;
        /// <summary>
        /// Both sources sit on the host: the theme source plays the mod's overtime clip once
        /// without looping, and the rumble source loops the generated clip.
        /// </summary>
        private AudioSource _rumbleSrc;

        /// <summary>
        /// Volumes of the game's music and intro players read before muting; RestoreVanillaMusic
        /// writes them back.
        /// </summary>
        private float _savedMusicVol = 1f;
        private float _savedIntroVol = 1f;
        /// <summary>
        /// Captured means the saved volumes are valid; paused means this component called
        /// PauseMusic and muted both players, so only then is UnPauseMusic called on restore.
        /// </summary>
        private bool _vanillaMusicCaptured;
        private bool _vanillaMusicPaused;

        private Canvas _hudCanvas;
        private Image _screenTintImg;
        private Image _screenVignetteImg;
        private Image _whiteFlashImg;
        private GameObject _cinemaTextRoot;
        private RectTransform _cinemaTextRt;
        private Text _cinemaTextGlow;
        private Text _cinemaTextGhost;
        private Text _cinemaTextMain;
        /// <summary>
        /// Seconds left on the drop title; while positive Update shows the title, otherwise it
        /// hides the cinema text root.
        /// </summary>
        private float _dropTitleTimer;
        private GameObject _timerRoot;
        private RectTransform _timerRt;
        private Image _timerFrameImg;
        private Image _timerProgressFill;
        private Text _timerTitle;
        private Text _timerDigits;
        private Text _timerGhostRed;
        private Text _timerGhostGold;

        /// <summary>
        /// Runs once per host. Children are created back to front because UGUI draws later siblings
        /// on top: tint, vignette, cinema text, timer, and finally the white flash, which therefore
        /// covers everything else when opaque.
        /// </summary>
        private void BuildAudioAndHud()
        {
            _themeSrc = gameObject.AddComponent<AudioSource>();
            _themeSrc.playOnAwake = false;
            _themeSrc.spatialBlend = 0f;
            // ignoreListenerPause keeps the theme audible while AudioListener.pause is set, the
            // bypass flags keep reverb and effects off it, and priority 0 is the highest in
            // Unity's 0–256 range.
            _themeSrc.ignoreListenerPause = true;
            _themeSrc.bypassEffects = true;
            _themeSrc.bypassListenerEffects = true;
            _themeSrc.bypassReverbZones = true;
            _themeSrc.priority = 0;

            _rumbleSrc = gameObject.AddComponent<AudioSource>();
            _rumbleSrc.playOnAwake = false;
            _rumbleSrc.loop = true;
            _rumbleSrc.spatialBlend = 0f;
            _rumbleSrc.ignoreListenerPause = true;
            _rumbleSrc.bypassEffects = true;
            _rumbleSrc.bypassListenerEffects = true;
            _rumbleSrc.bypassReverbZones = true;
            _rumbleSrc.priority = 16;

            // Screen-space overlay with sorting order 360 draws above overlay canvases with lower
            // orders.
            _hudCanvas = gameObject.AddComponent<Canvas>();
            _hudCanvas.renderMode = RenderMode.ScreenSpaceOverlay;
            _hudCanvas.sortingOrder = 360;
            var scaler = gameObject.AddComponent<CanvasScaler>();
            // With a 1920×1080 reference and match set to 1 the canvas scales by screen height
            // only: on a 2160-pixel-tall screen every size here doubles.
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;
            // Turns off raycast blocking for the whole host, and every image also sets
            // raycastTarget off, so the overlay does not intercept pointer input.
            var cg = gameObject.AddComponent<CanvasGroup>();
            cg.blocksRaycasts = false;
            cg.interactable = false;

            var font = ModUiStyle.GetFont();

            _screenTintImg = CreateFullScreenImage("OT_ScreenTint", new Color(0.84f, 0.03f, 0.04f, 0f), null);
            _screenTintImg.gameObject.SetActive(false);
            _screenVignetteImg = CreateFullScreenImage("OT_ScreenVignette", new Color(0.66f, 0.01f, 0.03f, 0f), GetVignetteSprite());
            _screenVignetteImg.gameObject.SetActive(false);

            // Centred box 1800×340 placed 40 px above centre; the intro and drop-title code
            // jitter, scale and rotate this root, and the three text layers follow it.
            _cinemaTextRoot = new GameObject("OT_CinemaText");
            _cinemaTextRoot.transform.SetParent(transform, false);
            _cinemaTextRt = _cinemaTextRoot.AddComponent<RectTransform>();
            _cinemaTextRt.anchorMin = new Vector2(0.5f, 0.5f);
            _cinemaTextRt.anchorMax = new Vector2(0.5f, 0.5f);
            _cinemaTextRt.pivot = new Vector2(0.5f, 0.5f);
            _cinemaTextRt.anchoredPosition = new Vector2(0f, 40f);
            _cinemaTextRt.sizeDelta = new Vector2(1800f, 340f);

            // Glow, ghost and main copies of the same string, drawn in that order; only the main
            // copy gets the dark outline.
            _cinemaTextGlow = CreateOverlayText(_cinemaTextRoot.transform, "CinemaGlow", font, 168, new Color(1f, 0.04f, 0.06f, 0.45f), false);
            _cinemaTextGhost = CreateOverlayText(_cinemaTextRoot.transform, "CinemaGhost", font, 162, new Color(1f, 0.72f, 0.25f, 0.5f), false);
            _cinemaTextMain = CreateOverlayText(_cinemaTextRoot.transform, "CinemaMain", font, 162, new Color(1f, 0.14f, 0.12f, 1f), true);
            _cinemaTextRoot.SetActive(false);

            // Hangs from the top centre, 68 px below the screen edge and 410×126 in size;
            // UpdateCentralTimerUi jitters it around that same anchored position.
            _timerRoot = new GameObject("OT_ApocTimer");
            _timerRoot.transform.SetParent(transform, false);
            _timerRt = _timerRoot.AddComponent<RectTransform>();
            _timerRt.anchorMin = new Vector2(0.5f, 1f);
            _timerRt.anchorMax = new Vector2(0.5f, 1f);
            _timerRt.pivot = new Vector2(0.5f, 1f);
            _timerRt.anchoredPosition = new Vector2(0f, -68f);
            _timerRt.sizeDelta = new Vector2(410f, 126f);

            _timerFrameImg = _timerRoot.AddComponent<Image>();
            _timerFrameImg.sprite = GetApocFrameSprite();
            _timerFrameImg.color = Color.white;
            _timerFrameImg.raycastTarget = false;

            // Progress bar background spanning 11% to 89% of the frame width, 7 px tall and 10 px
            // above its bottom edge.
            var barBg = new GameObject("BarBg");
            barBg.transform.SetParent(_timerRoot.transform, false);
            var barBgRt = barBg.AddComponent<RectTransform>();
            barBgRt.anchorMin = new Vector2(0.11f, 0f);
            barBgRt.anchorMax = new Vector2(0.89f, 0f);
            barBgRt.pivot = new Vector2(0.5f, 0f);
            barBgRt.anchoredPosition = new Vector2(0f, 10f);
            barBgRt.sizeDelta = new Vector2(0f, 7f);
            var barBgImg = barBg.AddComponent<Image>();
            barBgImg.color = new Color(0.22f, 0.02f, 0.03f, 0.88f);
            barBgImg.raycastTarget = false;
            // Fill stretched over the bar; UpdateCentralTimerUi shrinks its anchorMax.x to the
            // remaining fraction of 60 s.
            var fillObj = new GameObject("BarFill");
            fillObj.transform.SetParent(barBg.transform, false);
            var fillRt = fillObj.AddComponent<RectTransform>();
            fillRt.anchorMin = new Vector2(0f, 0f);
            fillRt.anchorMax = new Vector2(1f, 1f);
            fillRt.offsetMin = Vector2.zero;
            fillRt.offsetMax = Vector2.zero;
            _timerProgressFill = fillObj.AddComponent<Image>();
            _timerProgressFill.color = new Color(1f, 0.24f, 0.14f, 1f);
            _timerProgressFill.raycastTarget = false;

            // Title strip 26 px tall along the top edge; BeginFinalDrop swaps its text for the
            // variant's final title.
            var titleObj = new GameObject("Title");
            titleObj.transform.SetParent(_timerRoot.transform, false);
            var titleRt = titleObj.AddComponent<RectTransform>();
            titleRt.anchorMin = new Vector2(0f, 1f);
            titleRt.anchorMax = new Vector2(1f, 1f);
            titleRt.pivot = new Vector2(0.5f, 1f);
            titleRt.anchoredPosition = new Vector2(0f, -10f);
            titleRt.sizeDelta = new Vector2(0f, 26f);
            _timerTitle = titleObj.AddComponent<Text>();
            _timerTitle.font = font;
            _timerTitle.fontSize = 18;
            _timerTitle.fontStyle = FontStyle.Bold;
            _timerTitle.alignment = TextAnchor.MiddleCenter;
            _timerTitle.color = new Color(1f, 0.64f, 0.42f, 1f);
            _timerTitle.text = "⚠  O V E R T I M E  ⚠";
            var titleOutline = titleObj.AddComponent<Outline>();
            titleOutline.effectColor = Color.black;
            titleOutline.effectDistance = new Vector2(1.5f, -1.5f);

            // Two tinted ghost copies drawn beneath the outlined main digits; each frame they
            // receive their own random offsets.
            _timerGhostRed = CreateTimerDigitsText(_timerRoot.transform, "GhostRed", font, new Color(1f, 0.06f, 0.12f, 0.56f), false);
            _timerGhostGold = CreateTimerDigitsText(_timerRoot.transform, "GhostGold", font, new Color(1f, 0.72f, 0.18f, 0.34f), false);
            _timerDigits = CreateTimerDigitsText(_timerRoot.transform, "DigitsMain", font, new Color(1f, 0.24f, 0.18f, 1f), true);
            _timerRoot.SetActive(false);

            // Created last so it is drawn above every other HUD element.
            _whiteFlashImg = CreateFullScreenImage("OT_WhiteFlash", new Color(1f, 1f, 1f, 0f), null);
            _whiteFlashImg.gameObject.SetActive(false);
        }

        /// <summary>
        /// Stretches to its parent and lets the text overflow both ways, so sizes up to 208 in a
        /// 340-pixel box neither wrap nor clip.
        /// </summary>
        private static Text CreateOverlayText(Transform parent, string name, Font font, int size, Color col, bool withOutline)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = size;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.horizontalOverflow = HorizontalWrapMode.Overflow;
            t.verticalOverflow = VerticalWrapMode.Overflow;
            t.color = col;
            t.raycastTarget = false;
            if (withOutline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = new Color(0.06f, 0f, 0f, 0.96f);
                o.effectDistance = new Vector2(5f, -5f);
            }
            return t;
        }

        /// <summary>
        /// Offsets of 18 px at the bottom and 32 px at the top keep the digits between the progress
        /// bar and the title strip.
        /// </summary>
        private static Text CreateTimerDigitsText(Transform parent, string name, Font font, Color col, bool withOutline)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0f, 0f);
            rt.anchorMax = new Vector2(1f, 1f);
            rt.offsetMin = new Vector2(0f, 18f);
            rt.offsetMax = new Vector2(0f, -32f);
            var t = go.AddComponent<Text>();
            t.font = font;
            t.fontSize = 62;
            t.fontStyle = FontStyle.Bold;
            t.alignment = TextAnchor.MiddleCenter;
            t.color = col;
            t.raycastTarget = false;
            if (withOutline)
            {
                var o = go.AddComponent<Outline>();
                o.effectColor = Color.black;
                o.effectDistance = new Vector2(3f, -3f);
            }
            return t;
        }

        /// <summary>
        /// Stretches an image across the whole canvas; with a null sprite the Image draws a flat
        /// fill of the given colour.
        /// </summary>
        private Image CreateFullScreenImage(string name, Color col, Sprite spr)
        {
            var go = new GameObject(name);
            go.transform.SetParent(transform, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = Vector2.zero;
            rt.anchorMax = Vector2.one;
            rt.offsetMin = Vector2.zero;
            rt.offsetMax = Vector2.zero;
            var img = go.AddComponent<Image>();
            img.sprite = spr;
            img.color = col;
            img.raycastTarget = false;
            return img;
        }

        // ================================================================
        //  世界 VFX 构建
        // ================================================================
        private GameObject _worldRoot;
        /// <summary>
        /// Sorting layer and lowest order of the arena backdrop, found in EnsureWorldRoot;
        /// background sprites use this layer at orders below _bgBaseOrder so they stay behind the
        /// arena.
        /// </summary>
        private int _bgSortLayerId;
        private SpriteRenderer _skyBackdrop;
        private SpriteRenderer _horizonGlow;
        private SpriteRenderer _distantFlash;
        /// <summary>
        /// Alpha of the horizon flash, lowered 1.5 per second, and the countdown to the next one.
        /// </summary>
        private float _distantFlashAlpha;
        private float _nextDistantFlash;
        private SpriteRenderer _loomingMeteorGlow;
        private SpriteRenderer _loomingMeteorRock;
        private GameObject _starRoot;
        private SpriteRenderer _nebulaBackdrop;
        private SpriteRenderer _starCoronaOuter;
        private SpriteRenderer _starCoronaInner;
        private SpriteRenderer _starAccretion;
        private SpriteRenderer _starCore;
        private SpriteRenderer _starWhiteHot;
        private GameObject _finalMeteorRoot;
        private SpriteRenderer _finalMeteorRock;
        private SpriteRenderer _finalMeteorGlow;
        private SpriteRenderer _finalMeteorCone;
        private LineRenderer _finalMeteorTailOuter;
        private LineRenderer _finalMeteorTailInner;
        /// <summary>
        /// Screen-relative path of the colossal meteor, fixed when it spawns and interpolated in
        /// UpdateBackdropAndSpace.
        /// </summary>
        private Vector3 _finalMeteorStart;
        private Vector3 _finalMeteorEnd;
        private float _finalDebrisTimer;
        private float _meteorSpawnTimer;
        private float _lightningTimer;
        private float _emberSpawnTimer;
        private float _shakeTimer;
        private GameObject _barrierRoot;
        /// <summary>
        /// Arena bounds copied from BeginOvertime and used by BuildBarriers and UpdateBarriers.
        /// </summary>
        private float _barrierMinX;
        private float _barrierMaxX;
        private float _barrierMinY;
        private float _barrierMaxY;
        private bool _barrierHasBottom;
        private bool _barriersBuilt;
        /// <summary>
        /// Countdown between proximity-spark rounds, refilled to 0.08 s.
        /// </summary>
        private float _proxSparkTimer;

        /// <summary>
        /// Creates the world root on demand and works out where the background layers sort. It
        /// takes the sorting layer of the first rounded-rectangle renderer found, keeps the lowest
        /// order among renderers on that layer, and sets _bgBaseOrder one below it. Example: orders
        /// 3 and 7 give a base of 2, so the nebula at base − 5 sorts at -3. With no renderers found
        /// the layer id stays 0 and the base becomes -1. Unlike the host, the root is not marked
        /// DontDestroyOnLoad.
        /// </summary>
        private void EnsureWorldRoot()
        {
            if (_worldRoot != null) return;

            _worldRoot = new GameObject("BoplAnimePack_OvertimeWorldVfx");
            _bgSortLayerId = 0;
            int minOrder = 0;
            bool has = false;
            // Entries are null-checked and renderer-less objects skipped; only renderers on the
            // first one's layer can lower minOrder.
            StickyRoundedRectangle[] bgs = FindObjectsOfType<StickyRoundedRectangle>();
            for (int i = 0; i < bgs.Length; i++)
            {
                if (bgs[i] == null) continue;
                SpriteRenderer sr = bgs[i].GetComponent<SpriteRenderer>();
                if (sr == null) continue;
                if (!has)
                {
                    _bgSortLayerId = sr.sortingLayerID;
                    minOrder = sr.sortingOrder;
                    has = true;
                }
                else if (sr.sortingLayerID == _bgSortLayerId && sr.sortingOrder < minOrder)
                {
                    minOrder = sr.sortingOrder;
                }
            }
            _bgBaseOrder = minOrder - 1;
        }

        /// <summary>
        /// Builds the decor for the chosen variant under the world root: a nebula with a layered
        /// star and six beams for space, or a crimson sky, horizon glow, flash, four storm clouds
        /// and a looming meteor otherwise. The positions here are only initial, since
        /// UpdateBackdropAndSpace moves most layers to follow the camera each frame.
        /// </summary>
        private void EnsureWorldVisuals()
        {
            EnsureWorldRoot();

            Camera cam = Camera.main;
            // Without a main camera everything is placed around the origin.
            Vector3 camPos = (cam != null)
                ? new Vector3(cam.transform.position.x, cam.transform.position.y, 6f)
                : new Vector3(0f, 0f, 6f);

            if (_isSpace)
            {
                _nebulaBackdrop = CreateBgSprite(_worldRoot.transform, "OT_SpaceNebula", GetNebulaSprite(),
                    camPos + new Vector3(0f, 0f, 4f), 1f, new Color(0.96f, 0.06f, 0.12f, 0.62f), _bgBaseOrder - 5);

                _starRoot = new GameObject("OT_SupernovaStar");
                _starRoot.transform.SetParent(_worldRoot.transform, false);
                _starRoot.transform.position = new Vector3(camPos.x, camPos.y + 3f, 5.5f);

                // Star layers sort from -4 (outer corona) to -1 (white-hot centre) relative to the
                // base, so each sits in front of the last and all stay behind the arena.
                _starCoronaOuter = CreateBgSprite(_starRoot.transform, "CoronaOuter", GetCoronaSprite(),
                    Vector3.zero, 28f, new Color(1f, 0.14f, 0.04f, 0.62f), _bgBaseOrder - 4);
                _starCoronaInner = CreateBgSprite(_starRoot.transform, "CoronaInner", GetCoronaSprite(),
                    Vector3.zero, 18f, new Color(1f, 0.46f, 0.1f, 0.76f), _bgBaseOrder - 3);
                _starAccretion = CreateBgSprite(_starRoot.transform, "Accretion", GetAccretionSprite(),
                    Vector3.zero, 25f, new Color(1f, 0.22f, 0.08f, 0.68f), _bgBaseOrder - 3);
                _starCore = CreateBgSprite(_starRoot.transform, "StarCore", GetStarCoreSprite(),
                    Vector3.zero, 13f, new Color(1f, 0.3f, 0.08f, 0.96f), _bgBaseOrder - 2);
                _starWhiteHot = CreateBgSprite(_starRoot.transform, "StarWhiteHot", VfxHelper.GetSoftGlowSprite(),
                    Vector3.zero, 7.2f, new Color(1f, 0.96f, 0.8f, 0.8f), _bgBaseOrder - 1);

                // Beams are foreground sprites at order 274 on the default layer, drawn over the
                // arena once UpdateBackdropAndSpace fades them in.
                _supernovaBeams.Clear();
                for (int i = 0; i < 6; i++)
                {
                    var beam = CreateFgSprite(_starRoot.transform, $"SN_Beam_{i}", GetBeamSprite(), Vector3.zero, 1f,
                        new Color(1f, 0.92f, 0.75f, 0f), 274);
                    // Six beams at 30° steps cover 0°–150°; the beam texture fades symmetrically
                    // to both ends, so together they form twelve rays.
                    beam.transform.localRotation = Quaternion.Euler(0f, 0f, i * 30f);
                    _supernovaBeams.Add(beam);
                }
            }
            else
            {
                _skyBackdrop = CreateBgSprite(_worldRoot.transform, "OT_CrimsonSky", GetSkyGradientSprite(),
                    camPos + new Vector3(0f, 0f, 4f), 1f, new Color(1f, 1f, 1f, 0.68f), _bgBaseOrder - 6);
                _horizonGlow = CreateBgSprite(_worldRoot.transform, "OT_HorizonFire", VfxHelper.GetSoftGlowSprite(),
                    camPos + new Vector3(0f, -8f, 3.5f), 46f, new Color(1f, 0.24f, 0.04f, 0.54f), _bgBaseOrder - 5);
                _distantFlash = CreateBgSprite(_worldRoot.transform, "OT_HorizonFlash", VfxHelper.GetSoftGlowSprite(),
                    camPos + new Vector3(0f, -4f, 3f), 44f, new Color(1f, 0.44f, 0.14f, 0f), _bgBaseOrder - 5);
                // The first horizon flash fires after 1 s.
                _nextDistantFlash = 1.0f;

                _stormClouds.Clear();
                // Clouds start at x offsets of -36, -12, 12 and 36 units; speeds alternate
                // direction and grow with index: 1.6, -1.464, 2.304 and -1.992 units per second.
                for (int i = 0; i < 4; i++)
                {
                    var sr = CreateBgSprite(_worldRoot.transform, $"OT_StormCloud_{i}", GetCloudSprite(),
                        new Vector3(camPos.x + (i - 1.5f) * 24f, camPos.y + 8f + (i % 2) * 4f, 8.2f), 1f,
                        new Color(0.32f, 0.03f, 0.04f, 0.46f), _bgBaseOrder - 4);
                    _stormClouds.Add(new StormCloud
                    {
                        Sr = sr,
                        Speed = ((i % 2 == 0) ? 1.6f : -1.2f) * (1f + i * 0.22f),
                        BaseYOffset = 0.22f + (i % 2) * 0.14f,
                        BaseAlpha = 0.34f + (i % 2) * 0.12f,
                        Phase = i * 1.7f
                    });
                }

                // A distant meteor that UpdateBackdropAndSpace grows as time runs out;
                // SpawnColossalFinalMeteor hides it.
                _loomingMeteorGlow = CreateBgSprite(_worldRoot.transform, "OT_LoomingMeteorGlow",
                    VfxHelper.GetSoftGlowSprite(), camPos, 9f, new Color(1f, 0.28f, 0.04f, 0.52f), _bgBaseOrder - 3);
                _loomingMeteorRock = CreateBgSprite(_worldRoot.transform, "OT_LoomingMeteorRock",
                    GetMeteorSprite(), camPos, 3.6f, new Color(1f, 0.8f, 0.65f, 0.84f), _bgBaseOrder - 2);
            }

            // Tint and vignette only become visible here; UpdateScreenOverlays sets their alpha
            // each frame.
            if (_screenTintImg != null) _screenTintImg.gameObject.SetActive(true);
            if (_screenVignetteImg != null) _screenVignetteImg.gameObject.SetActive(true);
        }

        /// <summary>
        /// Same as CreateFgSprite but on the captured backdrop sorting layer, so the order given is
        /// compared with the arena's own background renderers.
        /// </summary>
        private SpriteRenderer CreateBgSprite(Transform parent, string name, Sprite spr, Vector3 localPos,
            float scale, Color col, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingLayerID = _bgSortLayerId;
            sr.sortingOrder = sortOrder;
            return sr;
        }

        /// <summary>
        /// Leaves the default sorting layer, so high orders such as 246–274 draw above most arena
        /// sprites.
        /// </summary>
        private static SpriteRenderer CreateFgSprite(Transform parent, string name, Sprite spr, Vector3 localPos,
            float scale, Color col, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = localPos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingOrder = sortOrder;
            return sr;
        }

        private static Material _lineMat;
        /// <summary>
        /// One material shared by every line; colours come from each line's start and end colours,
        /// which the Sprites/Default shader multiplies in as vertex colours.
        /// </summary>
        private static Material GetLineMaterial()
        {
            if (_lineMat != null) return _lineMat;
            var m = new Material(Shader.Find("Sprites/Default"));
            m.hideFlags = HideFlags.HideAndDontSave;
            _lineMat = m;
            return _lineMat;
        }

        /// <summary>
        /// Lines take world-space points, so moving the parent object does not move them; callers
        /// set every point each time they update.
        /// </summary>
        private static LineRenderer CreateLine(Transform parent, string name, int count, float width, int sortOrder)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var lr = go.AddComponent<LineRenderer>();
            lr.useWorldSpace = true;
            lr.positionCount = count;
            lr.startWidth = width;
            lr.endWidth = width;
            lr.numCapVertices = 4;
            lr.sortingOrder = sortOrder;
            lr.sharedMaterial = GetLineMaterial();
            return lr;
        }

        /// <summary>
        /// Builds the barrier visuals once per cycle, guarded by _barriersBuilt, which ResetAll
        /// clears. All three slots are filled so the arrays never hold null, and slot 2 is disabled
        /// without a bottom wall. Each wall is a wide glow line under a thin core line, plus a
        /// striped hazard sprite on its outer side.
        /// </summary>
        private void BuildBarriers()
        {
            if (_barriersBuilt) return;
            _barriersBuilt = true;
            EnsureWorldRoot();

            _barrierRoot = new GameObject("OT_RedBarriers");
            _barrierRoot.transform.SetParent(_worldRoot.transform, false);

            int wallCount = _barrierHasBottom ? 3 : 2;
            // A 20-unit minimum keeps the hazard sprites from collapsing when the bounds are very
            // close or inverted.
            float h = Mathf.Max(20f, _barrierMaxY - _barrierMinY);
            float w = Mathf.Max(20f, _barrierMaxX - _barrierMinX);
            float cy = (_barrierMinY + _barrierMaxY) * 0.5f;
            float cx = (_barrierMinX + _barrierMaxX) * 0.5f;

            for (int i = 0; i < 3; i++)
            {
                _wallGlow[i] = CreateLine(_barrierRoot.transform, $"WallGlow_{i}", 2, 1.35f, 248);
                _wallCore[i] = CreateLine(_barrierRoot.transform, $"WallCore_{i}", 2, 0.26f, 250);
                _wallZone[i] = CreateFgSprite(_barrierRoot.transform, $"WallHazardZone_{i}", GetHazardGradSprite(), Vector3.zero, 1f,
                    new Color(1f, 0.06f, 0.08f, 0.42f), 246);
                bool used = i < wallCount;
                _wallGlow[i].enabled = used;
                _wallCore[i].enabled = used;
                _wallZone[i].enabled = used;
            }

            // Wall 0 runs along x = minX from minY to maxY. Its hazard sprite is 9 units wide and
            // centred 4.5 outside, so it spans minX − 9 to minX and its opaque end, the texture's
            // right side, touches the line.
            Vector3 topLeft = new Vector3(_barrierMinX, _barrierMinY, -1.1f);
            Vector3 botLeft = new Vector3(_barrierMinX, _barrierMaxY, -1.1f);
            SetWallEndpoints(0, topLeft, botLeft);
            _wallZone[0].transform.position = new Vector3(_barrierMinX - 4.5f, cy, -1.08f);
            _wallZone[0].transform.localScale = new Vector3(9f, h, 1f);
            _wallZone[0].transform.localRotation = Quaternion.identity;

            Vector3 topRight = new Vector3(_barrierMaxX, _barrierMinY, -1.1f);
            Vector3 botRight = new Vector3(_barrierMaxX, _barrierMaxY, -1.1f);
            SetWallEndpoints(1, topRight, botRight);
            _wallZone[1].transform.position = new Vector3(_barrierMaxX + 4.5f, cy, -1.08f);
            // The negative x scale mirrors the gradient so the opaque end faces the right line,
            // spanning maxX to maxX + 9.
            _wallZone[1].transform.localScale = new Vector3(-9f, h, 1f);
            _wallZone[1].transform.localRotation = Quaternion.identity;

            // The bottom wall runs along y = minY between the two side walls; its hazard sprite is
            // turned −90° so its w-long side lies horizontally, centred 4 units below.
            if (_barrierHasBottom)
            {
                SetWallEndpoints(2, topLeft, topRight);
                _wallZone[2].transform.position = new Vector3(cx, _barrierMinY - 4.0f, -1.08f);
                _wallZone[2].transform.localScale = new Vector3(8f, w, 1f);
                _wallZone[2].transform.localRotation = Quaternion.Euler(0f, 0f, -90f);
            }
        }

        /// <summary>
        /// The glow sits 0.02 further back in z than the core at both endpoints.
        /// </summary>
        private void SetWallEndpoints(int idx, Vector3 a, Vector3 b)
        {
            _wallGlow[idx].SetPosition(0, a + new Vector3(0f, 0f, 0.02f));
            _wallGlow[idx].SetPosition(1, b + new Vector3(0f, 0f, 0.02f));
            _wallCore[idx].SetPosition(0, a);
            _wallCore[idx].SetPosition(1, b);
        }

        /// <summary>
        /// Replaces any earlier final meteor with a new one and hides the looming meteor. Its path
        /// runs from the upper right of the current view to just left of centre and slightly below,
        /// using the orthographic half-height and aspect, or 18 and 1.77 without a camera. Example:
        /// size 10 and aspect 1.78 give halfW 17.8, a start offset of (+12.8, +9.2) and an end of
        /// (−0.89, −1.4).
        /// </summary>
        private void SpawnColossalFinalMeteor()
        {
            EnsureWorldRoot();
            if (_finalMeteorRoot != null) Destroy(_finalMeteorRoot);
            if (_loomingMeteorGlow != null) _loomingMeteorGlow.enabled = false;
            if (_loomingMeteorRock != null) _loomingMeteorRock.enabled = false;

            Camera cam = Camera.main;
            Vector3 camPos = (cam != null) ? new Vector3(cam.transform.position.x, cam.transform.position.y, 0f) : Vector3.zero;
            float halfH = (cam != null) ? cam.orthographicSize : 18f;
            float halfW = halfH * ((cam != null) ? cam.aspect : 1.77f);

            _finalMeteorStart = new Vector3(camPos.x + halfW * 0.72f, camPos.y + halfH * 0.92f, -0.5f);
            _finalMeteorEnd = new Vector3(camPos.x - halfW * 0.05f, camPos.y - halfH * 0.14f, -1.25f);
            _finalDebrisTimer = 0f;

            _finalMeteorRoot = new GameObject("OT_ColossalMeteor");
            _finalMeteorRoot.transform.SetParent(_worldRoot.transform, false);
            _finalMeteorRoot.transform.position = _finalMeteorStart;

            _finalMeteorGlow = CreateFgSprite(_finalMeteorRoot.transform, "Glow",
                VfxHelper.GetSoftGlowSprite(), Vector3.zero, 16f, new Color(1f, 0.28f, 0.03f, 0.9f), 270);
            _finalMeteorCone = CreateFgSprite(_finalMeteorRoot.transform, "Cone",
                VfxHelper.GetSoftGlowSprite(), Vector3.zero, 11f, new Color(1f, 0.96f, 0.68f, 0.96f), 272);
            _finalMeteorRock = CreateFgSprite(_finalMeteorRoot.transform, "Rock",
                GetMeteorSprite(), Vector3.zero, 8.5f, Color.white, 273);
            _finalMeteorTailOuter = CreateLine(_finalMeteorRoot.transform, "TailOuter", 2, 9.5f, 268);
            _finalMeteorTailOuter.endWidth = 1.2f;
            _finalMeteorTailOuter.startColor = new Color(1f, 0.42f, 0.04f, 0.94f);
            _finalMeteorTailOuter.endColor = new Color(0.85f, 0.04f, 0.01f, 0f);
            _finalMeteorTailInner = CreateLine(_finalMeteorRoot.transform, "TailInner", 2, 4.4f, 269);
            _finalMeteorTailInner.endWidth = 0.4f;
            _finalMeteorTailInner.startColor = new Color(1f, 0.98f, 0.82f, 0.98f);
            _finalMeteorTailInner.endColor = new Color(1f, 0.56f, 0.08f, 0f);
        }

        // ================================================================
        //  Update 主循环
        // ================================================================
        private void Update()
        {
            // Per-frame driver that dispatches by phase; Inactive returns at once.
            if (_phase == OvertimePhase.Inactive) return;
            // Unscaled time keeps the effects running when timeScale is 0, and the 0.05 s cap
            // means a long hitch advances every animation by at most 50 ms.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            _phaseTime += dt;

            // The intro runs only the cinema text and the music fade, then returns before any
            // overlay or world code.
            if (_phase == OvertimePhase.Intro)
            {
                _introElapsed += dt;
                // Lowers the game's music linearly over 0.85 s; at 0.425 s the players sit at half
                // their saved volume.
                FadeOutVanillaDirect(Mathf.Clamp01(_introElapsed / 0.85f));
                if (_themeSrc != null)
                    _themeSrc.volume = GetTargetMusicVolume(0.98f);
                UpdateIntroCinemaText();
                return;
            }

            // Runs for Active, FinalDrop and Detonated; in Detonated it only drives the white
            // flash.
            UpdateScreenOverlays(dt);

            // Shows the drop title while its timer runs, then hides the text root once;
            // TriggerDetonationFlash zeroes the timer, so the root stays hidden afterwards.
            if (_dropTitleTimer > 0f)
            {
                _dropTitleTimer -= dt;
                UpdateDropTitleOverlay();
            }
            else if (_cinemaTextRoot != null && _cinemaTextRoot.activeSelf)
            {
                _cinemaTextRoot.SetActive(false);
            }

            if (_phase == OvertimePhase.Active || _phase == OvertimePhase.FinalDrop)
            {
                UpdateCentralTimerUi();
                UpdateBackdropAndSpace(dt);
                UpdateBackgroundMeteors(dt);
                UpdateSkyLightnings(dt);
                UpdateBarriers(dt);
                UpdateEmbers(dt);

                // Periodic shake whose interval and strength rise with danger: every 0.65 s at
                // 0.17 normally, every 0.4 s at 0.24 from 12 s left, and every 0.22 s at 0.34
                // during the final drop.
                _shakeTimer -= dt;
                if (_shakeTimer <= 0f)
                {
                    bool dangerTime = _remainingSec <= 12f;
                    bool finalDrop = _phase == OvertimePhase.FinalDrop;
                    _shakeTimer = finalDrop ? 0.22f : (dangerTime ? 0.4f : 0.65f);
                    TriggerCameraShake(finalDrop ? 0.34f : (dangerTime ? 0.24f : 0.17f));
                }

                if (_rumbleSrc != null)
                {
                    // Rumble scale goes 0.28, then 0.38 from 12 s left, then 0.50 in the final
                    // drop; the theme goes to 1.06 in the final drop.
                    float rumbleScale = _phase == OvertimePhase.FinalDrop ? 0.50f : (_remainingSec <= 12f ? 0.38f : 0.28f);
                    _rumbleSrc.volume = GetTargetSfxVolume(rumbleScale);
                }
                if (_themeSrc != null)
                {
                    float themeScale = _phase == OvertimePhase.FinalDrop ? 1.06f : 1.0f;
                    _themeSrc.volume = GetTargetMusicVolume(themeScale);
                }
            }
            else if (_phase == OvertimePhase.Detonated)
            {
                _detonateElapsed += dt;
                UpdateEmbers(dt);
                if (_rumbleSrc != null)
                {
                    // Linear fade over 2.8 s from 0.55 scale: at 1.4 s the scale is 0.275, and
                    // once the factor is 0.01 or below the source is stopped.
                    float fade = Mathf.Clamp01(1f - _detonateElapsed / 2.8f);
                    _rumbleSrc.volume = GetTargetSfxVolume(0.55f * fade);
                    if (fade <= 0.01f && _rumbleSrc.isPlaying) _rumbleSrc.Stop();
                }
            }
        }

        // ---- Intro Cinema Text ----
        private void UpdateIntroCinemaText()
        {
            // Two-step intro title. Until 2.55 s "OVERTIME..." grows from 92 to 118 with a small
            // tremble; afterwards "OH MY GOD!" at 188 shakes, scales and rotates harder over 2.35
            // s. The vignette alpha ramps from 0.08 to 0.55 over 4.8 s in both steps.
            if (_cinemaTextRoot == null || _cinemaTextMain == null) return;

            bool punch = _introElapsed >= 2.55f;
            float t = Time.unscaledTime;

            if (_screenVignetteImg != null)
            {
                float va = Mathf.Lerp(0.08f, 0.55f, Mathf.Clamp01(_introElapsed / 4.8f));
                _screenVignetteImg.color = new Color(0.6f, 0.01f, 0.02f, va);
            }

            if (!punch)
            {
                float p = Mathf.Clamp01(_introElapsed / 2.55f);
                string phase1 = "OVERTIME...";
                _cinemaTextMain.text = phase1;
                _cinemaTextGhost.text = phase1;
                _cinemaTextGlow.text = phase1;
                // Size follows progress through the first 2.55 s: at 1.275 s it is round(105) =
                // 105, and the glow copy is always 8 larger.
                int sz = Mathf.RoundToInt(Mathf.Lerp(92f, 118f, p));
                _cinemaTextMain.fontSize = sz;
                _cinemaTextGhost.fontSize = sz;
                _cinemaTextGlow.fontSize = sz + 8;
                // Fades in over 0.55 s, multiplied by a flicker between 0.54 and 0.90 at about 1.6
                // Hz.
                float alpha = Mathf.Clamp01(_introElapsed / 0.55f) * (0.72f + 0.18f * Mathf.Sin(t * 10f));
                _cinemaTextMain.color = new Color(1f, 0.14f, 0.12f, alpha);
                _cinemaTextGhost.color = new Color(1f, 0.52f, 0.18f, alpha * 0.35f);
                _cinemaTextGlow.color = new Color(0.85f, 0.02f, 0.04f, alpha * 0.45f);
                // Small random offset every frame, ±2 px across and ±1.5 px up and down, around
                // the 40 px base height.
                _cinemaTextRt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-2f, 2f), 40f + UnityEngine.Random.Range(-1.5f, 1.5f));
                _cinemaTextRt.localRotation = Quaternion.identity;
                _cinemaTextRt.localScale = Vector3.one;
                _cinemaTextGhost.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-4f, 4f), 0f);
                _cinemaTextGlow.rectTransform.anchoredPosition = Vector2.zero;
            }
            else
            {
                // Progress through the second step, 0 at 2.55 s and 1 at 4.9 s, and held at 1
                // after that.
                float p = Mathf.Clamp01((_introElapsed - 2.55f) / 2.35f);
                string phase2 = "OH MY GOD!";
                _cinemaTextMain.text = phase2;
                _cinemaTextGhost.text = phase2;
                _cinemaTextGlow.text = phase2;
                const int sz = 188;
                _cinemaTextMain.fontSize = sz;
                _cinemaTextGhost.fontSize = sz;
                _cinemaTextGlow.fontSize = sz + 10;
                // Squaring makes the growth ease in: halfway, intensity is 0.25 and scale 0.955;
                // at the end scale reaches 1.24.
                float intensity = p * p;
                float scale = Mathf.Lerp(0.86f, 1.24f, intensity);
                // Shake grows linearly from 6 to 18 px horizontally, 70% of that vertically, and
                // rotation from ±1.5° to ±4.5°.
                float shake = Mathf.Lerp(6f, 18f, p);
                float dx = UnityEngine.Random.Range(-shake, shake);
                float dy = UnityEngine.Random.Range(-shake * 0.7f, shake * 0.7f);
                float rot = UnityEngine.Random.Range(-1f, 1f) * Mathf.Lerp(1.5f, 4.5f, p);
                _cinemaTextRt.anchoredPosition = new Vector2(dx, 20f + dy);
                _cinemaTextRt.localScale = new Vector3(scale, scale, 1f);
                _cinemaTextRt.localRotation = Quaternion.Euler(0f, 0f, rot);
                // Colour beats at about 5.7 Hz (36 rad/s), moving the main text at most 45% of the
                // way from red toward orange.
                float flash = 0.5f + 0.5f * Mathf.Sin(t * 36f);
                _cinemaTextMain.color = Color.Lerp(new Color(1f, 0.08f, 0.08f, 1f), new Color(1f, 0.36f, 0.16f, 1f), flash * 0.45f);
                _cinemaTextGhost.color = new Color(1f, 0.92f, 0.42f, 0.58f);
                _cinemaTextGlow.color = new Color(0.95f, 0.02f, 0.04f, 0.62f);
                _cinemaTextGhost.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-14f, 14f), UnityEngine.Random.Range(-7f, 7f));
                _cinemaTextGlow.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-8f, 8f), UnityEngine.Random.Range(-5f, 5f));
            }
        }

        // ---- Active Drop Title Overlay ----
        private void UpdateDropTitleOverlay()
        {
            if (_cinemaTextRoot == null || _cinemaTextMain == null) return;

            // Age runs from 0 to 1 over the 1.05 s title: at age 0.5 fade is 1 − 0.5^1.8 ≈ 0.71
            // and scale 1.35, so the title swells while fading out.
            float age = 1f - Mathf.Clamp01(_dropTitleTimer / 1.05f);
            float fade = 1f - Mathf.Pow(age, 1.8f);
            float scale = Mathf.Lerp(1.15f, 1.55f, age);
            const string text = "OVERTIME!";

            _cinemaTextMain.text = text;
            _cinemaTextGhost.text = text;
            _cinemaTextGlow.text = text;
            const int sz = 196;
            _cinemaTextMain.fontSize = sz;
            _cinemaTextGhost.fontSize = sz;
            _cinemaTextGlow.fontSize = sz + 10;
            _cinemaTextRt.anchoredPosition = new Vector2(UnityEngine.Random.Range(-8f, 8f), 25f + UnityEngine.Random.Range(-5f, 5f));
            _cinemaTextRt.localScale = new Vector3(scale, scale, 1f);
            _cinemaTextRt.localRotation = Quaternion.Euler(0f, 0f, UnityEngine.Random.Range(-2f, 2f));
            _cinemaTextMain.color = new Color(1f, 0.16f, 0.1f, fade);
            _cinemaTextGhost.color = new Color(1f, 0.94f, 0.5f, fade * 0.65f);
            _cinemaTextGlow.color = new Color(1f, 0.04f, 0.04f, fade * 0.55f);
            _cinemaTextGhost.rectTransform.anchoredPosition = new Vector2(UnityEngine.Random.Range(-12f, 12f), UnityEngine.Random.Range(-6f, 6f));
        }

        // ---- Screen overlays ----
        private void UpdateScreenOverlays(float dt)
        {
            // After detonation only the flash is driven: fully white until 0.85 s, then linear
            // down to 0 at 3.05 s; at 1.95 s its alpha is 0.5.
            if (_phase == OvertimePhase.Detonated)
            {
                if (_whiteFlashImg != null)
                {
                    float wa = _detonateElapsed < 0.85f ? 1f : Mathf.Clamp01(1f - (_detonateElapsed - 0.85f) / 2.2f);
                    _whiteFlashImg.color = new Color(1f, 1f, 1f, wa);
                }
                return;
            }

            // The flash from BeginOvertime fades at 1.75 alpha per second and its object is
            // switched off once nearly transparent.
            if (_whiteFlashImg != null && _whiteFlashImg.gameObject.activeSelf)
            {
                Color c = _whiteFlashImg.color;
                c.a = Mathf.Max(0f, c.a - dt * 1.75f);
                _whiteFlashImg.color = c;
                if (c.a <= 0.005f) _whiteFlashImg.gameObject.SetActive(false);
            }

            // Intensity ramps only over the last 20 seconds: at 20 s or more left it is 0, at 10 s
            // it is 0.5, and the final drop forces 1.
            float progress = (_phase == OvertimePhase.FinalDrop) ? 1f : Mathf.Clamp01((20f - _remainingSec) / 20f);
            // Pulse between 0 and 1, at about 0.7 Hz normally and about 1.9 Hz from 10 s left.
            float pulse = (_remainingSec <= 10f)
                ? 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 12f)
                : 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * 4.5f);

            if (_screenTintImg != null)
            {
                // Space uses a lighter tint than the sky variant; at progress 0.5 and pulse 0.5
                // the sky tint alpha is 0.26 + 0.025 = 0.285.
                float ta = _isSpace
                    ? Mathf.Lerp(0.14f, 0.28f, progress) + pulse * 0.04f
                    : Mathf.Lerp(0.18f, 0.34f, progress) + pulse * 0.05f;
                _screenTintImg.color = new Color(0.86f, 0.03f, 0.04f, ta);
            }
            if (_screenVignetteImg != null)
            {
                // Can exceed 1 near the end (0.9 + 0.12), hence the clamp.
                float va = Mathf.Lerp(0.56f, 0.9f, progress) + pulse * 0.12f;
                _screenVignetteImg.color = new Color(0.62f, 0.01f, 0.03f, Mathf.Clamp01(va));
            }
        }

        // ---- Central Timer UI ----
        private void UpdateCentralTimerUi()
        {
            // Does nothing while the timer is hidden, which BeginOvertime undoes and detonation or
            // StopForEarlyWin set.
            if (_timerRoot == null || !_timerRoot.activeSelf) return;

            // Two integer and two decimal digits in invariant culture: 7.5 shows "07.50", 63 shows
            // "63.00"; the point stays a dot whatever the system locale.
            string txt = _remainingSec.ToString("00.00", CultureInfo.InvariantCulture);
            _timerDigits.text = txt;
            _timerGhostRed.text = txt;
            _timerGhostGold.text = txt;

            bool danger = _remainingSec <= 10f;
            bool fd = _phase == OvertimePhase.FinalDrop;

            // Jitter in pixels is 2.2 normally, 4.8 from 10 s left and 9.5 in the final drop;
            // vertical and ghost offsets use fractions of it.
            float jitter = fd ? 9.5f : (danger ? 4.8f : 2.2f);
            float dx = UnityEngine.Random.Range(-jitter, jitter);
            float dy = UnityEngine.Random.Range(-jitter * 0.55f, jitter * 0.55f);
            float rot = UnityEngine.Random.Range(-1f, 1f) * (fd ? 3.2f : (danger ? 1.5f : 0.6f));
            // Base scale 1.0, 1.06 or 1.13 by danger level, plus a ±0.025 wobble faster in the
            // final drop.
            float pulseScale = (fd ? 1.13f : (danger ? 1.06f : 1.0f)) + Mathf.Sin(Time.unscaledTime * (fd ? 32f : 14f)) * 0.025f;

            _timerRt.anchoredPosition = new Vector2(dx, -68f + dy);
            _timerRt.localRotation = Quaternion.Euler(0f, 0f, rot);
            _timerRt.localScale = new Vector3(pulseScale, pulseScale, 1f);

            _timerGhostRed.rectTransform.anchoredPosition = new Vector2(
                UnityEngine.Random.Range(-jitter * 0.9f, jitter * 0.9f),
                UnityEngine.Random.Range(-jitter * 0.45f, jitter * 0.45f));
            _timerGhostGold.rectTransform.anchoredPosition = new Vector2(
                UnityEngine.Random.Range(-jitter * 0.6f, jitter * 0.6f),
                UnityEngine.Random.Range(-jitter * 0.35f, jitter * 0.35f));

            // Digits pulse from red toward gold in danger and between red and white in the final
            // drop; the frame only tints during the final drop.
            float flash = 0.5f + 0.5f * Mathf.Sin(Time.unscaledTime * (fd ? 40f : (danger ? 20f : 8f)));
            _timerDigits.color = fd
                ? Color.Lerp(new Color(1f, 0.14f, 0.12f, 1f), Color.white, flash)
                : danger
                    ? Color.Lerp(new Color(1f, 0.18f, 0.14f, 1f), new Color(1f, 0.86f, 0.42f, 1f), flash * 0.65f)
                    : new Color(1f, 0.24f, 0.18f, 1f);

            if (_timerFrameImg != null)
                _timerFrameImg.color = fd
                    ? Color.Lerp(Color.white, new Color(1f, 0.72f, 0.55f, 1f), flash)
                    : Color.white;

            if (_timerProgressFill != null)
            {
                // Fraction of 60 s left: 30 s leaves the bar half full, coloured halfway between
                // red and orange.
                float p = Mathf.Clamp01(_remainingSec / 60f);
                _timerProgressFill.rectTransform.anchorMax = new Vector2(p, 1f);
                _timerProgressFill.color = Color.Lerp(
                    new Color(1f, 0.08f, 0.06f, 1f),
                    new Color(1f, 0.62f, 0.14f, 1f),
                    p);
            }
        }

        // ---- Parallax backdrop and space layers ----
        private void UpdateBackdropAndSpace(float dt)
        {
            // Keeps the backdrop layers tied to the camera and animates them. halfH and halfW are
            // world sizes rather than half extents, since every generated sprite is one unit on
            // its long side. Example: orthographic size 10 and aspect 1.78 give 25.5 × 45.4 units,
            // wider than the 35.6 × 20 visible area, so panning does not reveal edges. Returns at
            // once without a main camera.
            Camera cam = Camera.main;
            if (cam == null) return;
            float halfH = cam.orthographicSize * 2.55f;
            float halfW = halfH * cam.aspect;
            Vector3 camPos = new Vector3(cam.transform.position.x, cam.transform.position.y, 10f);
            // Runs from 0 at 60 s left to 1 at 0 s, and brightens and enlarges several layers as
            // time drains.
            float dangerK = Mathf.Clamp01(1f - _remainingSec / 60f);

            if (_isSpace)
            {
                if (_nebulaBackdrop != null)
                {
                    _nebulaBackdrop.transform.position = camPos;
                    _nebulaBackdrop.transform.localScale = new Vector3(halfW, halfH, 1f);
                    float a = 0.56f + 0.16f * Mathf.Sin(Time.unscaledTime * 3.8f) + dangerK * 0.16f;
                    _nebulaBackdrop.color = new Color(0.96f, 0.06f, 0.12f, Mathf.Clamp01(a));
                }
                if (_starRoot != null)
                {
                    _starRoot.transform.position = new Vector3(camPos.x, camPos.y + cam.orthographicSize * 0.16f, 7f);
                    float t = Time.unscaledTime;
                    // Only in the final drop: 0 while 3.6 s or more remain, rising to 1 when the
                    // time reaches 0, so the supernova plays out over the last 3.6 s.
                    float finalDropK = (_phase == OvertimePhase.FinalDrop)
                        ? Mathf.Clamp01(1f - _remainingSec / 3.6f)
                        : 0f;
                    float pulse = 1f + 0.08f * Mathf.Sin(t * (7f + finalDropK * 28f));
                    float expand = Mathf.Lerp(1f, 2.55f, finalDropK * finalDropK) * (1f + dangerK * 0.18f);
                    // The core first shrinks, then blows up: at k 0.26 the factor is 0.81, at k
                    // 0.52 it bottoms at 0.62, at k 0.76 it is 2.41 and at k 1 it reaches 4.2.
                    float flash = (finalDropK <= 0f)
                        ? 1f
                        : (finalDropK < 0.52f
                            ? Mathf.Lerp(1.0f, 0.62f, finalDropK / 0.52f)
                            : Mathf.Lerp(0.62f, 4.2f, (finalDropK - 0.52f) / 0.48f));
                    // Coronas and accretion spin in opposing directions, each faster as k rises;
                    // the outer corona goes from 18 to 128 degrees per second.
                    _starCoronaOuter.transform.Rotate(0f, 0f, (18f + finalDropK * 110f) * dt);
                    _starCoronaOuter.transform.localScale = new Vector3(29f * pulse * expand, 29f * pulse * expand, 1f);
                    _starCoronaOuter.color = Color.Lerp(
                        new Color(1f, 0.12f, 0.04f, 0.58f),
                        new Color(1f, 0.78f, 0.52f, 0.95f),
                        finalDropK);
                    _starCoronaInner.transform.Rotate(0f, 0f, -(28f + finalDropK * 140f) * dt);
                    _starCoronaInner.transform.localScale = new Vector3(19f * pulse * flash, 19f * pulse * flash, 1f);
                    _starCoronaInner.color = Color.Lerp(
                        new Color(1f, 0.48f, 0.1f, 0.74f),
                        Color.white,
                        finalDropK);
                    _starAccretion.transform.Rotate(0f, 0f, (42f + finalDropK * 180f) * dt);
                    _starAccretion.transform.localScale = new Vector3(26f * expand, 9.5f * expand, 1f);
                    _starCore.transform.localScale = new Vector3(13f * pulse * flash, 13f * pulse * flash, 1f);
                    _starCore.color = Color.Lerp(
                        new Color(1f, 0.28f, 0.06f, 0.96f),
                        Color.white,
                        finalDropK);
                    _starWhiteHot.transform.localScale = new Vector3(7.5f * flash * pulse, 7.5f * flash * pulse, 1f);
                    _starWhiteHot.color = new Color(1f, 0.98f, 0.88f, Mathf.Lerp(0.76f, 1f, finalDropK));

                    // Beams stay invisible until the final drop, then lengthen to 1.45 times the
                    // view width, thicken and turn opaque; even and odd beams turn opposite ways.
                    for (int i = 0; i < _supernovaBeams.Count; i++)
                    {
                        var beam = _supernovaBeams[i];
                        if (beam == null) continue;
                        beam.transform.Rotate(0f, 0f, (i % 2 == 0 ? 22f : -26f) * dt);
                        float len = Mathf.Lerp(0.1f, halfW * 1.45f, finalDropK);
                        float thickness = Mathf.Lerp(0.5f, 5.8f, finalDropK * finalDropK);
                        beam.transform.localScale = new Vector3(len, thickness, 1f);
                        beam.color = new Color(1f, 0.95f, 0.82f, finalDropK * 0.9f);
                    }
                }
            }
            else
            {
                if (_skyBackdrop != null)
                {
                    _skyBackdrop.transform.position = camPos;
                    _skyBackdrop.transform.localScale = new Vector3(halfW, halfH, 1f);
                }
                if (_horizonGlow != null)
                {
                    float a = 0.44f + 0.16f * Mathf.Sin(Time.unscaledTime * 4.8f) + dangerK * 0.16f;
                    _horizonGlow.transform.position = new Vector3(camPos.x, camPos.y - cam.orthographicSize * 0.65f, 8.8f);
                    _horizonGlow.transform.localScale = new Vector3(halfW * 1.15f, halfH * 0.56f, 1f);
                    _horizonGlow.color = new Color(1f, 0.22f, 0.04f, Mathf.Clamp01(a));
                }
                // Clouds drift sideways and wrap between −0.65 and +0.65 of the width around the
                // camera, bob gently on their own phases, and darken as time drains.
                for (int i = 0; i < _stormClouds.Count; i++)
                {
                    var c = _stormClouds[i];
                    if (c.Sr == null) continue;
                    Vector3 p = c.Sr.transform.position;
                    p.x += c.Speed * dt;
                    if (p.x > camPos.x + halfW * 0.65f) p.x = camPos.x - halfW * 0.65f;
                    if (p.x < camPos.x - halfW * 0.65f) p.x = camPos.x + halfW * 0.65f;
                    p.y = camPos.y + halfH * c.BaseYOffset + Mathf.Sin(Time.unscaledTime * 0.7f + c.Phase) * 0.9f;
                    c.Sr.transform.position = p;
                    c.Sr.transform.localScale = new Vector3(halfW * 0.55f, halfH * 0.28f, 1f);
                    c.Sr.color = new Color(0.28f, 0.02f, 0.03f, c.BaseAlpha + dangerK * 0.14f);
                }
                // The looming meteor is only driven while Active; in the final drop it is hidden
                // and the colossal meteor takes over.
                if (_phase == OvertimePhase.Active && _loomingMeteorRock != null && _loomingMeteorGlow != null)
                {
                    Vector3 lp = new Vector3(camPos.x + halfW * 0.24f, camPos.y + halfH * 0.2f, 7.5f);
                    // Grows with danger from 2.8 to 7.5 units, with a glow 2.6 times larger that
                    // pulses by ±8%.
                    float ls = Mathf.Lerp(2.8f, 7.5f, dangerK);
                    float glowPulse = 1f + 0.08f * Mathf.Sin(Time.unscaledTime * 9f);
                    _loomingMeteorRock.transform.position = lp;
                    _loomingMeteorRock.transform.localScale = new Vector3(ls, ls, 1f);
                    _loomingMeteorRock.transform.Rotate(0f, 0f, 18f * dt);
                    _loomingMeteorGlow.transform.position = lp + new Vector3(0f, 0f, 0.2f);
                    _loomingMeteorGlow.transform.localScale = new Vector3(ls * 2.6f * glowPulse, ls * 2.6f * glowPulse, 1f);
                    _loomingMeteorGlow.color = new Color(1f, 0.3f, 0.05f, Mathf.Lerp(0.38f, 0.8f, dangerK));
                }

                // Every 0.9 to 2.2 s a flash jumps to a random spot along the horizon at alpha 0.5
                // to 0.88, then decays at 1.5 per second.
                _nextDistantFlash -= dt;
                if (_nextDistantFlash <= 0f)
                {
                    _nextDistantFlash = UnityEngine.Random.Range(0.9f, 2.2f);
                    _distantFlashAlpha = UnityEngine.Random.Range(0.5f, 0.88f);
                    if (_distantFlash != null)
                    {
                        float fx = camPos.x + UnityEngine.Random.Range(-halfW * 0.38f, halfW * 0.38f);
                        float fy = camPos.y - halfH * 0.2f;
                        _distantFlash.transform.position = new Vector3(fx, fy, 8.4f);
                    }
                }
                if (_distantFlash != null && _distantFlashAlpha > 0f)
                {
                    _distantFlashAlpha = Mathf.Max(0f, _distantFlashAlpha - dt * 1.5f);
                    _distantFlash.color = new Color(1f, 0.42f, 0.1f, _distantFlashAlpha);
                }

                // Moves the colossal meteor along its path during the last 3.6 s, easing in with
                // an exponent of 1.35: at 1.8 s left p ≈ 0.39 and the rock is about 16.5 units
                // across. The two tail lines trail behind it, widening as it grows.
                if (_phase == OvertimePhase.FinalDrop && _finalMeteorRoot != null)
                {
                    float p = Mathf.Pow(Mathf.Clamp01(1f - _remainingSec / 3.6f), 1.35f);
                    Vector3 pos = Vector3.Lerp(_finalMeteorStart, _finalMeteorEnd, p);
                    Vector3 dir = (_finalMeteorEnd - _finalMeteorStart).normalized;
                    _finalMeteorRoot.transform.position = pos;
                    float s = Mathf.Lerp(8.5f, 29f, p);
                    _finalMeteorRock.transform.localScale = new Vector3(s, s, 1f);
                    _finalMeteorRock.transform.Rotate(0f, 0f, 68f * dt);
                    _finalMeteorGlow.transform.localScale = new Vector3(s * 2.5f, s * 2.5f, 1f);
                    _finalMeteorCone.transform.localPosition = dir * (s * 0.34f);
                    _finalMeteorCone.transform.localScale = new Vector3(s * 1.65f, s * 1.65f, 1f);

                    // The outer tail reaches 3.4 rock sizes behind the meteor and the inner one
                    // 2.6, both pointing back along the path direction.
                    Vector3 tailEnd = pos - dir * (s * 3.4f);
                    _finalMeteorTailOuter.SetPosition(0, pos);
                    _finalMeteorTailOuter.SetPosition(1, tailEnd);
                    _finalMeteorTailOuter.startWidth = s * 1.05f;
                    _finalMeteorTailOuter.endWidth = s * 0.18f;
                    _finalMeteorTailInner.SetPosition(0, pos);
                    _finalMeteorTailInner.SetPosition(1, pos - dir * (s * 2.6f));
                    _finalMeteorTailInner.startWidth = s * 0.46f;
                    _finalMeteorTailInner.endWidth = s * 0.06f;

                    // Debris leaves about every 35 ms from a random point across the rock's width,
                    // thrown backward along the path.
                    _finalDebrisTimer -= dt;
                    if (_finalDebrisTimer <= 0f)
                    {
                        _finalDebrisTimer = 0.035f;
                        Vector3 normal = new Vector3(-dir.y, dir.x, 0f) * UnityEngine.Random.Range(-s * 0.4f, s * 0.4f);
                        Vector3 vel = -dir * UnityEngine.Random.Range(8f, 20f) + normal * 1.2f;
                        SpawnEmber(GetDiamondSprite(), pos + normal, vel, UnityEngine.Random.Range(0.75f, 1.85f), 0.1f,
                            new Color(1f, 0.94f, 0.45f, 1f), new Color(1f, 0.14f, 0.02f, 0f), 0.42f, 271);
                    }
                }
            }
        }

        // ---- Background meteors ----
        private void UpdateBackgroundMeteors(float dt)
        {
            // Spawns and moves the falling background meteors and the rising ambient embers;
            // returns at once without a main camera.
            Camera cam = Camera.main;
            if (cam == null) return;
            EnsureWorldRoot();
            float halfH = cam.orthographicSize * 2.2f;
            float halfW = halfH * cam.aspect;
            Vector3 camPos = cam.transform.position;

            _meteorSpawnTimer -= dt;
            // At most 20 meteors at a time; from 15 s left, or in the final drop, the spawn
            // interval roughly halves.
            if (_meteorSpawnTimer <= 0f && _bgMeteors.Count < 20)
            {
                bool intense = _remainingSec <= 15f || _phase == OvertimePhase.FinalDrop;
                _meteorSpawnTimer = intense
                    ? UnityEngine.Random.Range(0.11f, 0.25f)
                    : UnityEngine.Random.Range(0.22f, 0.46f);

                float x = camPos.x + UnityEngine.Random.Range(-halfW * 0.28f, halfW * 0.72f);
                float y = camPos.y + halfH * 0.62f;
                float speed = UnityEngine.Random.Range(16f, 34f);
                // Angles between −132° and −114° send meteors down and to the left: at −120° and
                // speed 20 the velocity is about (−10, −17.3).
                float angle = UnityEngine.Random.Range(-132f, -114f) * Mathf.Deg2Rad;
                Vector3 vel = new Vector3(Mathf.Cos(angle) * speed, Mathf.Sin(angle) * speed, 0f);
                // About 28% of meteors are large (2.5–3.9); only those of scale 2 or more shed
                // sparks.
                float scale = UnityEngine.Random.value < 0.28f
                    ? UnityEngine.Random.Range(2.5f, 3.9f)
                    : UnityEngine.Random.Range(1.25f, 2.4f);
                var go = new GameObject("OT_BgMeteor");
                go.transform.SetParent(_worldRoot.transform, false);
                Vector3 spawnPos = new Vector3(x, y, 6.2f);
                go.transform.position = spawnPos;

                var outerGlow = CreateBgSprite(go.transform, "OuterGlow", VfxHelper.GetSoftGlowSprite(), Vector3.zero,
                    scale * 2.8f, new Color(1f, 0.24f, 0.03f, 0.68f), _bgBaseOrder - 3);
                var hotCore = CreateBgSprite(go.transform, "HotCore", VfxHelper.GetSoftGlowSprite(), Vector3.zero,
                    scale * 1.45f, new Color(1f, 0.96f, 0.64f, 0.92f), _bgBaseOrder - 2);
                var rock = CreateBgSprite(go.transform, "Rock", GetMeteorSprite(), Vector3.zero, scale,
                    Color.white, _bgBaseOrder - 1);

                var smoke = CreateLine(go.transform, "TrailSmoke", 2, scale * 1.45f, _bgBaseOrder - 4);
                smoke.sortingLayerID = _bgSortLayerId;
                smoke.endWidth = 0.25f;
                smoke.startColor = new Color(0.28f, 0.04f, 0.02f, 0.48f);
                smoke.endColor = new Color(0.12f, 0.02f, 0.02f, 0f);

                var trailOut = CreateLine(go.transform, "TrailOut", 2, scale * 0.92f, _bgBaseOrder - 3);
                trailOut.sortingLayerID = _bgSortLayerId;
                trailOut.endWidth = 0.06f;
                trailOut.startColor = new Color(1f, 0.46f, 0.06f, 0.88f);
                trailOut.endColor = new Color(0.88f, 0.04f, 0.01f, 0f);

                var trailIn = CreateLine(go.transform, "TrailIn", 2, scale * 0.38f, _bgBaseOrder - 2);
                trailIn.sortingLayerID = _bgSortLayerId;
                trailIn.endWidth = 0.02f;
                trailIn.startColor = new Color(1f, 0.98f, 0.78f, 0.96f);
                trailIn.endColor = new Color(1f, 0.52f, 0.08f, 0f);

                _bgMeteors.Add(new BgMeteor
                {
                    Root = go,
                    Rock = rock,
                    OuterGlow = outerGlow,
                    HotCore = hotCore,
                    TrailSmoke = smoke,
                    TrailOuter = trailOut,
                    TrailInner = trailIn,
                    Pos = spawnPos,
                    Vel = vel,
                    Scale = scale,
                    Spin = UnityEngine.Random.Range(-190f, 190f),
                    TrailLen = scale * UnityEngine.Random.Range(3.8f, 6.2f),
                    Life = 0f,
                    MaxLife = 3.8f
                });
            }

            // Ambient embers rise from below the view every 25 ms, sharing the 130 cap with meteor
            // sparks; bursts, wall sparks and final debris do not check this cap.
            _emberSpawnTimer -= dt;
            if (_emberSpawnTimer <= 0f && _embers.Count < 130)
            {
                _emberSpawnTimer = 0.025f;
                Vector3 p = new Vector3(
                    camPos.x + UnityEngine.Random.Range(-halfW * 0.54f, halfW * 0.54f),
                    camPos.y - halfH * 0.54f,
                    4f);
                Vector3 v = new Vector3(
                    UnityEngine.Random.Range(-3.2f, 1.8f),
                    UnityEngine.Random.Range(5.5f, 13.5f),
                    0f);
                Color c = UnityEngine.Random.value < 0.3f
                    ? new Color(1f, 0.94f, 0.58f, 0.95f)
                    : new Color(1f, 0.44f, 0.08f, 0.92f);
                SpawnEmber(GetDiamondSprite(), p, v, UnityEngine.Random.Range(0.28f, 0.68f), 0.06f, c,
                    new Color(0.95f, 0.06f, 0.02f, 0f), UnityEngine.Random.Range(1.4f, 2.8f), _bgBaseOrder);
            }

            // Iterates backward so RemoveAt does not skip entries; BgMeteor is a class, so
            // updating fields on m changes the stored entry.
            for (int i = _bgMeteors.Count - 1; i >= 0; i--)
            {
                var m = _bgMeteors[i];
                m.Life += dt;
                m.Pos += m.Vel * dt;
                // A meteor is removed after 3.8 s, once it falls below the view, or when its root
                // was destroyed elsewhere.
                if (m.Root == null || m.Life >= m.MaxLife || m.Pos.y < camPos.y - halfH * 0.75f)
                {
                    if (m.Root != null) Destroy(m.Root);
                    _bgMeteors.RemoveAt(i);
                    continue;
                }

                m.Root.transform.position = m.Pos;
                m.Rock.transform.Rotate(0f, 0f, m.Spin * dt);

                Vector3 dir = m.Vel.normalized;
                // The hot core is pushed slightly toward the travel direction, and each trail line
                // runs backward from the current position.
                m.HotCore.transform.localPosition = dir * (m.Scale * 0.18f);

                m.TrailSmoke.SetPosition(0, m.Pos);
                m.TrailSmoke.SetPosition(1, m.Pos - dir * (m.TrailLen * 1.25f));
                m.TrailOuter.SetPosition(0, m.Pos);
                m.TrailOuter.SetPosition(1, m.Pos - dir * m.TrailLen);
                m.TrailInner.SetPosition(0, m.Pos);
                m.TrailInner.SetPosition(1, m.Pos - dir * (m.TrailLen * 0.7f));

                // Counts frames, so sparks come from every fourth frame rather than at a fixed
                // time interval.
                m.SparkTick++;
                if (m.Scale >= 2.0f && (m.SparkTick % 4) == 0 && _embers.Count < 130)
                {
                    Vector3 sv = -dir * UnityEngine.Random.Range(3f, 8f) + new Vector3(
                        UnityEngine.Random.Range(-2f, 2f),
                        UnityEngine.Random.Range(-2f, 2f),
                        0f);
                    SpawnEmber(GetDiamondSprite(), m.Pos, sv, 0.4f, 0.05f,
                        new Color(1f, 0.88f, 0.36f, 0.9f), new Color(1f, 0.14f, 0.02f, 0f), 0.38f, _bgBaseOrder - 1);
                }
            }
        }

        // ---- Sky Lightning ----
        private void UpdateSkyLightnings(float dt)
        {
            // Spawns short-lived jagged bolts across the sky and fades them; at most three exist
            // at once, and from 15 s left or in the final drop they come every 0.45 to 1.15 s
            // instead of 1.2 to 2.5 s.
            Camera cam = Camera.main;
            if (cam == null) return;
            EnsureWorldRoot();

            _lightningTimer -= dt;
            if (_lightningTimer <= 0f && _lightnings.Count < 3)
            {
                bool intense = _remainingSec <= 15f || _phase == OvertimePhase.FinalDrop;
                _lightningTimer = intense ? UnityEngine.Random.Range(0.45f, 1.15f) : UnityEngine.Random.Range(1.2f, 2.5f);

                float halfH = cam.orthographicSize * 2.0f;
                float halfW = halfH * cam.aspect;
                Vector3 c = cam.transform.position;
                Vector3 a = new Vector3(c.x + UnityEngine.Random.Range(-halfW * 0.44f, halfW * 0.44f), c.y + halfH * 0.54f, 6.8f);
                Vector3 b = new Vector3(a.x + UnityEngine.Random.Range(-halfW * 0.16f, halfW * 0.16f), c.y - halfH * 0.35f, 6.8f);

                var glow = CreateLine(_worldRoot.transform, "OT_BoltGlow", 9, 0.95f, _bgBaseOrder - 2);
                glow.sortingLayerID = _bgSortLayerId;
                var core = CreateLine(_worldRoot.transform, "OT_BoltCore", 9, 0.24f, _bgBaseOrder - 1);
                core.sortingLayerID = _bgSortLayerId;
                // Nine evenly spaced points from top to bottom; only the seven interior points are
                // jittered, so the endpoints stay where chosen.
                for (int i = 0; i < 9; i++)
                {
                    float tt = i / 8f;
                    Vector3 p = Vector3.Lerp(a, b, tt);
                    if (i > 0 && i < 8)
                    {
                        p.x += UnityEngine.Random.Range(-2.2f, 2.2f);
                        p.y += UnityEngine.Random.Range(-0.8f, 0.8f);
                    }
                    glow.SetPosition(i, p + new Vector3(0f, 0f, 0.05f));
                    core.SetPosition(i, p);
                }

                _lightnings.Add(new SkyLightning
                {
                    Glow = glow,
                    Core = core,
                    Age = 0f,
                    Dur = UnityEngine.Random.Range(0.18f, 0.32f)
                });
            }

            // Glow and core fade linearly over each bolt's 0.18 to 0.32 s life, then both objects
            // are destroyed.
            for (int i = _lightnings.Count - 1; i >= 0; i--)
            {
                var l = _lightnings[i];
                l.Age += dt;
                if (l.Age >= l.Dur)
                {
                    if (l.Glow != null) Destroy(l.Glow.gameObject);
                    if (l.Core != null) Destroy(l.Core.gameObject);
                    _lightnings.RemoveAt(i);
                    continue;
                }
                float fade = 1f - l.Age / l.Dur;
                Color g = new Color(1f, 0.16f, 0.1f, 0.72f * fade);
                Color c = new Color(1f, 0.92f, 0.82f, 0.95f * fade);
                l.Glow.startColor = g;
                l.Glow.endColor = g;
                l.Core.startColor = c;
                l.Core.endColor = c;
            }
        }

        // ---- Barrier dynamic tick ----
        private void UpdateBarriers(float dt)
        {
            // Makes each wall react to the nearest living slime and emits sparks for any slime
            // within 4 units. Distances are absolute, so a slime on either side of a line counts.
            // Returns until BuildBarriers has run.
            if (!_barriersBuilt || _barrierRoot == null) return;
            float t = Time.unscaledTime;
            float pulse = 0.82f + 0.18f * Mathf.Sin(t * 12f);
            // Per wall, the strongest nearness over all slimes, from 0 (4.8 units or more away) to
            // 1 (on the line).
            float[] near = new float[3];

            _proxSparkTimer -= dt;
            bool spawnSpark = _proxSparkTimer <= 0f;
            if (spawnSpark) _proxSparkTimer = 0.08f;

            List<SlimeController> alive = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < alive.Count; i++)
            {
                Vec2 p = VfxHelper.GetSlimePosition(alive[i]);
                float px = (float)p.x, py = (float)p.y;
                float dL = Mathf.Abs(px - _barrierMinX);
                float dR = Mathf.Abs(_barrierMaxX - px);
                // Without a bottom wall the distance is fixed at 99, which keeps nearness at 0 and
                // never sparks.
                float dB = _barrierHasBottom ? Mathf.Abs(py - _barrierMinY) : 99f;
                // Example: a slime 1.2 units from the left line gives 1 − 1.2 / 4.8 = 0.75.
                near[0] = Mathf.Max(near[0], Mathf.Clamp01(1f - dL / 4.8f));
                near[1] = Mathf.Max(near[1], Mathf.Clamp01(1f - dR / 4.8f));
                near[2] = Mathf.Max(near[2], Mathf.Clamp01(1f - dB / 4.8f));

                // Sparks start on the wall at the slime's height, or for the bottom wall at its x,
                // and fly inward.
                if (spawnSpark)
                {
                    if (dL < 4f) SpawnWallSpark(new Vector3(_barrierMinX, py, -1.14f), Vector3.right);
                    if (dR < 4f) SpawnWallSpark(new Vector3(_barrierMaxX, py, -1.14f), Vector3.left);
                    if (dB < 4f) SpawnWallSpark(new Vector3(px, _barrierMinY, -1.14f), Vector3.up);
                }
            }

            int wallCount = _barrierHasBottom ? 3 : 2;
            for (int i = 0; i < wallCount; i++)
            {
                float k = near[i];
                // Above 0.05 nearness the glow flickers at about 6.7 Hz between its base red and a
                // hot orange.
                float flicker = (k > 0.05f) ? (0.5f + 0.5f * Mathf.Sin(t * 42f)) : 0f;

                float glowW = Mathf.Lerp(1.25f, 2.0f, k) * pulse;
                _wallGlow[i].startWidth = glowW;
                _wallGlow[i].endWidth = glowW;
                Color gCol = Color.Lerp(
                    new Color(1f, 0.06f, 0.08f, 0.78f * pulse),
                    new Color(1f, 0.48f, 0.18f, 0.98f),
                    k * flicker);
                _wallGlow[i].startColor = gCol;
                _wallGlow[i].endColor = gCol;

                float coreW = Mathf.Lerp(0.24f, 0.42f, k);
                _wallCore[i].startWidth = coreW;
                _wallCore[i].endWidth = coreW;
                Color cCol = Color.Lerp(new Color(1f, 0.8f, 0.78f, 0.96f), Color.white, k);
                _wallCore[i].startColor = cCol;
                _wallCore[i].endColor = cCol;

                if (_wallZone[i] != null)
                {
                    float za = Mathf.Lerp(0.38f, 0.72f, k) * pulse;
                    _wallZone[i].color = new Color(1f, 0.05f, 0.07f, za);
                }
            }
        }

        /// <summary>
        /// A white diamond spark thrown inward at 4 to 10 units per second with up to 3 units per
        /// second of scatter, gone after 0.24 s.
        /// </summary>
        private void SpawnWallSpark(Vector3 pos, Vector3 inwardDir)
        {
            Vector3 v = inwardDir * UnityEngine.Random.Range(4f, 10f) + new Vector3(
                UnityEngine.Random.Range(-3f, 3f), UnityEngine.Random.Range(-3f, 3f), 0f);
            SpawnEmber(GetDiamondSprite(), pos, v, 0.44f, 0.06f,
                Color.white, new Color(1f, 0.12f, 0.1f, 0f), 0.24f, 255);
        }

        /// <summary>
        /// Creates one world-space particle and registers it for UpdateEmbers, which moves it at a
        /// constant velocity and blends its scale from s0 to s1 and colour from c0 to c1 over dur
        /// seconds.
        /// </summary>
        private void SpawnEmber(Sprite spr, Vector3 pos, Vector3 vel, float s0, float s1,
            Color c0, Color c1, float dur, int sortOrder)
        {
            EnsureWorldRoot();
            var go = new GameObject("OT_Ember");
            go.transform.SetParent(_worldRoot.transform, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(s0, s0, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = c0;
            sr.sortingOrder = sortOrder;
            // Orders at or below _bgBaseOrder go onto the backdrop layer to sort with the
            // background; higher orders stay on the default layer.
            if (sortOrder <= _bgBaseOrder) sr.sortingLayerID = _bgSortLayerId;

            _embers.Add(new EmberBit
            {
                Go = go,
                Sr = sr,
                Vel = vel,
                Age = 0f,
                Dur = dur,
                S0 = s0,
                S1 = s1,
                C0 = c0,
                C1 = c1
            });
        }

        /// <summary>
        /// Iterates backward so removal is safe, and destroys objects that expired or were already
        /// destroyed, keeping the list in step with the scene.
        /// </summary>
        private void UpdateEmbers(float dt)
        {
            for (int i = _embers.Count - 1; i >= 0; i--)
            {
                var e = _embers[i];
                e.Age += dt;
                if (e.Go == null || e.Age >= e.Dur)
                {
                    if (e.Go != null) Destroy(e.Go);
                    _embers.RemoveAt(i);
                    continue;
                }
                float k = Mathf.Clamp01(e.Age / e.Dur);
                e.Go.transform.position += e.Vel * dt;
                float s = Mathf.Lerp(e.S0, e.S1, k);
                e.Go.transform.localScale = new Vector3(s, s, 1f);
                if (e.Sr != null)
                    e.Sr.color = Color.Lerp(e.C0, e.C1, k);
            }
        }

        // ================================================================
        //  音频导演
        // ================================================================
        private void CaptureVanillaMusicVolumes()
        {
            // Reads the game's music and intro players through reflected private fields and saves
            // their volumes; any reflection failure is swallowed and the flag is then left unset.
            AudioManager am = AudioManager.Get();
            if (am == null) return;
            try
            {
                AudioSource music = AmMusicPlayerField?.GetValue(am) as AudioSource;
                AudioSource intro = AmIntroPlayerField?.GetValue(am) as AudioSource;
                if (music != null) _savedMusicVol = music.volume;
                if (intro != null) _savedIntroVol = intro.volume;
                _vanillaMusicCaptured = true;
            }
            catch { }
        }

        /// <summary>
        /// Scales both players down from their saved volumes: fade01 0.25 leaves 75%. When the fade
        /// reaches 0.99 it hands over to PauseVanillaMusic.
        /// </summary>
        private void FadeOutVanillaDirect(float fade01)
        {
            AudioManager am = AudioManager.Get();
            if (am == null) return;
            if (!_vanillaMusicCaptured) CaptureVanillaMusicVolumes();

            float remain = 1f - Mathf.Clamp01(fade01);
            try
            {
                AudioSource music = AmMusicPlayerField?.GetValue(am) as AudioSource;
                AudioSource intro = AmIntroPlayerField?.GetValue(am) as AudioSource;
                if (music != null) music.volume = _savedMusicVol * remain;
                if (intro != null) intro.volume = _savedIntroVol * remain;

                if (fade01 >= 0.99f && !_vanillaMusicPaused)
                    PauseVanillaMusic();
            }
            catch { }
        }

        /// <summary>
        /// Pauses once per cycle: it captures volumes if not yet done, calls the game's pause, then
        /// mutes and zeroes both players. Each step swallows its own exceptions so one failure does
        /// not skip the rest.
        /// </summary>
        private void PauseVanillaMusic()
        {
            if (_vanillaMusicPaused) return;
            AudioManager am = AudioManager.Get();
            if (am == null) return;
            if (!_vanillaMusicCaptured) CaptureVanillaMusicVolumes();
            _vanillaMusicPaused = true;

            try { am.PauseMusic(); } catch { }
            try
            {
                AudioSource music = AmMusicPlayerField?.GetValue(am) as AudioSource;
                if (music != null) { music.volume = 0f; music.mute = true; }
                AudioSource intro = AmIntroPlayerField?.GetValue(am) as AudioSource;
                if (intro != null) { intro.volume = 0f; intro.mute = true; }
            }
            catch { }
        }

        /// <summary>
        /// Does nothing unless this component captured or paused the music. Both flags are cleared
        /// before the manager check, so without a manager the saved state is dropped. Mute is
        /// lifted and the saved volumes return, and UnPauseMusic is called only if this component
        /// paused it.
        /// </summary>
        private void RestoreVanillaMusic()
        {
            if (!_vanillaMusicPaused && !_vanillaMusicCaptured) return;
            AudioManager am = AudioManager.Get();
            bool wasPausedByUs = _vanillaMusicPaused;
            _vanillaMusicPaused = false;
            _vanillaMusicCaptured = false;
            if (am == null) return;

            try
            {
                AudioSource music = AmMusicPlayerField?.GetValue(am) as AudioSource;
                if (music != null)
                {
                    music.mute = false;
                    music.volume = _savedMusicVol;
                }
                AudioSource intro = AmIntroPlayerField?.GetValue(am) as AudioSource;
                if (intro != null)
                {
                    intro.mute = false;
                    intro.volume = _savedIntroVol;
                }
                if (wasPausedByUs) am.UnPauseMusic();
            }
            catch { }
        }

        /// <summary>
        /// Stops theme and rumble at once and restores the game's music.
        /// </summary>
        private void FadeOutAndStopAudio()
        {
            if (_themeSrc != null) _themeSrc.Stop();
            if (_rumbleSrc != null) _rumbleSrc.Stop();
            RestoreVanillaMusic();
        }

        /// <summary>
        /// Music level for the theme: the game's current music volume when it is above 0.001, else
        /// its clamped original master volume, else 0.72; then multiplied by the mod's music
        /// setting and the scale, and capped at 0.95. Example: current 0.6, setting 1 and scale
        /// 1.06 give 0.636. A non-float field value fails the unboxing cast and leaves 0.72.
        /// </summary>
        private static float GetTargetMusicVolume(float scale)
        {
            // When ModAssets.IsLocalHearingStolen is true every theme volume is 0.
            if (ModAssets.IsLocalHearingStolen) return 0f;
            float baseLevel = 0.72f;
            AudioManager am = AudioManager.Get();
            if (am != null)
            {
                try
                {
                    if (AmCurrentMusicVolField != null)
                    {
                        float curMusicVol = (float)AmCurrentMusicVolField.GetValue(am);
                        if (curMusicVol > 0.001f) baseLevel = curMusicVol;
                        else baseLevel = Mathf.Clamp01(am.originalMasterVolume);
                    }
                }
                catch { }
            }
            return Mathf.Clamp(baseLevel * EnhancementsConfig.MusicVolume * scale, 0f, 0.95f);
        }

        /// <summary>
        /// Effect level for the rumble: the original master volume when it is 0 or more, else 0.85,
        /// multiplied by the SFX setting and the scale, and capped at 0.85.
        /// </summary>
        private static float GetTargetSfxVolume(float scale)
        {
            if (ModAssets.IsLocalHearingStolen) return 0f;
            float baseLevel = 0.85f;
            AudioManager am = AudioManager.Get();
            if (am != null && am.originalMasterVolume >= 0f)
                baseLevel = am.originalMasterVolume;
            return Mathf.Clamp(baseLevel * EnhancementsConfig.SfxVolume * scale, 0f, 0.85f);
        }

        /// <summary>
        /// Generates a 4-second mono rumble at 22050 Hz (88200 samples): low-pass filtered noise
        /// plus 36 Hz and 54 Hz sines under a 0.75 Hz swell. All three complete whole cycles in 4
        /// s, and 800-sample ramps (about 36 ms) take both ends to zero, so looping does not click.
        /// The fixed seed yields the same clip on every run.
        /// </summary>
        private static AudioClip GetProceduralRumbleClip()
        {
            if (_rumbleClip != null) return _rumbleClip;
            const int sampleRate = 22050;
            const int seconds = 4;
            float[] data = new float[sampleRate * seconds];
            var rng = new System.Random(1337);
            float state = 0f;
            for (int i = 0; i < data.Length; i++)
            {
                float t = i / (float)sampleRate;
                float white = (float)(rng.NextDouble() * 2.0 - 1.0);
                // One-pole low-pass: each sample keeps 96.5% of the last state and adds 3.5% new
                // noise, leaving a deep rumble rather than hiss.
                state = state * 0.965f + white * 0.035f;
                float lowOsc = Mathf.Sin(t * Mathf.PI * 2f * 36f) * 0.36f +
                               Mathf.Sin(t * Mathf.PI * 2f * 54f) * 0.24f;
                float pulse = 0.68f + 0.32f * Mathf.Sin(t * Mathf.PI * 2f * 0.75f);
                float env = Mathf.Min(1f, Mathf.Min(i / 800f, (data.Length - 1 - i) / 800f));
                data[i] = Mathf.Clamp((state * 5.0f + lowOsc) * pulse * env * 0.7f, -0.95f, 0.95f);
            }
            _rumbleClip = AudioClip.Create("BoplAnimePack_OvertimeRumble", data.Length, 1, sampleRate, false);
            _rumbleClip.SetData(data, 0);
            _rumbleClip.hideFlags = HideFlags.HideAndDontSave;
            return _rumbleClip;
        }

        // ================================================================
        //  程序纹理合集
        // ================================================================
        private static Sprite _skyGradSprite, _nebulaSprite, _cloudSprite, _meteorSprite,
            _starCoreSprite, _coronaSprite, _accretionSprite, _beamSprite, _diamondSprite,
            _vignetteSprite, _hazardGradSprite, _apocFrameSprite;
        private static AudioClip _rumbleClip;

        /// <summary>
        /// Vertical gradient on a 128×128 texture. Texture rows start at the bottom, so the orange
        /// glow sits at the bottom, red at 42% height and near-black at the top.
        /// </summary>
        private static Sprite GetSkyGradientSprite()
        {
            if (_skyGradSprite != null) return _skyGradSprite;
            const int w = 128, h = 128;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var nearBlack = new Color(0.16f, 0.01f, 0.03f, 0.94f);
            var red = new Color(0.68f, 0.04f, 0.04f, 0.86f);
            var horizonGlow = new Color(1f, 0.28f, 0.06f, 0.78f);
            for (int y = 0; y < h; y++)
            {
                float v = y / (float)(h - 1);
                Color row = v < 0.42f
                    ? Color.Lerp(horizonGlow, red, v / 0.42f)
                    : Color.Lerp(red, nearBlack, (v - 0.42f) / 0.58f);
                for (int x = 0; x < w; x++) tex.SetPixel(x, y, row);
            }
            return FinalizeSprite(tex, w, h, ref _skyGradSprite);
        }

        /// <summary>
        /// Three overlapping soft ellipses, combined by maximum and with alpha squared, giving a
        /// lumpy cloud with soft edges in white for tinting.
        /// </summary>
        private static Sprite GetCloudSprite()
        {
            if (_cloudSprite != null) return _cloudSprite;
            const int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 63.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float a = Mathf.Clamp01(1f - (
                        (nx + 0.32f) * (nx + 0.32f) * 1.9f +
                        (ny + 0.05f) * (ny + 0.05f) * 3.8f));
                    float b = Mathf.Clamp01(1f - (
                        (nx + 0f) * (nx + 0f) * 1.6f +
                        (ny - 0.14f) * (ny - 0.14f) * 3.0f));
                    float d = Mathf.Clamp01(1f - (
                        (nx - 0.34f) * (nx - 0.34f) * 2.1f +
                        (ny + 0.08f) * (ny + 0.08f) * 4.0f));
                    float aa = Mathf.Clamp01(Mathf.Max(a, Mathf.Max(b, d)));
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, aa * aa));
                }
            }
            return FinalizeSprite(tex, s, s, ref _cloudSprite);
        }

        /// <summary>
        /// Alpha rises along x with an exponent of 1.85, so the right edge is opaque; diagonal
        /// stripes repeat every 16 pixels, 6 of them brightened.
        /// </summary>
        private static Sprite GetHazardGradSprite()
        {
            if (_hazardGradSprite != null) return _hazardGradSprite;
            const int wz = 64, hz = 64;
            var tex = new Texture2D(wz, hz, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < hz; y++)
            {
                for (int x = 0; x < wz; x++)
                {
                    float t = x / (float)(wz - 1);
                    float a = Mathf.Pow(t, 1.85f);
                    float stripe = ((x + y) % 16) < 6 ? 1.15f : 0.78f;
                    tex.SetPixel(x, y, new Color(1f, 0.2f + 0.35f * t, 0.14f, Mathf.Clamp01(a * stripe)));
                }
            }
            return FinalizeSprite(tex, wz, hz, ref _hazardGradSprite);
        }

        /// <summary>
        /// Builds the 512×160 timer frame. The corners are cut at 45° where x + y to any corner is
        /// below 26. Thickness is the distance to the nearest straight edge or cut, so the first 5
        /// pixels form a red-to-gold border, pixels 8 to 10 an inner line, and the rest a dark fill
        /// with a warm bottom, stripes near the sides and thin gold curves toward the ends.
        /// </summary>
        private static Sprite GetApocFrameSprite()
        {
            if (_apocFrameSprite != null) return _apocFrameSprite;
            const int fw = 512, fh = 160;
            var tex = new Texture2D(fw, fh, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            var borderRed = new Color(1f, 0.22f, 0.12f, 1f);
            var borderGold = new Color(1f, 0.86f, 0.36f, 1f);
            var inner = new Color(0.08f, 0.01f, 0.02f, 0.94f);
            var bottom = new Color(0.22f, 0.02f, 0.03f, 0.95f);
            var scan = new Color(0.75f, 0.08f, 0.06f, 0.72f);
            for (int y = 0; y < fh; y++)
            {
                float v = y / (float)(fh - 1);
                for (int x = 0; x < fw; x++)
                {
                    int dist = Math.Min(Math.Min(x + y, fw - 1 - x + y), Math.Min(x + (fh - 1 - y), fw - 1 - x + (fh - 1 - y)));
                    if (dist < 26) { tex.SetPixel(x, y, Color.clear); continue; }
                    int thick = Math.Min(Math.Min(Math.Min(x, fw - 1 - x), Math.Min(y, fh - 1 - y)), dist - 26);
                    if (thick < 5)
                    {
                        float t = Mathf.Clamp01(1f - Math.Abs(x - fw * 0.5f) / (fw * 0.45f));
                        // Gold is strongest at the horizontal centre and fades out 45% of the
                        // width away; the outer two pixels take more gold than the next three.
                        tex.SetPixel(x, y, Color.Lerp(borderRed, borderGold, t * (thick < 2 ? 0.65f : 0.25f)));
                        continue;
                    }
                    if (thick >= 8 && thick <= 10)
                    {
                        tex.SetPixel(x, y, new Color(0.85f, 0.14f, 0.1f, 0.55f));
                        continue;
                    }
                    Color baseC = Color.Lerp(bottom, inner, v);
                    if ((x < 44 || x > fw - 44) && ((x + y) % 20) < 9)
                        baseC = Color.Lerp(baseC, scan, 0.62f);
                    float warm = Mathf.Pow(1f - v, 3.2f) * 0.42f;
                    baseC = Color.Lerp(baseC, new Color(1f, 0.26f, 0.06f, 0.96f), warm);
                    float ex = (x - fw * 0.5f) / (fw * 0.5f);
                    float ey = (y - fh * 0.5f) / (fh * 0.5f);
                    if (Mathf.Abs(ex) > 0.58f &&
                        Mathf.Abs(Mathf.Sin(ex * 9f + ey * 3.8f) + 0.35f * Mathf.Cos(ey * 11f)) < 0.055f)
                        baseC = Color.Lerp(baseC, borderGold, 0.72f);
                    tex.SetPixel(x, y, baseC);
                }
            }
            return FinalizeSprite(tex, fw, fh, ref _apocFrameSprite);
        }

        /// <summary>
        /// A diagonal sine band over a radial brightening; alpha never drops below 0.42, so the
        /// nebula covers the backdrop fully when scaled across it.
        /// </summary>
        private static Sprite GetNebulaSprite()
        {
            if (_nebulaSprite != null) return _nebulaSprite;
            const int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 63.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float band = Mathf.Sin(nx * 3.4f + ny * 2.6f) * 0.5f + 0.5f;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01(0.42f + band * 0.42f + (1f - Mathf.Clamp01(r)) * 0.25f);
                    tex.SetPixel(x, y, new Color(1f, 0.18f + band * 0.18f, 0.24f, a));
                }
            }
            return FinalizeSprite(tex, s, s, ref _nebulaSprite);
        }

        /// <summary>
        /// Irregular rock: its radius limit varies with angle through three sine terms, with a
        /// 0.1-wide glowing rim just outside it. Inside, shading darkens toward the lower right
        /// with two darker spots, three curved molten veins follow the zeros of the angle sine, and
        /// a molten glow builds toward the rim.
        /// </summary>
        private static Sprite GetMeteorSprite()
        {
            if (_meteorSprite != null) return _meteorSprite;
            const int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 63.5f;
            var dark = new Color(0.12f, 0.04f, 0.04f); var crust = new Color(0.28f, 0.08f, 0.06f);
            var moltGlow = new Color(1f, 0.36f, 0.04f); var hot = new Color(1f, 0.94f, 0.56f);
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float rr = Mathf.Sqrt(nx * nx + ny * ny);
                    float angRaw = Mathf.Atan2(ny, nx);
                    float erode = 0.76f +
                                  0.09f * Mathf.Sin(angRaw * 3f + 0.5f) +
                                  0.06f * Mathf.Cos(angRaw * 7f - 1.1f) +
                                  0.03f * Mathf.Sin(angRaw * 11f);
                    if (rr > erode + 0.10f) { tex.SetPixel(x, y, Color.clear); continue; }
                    if (rr > erode)
                    {
                        float edge = 1f - (rr - erode) / 0.1f;
                        tex.SetPixel(x, y, new Color(1f, 0.55f, 0.1f, edge * edge * 0.85f));
                        continue;
                    }
                    float crater = Mathf.Clamp01(0.48f - nx * 0.35f - ny * 0.38f);
                    float d1 = (nx + 0.22f) * (nx + 0.22f) + (ny - 0.18f) * (ny - 0.18f);
                    float d2 = (nx - 0.26f) * (nx - 0.26f) + (ny + 0.24f) * (ny + 0.24f);
                    if (d1 < 0.045f || d2 < 0.032f) crater *= 0.45f;
                    Color cRock = Color.Lerp(dark, crust, crater);

                    float waver = Mathf.Sin(rr * 7.5f) * 0.22f;
                    float lava = Mathf.Abs(Mathf.Sin((angRaw + waver) * 1.5f));
                    float cleft = Mathf.Clamp01((rr - (erode - 0.18f)) / 0.18f);

                    // Veins appear where |sin((angle + waver)·1.5)| is below 0.075, near angles 0
                    // and ±120°, and the centre within 0.12 is left out.
                    if (lava < 0.075f && rr > 0.12f)
                    {
                        float glow = 1f - lava / 0.075f;
                        cRock = Color.Lerp(moltGlow, hot, glow * 0.85f);
                    }
                    else if (cleft > 0.15f)
                    {
                        cRock = Color.Lerp(cRock, Color.Lerp(moltGlow, hot, cleft * 0.55f), cleft * cleft);
                    }
                    tex.SetPixel(x, y, cRock);
                }
            }
            return FinalizeSprite(tex, s, s, ref _meteorSprite);
        }

        /// <summary>
        /// Disc shading from deep red at the rim to pale yellow at the centre, roughened by a sine
        /// product; alpha eases to 0 over the outer 22% of the radius.
        /// </summary>
        private static Sprite GetStarCoreSprite()
        {
            if (_starCoreSprite != null) return _starCoreSprite;
            const int s = 160;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 79.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 1f) { tex.SetPixel(x, y, Color.clear); continue; }
                    float n = Mathf.Sin(nx * 9f + ny * 7f) * Mathf.Cos(nx * 6f - ny * 8f);
                    float t = Mathf.Clamp01(1f - r);
                    float a = Mathf.SmoothStep(0f, 1f, Mathf.Clamp01((1f - r) / 0.22f));
                    var cc = Color.Lerp(new Color(0.95f, 0.10f, 0.03f, 1f), new Color(1f, 0.95f, 0.68f, 1f),
                        Mathf.Clamp01(t * 1.15f + n * 0.18f));
                    cc.a = a;
                    tex.SetPixel(x, y, cc);
                }
            }
            return FinalizeSprite(tex, s, s, ref _starCoreSprite);
        }

        /// <summary>
        /// White disc that fades with radius to a power of 1.55, modulated by twelve angular spikes
        /// so the rotating corona shows rays.
        /// </summary>
        private static Sprite GetCoronaSprite()
        {
            if (_coronaSprite != null) return _coronaSprite;
            const int s = 160;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 79.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    if (r > 1f) { tex.SetPixel(x, y, Color.clear); continue; }
                    float ang = Mathf.Atan2(ny, nx);
                    float spikes = 0.55f + 0.45f * Mathf.Pow(0.5f + 0.5f * Mathf.Sin(ang * 12f), 2f);
                    float ring = Mathf.Pow(Mathf.Clamp01(1f - r), 1.55f);
                    float a = ring * spikes;
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            return FinalizeSprite(tex, s, s, ref _coronaSprite);
        }

        /// <summary>
        /// Gaussian ring peaking at radius 0.72 with width 0.14, streaked by a spiral pattern;
        /// outside the unit circle the ring term is effectively zero.
        /// </summary>
        private static Sprite GetAccretionSprite()
        {
            if (_accretionSprite != null) return _accretionSprite;
            const int s = 160;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 79.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float r = Mathf.Sqrt(nx * nx + ny * ny);
                    float ring = Mathf.Exp(-Mathf.Pow((r - 0.72f) / 0.14f, 2f));
                    float ang = Mathf.Atan2(ny, nx);
                    float texv = 0.55f + 0.45f * Mathf.Sin(ang * 4f + r * 14f);
                    tex.SetPixel(x, y, new Color(1f, 0.85f, 0.55f, ring * texv));
                }
            }
            return FinalizeSprite(tex, s, s, ref _accretionSprite);
        }

        /// <summary>
        /// Soft bar, 64×32 pixels, brightest along its middle line and fading toward the top,
        /// bottom and both ends; with one unit per 64 pixels it is 1 × 0.5 units before scaling.
        /// </summary>
        private static Sprite GetBeamSprite()
        {
            if (_beamSprite != null) return _beamSprite;
            const int w = 64, h = 32;
            var tex = new Texture2D(w, h, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            for (int y = 0; y < h; y++)
            {
                float vv = Mathf.Abs(y / (float)(h - 1) * 2f - 1f);
                float u = Mathf.Pow(Mathf.Clamp01(1f - vv), 2.2f);
                for (int x = 0; x < w; x++)
                {
                    float hx = Mathf.Abs(x / (float)(w - 1) * 2f - 1f);
                    float l = Mathf.Clamp01(1f - hx * hx);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, u * l));
                }
            }
            return FinalizeSprite(tex, w, h, ref _beamSprite);
        }

        /// <summary>
        /// Diamond by taxicab distance: white within 0.42, red out to 0.9, clear beyond.
        /// </summary>
        private static Sprite GetDiamondSprite()
        {
            if (_diamondSprite != null) return _diamondSprite;
            const int s = 48;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 23.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = Mathf.Abs((y - c) / c);
                for (int x = 0; x < s; x++)
                {
                    float nx = Mathf.Abs((x - c) / c);
                    float r = nx + ny;
                    if (r > 0.9f) { tex.SetPixel(x, y, Color.clear); continue; }
                    tex.SetPixel(x, y, r < 0.42f
                        ? Color.white
                        : new Color(1f, 0.26f, 0.20f, 1f));
                }
            }
            return FinalizeSprite(tex, s, s, ref _diamondSprite);
        }

        /// <summary>
        /// Transparent in the centre and darkening outward with a squared ramp: the middle of each
        /// edge gets 0.56 alpha, the corners 1.
        /// </summary>
        private static Sprite GetVignetteSprite()
        {
            if (_vignetteSprite != null) return _vignetteSprite;
            const int s = 128;
            var tex = new Texture2D(s, s, TextureFormat.RGBA32, false) { filterMode = FilterMode.Bilinear };
            const float c = 63.5f;
            for (int y = 0; y < s; y++)
            {
                float ny = (y - c) / c;
                for (int x = 0; x < s; x++)
                {
                    float nx = (x - c) / c;
                    float d = Mathf.Sqrt(nx * nx + ny * ny);
                    float a = Mathf.Clamp01((d - 0.46f) / 0.72f);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, a * a));
                }
            }
            return FinalizeSprite(tex, s, s, ref _vignetteSprite);
        }

        /// <summary>
        /// Uploads the pixels and wraps them in a centred sprite whose pixels-per-unit equals its
        /// longest side, so every generated sprite is one world unit across on that side; scales
        /// elsewhere are therefore direct sizes in units.
        /// </summary>
        private static Sprite FinalizeSprite(Texture2D tex, int w, int h, ref Sprite slot)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            slot = Sprite.Create(tex, new Rect(0, 0, w, h), new Vector2(0.5f, 0.5f),
                Mathf.Max(w, h));
            slot.hideFlags = HideFlags.HideAndDontSave;
            return slot;
        }

        /// <summary>
        /// Adds trauma to the camera shake through a reflected AddTrauma, using the main camera's
        /// component or any in the scene; no camera or method means no shake, and exceptions are
        /// swallowed.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                ShakableCamera cam = Camera.main != null
                    ? Camera.main.GetComponent<ShakableCamera>()
                    : null;
                if (cam == null)
                    cam = UnityEngine.Object.FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
            }
            catch { }
        }

        /// <summary>
        /// Starts at -6 and is replaced the first time EnsureWorldRoot builds a root.
        /// </summary>
        private int _bgBaseOrder = -6;
        /// <summary>
        /// Initial capacities sit near the runtime caps: 20 meteors, 3 lightning bolts and 130
        /// ambient embers.
        /// </summary>
        private readonly List<StormCloud> _stormClouds = new List<StormCloud>(5);
        private readonly List<SpriteRenderer> _supernovaBeams = new List<SpriteRenderer>(6);
        private readonly List<BgMeteor> _bgMeteors = new List<BgMeteor>(28);
        private readonly List<SkyLightning> _lightnings = new List<SkyLightning>(6);
        private readonly List<EmberBit> _embers = new List<EmberBit>(140);

        /// <summary>
        /// Indexed 0 left, 1 right and 2 bottom, matching the near array in UpdateBarriers.
        /// </summary>
        private readonly LineRenderer[] _wallGlow = new LineRenderer[3];
        private readonly LineRenderer[] _wallCore = new LineRenderer[3];
        private readonly SpriteRenderer[] _wallZone = new SpriteRenderer[3];

        /// <summary>
        /// Reflection handles resolved once when the type initialises; a member that is not found
        /// leaves null, which every use site checks before calling.
        /// </summary>
        private static readonly MethodInfo CamAddTraumaMethod =
            AccessTools.Method(typeof(ShakableCamera), "AddTrauma");
        private static readonly FieldInfo AmMusicPlayerField =
            AccessTools.Field(typeof(AudioManager), "musicPlayer");
        private static readonly FieldInfo AmIntroPlayerField =
            AccessTools.Field(typeof(AudioManager), "introMusicPlayer");
        private static readonly FieldInfo AmCurrentMusicVolField =
            AccessTools.Field(typeof(AudioManager), "currentMusicVolume");

        /// <summary>
        /// Per-meteor state; a class, so loops change the stored entry in place.
        /// </summary>
        private sealed class BgMeteor
        {
            public GameObject Root;
            public SpriteRenderer Rock;
            public SpriteRenderer OuterGlow;
            public SpriteRenderer HotCore;
            public LineRenderer TrailSmoke;
            public LineRenderer TrailOuter;
            public LineRenderer TrailInner;
            public Vector3 Pos;
            public Vector3 Vel;
            public float Scale;
            public float Spin;
            public float TrailLen;
            public float Life;
            public float MaxLife;
            public int SparkTick;
        }

        /// <summary>
        /// Cloud renderer with its drift speed, vertical offset as a fraction of the backdrop
        /// height, base alpha and bobbing phase.
        /// </summary>
        private sealed class StormCloud
        {
            public SpriteRenderer Sr;
            public float Speed;
            public float BaseYOffset;
            public float BaseAlpha;
            public float Phase;
        }

        /// <summary>
        /// Bolt lines with elapsed time and total duration, used for the linear fade.
        /// </summary>
        private sealed class SkyLightning
        {
            public LineRenderer Glow;
            public LineRenderer Core;
            public float Age;
            public float Dur;
        }

        /// <summary>
        /// Particle with velocity, lifetime, start and end scale and start and end colour, all
        /// blended by UpdateEmbers.
        /// </summary>
        private sealed class EmberBit
        {
            public GameObject Go;
            public SpriteRenderer Sr;
            public Vector3 Vel;
            public float Age;
            public float Dur;
            public float S0;
            public float S1;
            public Color C0;
            public Color C1;
        }
    }
}
