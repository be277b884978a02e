/*
 * Harmony patches record which object a player is colliding with and periodically trigger lobby
 * achievement checks, and a static helper styles achievement cards, toasts and lobby badges with
 * animated rarity colours. The collision prefix stores the other object's instance id in static
 * slots that code running inside OnCollide can read, and the finalizer resets them to 0
 * afterwards. ModAchievementVfx maps rarity to looping colour palettes and builds procedural
 * sprites on first request, caching them. Its Apply methods put gradient text and outlines on Text
 * components and attach the card or badge effect components. AnimatedGradientText then recolours
 * each text vertex every frame from the palette, using the vertex's horizontal position and a
 * moving phase.
 */
using System;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Prefix publishes the ids before OnCollide runs and Finalizer resets them after it, so the
    /// ids are only set for the duration of one collision call; 0 means no object could be
    /// resolved.
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(PlayerCollision), "OnCollide")]
    internal static class Patch_AchPack2_ColliderDetect
    {
        /// <summary>
        /// Set on the first non-null collision. The FieldInfos are resolved from that first runtime
        /// type and reused for every later call. Any field that is not found stays null, and its
        /// branch in ExtractOtherGo is skipped.
        /// </summary>
        private static bool _probed;
        private static System.Reflection.FieldInfo _colPPField;
        private static System.Reflection.FieldInfo _colField;
        private static System.Reflection.FieldInfo _ppMonoField;
        private static System.Reflection.FieldInfo _ppFtField;

        /// <summary>
        /// The parameter name matches the patched method's parameter so Harmony can inject it. The
        /// arrow id is set only when the resolved object carries an Arrow component; otherwise both
        /// slots hold either the object id or 0.
        /// </summary>
        static void Prefix(CollisionInformation collision)
        {
            GameObject go = ExtractOtherGo(collision);
            ModAchievementsPack2.SetActiveCollidingGo(go != null ? go.GetInstanceID() : 0);
            ModAchievements.ActiveArrowInstanceId = go != null && go.GetComponent<Arrow>() != null ? go.GetInstanceID() : 0;
        }

        /// <summary>
        /// Harmony runs finalizers even when the original method throws, so a stale id cannot leak
        /// past this collision into unrelated code.
        /// </summary>
        static void Finalizer()
        {
            ModAchievementsPack2.SetActiveCollidingGo(0);
            ModAchievements.ActiveArrowInstanceId = 0;
        }

        /// <summary>
        /// Tries three sources in order: colliderPP.monobehaviourCollider, then
        /// colliderPP.fixTrans, then collider. It returns the GameObject of the first one that is a
        /// live Component, or null if none is.
        /// </summary>
        private static GameObject ExtractOtherGo(object colInfo)
        {
            if (colInfo == null) return null;
            if (!_probed)
            {
                _probed = true;
                Type t = colInfo.GetType();
                _colPPField = HarmonyLib.AccessTools.Field(t, "colliderPP");
                _colField   = HarmonyLib.AccessTools.Field(t, "collider");
                if (_colPPField != null)
                {
                    // The nested lookups use the field's declared type, not the runtime type of
                    // its value.
                    Type ppType = _colPPField.FieldType;
                    _ppMonoField = HarmonyLib.AccessTools.Field(ppType, "monobehaviourCollider");
                    _ppFtField   = HarmonyLib.AccessTools.Field(ppType, "fixTrans");
                }
            }
            // Reflection failures or invalid casts are swallowed, and the method falls through to
            // return null.
            try
            {
                if (_colPPField != null)
                {
                    object pp = _colPPField.GetValue(colInfo);
                    if (pp != null)
                    {
                        if (_ppMonoField != null)
                        {
                            Component c = _ppMonoField.GetValue(pp) as Component;
                            // The first test is a plain reference check. The cast to
                            // UnityEngine.Object uses Unity's overloaded equality, which also
                            // treats destroyed components as null.
                            if (c != null && (UnityEngine.Object)c != null) return c.gameObject;
                        }
                        if (_ppFtField != null)
                        {
                            Component c = _ppFtField.GetValue(pp) as Component;
                            if (c != null && (UnityEngine.Object)c != null) return c.gameObject;
                        }
                    }
                }
                if (_colField != null)
                {
                    Component c = _colField.GetValue(colInfo) as Component;
                    if (c != null && (UnityEngine.Object)c != null) return c.gameObject;
                }
            }
            catch { }
            return null;
        }
    }

    /// <summary>
    /// Runs after every SteamFrame.Update call and throttles the lobby check to every 30th call
    /// (30, 60, 90, ...).
    /// </summary>
    [HarmonyLib.HarmonyPatch(typeof(SteamFrame), "Update")]
    internal static class Patch_AchPack2_LobbyCheck
    {
        private static int _ticks;
        static void Postfix()
        {
            _ticks++;
            if (_ticks % 30 == 0)
                ModAchievementsPack2.CheckLobbyAchievements();
        }
    }

    /// <summary>
    /// All palettes are read-only arrays, and every palette repeats its first colour as its last
    /// entry, so EvaluatePalette blends seamlessly when t wraps from 1 back to 0.
    /// </summary>
    public static class ModAchievementVfx
    {
        // === PALETTES ===
        private static readonly Color[] PalHard = new Color[]
        {
            new Color(1f, 0.72f, 0.14f, 1f),
            new Color(1f, 0.38f, 0.12f, 1f),
            new Color(1f, 0.86f, 0.34f, 1f),
            new Color(1f, 0.72f, 0.14f, 1f)
        };

        private static readonly Color[] PalExtreme = new Color[]
        {
            new Color(1f, 0.24f, 0.32f, 1f),
            new Color(1f, 0.62f, 0.14f, 1f),
            new Color(1f, 0.18f, 0.56f, 1f),
            new Color(1f, 0.24f, 0.32f, 1f)
        };

        private static readonly Color[] PalImpossible = new Color[]
        {
            new Color(1f, 0.18f, 0.62f, 1f),
            new Color(1f, 0.78f, 0.16f, 1f),
            new Color(0.58f, 0.24f, 1f, 1f),
            new Color(1f, 0.18f, 0.62f, 1f)
        };

        private static readonly Color[] PalSecretUnlocked = new Color[]
        {
            new Color(0.66f, 0.26f, 1f, 1f),
            new Color(0.24f, 0.88f, 1f, 1f),
            new Color(1f, 0.34f, 0.84f, 1f),
            new Color(0.66f, 0.26f, 1f, 1f)
        };

        private static readonly Color[] PalSecretLocked = new Color[]
        {
            new Color(0.46f, 0.22f, 0.74f, 1f),
            new Color(0.26f, 0.16f, 0.52f, 1f),
            new Color(0.58f, 0.3f, 0.88f, 1f),
            new Color(0.46f, 0.22f, 0.74f, 1f)
        };

        /// <summary>
        /// Platinum uses six stops, so each blend segment covers a fifth of the cycle rather than a
        /// third.
        /// </summary>
        private static readonly Color[] PalPlatinum = new Color[]
        {
            new Color(0.92f, 0.98f, 1f, 1f),
            new Color(0.22f, 0.74f, 1f, 1f),
            new Color(0.2f, 0.36f, 1f, 1f),
            new Color(0.54f, 0.2f, 1f, 1f),
            new Color(0.22f, 0.78f, 1f, 1f),
            new Color(0.92f, 0.98f, 1f, 1f)
        };

        private static readonly Color[] PalPlatinumRim = new Color[]
        {
            new Color(0.2f, 0.64f, 1f, 1f),
            new Color(0.56f, 0.22f, 1f, 1f),
            new Color(0.36f, 0.88f, 1f, 1f),
            new Color(0.26f, 0.38f, 1f, 1f),
            new Color(0.2f, 0.64f, 1f, 1f)
        };

        /// <summary>
        /// Alpha 0.98 keeps these almost opaque; PlatinumOutlineCol is the outline passed in by
        /// every Apply method when platinum is active.
        /// </summary>
        public static readonly Color PlatinumVoidBg = new Color(0.045f, 0.055f, 0.135f, 0.98f);
        public static readonly Color PlatinumTextLight = new Color(0.84f, 0.93f, 1f, 1f);
        public static readonly Color PlatinumOutlineCol = new Color(0.06f, 0.04f, 0.18f, 0.98f);

        // === API ===
        public static bool IsPlatinum(string achievementId)
        {
            // Ordinal exact match against one id; a null id compares unequal and returns false.
            return string.Equals(achievementId, "gooner_boobs", StringComparison.Ordinal);
        }

        /// <summary>
        /// Precedence: platinum wins only for non-locked entries, a locked secret always gets the
        /// locked palette regardless of rarity, and then rarity decides. Rarities other than Hard,
        /// Extreme, Impossible and Secret return null, which the Apply methods treat as "no
        /// gradient".
        /// </summary>
        public static Color[] GetPalette(AchievementRarity rarity, bool isLockedSecret, bool isPlatinum = false)
        {
            if (isPlatinum && !isLockedSecret) return PalPlatinum;
            if (isLockedSecret) return PalSecretLocked;
            switch (rarity)
            {
                case AchievementRarity.Hard: return PalHard;
                case AchievementRarity.Extreme: return PalExtreme;
                case AchievementRarity.Impossible: return PalImpossible;
                case AchievementRarity.Secret: return PalSecretUnlocked;
            }
            return null;
        }

        public static Color[] GetPlatinumRimPalette() => PalPlatinumRim;

        /// <summary>
        /// Wraps t into [0,1) and spreads it over the segments. Example: 4 colours, t = 1.3 gives t
        /// = 0.3, f = 0.9, i = 0, n = 1, a 90% blend from colour 0 to colour 1. A negative t such
        /// as -0.2 wraps to 0.8. Null or empty palettes give white.
        /// </summary>
        public static Color EvaluatePalette(Color[] palette, float t)
        {
            if (palette == null || palette.Length == 0) return Color.white;
            if (palette.Length == 1) return palette[0];
            t = Mathf.Repeat(t, 1f);
            float f = t * (palette.Length - 1);
            int i = Mathf.FloorToInt(f);
            // The Min keeps the upper index inside the array.
            int n = Mathf.Min(i + 1, palette.Length - 1);
            return Color.Lerp(palette[i], palette[n], f - i);
        }

        // === SPRITES ===
        private static Sprite _starSprite;
        /// <summary>
        /// Builds a 64x64 white texture once and caches it. The Unity null check means a destroyed
        /// sprite is rebuilt. At 64 pixels per unit the sprite is one unit across.
        /// </summary>
        public static Sprite GetStarSprite()
        {
            if (_starSprite != null) return _starSprite;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            // cx = 31.5, so dx and dy run from 0 at the centre to 1 at the edge pixels.
            float cx = (64 - 1) * 0.5f;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float dx = Mathf.Abs((x - cx) / cx);
                    float dy = Mathf.Abs((y - cx) / cx);
                    // Exponents below 1 make the iso-lines concave, producing a four-pointed star.
                    // Example: on the axis at dx = 0.5, the metric is about 0.70 and core is (1.05
                    // - 0.70) * 2.2, about 0.77.
                    float starMetric = Mathf.Pow(dx, 0.52f) + Mathf.Pow(dy, 0.52f);
                    float core = Mathf.Clamp01((1.05f - starMetric) * 2.2f);
                    float glow = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy));
                    float a = Mathf.Clamp01(core + glow * glow * 0.45f);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            _starSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            return _starSprite;
        }

        private static Sprite _blackStarSprite;
        /// <summary>
        /// Same star shape with a slightly sharper exponent, split into bands by the metric: solid
        /// black up to 0.8, a black-to-white ramp up to 0.95, then a fading white halo. Example:
        /// metric 0.875 gives grad 0.5, mid grey.
        /// </summary>
        public static Sprite GetBlackStarSprite()
        {
            if (_blackStarSprite != null) return _blackStarSprite;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            float cx = (64 - 1) * 0.5f;
            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = Mathf.Abs((x - cx) / cx);
                    float dy = Mathf.Abs((y - cx) / cx);
                    
                    float starMetric = Mathf.Pow(dx, 0.48f) + Mathf.Pow(dy, 0.48f);
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    
                    if (starMetric <= 0.8f)
                    {
                        t.SetPixel(x, y, new Color(0f, 0f, 0f, 1f));
                    }
                    else if (starMetric <= 0.95f)
                    {
                        float grad = (starMetric - 0.8f) / 0.15f;
                        t.SetPixel(x, y, new Color(grad, grad, grad, 1f));
                    }
                    else
                    {
                        // Bright white outer glowing border shell
                        float borderGlow = Mathf.Clamp01(1f - (starMetric - 0.95f) / 0.34f);
                        // borderGlow reaches zero at a metric of 1.29. The radial term adds a soft
                        // round halo that is gone before the texture edge.
                        float radialGlow = Mathf.Clamp01(1f - dist * 1.05f);
                        float a = Mathf.Clamp01(borderGlow * borderGlow * 0.92f + radialGlow * radialGlow * 0.36f);
                        t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                    }
                }
            }
            t.Apply();
            _blackStarSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            return _blackStarSprite;
        }

        private static Sprite _flareSprite;
        /// <summary>
        /// Builds a 96x96 flare from streaks and a core whose alphas are squared or weighted, then
        /// summed.
        /// </summary>
        public static Sprite GetFlareSprite()
        {
            if (_flareSprite != null) return _flareSprite;
            Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            float cx = (96 - 1) * 0.5f;
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float dx = Mathf.Abs((x - cx) / cx);
                    float dy = Mathf.Abs((y - cx) / cx);

                    // Horizontal cross-flash streak
                    float horiz = Mathf.Clamp01(1f - dy * 7.5f) * Mathf.Clamp01(1f - dx);
                    // Vertical cross-flash streak
                    float vert = Mathf.Clamp01(1f - dx * 5.2f) * Mathf.Clamp01(1f - dy * 1.15f);
                    // 45-degree Diagonal crossing rays
                    float diagA = Mathf.Clamp01(1f - Mathf.Abs(dx - dy) * 6.5f) * Mathf.Clamp01(1f - (dx + dy) * 0.95f) * 0.55f;
                    // Round shimmering core glow
                    float core = Mathf.Clamp01(1f - Mathf.Sqrt(dx * dx + dy * dy) * 2.6f);

                    // The sum is clamped, so the centre, where every term is near 1, is fully
                    // opaque. The horizontal streak vanishes at dy of about 0.13 (about 6 pixels),
                    // and the vertical one at dx of about 0.19, so the horizontal streak is the
                    // thinner one.
                    float a = Mathf.Clamp01(core * core + horiz * horiz * 0.95f + vert * vert * 0.85f + diagA);
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            t.Apply();
            _flareSprite = Sprite.Create(t, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 96f);
            return _flareSprite;
        }

        private static Sprite _sheenSprite;
        /// <summary>
        /// Produces a soft diagonal band. d is the horizontal distance from a line through the
        /// centre slanted by 0.42 per unit of v. The band fades to zero at d = 0.24, and squaring
        /// and the 0.85 factor cap its peak alpha. Example: u = 0.62, v = 0.5 gives d = 0.12, b =
        /// 0.5, alpha about 0.21.
        /// </summary>
        public static Sprite GetSheenSprite()
        {
            if (_sheenSprite != null) return _sheenSprite;
            Texture2D t = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 64; y++)
                for (int x = 0; x < 64; x++)
                {
                    float u = x / 63f;
                    float v = y / 63f;
                    float d = Mathf.Abs(u - 0.5f + (v - 0.5f) * 0.42f);
                    float b = Mathf.Clamp01(1f - d / 0.24f);
                    b = b * b * 0.85f;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, b));
                }
            t.Apply();
            _sheenSprite = Sprite.Create(t, new Rect(0, 0, 64, 64), new Vector2(0.5f, 0.5f), 64f);
            return _sheenSprite;
        }

        private static Sprite _topRibbonSprite;
        /// <summary>
        /// A 128x24 texture at 64 pixels per unit becomes a 2 by 0.375 unit ribbon. Alpha peaks in
        /// the middle row and centre column.
        /// </summary>
        public static Sprite GetTopRibbonSprite()
        {
            if (_topRibbonSprite != null) return _topRibbonSprite;
            Texture2D t = new Texture2D(128, 24, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            for (int y = 0; y < 24; y++)
            {
                // v is 1 at the top and bottom rows and 0 mid-height; vAlpha is squared below for
                // a sharper vertical falloff. Horizontally, 1 - u*u gives a broader parabolic
                // fade.
                float v = Mathf.Abs(y / 23f * 2f - 1f);
                float vAlpha = Mathf.Clamp01(1f - v);
                for (int x = 0; x < 128; x++)
                {
                    float u = Mathf.Abs(x / 127f * 2f - 1f);
                    float uAlpha = Mathf.Clamp01(1f - u * u);
                    float a = vAlpha * vAlpha * uAlpha;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, a));
                }
            }
            t.Apply();
            _topRibbonSprite = Sprite.Create(t, new Rect(0, 0, 128, 24), new Vector2(0.5f, 0.5f), 64f);
            return _topRibbonSprite;
        }

        private static Sprite _frameGlowSprite;
        /// <summary>
        /// A superellipse with exponent 4.5 gives a rounded-square ring.
        /// </summary>
        public static Sprite GetFrameGlowSprite()
        {
            if (_frameGlowSprite != null) return _frameGlowSprite;
            Texture2D t = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            float cx = (96 - 1) * 0.5f;
            for (int y = 0; y < 96; y++)
                for (int x = 0; x < 96; x++)
                {
                    float dx = Mathf.Abs((x - cx) / cx);
                    float dy = Mathf.Abs((y - cx) / cx);
                    float pow = Mathf.Pow(Mathf.Pow(dx, 4.5f) + Mathf.Pow(dy, 4.5f), 1f / 4.5f);
                    float targetRadius = 0.84f;
                    float distToTarget = Mathf.Abs(pow - targetRadius);
                    // Alpha is non-zero only where the superellipse radius lies between 0.68 and
                    // 1.0, peaking at 0.84. Example: on the x axis at dx = 0.92, the distance is
                    // 0.08, glow is 0.5 and alpha is 0.25 after squaring.
                    float glow = Mathf.Clamp01(1f - distToTarget / 0.16f);
                    glow = glow * glow;
                    t.SetPixel(x, y, new Color(1f, 1f, 1f, glow));
                }
            t.Apply();
            _frameGlowSprite = Sprite.Create(t, new Rect(0, 0, 96, 96), new Vector2(0.5f, 0.5f), 96f);
            return _frameGlowSprite;
        }

        // === TEXT GRADIENT ===
        public static void ApplyGradientText(Text txt, Color[] palette, float speed, bool addOutline,
            Color? outlineColor = null, float outlineSize = 1.6f)
        {
            // The text colour is set to white because the gradient effect replaces vertex RGB and
            // keeps only alpha. Existing Outlines are removed immediately so repeated calls never
            // stack outlines. Adding the new Outline after the gradient component means the
            // gradient runs first and the outline copies keep effectColor.
            if (txt == null) return;
            txt.color = Color.white;
            Outline[] olds = txt.GetComponents<Outline>();
            foreach (Outline o in olds) UnityEngine.Object.DestroyImmediate(o);
            AnimatedGradientText anim = txt.GetComponent<AnimatedGradientText>();
            if (anim == null) anim = txt.gameObject.AddComponent<AnimatedGradientText>();
            anim.enabled = true;
            anim.Configure(palette, speed);
            if (addOutline)
            {
                Outline ol = txt.gameObject.AddComponent<Outline>();
                ol.effectColor = outlineColor ?? new Color(0.05f, 0.08f, 0.16f, 0.94f);
                // The offset is (size, -size), so the outline shifts right and down.
                ol.effectDistance = new Vector2(outlineSize, -outlineSize);
            }
        }

        /// <summary>
        /// The gradient and outlines are disabled rather than removed. A later ApplyGradientText
        /// re-enables the gradient and destroys the disabled outlines.
        /// </summary>
        public static void DisableGradientText(Text txt, Color solidColor)
        {
            if (txt == null) return;
            AnimatedGradientText anim = txt.GetComponent<AnimatedGradientText>();
            if (anim != null) anim.enabled = false;
            foreach (Outline o in txt.GetComponents<Outline>()) o.enabled = false;
            txt.color = solidColor;
        }

        // === CARD APPLY ===
        public static void ApplyToCard(RectTransform cardOuterRt, RectTransform cardInnerRt,
            RectTransform iconRingRt, Text titleTxt, Text difficultyTxt, Image borderImg,
            AchievementRarity rarity, bool isUnlocked, bool isEquipped, string achievementId = null)
        {
            // Guards run in this order: missing transforms, then locked non-secret cards (left
            // unstyled), then Undefined/Normal (no palette). A locked Secret card continues with
            // the locked palette and Secret speed 0.44.
            if (cardOuterRt == null || cardInnerRt == null) return;
            bool locked = rarity == AchievementRarity.Secret && !isUnlocked;
            if (!isUnlocked && !locked) return;
            if (rarity == AchievementRarity.Undefined || rarity == AchievementRarity.Normal) return;
            bool platinum = IsPlatinum(achievementId) && isUnlocked;
            Color[] pal = GetPalette(rarity, locked, platinum);
            // Scroll speed: platinum 0.62, Secret 0.44, Impossible 0.58, and 0.34 for any other
            // rarity that reaches here.
            float speed = platinum ? 0.62f : (rarity == AchievementRarity.Secret ? 0.44f :
                         rarity == AchievementRarity.Impossible ? 0.58f : 0.34f);

            if (titleTxt != null && pal != null)
                ApplyGradientText(titleTxt, pal, speed, true, platinum ? (Color?)PlatinumOutlineCol : null, platinum ? 2.2f : 1.5f);

            // Locked secrets keep their plain difficulty text. The 1.15 factor makes the
            // difficulty line drift out of step with the title, and it gets an outline only when
            // platinum.
            if (difficultyTxt != null && pal != null && !locked)
                ApplyGradientText(difficultyTxt, pal, speed * 1.15f, platinum, platinum ? (Color?)PlatinumOutlineCol : null, 1.5f);

            // A new AchievementCardVfx is added on each call. The eighth Setup argument is false
            // here and true in ApplyToToast.
            AchievementCardVfx vfx = cardOuterRt.gameObject.AddComponent<AchievementCardVfx>();
            vfx.Setup(cardOuterRt, cardInnerRt, iconRingRt, borderImg, rarity, locked, isEquipped, false, platinum, titleTxt, difficultyTxt);
        }

        // === TOAST APPLY ===
        public static void ApplyToToast(RectTransform toastOuterRt, RectTransform toastInnerRt,
            RectTransform iconRingRt, Text titleTxt, Text headerTxt, AchievementRarity rarity, string achievementId = null)
        {
            // Toasts reuse one effect component and clear what it spawned before restyling, so
            // showing a toast again does not pile up effects.
            if (toastOuterRt == null || toastInnerRt == null) return;
            bool platinum = IsPlatinum(achievementId);
            Color[] pal = GetPalette(rarity, false, platinum);
            AchievementCardVfx vfx = toastOuterRt.GetComponent<AchievementCardVfx>()
                                  ?? toastOuterRt.gameObject.AddComponent<AchievementCardVfx>();
            vfx.ClearSpawned();
            if (pal != null)
            {
                if (titleTxt != null)
                    ApplyGradientText(titleTxt, pal, platinum ? 0.65f : 0.5f, true, platinum ? (Color?)PlatinumOutlineCol : null, platinum ? 2.2f : 1.5f);
                if (headerTxt != null)
                    ApplyGradientText(headerTxt, pal, platinum ? 0.72f : 0.58f, platinum, platinum ? (Color?)PlatinumOutlineCol : null, 1.4f);
            }
            else
            {
                // With no palette, both texts revert to solid colours, which removes any gradient
                // left from a previous toast.
                DisableGradientText(titleTxt, ModUiStyle.BoplNavy);
                DisableGradientText(headerTxt, ModAchievements.GetRarityColor(rarity));
            }
            // The rarity comparison depends on the enum's numeric order; platinum gets the border
            // effect regardless of rarity.
            if (rarity >= AchievementRarity.Hard || platinum)
            {
                Image borderImg = toastOuterRt.GetComponent<Image>();
                vfx.Setup(toastOuterRt, toastInnerRt, iconRingRt, borderImg, rarity, false, false, true, platinum, titleTxt, headerTxt);
            }
        }

        // === LOBBY BADGE ===
        public static void ApplyToLobbyBadge(RectTransform badgeCircleRt, Text pillLabelTxt,
            Image rarityRingImg, AchievementRarity rarity, string achievementId = null)
        {
            // The badge component is reused if present. Configure is called even when pal is null,
            // so the badge always gets the current rarity and platinum flag.
            if (badgeCircleRt == null) return;
            bool platinum = IsPlatinum(achievementId);
            Color[] pal = GetPalette(rarity, false, platinum);
            if (pillLabelTxt != null)
            {
                if (pal != null)
                    ApplyGradientText(pillLabelTxt, pal, platinum ? 0.65f : 0.52f, true, platinum ? (Color?)PlatinumOutlineCol : null, platinum ? 2.0f : 1.5f);
                else
                    DisableGradientText(pillLabelTxt, ModUiStyle.BoplNavy);
            }
            AchievementBadgeVfx vfx = badgeCircleRt.GetComponent<AchievementBadgeVfx>()
                                   ?? badgeCircleRt.gameObject.AddComponent<AchievementBadgeVfx>();
            vfx.Configure(badgeCircleRt, rarityRingImg, pillLabelTxt, rarity, platinum);
        }
    }

    /// <summary>
    /// A UI mesh effect that recolours text vertices with a scrolling palette. Update advances the
    /// phase and marks the mesh dirty, which makes Unity call ModifyMesh again.
    /// </summary>
    internal sealed class AnimatedGradientText : BaseMeshEffect
    {
        private Color[] _palette;
        private float _speed = 0.4f;
        private float _phase;
        /// <summary>
        /// The buffer is reused across rebuilds to avoid allocating a list each time.
        /// </summary>
        private readonly List<UIVertex> _verts = new List<UIVertex>(256);

        public void Configure(Color[] palette, float speed)
        {
            _palette = palette;
            _speed = speed;
            if (graphic != null) graphic.SetVerticesDirty();
        }

        void Update()
        {
            if (_palette == null || graphic == null) return;
            // Uses unscaled time so the animation runs while the game is paused, and caps each
            // frame at 0.05 s so a hitch does not jump the colours. Example: at speed 0.5 the
            // phase grows 0.5 per second, one full palette cycle every 2 s.
            _phase += Mathf.Min(Time.unscaledDeltaTime, 0.05f) * _speed;
            graphic.SetVerticesDirty();
        }

        public override void ModifyMesh(VertexHelper vh)
        {
            // Returns without changes when inactive or unconfigured, leaving the mesh as
            // generated.
            if (!IsActive() || _palette == null || _palette.Length == 0) return;
            _verts.Clear();
            vh.GetUIVertexStream(_verts);
            if (_verts.Count == 0) return;

            float minX = float.MaxValue, maxX = float.MinValue;
            for (int i = 0; i < _verts.Count; i++)
            {
                float x = _verts[i].position.x;
                if (x < minX) minX = x;
                if (x > maxX) maxX = x;
            }
            // The span is at least 1, so a zero-width mesh cannot divide by zero.
            float span = Mathf.Max(1f, maxX - minX);

            for (int i = 0; i < _verts.Count; i++)
            {
                UIVertex v = _verts[i];
                // rel runs 0..1 across the text. Scaled by 0.85, the text shows 85% of one cycle
                // at once, and subtracting the phase scrolls the colours. Example: x from -100 to
                // 100 puts x = 0 at rel 0.5, t = 0.425 - phase.
                float rel = (v.position.x - minX) / span;
                Color c = ModAchievementVfx.EvaluatePalette(_palette, rel * 0.85f - _phase);
                // Vertex alpha is kept, so fades on the Text still apply while its RGB is ignored.
                c.a = v.color.a / 255f;
                v.color = c;
                _verts[i] = v;
            }
            // GetUIVertexStream returns a triangle list, so the mesh is rebuilt with the matching
            // triangle-stream call.
            vh.Clear();
            vh.AddUIVertexTriangleStream(_verts);
        }
    }
}
