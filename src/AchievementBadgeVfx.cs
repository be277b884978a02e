/*
 * Draws animated rarity effects around an achievement badge and its tag pill. Configure first
 * calls Clear to remove earlier effects, then tints the pill and builds an aura and an optional
 * star burst. It then adds either black stars circling a player frame (platinum inside
 * "BAP_LobbyBadge") or stars circling the badge. Update runs every frame and drives all colours,
 * positions and sizes from one accumulated time value. It does nothing until Configure has set a
 * non-null palette, and OnDestroy calls Clear so created objects and pill colours are restored.
 */
using System;
using System.Collections.Generic;
using BepInEx;
using BepInEx.Configuration;
using BoplAnimePack;
using BoplAnimePack.Abilities;
using HarmonyLib;
using UnityEngine;
using UnityEngine.Events;
using UnityEngine.EventSystems;
using UnityEngine.UI;

namespace BoplAnimePack
{
    internal sealed class AchievementBadgeVfx : MonoBehaviour
    {
        /// <summary>
        /// Motion data for one orbiting star. BaseAngle is a phase offset in radians. Radius is the
        /// orbit radius for badge sparks, but for frame stars it is the extra distance past the
        /// frame's half-size.
        /// </summary>
        private sealed class OrbitSpark
        {
            public RectTransform Rt;
            public Image Img;
            public float BaseAngle;
            public float Radius;
            public float Speed;
            public float Size;
            public bool IsBlackStar;
        }

        private Image _rarityRingImg;
        private AchievementRarity _rarity;
        private bool _isPlatinum;
        private Color[] _palette;
        /// <summary>
        /// Grows by unscaled delta clamped to 0.05 s. Effects keep moving when timeScale is zero,
        /// and a long frame hitch advances the animation by at most 0.05 s.
        /// </summary>
        private float _time;
        /// <summary>
        /// These objects are parented to the badge circle, not to _fxRoot, so Clear must destroy
        /// each one itself.
        /// </summary>
        private readonly List<OrbitSpark> _sparks = new List<OrbitSpark>();
        /// <summary>
        /// These live under _frameFxRoot and are destroyed along with it, so Clear only empties the
        /// list.
        /// </summary>
        private readonly List<OrbitSpark> _frameBlackStars = new List<OrbitSpark>();
        private GameObject _fxRoot;
        private Image _auraImg;
        private RectTransform _burstRt;
        private Image _burstImg;

        private RectTransform _playerFrameRt;
        private GameObject _frameFxRoot;
        private Image _frameGlowImg;

        private Image _pillFillImg;
        private Image _pillBorderImg;
        private GameObject _pillFlareGo;
        private RectTransform _pillFlareRt;
        private Image _pillFlareImg;

