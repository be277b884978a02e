/*
 * Keeps one persistent overlay object that dims the screen while the local player's vision is
 * stolen, mutes the audio listener and shows a pulsing banner while hearing is stolen, and draws
 * colored ring previews at world positions for each caster. The static setters only flip flags,
 * and Update eases alpha values toward those flags each frame, so the visuals fade in and out
 * instead of snapping. Muting saves the listener volume before zeroing it and restores it once,
 * guarded by _listenerMutedByMod. ResetAll, OnDisable and OnDestroy all go through
 * ApplySoundStolen(false), so each of them restores a muted volume.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack.Abilities
{
    /// <summary>
    /// Локальные эффекты украденного зрения/слуха + симпатичные UI-индикаторы.
    /// </summary>
    public sealed class SoftWetSensoryUi : MonoBehaviour
    {
        /// <summary>
        /// The single live component; EnsureInstance creates it lazily and OnDestroy clears it.
        /// </summary>
        private static SoftWetSensoryUi _instance;
        /// <summary>
        /// A generated sprite cached once and shared by every use of GetTunnelMaskSprite.
        /// </summary>
        private static Sprite _tunnelMaskSprite;

        private bool _visionStolen;
        private bool _soundStolen;
        /// <summary>
        /// Both alphas stay in 0..1; Update moves each toward 1 while its flag is set and toward 0
        /// otherwise.
        /// </summary>
        private float _visionAlpha;
        private float _soundAlpha;
        /// <summary>
        /// The volume to restore on unmute; it defaults to 1.
        /// </summary>
        private float _savedListenerVol = 1f;
        /// <summary>
        /// True only between the mute and the restore in ApplySoundStolen, so a second mute call
        /// cannot overwrite _savedListenerVol with 0.
        /// </summary>
        private bool _listenerMutedByMod;

        private Image _visionOverlay;
        private GameObject _soundBannerGo;
        private Text _soundBannerText;

        private GameObject _worldRoot;
        /// <summary>
        /// Keyed by caster id; an entry whose Root was destroyed is rebuilt by SyncModePreview.
        /// </summary>
        private readonly Dictionary<int, ModePreview> _previews = new Dictionary<int, ModePreview>();

        /// <summary>
        /// Returns the existing instance, or creates a hidden object that survives scene loads,
        /// adds this component and builds the canvas before returning it.
        /// </summary>
        public static SoftWetSensoryUi EnsureInstance()
        {
            // Unity's overloaded comparison treats a destroyed object as null, so a destroyed
            // instance leads to a fresh one.
            if (_instance != null && _instance.gameObject != null)
                return _instance;

            var go = new GameObject("BoplAnimePack_SoftWetSensoryUi");
            go.hideFlags = HideFlags.HideAndDontSave;
            Object.DontDestroyOnLoad(go);
            _instance = go.AddComponent<SoftWetSensoryUi>();
            _instance.BuildUi();
            return _instance;
        }

        public static void SetLocalVisionStolen(bool active)
        {
            // Turning an effect off while no instance exists returns early, so clearing never
            // creates the UI.
            if (!active && _instance == null) return;
            EnsureInstance()._visionStolen = active;
        }

        public static void SetLocalSoundStolen(bool active)
        {
            if (!active && _instance == null) return;
            EnsureInstance().ApplySoundStolen(active);
        }

        /// <summary>
        /// Turns everything off at once: alphas are zeroed and elements hidden instead of faded,
        /// the volume is restored, and all previews and their parent are destroyed. The next
        /// SyncModePreview recreates the parent.
        /// </summary>
        public static void ResetAll()
        {
            if (_instance == null) return;
            _instance._visionStolen = false;
            _instance.ApplySoundStolen(false);
            _instance._visionAlpha = 0f;
            _instance._soundAlpha = 0f;
            if (_instance._visionOverlay != null)
                _instance._visionOverlay.enabled = false;
            if (_instance._soundBannerGo != null)
                _instance._soundBannerGo.SetActive(false);

            foreach (var kv in _instance._previews)
            {
                if (kv.Value?.Root != null)
                    Destroy(kv.Value.Root);
            }
            _instance._previews.Clear();
            if (_instance._worldRoot != null)
            {
                Destroy(_instance._worldRoot);
                _instance._worldRoot = null;
            }
        }

        /// <summary>
        /// Vision gives violet, Sound gives amber, and any other mode gives cyan; all are fully
        /// opaque.
        /// </summary>
        public static Color GetModeColor(SoftWetStealMode mode)
        {
            switch (mode)
            {
                case SoftWetStealMode.Vision: return new Color(0.68f, 0.22f, 1f, 1f);
                case SoftWetStealMode.Sound: return new Color(1f, 0.78f, 0.16f, 1f);
                default: return new Color(0.32f, 0.94f, 1f, 1f);
            }
        }

        /// <summary>
        /// Creates the ring and glow pair for a caster on first use, or again after its Root was
        /// destroyed, then positions it and applies a pulse. The pulse is 1 +
        /// sin(Time.time*12)*0.12, so it ranges from 0.88 to 1.12, and the ring scale swings from
        /// 2.992 to 3.808.
        /// </summary>
        public void SyncModePreview(int casterId, Vec2 pos, SoftWetStealMode mode)
        {
            // Nothing is drawn for a caster for whom DimensionIsolation.IsPlayerLocalReliable
            // returns false.
            if (!DimensionIsolation.IsPlayerLocalReliable(casterId)) return;

            if (_worldRoot == null)
                _worldRoot = new GameObject("SoftWet_ModePreviews");

            if (!_previews.TryGetValue(casterId, out var pv) || pv == null || pv.Root == null)
            {
                var root = new GameObject("SW_Mode_" + casterId);
                root.transform.SetParent(_worldRoot.transform, false);

                var ringGo = new GameObject("Ring");
                ringGo.transform.SetParent(root.transform, false);
                var ring = ringGo.AddComponent<SpriteRenderer>();
                ring.sprite = VfxHelper.GetRingSprite();
                // The ring's sortingOrder of 285 is one above the core's 284, so the ring draws
                // over the glow.
                ring.sortingOrder = 285;

                var coreGo = new GameObject("Core");
                coreGo.transform.SetParent(root.transform, false);
                var core = coreGo.AddComponent<SpriteRenderer>();
                core.sprite = VfxHelper.GetSoftGlowSprite();
                core.sortingOrder = 284;

                pv = new ModePreview { Root = root, Ring = ring, Core = core };
                _previews[casterId] = pv;
            }

            if (!pv.Root.activeSelf) pv.Root.SetActive(true);
            // Uses a fixed z of -1.25 and reactivates a preview that HideModePreview turned off.
            pv.Root.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.25f);

            Color c = GetModeColor(mode);
            float pulse = 1f + Mathf.Sin(Time.time * 12f) * 0.12f;
            pv.Ring.color = new Color(c.r, c.g, c.b, 0.95f);
            pv.Ring.transform.localScale = new Vector3(3.4f * pulse, 3.4f * pulse, 1f);
            pv.Core.color = new Color(c.r, c.g, c.b, 0.4f);
            pv.Core.transform.localScale = new Vector3(2.9f * pulse, 2.9f * pulse, 1f);
        }

        /// <summary>
        /// Only deactivates the preview; the object is kept for reuse by the next SyncModePreview.
        /// </summary>
        public void HideModePreview(int casterId)
        {
            if (_previews.TryGetValue(casterId, out var pv) && pv?.Root != null)
                pv.Root.SetActive(false);
        }

        /// <summary>
        /// Both branches check _listenerMutedByMod. Repeated true calls therefore keep the first
        /// saved volume, and a false call with no prior mute leaves the volume untouched.
        /// </summary>
        private void ApplySoundStolen(bool stolen)
        {
            _soundStolen = stolen;
            ModAssets.SetLocalHearingStolen(stolen);

            if (stolen && !_listenerMutedByMod)
            {
                // A volume of 0.01 or less is replaced by 1 when saved. For example, 0.005 is
                // saved as 1, so unmuting never restores near silence.
                _savedListenerVol = AudioListener.volume > 0.01f ? AudioListener.volume : 1f;
                AudioListener.volume = 0f;
                _listenerMutedByMod = true;
            }
            else if (!stolen && _listenerMutedByMod)
            {
                AudioListener.volume = _savedListenerVol;
                _listenerMutedByMod = false;
            }
        }

        /// <summary>
        /// Builds a screen-space overlay canvas on this object at sort order 220, scaled against
        /// 1920x1080. The full-screen tunnel image and the top-center banner both start hidden and
        /// ignore raycasts, so clicks pass through them.
        /// </summary>
        private void BuildUi()
        {
            var canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 220;

            var scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            // A value of 1 makes the scaling follow screen height only.
            scaler.matchWidthOrHeight = 1f;

            var visionGo = new GameObject("VisionTunnelOverlay");
            visionGo.transform.SetParent(transform, false);
            var visionRt = visionGo.AddComponent<RectTransform>();
            visionRt.anchorMin = Vector2.zero;
            visionRt.anchorMax = Vector2.one;
            visionRt.offsetMin = Vector2.zero;
            visionRt.offsetMax = Vector2.zero;
            _visionOverlay = visionGo.AddComponent<Image>();
            _visionOverlay.sprite = GetTunnelMaskSprite();
            // Starts with alpha 0; Update rewrites the color on every frame the image is enabled.
            _visionOverlay.color = new Color(0.03f, 0.01f, 0.06f, 0f);
            _visionOverlay.raycastTarget = false;
            _visionOverlay.enabled = false;

            _soundBannerGo = new GameObject("SoundStolenIndicator");
            _soundBannerGo.transform.SetParent(transform, false);
            var sbRt = _soundBannerGo.AddComponent<RectTransform>();
            sbRt.anchorMin = new Vector2(0.5f, 1f);
            sbRt.anchorMax = new Vector2(0.5f, 1f);
            sbRt.pivot = new Vector2(0.5f, 1f);
            // Hangs 26 units below the top edge and is 420 by 44 units.
            sbRt.anchoredPosition = new Vector2(0f, -26f);
            sbRt.sizeDelta = new Vector2(420f, 44f);

            var sbBg = _soundBannerGo.AddComponent<Image>();
            sbBg.color = new Color(0.08f, 0.06f, 0.14f, 0.78f);
            sbBg.raycastTarget = false;

            var textGo = new GameObject("Text");
            textGo.transform.SetParent(_soundBannerGo.transform, false);
            var tRt = textGo.AddComponent<RectTransform>();
            tRt.anchorMin = Vector2.zero;
            tRt.anchorMax = Vector2.one;
            tRt.offsetMin = Vector2.zero;
            tRt.offsetMax = Vector2.zero;
            _soundBannerText = textGo.AddComponent<Text>();
            _soundBannerText.font = ModUiStyle.GetFont();
            _soundBannerText.fontSize = 20;
            _soundBannerText.fontStyle = FontStyle.Bold;
            _soundBannerText.alignment = TextAnchor.MiddleCenter;
            _soundBannerText.color = new Color(1f, 0.82f, 0.25f, 1f);
            _soundBannerText.text = "SOFT & WET: ЗВУК УКРАДЕН";
            _soundBannerText.raycastTarget = false;
            _soundBannerGo.SetActive(false);
        }

        /// <summary>
        /// Generates the 256x256 texture once, with white pixels whose alpha grows with normalized
        /// distance d from the center. For d below 0.14 the alpha is 0.32, above 0.42 it is 0.985,
        /// and a smoothstep joins the two. The dark overlay tint therefore darkens the center
        /// least.
        /// </summary>
        private static Sprite GetTunnelMaskSprite()
        {
            if (_tunnelMaskSprite != null) return _tunnelMaskSprite;

            const int size = 256;
            var tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            // c is 127.5, so dx and dy run from -1 to 1 across the texture, and the corners reach
            // about d = 1.41.
            float c = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                for (int x = 0; x < size; x++)
                {
                    float dx = (x - c) / c;
                    float dy = (y - c) / c;
                    float d = Mathf.Sqrt(dx * dx + dy * dy);
                    float visible = Mathf.SmoothStep(0f, 1f, Mathf.InverseLerp(0.14f, 0.42f, d));
                    float dark = Mathf.Lerp(0.32f, 0.985f, visible);
                    tex.SetPixel(x, y, new Color(1f, 1f, 1f, dark));
                }
            }
            tex.Apply();
            // Uses pixelsPerUnit = size; on the UI Image, the stretched RectTransform sets the
            // drawn size.
            _tunnelMaskSprite = Sprite.Create(tex, new Rect(0, 0, size, size), new Vector2(0.5f, 0.5f), size);
            return _tunnelMaskSprite;
        }

        /// <summary>
        /// dt is unscaled and capped at 0.05, so fades continue when timeScale is 0 and don't jump
        /// after a stall. Vision fades in at 5.5 per second (about 0.18 s) and out at 3 per second
        /// (about 0.33 s); the sound banner moves at 6 per second both ways.
        /// </summary>
        private void Update()
        {
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            float visionTarget = _visionStolen ? 1f : 0f;
            _visionAlpha = Mathf.MoveTowards(_visionAlpha, visionTarget, dt * (_visionStolen ? 5.5f : 3f));
            if (_visionOverlay != null)
            {
                // Below an alpha of 0.01 the overlay is disabled instead of drawn fully
                // transparent.
                _visionOverlay.enabled = _visionAlpha > 0.01f;
                if (_visionOverlay.enabled)
                    _visionOverlay.color = new Color(0.03f, 0.01f, 0.07f, _visionAlpha);
            }

            // антибруд: игра может вернуть громкость
            if (_soundStolen && _listenerMutedByMod)
                AudioListener.volume = 0f;

            float soundTarget = _soundStolen ? 1f : 0f;
            _soundAlpha = Mathf.MoveTowards(_soundAlpha, soundTarget, dt * 6f);
            if (_soundBannerGo != null)
            {
                // Below an alpha of 0.05 the banner is hidden; its background keeps a fixed alpha
                // of 0.78 while it is shown.
                _soundBannerGo.SetActive(_soundAlpha > 0.05f);
                if (_soundBannerText != null)
                {
                    var col = _soundBannerText.color;
                    // The text flickers at 8 radians per second; with _soundAlpha at 1, its alpha
                    // ranges from 0.56 to 1.
                    col.a = _soundAlpha * (0.78f + 0.22f * Mathf.Sin(Time.unscaledTime * 8f));
                    _soundBannerText.color = col;
                }
            }
        }

        /// <summary>
        /// Restores a muted volume and also clears _soundStolen, so re-enabling does not mute again
        /// until SetLocalSoundStolen(true) is called.
        /// </summary>
        private void OnDisable()
        {
            ApplySoundStolen(false);
        }

        private void OnDestroy()
        {
            ApplySoundStolen(false);
            // Clears the static reference only when it points to this component, after which
            // EnsureInstance builds a new one.
            if (_instance == this) _instance = null;
        }

        /// <summary>
        /// Root parents Ring and Core, so destroying Root removes all three.
        /// </summary>
        private sealed class ModePreview
        {
            public GameObject Root;
            public SpriteRenderer Ring;
            public SpriteRenderer Core;
        }
    }
}
