/*
 * Generates and caches white procedural sprites and a shared line material for ability effects,
 * and provides helpers that find slimes, read or overwrite object positions and velocities, and
 * apply radial blasts. Each sprite is built on its first request and kept in a static field, so
 * every caller shares one texture and tints it through the renderer color. Slime lookups read the
 * session's controller array by reflection and fall back to a scene-wide search, and
 * GetAliveSlimes and FindSlimeByPlayerId filter through IsSlimeValidAndAlive. ApplyRadialBlast
 * combines these: it ignites smoke, then kills or pushes slimes in range, then pushes BoplBody
 * objects and black holes.
 */
using System;
using System.Collections.Generic;
using BoplFixedMath;
using HarmonyLib;
using UnityEngine;

namespace BoplAnimePack.Abilities
{
    public static class VfxHelper
    {
        /// <summary>
        /// Each cache stays null until its getter first runs. Unity's == also treats a destroyed
        /// object as null, so a destroyed sprite is rebuilt on the next request.
        /// </summary>
        private static Sprite _circleSprite;
        private static Sprite _ringSprite;
        private static Sprite _softGlowSprite;
        private static Sprite _squareSprite;
        private static Sprite _vignetteSprite;
        private static Sprite _crescentSprite;
        /// <summary>
        /// One material is shared by every LineRenderer from CreateLineVisual, so changing its
        /// properties changes all of those lines.
        /// </summary>
        private static Material _lineMaterial;

        /// <summary>
        /// AccessTools.Field yields null when the field is not found, and every use below checks
        /// these for null before calling GetValue or SetValue.
        /// </summary>
        private static readonly System.Reflection.FieldInfo BlackHoleVelocityField =
            AccessTools.Field(typeof(BlackHole), "velocity");
        private static readonly System.Reflection.FieldInfo TimeStopSphereField =
            AccessTools.Field(typeof(TimeStop), "inversionSphere");
        private static readonly System.Reflection.FieldInfo SessionSelfRefField =
            AccessTools.Field(typeof(GameSessionHandler), "selfRef");
        private static readonly System.Reflection.FieldInfo SessionSlimesField =
            AccessTools.Field(typeof(GameSessionHandler), "slimeControllers");

        /// <summary>
        /// The material is created once and then returned on every call.
        /// </summary>
        public static Material GetLineMaterial()
        {
            if (_lineMaterial == null)
            {
                _lineMaterial = new Material(Shader.Find("Sprites/Default"));
            }

            return _lineMaterial;
        }