        public void Configure(RectTransform badgeCircleRt, Image rarityRingImg, Text pillLabelTxt, AchievementRarity rarity, bool isPlatinum = false)
        {
            // Reconfiguring without this would stack a second set of effects and leave the old
            // pill tint in place.
            Clear();
            _rarityRingImg = rarityRingImg;
            _rarity = rarity;
            _isPlatinum = isPlatinum;
            _palette = ModAchievementVfx.GetPalette(rarity, false, isPlatinum);

            // Register the pill for dynamic tag color sync
            if (pillLabelTxt != null && pillLabelTxt.transform.parent != null)
            {
                var contentGo = pillLabelTxt.transform.parent;
                var pillGo = contentGo.parent;
                // The pill is found by hierarchy: the label's parent holds the fill Image, and
                // that object's parent must be named "TagPill" and holds the border Image.
                if (pillGo != null && pillGo.name == "TagPill")
                {
                    _pillFillImg = contentGo.GetComponent<Image>();
                    _pillBorderImg = pillGo.GetComponent<Image>();

                    if (isPlatinum)
                    {
                        if (_pillFillImg != null)
                            _pillFillImg.color = ModAchievementVfx.PlatinumVoidBg;
                            
                        // Attach inner-pill breathing flare
                        _pillFlareGo = new GameObject("PillThinkeboneFlare");
                        // Parented to the label so the flare moves with it; last sibling draws it
                        // after any other children of the label.
                        _pillFlareGo.transform.SetParent(pillLabelTxt.transform, false);
                        _pillFlareGo.transform.SetAsLastSibling();
                        
                        _pillFlareRt = _pillFlareGo.AddComponent<RectTransform>();
                        _pillFlareRt.anchorMin = new Vector2(0.5f, 0.5f);
                        _pillFlareRt.anchorMax = new Vector2(0.5f, 0.5f);
                        _pillFlareRt.sizeDelta = new Vector2(46f, 30f);
                        
                        _pillFlareImg = _pillFlareGo.AddComponent<Image>();
                        _pillFlareImg.sprite = ModAchievementVfx.GetFlareSprite();
                        _pillFlareImg.raycastTarget = false;
                    }
                    else
                    {
                        // Default to BoplBlue pill fill and BoplNavy border
                        if (_pillFillImg != null)
                            _pillFillImg.color = ModUiStyle.BoplBlue;
                        if (_pillBorderImg != null)
                            _pillBorderImg.color = ModUiStyle.BoplNavy;
                    }
                }
            }

            // Pill colours are set even when this returns early. If the palette is null, Update
            // also stops at its first check, so the pill keeps its static colours.
            if (badgeCircleRt == null || _palette == null) return;

            var starSprite = ModAchievementVfx.GetStarSprite();
            var blackStarSprite = ModAchievementVfx.GetBlackStarSprite();

            _fxRoot = new GameObject("LobbyBadgeFx");
            _fxRoot.transform.SetParent(badgeCircleRt, false);
            // First sibling makes the aura and burst draw behind the badge's existing contents.
            _fxRoot.transform.SetAsFirstSibling();

            var fxRt = _fxRoot.AddComponent<RectTransform>();
            fxRt.anchorMin = new Vector2(0.5f, 0.5f);
            fxRt.anchorMax = new Vector2(0.5f, 0.5f);
            fxRt.sizeDelta = badgeCircleRt.sizeDelta;

            var auraGo = new GameObject("Aura");
            auraGo.transform.SetParent(fxRt, false);
            var auraRt = auraGo.AddComponent<RectTransform>();
            auraRt.anchorMin = new Vector2(0.5f, 0.5f);
            auraRt.anchorMax = new Vector2(0.5f, 0.5f);
            auraRt.sizeDelta = badgeCircleRt.sizeDelta * (isPlatinum ? 1.85f : 1.65f);
            _auraImg = auraGo.AddComponent<Image>();
            _auraImg.sprite = VfxHelper.GetSoftGlowSprite();
            _auraImg.raycastTarget = false;

            // Only Impossible, Secret or platinum badges get the rotating star burst.
            if (rarity == AchievementRarity.Impossible || rarity == AchievementRarity.Secret || isPlatinum)
            {
                var burstGo = new GameObject("StarBurst");
                burstGo.transform.SetParent(fxRt, false);
                _burstRt = burstGo.AddComponent<RectTransform>();
                _burstRt.anchorMin = new Vector2(0.5f, 0.5f);
                _burstRt.anchorMax = new Vector2(0.5f, 0.5f);
                _burstRt.sizeDelta = badgeCircleRt.sizeDelta * (isPlatinum ? 1.65f : 1.5f);
                _burstImg = burstGo.AddComponent<Image>();
                _burstImg.sprite = isPlatinum ? blackStarSprite : starSprite;
                _burstImg.raycastTarget = false;
            }

            // Identify if this is in the Custom Player Frame (BAP_LobbyBadge)
            bool isPlayerFrame = badgeCircleRt.transform.parent != null && badgeCircleRt.transform.parent.name == "BAP_LobbyBadge";

            // A platinum badge inside the player frame gets frame effects, and the return at the
            // end of this block skips the badge sparks.
            if (isPlatinum && isPlayerFrame)
            {
                _playerFrameRt = badgeCircleRt.transform.parent.GetComponent<RectTransform>();
                _frameFxRoot = new GameObject("PlatinumPlayerFrameFx");
                _frameFxRoot.transform.SetParent(_playerFrameRt, false);
                _frameFxRoot.transform.SetAsLastSibling();

                var frameFxRt = _frameFxRoot.AddComponent<RectTransform>();
                frameFxRt.anchorMin = Vector2.zero;
                frameFxRt.anchorMax = Vector2.one;
                frameFxRt.offsetMin = Vector2.zero;
                frameFxRt.offsetMax = Vector2.zero;

                // Neon pulsing glow
                var glowGo = new GameObject("FrameNeonGlow");
                glowGo.transform.SetParent(_frameFxRoot.transform, false);
                var glowRt = glowGo.AddComponent<RectTransform>();
                glowRt.anchorMin = Vector2.zero;
                glowRt.anchorMax = Vector2.one;
                glowRt.offsetMin = new Vector2(-14f, -14f);
                glowRt.offsetMax = new Vector2(14f, 14f);
                _frameGlowImg = glowGo.AddComponent<Image>();
                _frameGlowImg.sprite = ModAchievementVfx.GetFrameGlowSprite();
                _frameGlowImg.raycastTarget = false;

                // Black stars orbiting the frame
                int frameStarCount = 8;
                for (int i = 0; i < frameStarCount; i++)
                {
                    var bsGo = new GameObject($"FrameBlackStar_{i}");
                    bsGo.transform.SetParent(_frameFxRoot.transform, false);
                    var bsRt = bsGo.AddComponent<RectTransform>();
                    bsRt.anchorMin = new Vector2(0.5f, 0.5f);
                    bsRt.anchorMax = new Vector2(0.5f, 0.5f);
                    var bsImg = bsGo.AddComponent<Image>();
                    bsImg.sprite = blackStarSprite;
                    bsImg.raycastTarget = false;

                    // Eight stars sit 45° apart. Even ones are 7 units past the frame edge at size
                    // 24, odd ones 12 units past at size 17. They all share one speed, so their
                    // spacing never changes.
                    _frameBlackStars.Add(new OrbitSpark
                    {
                        Rt = bsRt,
                        Img = bsImg,
                        BaseAngle = (float)i * Mathf.PI * 2f / frameStarCount,
                        Radius = i % 2 == 0 ? 7f : 12f,
                        Speed = 1.35f,
                        Size = i % 2 == 0 ? 24f : 17f,
                        IsBlackStar = true
                    });
                }
                return;
            }

            // Platinum 8, Secret 6, Impossible 5, Extreme 3, any other rarity 0. With 0 the loop
            // body never runs, so the division by sparkCount is never reached.
            int sparkCount = isPlatinum ? 8 : (rarity == AchievementRarity.Secret ? 6 : (rarity == AchievementRarity.Impossible ? 5 : rarity == AchievementRarity.Extreme ? 3 : 0));
            for (int i = 0; i < sparkCount; i++)
            {
                var sparkGo = new GameObject($"OrbitSpark_{i}");
                sparkGo.transform.SetParent(badgeCircleRt, false);
                sparkGo.transform.SetAsLastSibling();
                var rt = sparkGo.AddComponent<RectTransform>();
                rt.anchorMin = new Vector2(0.5f, 0.5f);
                rt.anchorMax = new Vector2(0.5f, 0.5f);
                var img = sparkGo.AddComponent<Image>();
                img.sprite = isPlatinum ? blackStarSprite : starSprite;
                img.raycastTarget = false;

                // Odd sparks orbit in reverse at 80% speed. Example for Impossible with i=1:
                // radius 21+3.5=24.5, speed 2.6×-0.8=-2.08 rad/s, size 11+3=14, base angle 2π/5.
                _sparks.Add(new OrbitSpark
                {
                    Rt = rt,
                    Img = img,
                    BaseAngle = (float)i * Mathf.PI * 2f / sparkCount,
                    Radius = isPlatinum ? (i % 2 == 0 ? 28f : 35f) : 21f + (i % 2) * 3.5f,
                    Speed = (isPlatinum ? 2.1f : (rarity == AchievementRarity.Impossible ? 2.6f : 1.9f)) * (i % 2 == 0 ? 1f : -0.8f),
                    Size = isPlatinum ? (i % 2 == 0 ? 20f : 14f) : ((rarity == AchievementRarity.Secret ? 12f : 11f) + (i % 2) * 3f),
                    IsBlackStar = isPlatinum
                });
            }
        }

