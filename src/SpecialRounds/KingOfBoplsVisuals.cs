/*
 * Draws a crown, heart and skull sprite pixel by pixel, and loads or synthesizes a looping boss
 * track; each asset is built on first request and then cached in a static field. KingBossHud is a
 * single persistent screen-overlay component. EnsureInstance creates and builds it hidden, Show
 * turns on the title bar, hearts and music, UpdateHp recolors hearts and sets a target pitch, and
 * HideAndStop turns it all off. While its track plays, Update eases the pitch toward the target
 * and mutes the game's long or looping AudioManager sources each frame. It records those sources
 * so HideAndStop can unmute exactly them.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.SpecialRounds
{
    internal static class KingOfBoplsVisuals
    {
        /// <summary>
        /// Each cache is null until its getter first runs; after that the getter returns the same
        /// object.
        /// </summary>
        private static Sprite _crownSprite;
        private static Sprite _heartSprite;
        private static Sprite _skullSprite;
        private static AudioClip _bossBgmClip;

        /// <summary>
        /// Apply uploads the SetPixel writes, and without it the sprite would show the texture's
        /// initial contents. HideAndDontSave on both texture and sprite keeps them out of the
        /// hierarchy and stops unused-asset unloading from freeing the cached objects. The pivot is
        /// centred, so at the default 100 pixels per unit the 128x96 crown is 1.28 by 0.96 world
        /// units.
        /// </summary>
        private static Sprite Finish(Texture2D tex, float ppu = 100f)
        {
            tex.hideFlags = HideFlags.HideAndDontSave;
            tex.Apply();
            Sprite s = Sprite.Create(tex, new Rect(0, 0, tex.width, tex.height), new Vector2(0.5f, 0.5f), ppu);
            s.hideFlags = HideFlags.HideAndDontSave;
            return s;
        }

        /// <summary>
        /// Texture row 0 is the bottom in Unity, so yn rises from 0 at the base to 1 at the top,
        /// and the spikes point upward.
        /// </summary>
        public static Sprite GetCrownSprite()
        {
            if (_crownSprite != null) return _crownSprite;
            const int W = 128, H = 96;
            Texture2D tex = new Texture2D(W, H, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            for (int y = 0; y < H; y++)
            {
                float yn = y / (float)(H - 1);
                for (int x = 0; x < W; x++)
                {
                    // xn runs from -1 at x=0 to about 0.98 at x=127.
                    float xn = (x - 64f) / 64f;
                    float ax = Mathf.Abs(xn);
                    // Side edges lean inward, from |xn| < 0.86 at the bottom to 0.74 at the top.
                    float topCut = 0.86f - yn * 0.12f;
                    // The pixel is in the crown only below peak. Where cos(4.5*xn) is ±1 (xn = 0
                    // and about ±0.70), peak is 0.87, giving three spikes. Near xn ≈ ±0.35 the
                    // cosine is 0, so peak drops to 0.25 and forms the gaps between spikes.
                    float ripple = Mathf.Pow(Mathf.Abs(Mathf.Cos(xn * 4.5f)), 0.75f);
                    float peak = 0.25f + 0.62f * ripple;
                    bool inCrown = ax < topCut && yn > 0.1f && yn < peak;
                    if (!inCrown) { tex.SetPixel(x, y, Color.clear); continue; }
                    Color c = Color.Lerp(new Color(0.88f, 0.54f, 0.06f, 1f), new Color(1f, 0.9f, 0.28f, 1f), yn);
                    // The band below yn 0.24 overrides the gold gradient, and the jewel circle at
                    // (0, 0.36) with radius 0.11 overrides both.
                    if (yn < 0.24f) c = new Color(0.75f, 0.1f, 0.16f, 1f);
                    if (Vector2.Distance(new Vector2(xn, yn), new Vector2(0f, 0.36f)) < 0.11f)
                        c = new Color(1f, 0.16f, 0.24f, 1f);
                    tex.SetPixel(x, y, c);
                }
            }
            _crownSprite = Finish(tex);
            return _crownSprite;
        }

        /// <summary>
        /// Passing ppu equal to the 64-pixel size makes the heart exactly one world unit across.
        /// </summary>
        public static Sprite GetHeartSprite()
        {
            if (_heartSprite != null) return _heartSprite;
            const int Sz = 64;
            Texture2D tex = new Texture2D(Sz, Sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            float half = (Sz - 1) * 0.5f;
            for (int y = 0; y < Sz; y++)
            {
                // The 1.25 factor shrinks the shape inside the square, and the +0.12 shift moves
                // it down the texture.
                float ny = (y - half) / half * 1.25f + 0.12f;
                for (int x = 0; x < Sz; x++)
                {
                    float nx = (x - half) / half * 1.25f;
                    float a = nx * nx + ny * ny - 0.68f;
                    // Classic implicit heart test (x²+y²-r)³ - x²y³ ≤ 0 with r = 0.68 instead of
                    // 1.
                    bool inside = a * a * a - nx * nx * ny * ny * ny <= 0f;
                    if (!inside) { tex.SetPixel(x, y, Color.clear); continue; }
                    // Highlight fades out with distance from (-0.28, 0.32) and reaches zero at
                    // distance 0.7. Its blend toward pink peaks at 0.7 × 0.7 = 0.49.
                    float shine = Mathf.Clamp01(0.7f - Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.28f, 0.32f)));
                    Color c = Color.Lerp(new Color(0.95f, 0.14f, 0.24f, 1f), new Color(1f, 0.72f, 0.78f, 1f), shine * 0.7f);
                    tex.SetPixel(x, y, c);
                }
            }
            _heartSprite = Finish(tex, Sz);
            return _heartSprite;
        }

        /// <summary>
        /// The head is a circle of radius 0.62 centred at ny 0.12, so its bottom edge is at ny
        /// -0.5. The jaw is a rectangle |nx| &lt; 0.36 reaching down to ny -0.68. Eyes, nose slot
        /// and teeth are then painted dark over the union of the two.
        /// </summary>
        public static Sprite GetTraitorSkullSprite()
        {
            if (_skullSprite != null) return _skullSprite;
            const int Sz = 64;
            Texture2D tex = new Texture2D(Sz, Sz, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Point;
            float half = (Sz - 1) * 0.5f;
            for (int y = 0; y < Sz; y++)
            {
                float ny = (y - half) / half;
                for (int x = 0; x < Sz; x++)
                {
                    float nx = (x - half) / half;
                    bool skull = Vector2.Distance(new Vector2(nx, ny - 0.12f), Vector2.zero) < 0.62f;
                    bool jaw = Mathf.Abs(nx) < 0.36f && ny < 0f && ny > -0.68f;
                    if (!skull && !jaw) { tex.SetPixel(x, y, Color.clear); continue; }
                    bool eye = Vector2.Distance(new Vector2(nx, ny), new Vector2(-0.24f, 0.08f)) < 0.16f
                               || Vector2.Distance(new Vector2(nx, ny), new Vector2(0.24f, 0.08f)) < 0.16f;
                    bool hole = Mathf.Abs(nx) < 0.08f && ny < -0.1f && ny > -0.28f;
                    // Integer division makes 5-pixel-wide vertical stripes: columns 0–4 dark, 5–9
                    // skull color, and so on, below ny -0.44.
                    bool teeth = ny < -0.44f && (x / 5) % 2 == 0;
                    if (eye || hole || teeth)
                        tex.SetPixel(x, y, new Color(0.08f, 0.01f, 0.02f, 1f));
                    else
                        tex.SetPixel(x, y, new Color(1f, 0.22f, 0.24f, 0.96f));
                }
            }
            _skullSprite = Finish(tex, Sz);
            return _skullSprite;
        }

        /// <summary>
        /// The embedded WAV is tried first, and the synthesized mono clip is built only when that
        /// load returns null.
        /// </summary>
        public static AudioClip GetBossBgm()
        {
            if (_bossBgmClip != null) return _bossBgmClip;
            _bossBgmClip = SpecialRoundHelpers.LoadEmbeddedPcmWav("bgm_king_of_bopls.wav", "BGM_KingOfBopls");
            if (_bossBgmClip != null) return _bossBgmClip;

            const int sampleRate = 22050;
            const float duration = 7.111f;
            // 22050 × 7.111 = 156797.55, which rounds to 156798 samples. At 2.25 beats per second
            // that is 16 beats, exactly one pass of the 8-note bass line.
            int n = Mathf.RoundToInt(sampleRate * duration);
            float[] data = new float[n];
            float[] bass = { 110f, 110f, 130.81f, 146.83f, 110f, 110f, 164.81f, 146.83f };
            float[] lead = { 440f, 523.25f, 587.33f, 659.25f, 587.33f, 523.25f, 493.88f, 440f };
            double bassPhase = 0, leadPhase = 0;
            for (int i = 0; i < n; i++)
            {
                float t = i / (float)sampleRate;
                float beat = t * 2.25f;
                // Bass index advances every 2 beats, so 8 notes fill 16 beats. Lead index advances
                // every half beat, so its 8 notes repeat four times per clip. sub is the 0–1
                // position inside the current beat.
                int bi = (int)(beat * 0.5f) % bass.Length;
                int li = (int)(beat * 2f) % lead.Length;
                float sub = beat - Mathf.Floor(beat);

                // Phases accumulate per sample instead of being computed as frequency × t, so the
                // waveform stays continuous when the note index changes.
                bassPhase += 2 * System.Math.PI * bass[bi] / sampleRate;
                leadPhase += 2 * System.Math.PI * lead[li] / sampleRate;

                // tanh soft-clips a boosted sine into a rounder, buzzier bass, which ducks by up
                // to 35% toward the end of each beat.
                float bassSample = (float)System.Math.Tanh(System.Math.Sin(bassPhase) * 2.4) * 0.36f * (1f - 0.35f * sub);
                float leadEnv = Mathf.Exp(-((beat * 2f) % 1f) * 3.5f);
                // The lead is a square wave whose volume decays exponentially within each
                // half-beat.
                float leadSample = (System.Math.Sin(leadPhase) > 0 ? 1f : -1f) * 0.14f * leadEnv;
                float kickEnv = Mathf.Exp(-sub * 14f);
                // The kick's frequency sweeps from 115 Hz down to 38 Hz over the first fifth of
                // each beat, with a fast exponential decay.
                float kickPhase = 2 * Mathf.PI * Mathf.Lerp(115f, 38f, Mathf.Min(1f, sub * 5f)) * sub;
                float kick = Mathf.Sin(kickPhase) * kickEnv * 0.42f;
                // Summed voices can exceed unity, so they are clamped to ±0.85.
                data[i] = Mathf.Clamp(bassSample + leadSample + kick, -0.85f, 0.85f);
            }
            _bossBgmClip = AudioClip.Create("BGM_KingOfBopls_Synth", n, 1, sampleRate, false);
            _bossBgmClip.SetData(data, 0);
            _bossBgmClip.hideFlags = HideFlags.HideAndDontSave;
            return _bossBgmClip;
        }
    }

    /// <summary>
    /// _hearts always has three slots filled by Build, and UpdateHp maps hp onto them.
    /// _mutedSources holds only sources this HUD muted, so only those get unmuted.
    /// </summary>
    internal sealed class KingBossHud : MonoBehaviour
    {
        private readonly Image[] _hearts = new Image[3];
        private static KingBossHud _instance;
        private GameObject _root;
        private Text _titleText;
        private AudioSource _bgmSource;
        private float _targetPitch = 1f;
        private readonly List<AudioSource> _mutedSources = new List<AudioSource>(4);

        /// <summary>
        /// The Unity null check also catches a destroyed instance, which is then replaced by a
        /// fresh object. DontDestroyOnLoad keeps the HUD alive across scene changes.
        /// </summary>
        public static KingBossHud EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null)
                return _instance;
            GameObject go = new GameObject("BoplAnimePack_KingBossHud");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<KingBossHud>();
            _instance.Build();
            return _instance;
        }

        /// <summary>
        /// Scaling matches height only (matchWidthOrHeight 1), so layout sizes are in 1080-tall
        /// reference pixels whatever the aspect ratio.
        /// </summary>
        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 230;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            _root = new GameObject("KingHudBar");
            _root.transform.SetParent(transform, false);
            RectTransform rootRt = _root.AddComponent<RectTransform>();
            rootRt.anchorMin = new Vector2(0.5f, 1f);
            rootRt.anchorMax = new Vector2(0.5f, 1f);
            rootRt.pivot = new Vector2(0.5f, 1f);
            rootRt.anchoredPosition = new Vector2(0f, -54f);
            rootRt.sizeDelta = new Vector2(460f, 64f);

            Image border = _root.AddComponent<Image>();
            border.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.KingOfBopls);
            border.raycastTarget = false;

            _titleText = ModUiStyle.CreateText(_root.transform, "BossName", "КОРОЛЬ БУБЛОВ", ModUiStyle.GetFont(), 18,
                FontStyle.Bold, new Color(1f, 0.86f, 0.24f, 1f), TextAnchor.MiddleLeft, new Vector2(24f, 0f), new Vector2(270f, 34f),
                new Vector2(0f, 0.5f), new Vector2(0f, 0.5f), new Vector2(0f, 0.5f));

            Sprite heartSprite = KingOfBoplsVisuals.GetHeartSprite();
            for (int i = 0; i < 3; i++)
            {
                GameObject heartGo = new GameObject("Heart_" + i);
                heartGo.transform.SetParent(_root.transform, false);
                RectTransform rt = heartGo.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(1f, 0.5f);
                rt.anchorMax = new Vector2(1f, 0.5f);
                // Hearts are anchored to the bar's right edge at x -128, -84 and -40, which is 44
                // px apart.
                rt.anchoredPosition = new Vector2(-128f + i * 44f, 0f);
                rt.sizeDelta = new Vector2(36f, 36f);
                Image img = heartGo.AddComponent<Image>();
                img.sprite = heartSprite;
                img.raycastTarget = false;
                _hearts[i] = img;
            }

            _bgmSource = gameObject.AddComponent<AudioSource>();
            _bgmSource.loop = true;
            _bgmSource.playOnAwake = false;
            _bgmSource.spatialBlend = 0f;
            // Everything starts hidden until Show activates the bar.
            _root.SetActive(false);
        }

        /// <summary>
        /// Play is called only when not already playing, so a repeated Show refreshes text, volume
        /// and pitch without restarting playback.
        /// </summary>
        public void Show(string bossName, int hp)
        {
            _root.SetActive(true);
            _titleText.text = "КОРОЛЬ: " + bossName;
            UpdateHp(hp);
            _bgmSource.clip = KingOfBoplsVisuals.GetBossBgm();
            _bgmSource.volume = 0.34f * SpecialRoundHelpers.GetMasterVolume();
            _bgmSource.pitch = 1f;
            _targetPitch = 1f;
            if (!_bgmSource.isPlaying) _bgmSource.Play();
        }

        public void UpdateHp(int hp)
        {
            for (int i = 0; i < _hearts.Length; i++)
            {
                if (_hearts[i] == null) continue;
                _hearts[i].color = i < hp
                    ? new Color(1f, 0.2f, 0.28f, 1f)
                    : new Color(0.22f, 0.16f, 0.18f, 0.45f);
                _hearts[i].rectTransform.localScale = i < hp ? Vector3.one : new Vector3(0.76f, 0.76f, 1f);
            }
            // Pitch rises only at one heart or fewer, including 0 or negative hp.
            _targetPitch = hp <= 1 ? 1.12f : 1f;
        }

        /// <summary>
        /// Sources already muted are skipped and therefore never recorded, so HideAndStop leaves
        /// them muted.
        /// </summary>
        private void MuteVanillaBgmTick()
        {
            AudioManager am = AudioManager.Get();
            if (am == null) return;
            AudioSource[] sources = am.GetComponentsInChildren<AudioSource>(true);
            for (int i = 0; i < sources.Length; i++)
            {
                AudioSource s = sources[i];
                if (s == null || s == _bgmSource || s.mute) continue;
                // Non-looping sources are muted only if playing a clip of at least 8 s. A 2-second
                // one-shot effect is left audible, while any looping source is muted.
                if (!s.loop && (!s.isPlaying || s.clip == null || s.clip.length < 8f)) continue;
                s.mute = true;
                if (!_mutedSources.Contains(s))
                    _mutedSources.Add(s);
            }
        }

        /// <summary>
        /// Unmutes every recorded source that still exists, then clears the list so the next round
        /// starts empty.
        /// </summary>
        public void HideAndStop()
        {
            if (_root != null) _root.SetActive(false);
            if (_bgmSource != null && _bgmSource.isPlaying) _bgmSource.Stop();
            for (int i = 0; i < _mutedSources.Count; i++)
            {
                if (_mutedSources[i] != null)
                    _mutedSources[i].mute = false;
            }
            _mutedSources.Clear();
        }

        private void Update()
        {
            if (_bgmSource != null && _bgmSource.isPlaying)
            {
                // At 0.25 per unscaled second, going from 1 to 1.12 takes about 0.48 s, even while
                // time scale is altered.
                _bgmSource.pitch = Mathf.MoveTowards(_bgmSource.pitch, _targetPitch, Time.unscaledDeltaTime * 0.25f);
                MuteVanillaBgmTick();
            }
        }
    }
}