        /// <summary>
        /// Builds a 4x4 fully opaque white texture. A pixels-per-unit of 4 makes the sprite exactly
        /// one world unit square, so a transform's scale becomes its world size.
        /// </summary>
        public static Sprite GetSquareSprite()
        {
            if (_squareSprite != null) return _squareSprite;

            Texture2D texture = new Texture2D(4, 4, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[16];
            for (int i = 0; i < pixels.Length; i++)
            {
                pixels[i] = new Color32(255, 255, 255, 255);
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            // Every sprite here uses pixels-per-unit equal to its pixel width, so each spans 1x1
            // world units before scaling. CreateCircleVisual's diameter and FitSpriteToCamera's
            // width and height depend on this.
            _squareSprite = Sprite.Create(texture, new Rect(0f, 0f, 4f, 4f), new Vector2(0.5f, 0.5f), 4f);
            return _squareSprite;
        }

        /// <summary>
        /// Builds an anti-aliased filled disc. Alpha is clamp01((31.5 - dist) * 0.9): a pixel at
        /// distance 31 gets 0.45, which is byte 114, and anything at 31.5 or beyond is transparent,
        /// so the edge fades over about one pixel.
        /// </summary>
        public static Sprite GetCircleSprite()
        {
            if (_circleSprite != null) return _circleSprite;

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            // 31.5 is the midpoint between pixel indices 0 and 63, so the disc is centred on the
            // texture rather than on a pixel.
            float center = 31.5f;

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    byte alpha = (byte)(Mathf.Clamp01((center - dist) * 0.9f) * 255f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            _circleSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            return _circleSprite;
        }

        /// <summary>
        /// Distance is normalized so the texture edge is at 1. Alpha is (1 - d)^2.1, giving a glow
        /// that falls off steeply: at d = 0.5 alpha is about 0.233, which truncates to byte 59, and
        /// it is zero from d = 1 outward.
        /// </summary>
        public static Sprite GetSoftGlowSprite()
        {
            if (_softGlowSprite != null) return _softGlowSprite;

            Texture2D texture = new Texture2D(64, 64, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[64 * 64];
            float center = 31.5f;

            for (int y = 0; y < 64; y++)
            {
                for (int x = 0; x < 64; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // The exponent above 2 makes the glow drop faster than a plain square, keeping
                    // the bright part near the centre.
                    float alphaF = Mathf.Pow(Mathf.Clamp01(1.0f - dist), 2.1f);
                    pixels[y * 64 + x] = new Color32(255, 255, 255, (byte)(alphaF * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            _softGlowSprite = Sprite.Create(texture, new Rect(0f, 0f, 64f, 64f), new Vector2(0.5f, 0.5f), 64f);
            return _softGlowSprite;
        }

        /// <summary>
        /// Builds a ring with its outer edge at 46.5 px and its inner edge at 38 px, about 0.48 and
        /// 0.40 world units from the centre. Two edge fades are multiplied together.
        /// </summary>
        public static Sprite GetRingSprite()
        {
            if (_ringSprite != null) return _ringSprite;

            Texture2D texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[96 * 96];
            float center = 47.5f;
            float outerR = center - 1f;
            // The inner radius is 80% of the centre offset: 47.5 * 0.8 = 38.
            float innerR = center * 0.8f;

            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float dx = x - center;
                    float dy = y - center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    // Each fade reaches full strength 1.25 px inside its edge. At dist 42 both
                    // factors clamp to 1, giving 255. At dist 38.5 the inner factor is 0.4, giving
                    // byte 102.
                    float outerA = Mathf.Clamp01((outerR - dist) * 0.8f);
                    float innerA = Mathf.Clamp01((dist - innerR) * 0.8f);
                    pixels[y * 96 + x] = new Color32(255, 255, 255, (byte)(outerA * innerA * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            _ringSprite = Sprite.Create(texture, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f), 96f);
            return _ringSprite;
        }

        /// <summary>
        /// Builds a screen-darkening mask that is never fully clear in the middle. With t =
        /// clamp01((d - 0.3) / 0.85) and alpha = lerp(0.18, 0.96, t²), the centre gets byte 45. The
        /// middle of each edge (d = 1) gets t ≈ 0.824 and alpha ≈ 0.709, which is byte 180. The
        /// corners clamp to 0.96, which is byte 244.
        /// </summary>
        public static Sprite GetVignetteSprite()
        {
            if (_vignetteSprite != null) return _vignetteSprite;

            Texture2D texture = new Texture2D(128, 128, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[128 * 128];
            float center = 63.5f;

            for (int y = 0; y < 128; y++)
            {
                for (int x = 0; x < 128; x++)
                {
                    float dx = (x - center) / center;
                    float dy = (y - center) / center;
                    float dist = Mathf.Sqrt(dx * dx + dy * dy);
                    float t = Mathf.Clamp01((dist - 0.3f) / 0.85f);
                    // Squaring t keeps the ring around the centre fairly light and pushes most of
                    // the darkening toward the corners.
                    float alpha = Mathf.Lerp(0.18f, 0.96f, t * t);
                    pixels[y * 128 + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            _vignetteSprite = Sprite.Create(texture, new Rect(0f, 0f, 128f, 128f), new Vector2(0.5f, 0.5f), 128f);
            return _vignetteSprite;
        }

        /// <summary>
        /// Builds a crescent by keeping the part of a disc of radius 0.96 that lies outside a
        /// second disc of radius 0.72 centred at nx = -0.30, so the opening faces negative x. The
        /// point (0.8, 0) is fully opaque, while (0.3, 0) falls inside the inner disc and is
        /// transparent.
        /// </summary>
        public static Sprite GetCrescentSprite()
        {
            if (_crescentSprite != null) return _crescentSprite;

            Texture2D texture = new Texture2D(96, 96, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[96 * 96];
            float center = 47.5f;

            for (int y = 0; y < 96; y++)
            {
                for (int x = 0; x < 96; x++)
                {
                    float nx = (x - center) / center;
                    float ny = (y - center) / center;
                    float dOuter = Mathf.Sqrt(nx * nx + ny * ny);
                    float dInner = Mathf.Sqrt((nx + 0.30f) * (nx + 0.30f) + ny * ny);
                    // Both edges fade over 1/8 of a normalized unit. The test nx > -0.25 cuts the
                    // tips of the horns with a hard edge, removing points such as (-0.5, 0.7) that
                    // would otherwise pass both disc tests.
                    byte alpha = (dOuter <= 0.96f && dInner >= 0.72f && nx > -0.25f)
                        ? (byte)(Mathf.Clamp01((0.96f - dOuter) * 8f) * Mathf.Clamp01((dInner - 0.72f) * 8f) * 255f)
                        : (byte)0;
                    pixels[y * 96 + x] = new Color32(255, 255, 255, alpha);
                }
            }
            texture.SetPixels32(pixels);
            texture.Apply(false, false);

            _crescentSprite = Sprite.Create(texture, new Rect(0f, 0f, 96f, 96f), new Vector2(0.5f, 0.5f), 96f);
            return _crescentSprite;
        }

        /// <summary>
        /// This cache belongs to TryGetVanillaTimeStopSphere. The flag is set once and nothing in
        /// the class clears it, so the search runs at most once per process.
        /// </summary>
        private static bool _searchedVanillaTimeStop;
        private static Material _vanillaInversionMat;
        private static Sprite _vanillaInversionSprite;
        private static int _vanillaInversionLayerId;
        /// <summary>
        /// When no sphere is found, callers still receive this default order of 30, along with a
        /// null sprite and layer id 0.
        /// </summary>
        private static int _vanillaInversionOrder = 30;

        /// <summary>
        /// Searches once for the game's TimeStop inversion sphere renderer and copies its material,
        /// sprite, sorting layer and order. The result is true only when a material was captured.
        /// Every later call returns the same material copy, so callers share it. The material is a
        /// copy, so changes to it leave the game's own material untouched.
        /// </summary>
        public static bool TryGetVanillaTimeStopSphere(out Material mat, out Sprite sprite, out int layerId, out int order)
        {
            if (!_searchedVanillaTimeStop)
            {
                // The flag is set before the search, so a failed search is not repeated on later
                // calls.
                _searchedVanillaTimeStop = true;

                TimeStop timeStopInstance = null;
                // FindObjectsOfTypeAll also returns inactive objects and loaded prefab assets, so
                // a TimeStop can be found even when none is active in the scene. The first
                // instance is used.
                TimeStop[] instances = Resources.FindObjectsOfTypeAll<TimeStop>();
                if (instances != null && instances.Length > 0)
                {
                    timeStopInstance = instances[0];
                }

                if (timeStopInstance == null)
                {
                    // This fallback looks through NamedSpriteList entries named "TimeStop". It
                    // checks the associated object's children first, then the EffectOnEnter of its
                    // InstantAbility.
                    NamedSpriteList[] lists = Resources.FindObjectsOfTypeAll<NamedSpriteList>();
                    for (int l = 0; l < lists.Length && timeStopInstance == null; l++)
                    {
                        NamedSpriteList list = lists[l];
                        if (list == null || list.sprites == null) continue;

                        for (int i = 0; i < list.sprites.Count; i++)
                        {
                            if (list.sprites[i].name == "TimeStop" && list.sprites[i].associatedGameObject != null)
                            {
                                GameObject go = list.sprites[i].associatedGameObject;
                                timeStopInstance = go.GetComponentInChildren<TimeStop>(true);
                                if (timeStopInstance != null) break;

                                InstantAbility ia = go.GetComponent<InstantAbility>();
                                if (ia != null && ia.EffectOnEnter != null)
                                {
                                    timeStopInstance = ia.EffectOnEnter.GetComponentInChildren<TimeStop>(true);
                                }
                                // Only the first matching entry in a list is checked, whether or
                                // not it yields a TimeStop. The outer loop moves to the next list
                                // only while nothing has been found.
                                break;
                            }
                        }
                    }
                }

                if (timeStopInstance != null && TimeStopSphereField != null)
                {
                    // The as cast yields null if the reflected value is not a SpriteRenderer,
                    // which skips the capture.
                    SpriteRenderer sr = TimeStopSphereField.GetValue(timeStopInstance) as SpriteRenderer;
                    if (sr != null && sr.sharedMaterial != null)
                    {
                        _vanillaInversionMat = new Material(sr.sharedMaterial);
                        // If the renderer has no sprite, the procedural circle is used so callers
                        // always receive a drawable sprite alongside the material.
                        _vanillaInversionSprite = sr.sprite != null ? sr.sprite : GetCircleSprite();
                        _vanillaInversionLayerId = sr.sortingLayerID;
                        _vanillaInversionOrder = sr.sortingOrder;

                        Plugin.Log?.LogInfo("[VFX] Vanilla TimeStop inversion shader found! Mat=" + sr.sharedMaterial.name);
                    }
                }
            }

            mat = _vanillaInversionMat;
            sprite = _vanillaInversionSprite;
            layerId = _vanillaInversionLayerId;
            order = _vanillaInversionOrder;
            return mat != null;
        }

        /// <summary>
        /// Creates a new GameObject at z = -1 that the caller must later destroy. Because each
        /// sprite is one world unit wide, a scale equal to diameter gives that world diameter. If
        /// both ring and softGlow are set, ring wins.
        /// </summary>
        public static SpriteRenderer CreateCircleVisual(string name, Vec2 pos, float diameter, Color color, int sortingOrder = 25, bool ring = false, bool softGlow = false)
        {
            GameObject go = new GameObject(name);
            go.transform.position = new Vector3((float)pos.x, (float)pos.y, -1f);
            go.transform.localScale = new Vector3(diameter, diameter, 1f);

            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = ring ? GetRingSprite() : (softGlow ? GetSoftGlowSprite() : GetCircleSprite());
            sr.color = color;
            sr.sortingOrder = sortingOrder;
            return sr;
        }

        /// <summary>
        /// The overlay is fitted to the main camera only once, at creation. If the camera moves or
        /// zooms, FitSpriteToCamera must be called again. With no main camera the overlay stays at
        /// the origin at scale 1.
        /// </summary>
        public static SpriteRenderer CreateScreenOverlay(string name, Color color, bool vignette = true, int sortingOrder = 300)
        {
            GameObject go = new GameObject(name);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = vignette ? GetVignetteSprite() : GetSquareSprite();
            sr.color = color;
            sr.sortingOrder = sortingOrder;
            FitSpriteToCamera(sr);
            return sr;
        }

        /// <summary>
        /// Centres the sprite on the camera at z = -2 and stretches it over the view. In
        /// orthographic mode, height is 2.4 × orthographicSize, which is 20% more than the visible
        /// 2 × size. Width is height × max(1.2, aspect). For size 10 at 16:9 this gives 24 × 42.7.
        /// Perspective cameras get a fixed height of 48.
        /// </summary>
        public static void FitSpriteToCamera(SpriteRenderer sr)
        {
            if (sr == null) return;

            Camera cam = Camera.main;
            if (cam == null) return;

            Vector3 camPos = cam.transform.position;
            sr.transform.position = new Vector3(camPos.x, camPos.y, -2f);

            // The 1.2 floor on the aspect keeps the width at least 1.2 times the height, even for
            // narrow or portrait views.
            float worldH = cam.orthographic ? cam.orthographicSize * 2.4f : 48f;
            float worldW = worldH * Mathf.Max(1.2f, cam.aspect);
            sr.transform.localScale = new Vector3(worldW, worldH, 1f);
        }

        /// <summary>
        /// Lines use world-space positions and the shared material from GetLineMaterial. The caller
        /// fills all posCount positions and owns the created GameObject.
        /// </summary>
        public static LineRenderer CreateLineVisual(string name, float width, Color color, int sortingOrder = 26, int posCount = 2)
        {
            GameObject go = new GameObject(name);
            LineRenderer lr = go.AddComponent<LineRenderer>();
            lr.material = GetLineMaterial();
            lr.startWidth = width;
            lr.endWidth = width;
            lr.startColor = color;
            lr.endColor = color;
            lr.positionCount = posCount;
            lr.useWorldSpace = true;
            lr.sortingOrder = sortingOrder;
            lr.numCapVertices = 4;
            lr.numCornerVertices = 2;
            return lr;
        }

        /// <summary>
        /// Returns a unit direction. The aim vector is used first, then the movement input, and
        /// each is accepted only if its squared length exceeds 0.01, meaning a length above 0.1.
        /// For example, an aim of (0.05, 0.05) has a squared length of 0.005 and is ignored. When
        /// neither qualifies, or the player is null, the result is right or left according to
        /// fallbackInfo's facing.
        /// </summary>
        public static Vec2 GetSafeAimVector(Player player, PlayerInfo fallbackInfo)
        {
            if (player != null)
            {
                Vec2 aim = player.AimVector();
                if (Vec2.SqrMagnitude(aim) > (Fix)0.01)
                {
                    return Vec2.NormalizedSafe(aim);
                }

                Vec2 input = player.InputVector();
                if (Vec2.SqrMagnitude(input) > (Fix)0.01)
                {
                    return Vec2.NormalizedSafe(input);
                }
            }

            return fallbackInfo.isFacingRight ? Vec2.right : Vec2.left;
        }

        /// <summary>
        /// Reads the static selfRef with GetValue(null), then that session's slimeControllers
        /// array. The returned array is the session's own array object, not a copy. A scene-wide
        /// FindObjectsOfType is used when a reflected field, the session or a non-empty array is
        /// missing.
        /// </summary>
        public static SlimeController[] GetAllSessionSlimes()
        {
            if (SessionSelfRefField != null && SessionSlimesField != null)
            {
                object session = SessionSelfRefField.GetValue(null);
                if (session != null)
                {
                    SlimeController[] controllers = SessionSlimesField.GetValue(session) as SlimeController[];
                    if (controllers != null && controllers.Length > 0)
                    {
                        return controllers;
                    }
                }
            }

            return UnityEngine.Object.FindObjectsOfType<SlimeController>();
        }

        /// <summary>
        /// Prefers the slime's own body while its GameObject is active. Otherwise it uses the
        /// PlayerBody on the active player collision object. As a last resort it returns sc.body,
        /// which may be inactive or null.
        /// </summary>
        public static PlayerBody GetActivePlayerBody(SlimeController sc)
        {
            if (sc == null || sc.IsDestroyed) return null;

            if (sc.gameObject.activeInHierarchy && sc.body != null)
                return sc.body;

            var pc = sc.GetActivePlayerCollision();
            if (pc != null && !pc.IsDestroyed)
            {
                var pBody = pc.GetComponent<PlayerBody>();
                if (pBody != null) return pBody;
            }

            return sc.body;
        }

        /// <summary>
        /// Uses the same order as GetActivePlayerBody, then adds fallbacks: the collision object's
        /// FixTransform, then the slime's body even if inactive, then the player record's position.
        /// Vec2.zero is returned when all of these fail, and also for a null slime.
        /// </summary>
        public static Vec2 GetSlimePosition(SlimeController sc)
        {
            if (sc == null) return Vec2.zero;

            if (sc.gameObject.activeInHierarchy && sc.body != null)
            {
                return sc.body.position;
            }

            var pc = sc.GetActivePlayerCollision();
            if (pc != null && !pc.IsDestroyed)
            {
                PlayerBody pb = pc.GetComponent<PlayerBody>();
                if (pb != null) return pb.position;

                FixTransform ft = pc.GetComponent<FixTransform>();
                if (ft != null && !ft.IsDestroyed) return ft.position;
            }

            if (sc.body != null) return sc.body.position;

            var player = PlayerHandler.Get()?.GetPlayer(sc.GetPlayerId());
            if (player != null) return player.Position;

            return Vec2.zero;
        }

        /// <summary>
        /// A slime counts as valid and alive only if it is not destroyed, has a body with an
        /// undestroyed FixTransform, and has a player record that reports IsAlive. It must also
        /// have either an active GameObject or an active, undestroyed player collision object.
        /// </summary>
        public static bool IsSlimeValidAndAlive(SlimeController sc)
        {
            if (sc == null || sc.IsDestroyed) return false;
            if (sc.body == null || sc.body.fixtrans == null || sc.body.fixtrans.IsDestroyed) return false;

            var player = PlayerHandler.Get()?.GetPlayer(sc.GetPlayerId());
            if (player == null || !player.IsAlive) return false;

            if (sc.gameObject.activeInHierarchy) return true;

            var pc = sc.GetActivePlayerCollision();
            return pc != null && !pc.IsDestroyed && pc.gameObject.activeInHierarchy;
        }

        /// <summary>
        /// Merges the session array with a scene-wide search and keeps session order first. The
        /// HashSet ensures each controller is tested and added at most once. When
        /// GetAllSessionSlimes has already fallen back to the scene search, the second pass adds
        /// nothing new.
        /// </summary>
        public static List<SlimeController> GetAliveSlimes()
        {
            List<SlimeController> slimes = new List<SlimeController>();
            HashSet<SlimeController> added = new HashSet<SlimeController>();

            var sessionControllers = GetAllSessionSlimes();
            if (sessionControllers != null)
            {
                for (int i = 0; i < sessionControllers.Length; i++)
                {
                    var sc = sessionControllers[i];
                    // added.Add runs before the alive check, so a controller rejected in the first
                    // pass is not tested again in the second.
                    if (sc != null && added.Add(sc) && IsSlimeValidAndAlive(sc))
                    {
                        slimes.Add(sc);
                    }
                }
            }

            // The is pattern also rejects a null result, so no separate null check is needed.
            if (UnityEngine.Object.FindObjectsOfType<SlimeController>() is SlimeController[] fallbackList)
            {
                foreach (var sc in fallbackList)
                {
                    if (sc != null && added.Add(sc) && IsSlimeValidAndAlive(sc))
                    {
                        slimes.Add(sc);
                    }
                }
            }

            return slimes;
        }

        /// <summary>
        /// Returns the first controller with the given player id that passes IsSlimeValidAndAlive.
        /// Session controllers are checked before the scene search. Returns null when none
        /// qualifies.
        /// </summary>
        public static SlimeController FindSlimeByPlayerId(int playerId)
        {
            var sessionControllers = GetAllSessionSlimes();
            if (sessionControllers != null)
            {
                for (int i = 0; i < sessionControllers.Length; i++)
                {
                    if (sessionControllers[i] != null && sessionControllers[i].GetPlayerId() == playerId && IsSlimeValidAndAlive(sessionControllers[i]))
                        return sessionControllers[i];
                }
            }

            if (UnityEngine.Object.FindObjectsOfType<SlimeController>() is SlimeController[] fallbackList)
            {
                foreach (var sc in fallbackList)
                {
                    if (sc != null && sc.GetPlayerId() == playerId && IsSlimeValidAndAlive(sc))
                        return sc;
                }
            }

            return null;
        }

        /// <summary>
        /// Applies the force to the body from GetActivePlayerBody. If that body's PlayerPhysics is
        /// grounded, it is ungrounded first, so the force acts on a body no longer flagged as
        /// grounded. Nothing happens when no body is found.
        /// </summary>
        public static void AddForceToSlime(SlimeController sc, Vec2 force)
        {
            if (sc == null) return;
            PlayerBody pb = GetActivePlayerBody(sc);
            if (pb != null)
            {
                var pp = pb.GetComponent<PlayerPhysics>();
                if (pp != null && pp.IsGrounded()) pp.UnGround(true, false);
                pb.AddForce(force);
            }
        }

        /// <summary>
        /// Moves a slime instantly and replaces both of its velocity parts. The body's position,
        /// prevPosition and FixTransform are all set to the target so none of them keeps the old
        /// location. The Unity transform is then synced and the collider refreshed. If the active
        /// collision object is a separate GameObject, the same values are mirrored onto it.
        /// </summary>
        public static void TeleportSlime(SlimeController sc, Vec2 targetPos, Vec2 newSelfVel, Vec2 newExtVel)
        {
            if (sc == null || sc.body == null || sc.body.fixtrans == null) return;

            // The slime's own physics is ungrounded unconditionally. The separate collision object
            // further down is ungrounded only when it reports being grounded.
            if (sc.playerPhysics != null) sc.playerPhysics.UnGround(true, false);

            sc.body.position = targetPos;
            sc.body.fixtrans.position = targetPos;
            sc.body.prevPosition = targetPos;
            sc.body.selfImposedVelocity = newSelfVel;
            sc.body.externalVelocity = newExtVel;
            sc.body.fixtrans.SyncTransform();

            var slimeCollider = sc.GetComponent<IPhysicsCollider>();
            if (slimeCollider != null) slimeCollider.UpdatePhysicsPositions();

            var pc = sc.GetActivePlayerCollision();
            // The check against sc.gameObject avoids writing the same body twice when the
            // collision object is the slime itself.
            if (pc != null && !pc.IsDestroyed && pc.gameObject != sc.gameObject)
            {
                var pcPhys = pc.GetComponent<PlayerPhysics>();
                if (pcPhys != null && pcPhys.IsGrounded()) pcPhys.UnGround(true, false);

                PlayerBody pBody = pc.GetComponent<PlayerBody>();
                if (pBody != null)
                {
                    pBody.position = targetPos;
                    pBody.prevPosition = targetPos;
                    pBody.selfImposedVelocity = newSelfVel;
                    pBody.externalVelocity = newExtVel;
                    if (pBody.fixtrans != null && !pBody.fixtrans.IsDestroyed)
                    {
                        pBody.fixtrans.position = targetPos;
                        pBody.fixtrans.SyncTransform();
                    }
                }
                else
                {
                    // A collision object without a PlayerBody only has its position moved; its
                    // velocities are not touched.
                    FixTransform ft = pc.GetComponent<FixTransform>();
                    if (ft != null && !ft.IsDestroyed)
                    {
                        ft.position = targetPos;
                        ft.SyncTransform();
                    }
                }

                var pcCollider = pc.GetComponent<IPhysicsCollider>();
                if (pcCollider != null) pcCollider.UpdatePhysicsPositions();
            }
        }

        /// <summary>
        /// Returns the first velocity it can read. For a slime this is the sum of self-imposed and
        /// external velocity. Next come a black hole's private velocity field, then a DPhysics
        /// circle, box or rounded rect, each only if initialized, enabled and not destroyed.
        /// Vec2.zero is returned when nothing matches or the lookup throws.
        /// </summary>
        public static Vec2 GetObjectVelocity(GameObject go)
        {
            if (go == null) return Vec2.zero;

            SlimeController sc = go.GetComponent<SlimeController>();
            if (sc != null && sc.body != null)
            {
                return sc.body.selfImposedVelocity + sc.body.externalVelocity;
            }

            BlackHole bh = go.GetComponent<BlackHole>();
            if (bh != null && BlackHoleVelocityField != null)
            {
                return (Vec2)BlackHoleVelocityField.GetValue(bh);
            }

            try
            {
                DPhysicsCircle circle = go.GetComponent<DPhysicsCircle>();
                if (circle != null && circle.initHasBeenCalled && circle.enabled && !circle.IsDestroyed) return circle.velocity;

                DPhysicsBox box = go.GetComponent<DPhysicsBox>();
                if (box != null && box.initHasBeenCalled && box.enabled && !box.IsDestroyed) return box.velocity;

                DPhysicsRoundedRect round = go.GetComponent<DPhysicsRoundedRect>();
                if (round != null && round.initHasBeenCalled && round.enabled && !round.IsDestroyed) return round.velocity;
            }
            catch (Exception) { }

            return Vec2.zero;
        }

        /// <summary>
        /// For a slime, this teleports it with self velocity zero and external velocity vel.
        /// Otherwise it moves the FixTransform, or the Unity transform while keeping its z, then
        /// writes velocity into the first matching physics type. A destroyed FixTransform makes the
        /// call do nothing at all.
        /// </summary>
        public static void SetObjectPositionAndVelocity(GameObject go, Vec2 pos, Vec2 vel)
        {
            if (go == null) return;

            SlimeController sc = go.GetComponent<SlimeController>();
            if (sc != null)
            {
                TeleportSlime(sc, pos, Vec2.zero, vel);
                return;
            }

            FixTransform ft = go.GetComponent<FixTransform>();
            if (ft != null)
            {
                if (ft.IsDestroyed) return;
                ft.position = pos;
                ft.SyncTransform();
            }
            else
            {
                go.transform.position = new Vector3((float)pos.x, (float)pos.y, go.transform.position.z);
            }

            // Any exception ends the remaining steps silently, so the object may keep its new
            // position without the new velocity.
            try
            {
                BlackHole bh = go.GetComponent<BlackHole>();
                if (bh != null)
                {
                    if (BlackHoleVelocityField != null) BlackHoleVelocityField.SetValue(bh, vel);
                    if (bh.dCircle != null && bh.dCircle.initHasBeenCalled && bh.dCircle.enabled && !bh.dCircle.IsDestroyed)
                    {
                        bh.dCircle.position = pos;
                        bh.dCircle.velocity = vel;
                        bh.dCircle.UpdatePhysicsPositions();
                    }
                    // A black hole returns here, so the generic circle, box and collider updates
                    // below never run for it.
                    return;
                }

                DPhysicsCircle circle = go.GetComponent<DPhysicsCircle>();
                if (circle != null && circle.initHasBeenCalled && circle.enabled && !circle.IsDestroyed)
                {
                    circle.position = pos;
                    circle.velocity = vel;
                    circle.UpdatePhysicsPositions();
                }

                DPhysicsBox box = go.GetComponent<DPhysicsBox>();
                if (box != null && box.initHasBeenCalled && box.enabled && !box.IsDestroyed)
                {
                    box.position = pos;
                    box.velocity = vel;
                    box.UpdatePhysicsPositions();
                }

                // The rounded rect only gets its velocity here; its position comes from the
                // FixTransform written above.
                DPhysicsRoundedRect round = go.GetComponent<DPhysicsRoundedRect>();
                if (round != null && round.initHasBeenCalled && round.enabled && !round.IsDestroyed)
                {
                    round.velocity = vel;
                }

                var collider = go.GetComponent<IPhysicsCollider>();
                if (collider != null && collider.enabled)
                {
                    collider.UpdatePhysicsPositions();
                }
            }
            catch (Exception) { }
        }

        /// <summary>
        /// Ignites every active FlammableSmoke within the radius, with the boundary counted as
        /// inside. Smoke that AnimePackManager reports as confusion smoke is skipped. Position
        /// comes from the FixTransform when present, otherwise from the Unity transform.
        /// </summary>
        public static void IgniteSmokeInRadius(Vec2 center, Fix radius)
        {
            foreach (var smoke in UnityEngine.Object.FindObjectsOfType<FlammableSmoke>())
            {
                if (smoke == null || !smoke.gameObject.activeInHierarchy) continue;
                if (AnimePackManager.IsConfusionSmoke(smoke)) continue;

                FixTransform ft = smoke.GetComponent<FixTransform>();
                Vec2 pos = ft != null ? ft.position : (Vec2)smoke.transform.position;
                if (Vec2.Distance(center, pos) <= radius) smoke.Ignite();
            }
        }

        /// <summary>
        /// Steps run in order: optional smoke ignition, then slimes, then BoplBody objects, then
        /// black holes. The owner filter and the DimensionIsolation check apply only to slimes, so
        /// objects and black holes in range are pushed regardless of dimension.
        /// </summary>
        public static void ApplyRadialBlast(Vec2 center, Fix radius, Fix forceStrength, int killerId, bool killPlayers, bool hurtOwner, bool igniteSmoke, CauseOfDeath cause)
        {
            if (igniteSmoke)
            {
                IgniteSmokeInRadius(center, radius);
            }

            var slimes = GetAliveSlimes();
            for (int i = 0; i < slimes.Count; i++)
            {
                SlimeController victim = slimes[i];
                int victimId = victim.GetPlayerId();
                if (!hurtOwner && victimId == killerId) continue;

                if (!DimensionIsolation.AreInSameDimension(killerId, victimId)) continue;

                Vec2 victimPos = GetSlimePosition(victim);
                Fix dist = Vec2.Distance(center, victimPos);
                if (dist > radius) continue;

                // Killing uses the active collision object, falling back to the regular one, and
                // passes killerId and cause through to killPlayer.
                if (killPlayers)
                {
                    var pc = victim.GetActivePlayerCollision() ?? victim.GetPlayerCollision();
                    if (pc != null) pc.killPlayer(killerId, true, false, cause);
                }
                else
                {
                    // Below a distance of 0.05 the direction from the centre is unreliable, so the
                    // slime is pushed straight up. The scale is (1 - dist/radius) + 0.35. For
                    // radius 10 and distance 5 the push is 0.85 × forceStrength. At the centre it
                    // is 1.35, and at the rim it is 0.35.
                    Vec2 dir = dist > (Fix)0.05 ? Vec2.NormalizedSafe(victimPos - center) : Vec2.up;
                    Fix strength = Fix.One - Fix.Clamp01(dist / radius);
                    AddForceToSlime(victim, dir * forceStrength * (strength + (Fix)0.35));
                }
            }

            foreach (var obj in UnityEngine.Object.FindObjectsOfType<BoplBody>())
            {
                if (obj == null || !obj.gameObject.activeInHierarchy) continue;
                // Sticky rounded rectangles are skipped and never pushed by the blast.
                if (obj.GetComponent<StickyRoundedRectangle>() != null) continue;

                FixTransform ft = obj.GetFixTransform();
                if (ft == null || ft.IsDestroyed) continue;

                Fix dist = Vec2.Distance(center, ft.position);
                if (dist > radius) continue;

                Vec2 dir = dist > (Fix)0.05 ? Vec2.NormalizedSafe(ft.position - center) : Vec2.up;
                Fix strength = Fix.One - Fix.Clamp01(dist / radius);
                // Objects use a smaller minimum of 0.25 and apply the force as an impulse.
                obj.AddForce(dir * forceStrength * (strength + (Fix)0.25), ForceMode2D.Impulse);
            }

            foreach (var bh in UnityEngine.Object.FindObjectsOfType<BlackHole>())
            {
                if (bh == null || !bh.gameObject.activeInHierarchy) continue;
                FixTransform ft = bh.GetComponent<FixTransform>();
                if (ft == null || ft.IsDestroyed) continue;
                Fix dist = Vec2.Distance(center, ft.position);
                if (dist > radius) continue;

                Vec2 dir = dist > (Fix)0.05 ? Vec2.NormalizedSafe(ft.position - center) : Vec2.up;
                // Black holes get a flat half-strength push with no distance falloff.
                bh.AddForce(dir * forceStrength * (Fix)0.5);
            }
        }
    }
}