        /// <summary>
        /// Every step checks for null first, so repeated calls are harmless. Pill colours go back
        /// to blue fill and navy border before the references are dropped, which undoes the
        /// platinum void fill.
        /// </summary>
        private void Clear()
        {
            if (_pillFillImg != null)
            {
                _pillFillImg.color = ModUiStyle.BoplBlue;
                _pillFillImg = null;
            }
            if (_pillBorderImg != null)
            {
                _pillBorderImg.color = ModUiStyle.BoplNavy;
                _pillBorderImg = null;
            }

            if (_pillFlareGo != null)
            {
                UnityEngine.Object.Destroy(_pillFlareGo);
                _pillFlareGo = null;
                _pillFlareRt = null;
                _pillFlareImg = null;
            }

            if (_fxRoot != null)
            {
                UnityEngine.Object.Destroy(_fxRoot);
                _fxRoot = null;
            }
            if (_frameFxRoot != null)
            {
                UnityEngine.Object.Destroy(_frameFxRoot);
                _frameFxRoot = null;
            }
            _auraImg = null;
            _burstRt = null;
            _burstImg = null;
            _frameGlowImg = null;
            _playerFrameRt = null;
            // Sparks are children of the badge circle, not _fxRoot, so destroying _fxRoot would
            // leave them behind.
            for (int i = 0; i < _sparks.Count; i++)
                if (_sparks[i]?.Rt != null)
                    UnityEngine.Object.Destroy(_sparks[i].Rt.gameObject);

            _sparks.Clear();
            _frameBlackStars.Clear();
        }

        /// <summary>
        /// Without this, sparks and the pill flare parented outside this object would outlive it,
        /// and the pill would keep its tint.
        /// </summary>
        private void OnDestroy()
        {
            Clear();
        }

        private void Update()
        {
            // A null palette means Configure has not run, or it produced no palette.
            if (_palette == null) return;
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.05f);

            // Platinum animates from the rim palette; for platinum, _palette only acts as the gate
            // above.
            Color[] activePalette = _isPlatinum ? ModAchievementVfx.GetPlatinumRimPalette() : _palette;
            
            // Base Breathing Color
            float baseSpeed = _isPlatinum ? 0.52f : 0.35f;
            // Every effect below derives its colour from this one value, so they all shift in
            // step.
            Color breathingColor = ModAchievementVfx.EvaluatePalette(activePalette, _time * baseSpeed);

            // Sync Ring and platinum Pill border
            if (_rarityRingImg != null) _rarityRingImg.color = breathingColor;
            // The non-platinum border is left at the navy set in Configure.
            if (_isPlatinum && _pillBorderImg != null)
                _pillBorderImg.color = breathingColor;

            // Update Inner-Pill Flare Sprint breathing
            if (_pillFlareRt != null && _pillFlareImg != null)
            {
                // The flare sweeps ±28 units sideways. Scale runs 0.5–1.1, and alpha runs
                // 0.43–0.93 in phase with the scale, because both use sin(_time×5).
                float sprintX = Mathf.Sin(_time * 1.9f) * 28f;
                _pillFlareRt.anchoredPosition = new Vector2(sprintX, 0f);

                float scalePulse = 0.8f + 0.3f * Mathf.Sin(_time * 5.0f);
                _pillFlareRt.localScale = new Vector3(scalePulse, scalePulse, 1f);

                Color flareCol = Color.Lerp(breathingColor, Color.white, 0.55f);
                flareCol.a = 0.68f + 0.25f * Mathf.Sin(_time * 5.0f);
                _pillFlareImg.color = flareCol;
            }

            // Aura transparent pulse
            if (_auraImg != null)
            {
                Color auraC = breathingColor;
                // Alpha swings between 0.20 and 0.70.
                auraC.a = 0.45f + 0.25f * Mathf.Sin(_time * 4.2f);
                _auraImg.color = auraC;
            }

            // Star burst rotation + prism flicker
            if (_burstRt != null && _burstImg != null)
            {
                // Spins at 55°/s for platinum and 36°/s otherwise. Alpha is fixed, so only the hue
                // changes.
                _burstRt.localRotation = Quaternion.Euler(0f, 0f, _time * (_isPlatinum ? 55f : 36f));
                var c = breathingColor;
                c.a = _isPlatinum ? 0.92f : 0.65f;
                _burstImg.color = c;
            }

            // Neon outline glow & BlackStars orbit for player frame
            if (_frameFxRoot != null && _playerFrameRt != null)
            {
                if (_frameGlowImg != null)
                {
                    var fc = breathingColor;
                    // Glow alpha swings between 0.36 and 0.88.
                    fc.a = 0.62f + 0.26f * Mathf.Sin(_time * 3.8f);
                    _frameGlowImg.color = fc;
                }

                // A rect of 12 units or less, such as a zero size, falls back to 112 so the stars
                // still orbit at a visible distance.
                float rectW = _playerFrameRt.rect.width > 12f ? _playerFrameRt.rect.width : 112f;
                float rectH = _playerFrameRt.rect.height > 12f ? _playerFrameRt.rect.height : 112f;
                float hw = rectW * 0.5f;
                float hh = rectH * 0.5f;

                for (int i = 0; i < _frameBlackStars.Count; i++)
                {
                    var spark = _frameBlackStars[i];
                    if (spark.Rt == null || spark.Img == null) continue;

                    float a = spark.BaseAngle + _time * spark.Speed;
                    float ex = Mathf.Cos(a);
                    float ey = Mathf.Sin(a);
                    float mag = 0.56f;
                    // Raising |cos| and |sin| to 0.56 while keeping their sign bends the ellipse
                    // toward the frame's rectangle. At 45°, 0.707 becomes about 0.824, pushing
                    // stars toward the corners.
                    float x = Mathf.Sign(ex) * Mathf.Pow(Mathf.Abs(ex), mag) * (hw + spark.Radius);
                    float y = Mathf.Sign(ey) * Mathf.Pow(Mathf.Abs(ey), mag) * (hh + spark.Radius);

                    spark.Rt.anchoredPosition = new Vector2(x, y);

                    // Size scales between 0.60 and 1.08, phase-shifted 1.1 rad per star. Rotation
                    // runs clockwise at 95°/s with a 45° offset per star.
                    float pulse = 0.84f + 0.24f * Mathf.Sin(_time * 4.8f + i * 1.1f);
                    spark.Rt.sizeDelta = new Vector2(spark.Size * pulse, spark.Size * pulse);
                    spark.Rt.localRotation = Quaternion.Euler(0f, 0f, -_time * 95f + i * 45f);

                    // The 0.14 offset per star makes colours ripple around the frame instead of
                    // all stars matching.
                    var c = ModAchievementVfx.EvaluatePalette(activePalette, _time * 0.5f + i * 0.14f);
                    c.a = 1f;
                    spark.Img.color = c;
                }
            }

            // Color-shifting orbit sparks (standard or platinum)
            for (int i = 0; i < _sparks.Count; i++)
            {
                var spark = _sparks[i];
                if (spark.Rt == null || spark.Img == null) continue;
                float a = spark.BaseAngle + _time * spark.Speed;
                // Plain circular orbit around the badge centre. Size pulses between 0.55 and 1.05,
                // and even and odd sparks spin in opposite directions at 120°/s.
                spark.Rt.anchoredPosition = new Vector2(Mathf.Cos(a) * spark.Radius, Mathf.Sin(a) * spark.Radius);
                float pulse = 0.8f + 0.25f * Mathf.Sin(_time * 5f + i);
                spark.Rt.sizeDelta = new Vector2(spark.Size * pulse, spark.Size * pulse);
                spark.Rt.localRotation = Quaternion.Euler(0f, 0f, _time * 120f * (i % 2 == 0 ? 1f : -1f));
                var c = ModAchievementVfx.EvaluatePalette(activePalette, _time * 0.45f + i * 0.16f);
                // Black stars stay fully opaque, while normal sparks are slightly translucent.
                c.a = spark.IsBlackStar ? 1f : 0.92f;
                spark.Img.color = c;
            }
        }
    }
}
