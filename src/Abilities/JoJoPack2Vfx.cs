/*
 * Draws the on-screen effects for the King Crimson, C-Moon and KQ-prefixed bomb abilities from one
 * host component that EnsureInstance creates on demand. Callers elsewhere use the public Start,
 * End, Sync, Attach and Play methods, which build SpriteRenderer GameObjects under one shared root
 * and record them in fields or in dictionaries keyed by player id. LateUpdate then animates each
 * effect with unscaled, capped frame time and destroys those that have finished. Short bursts all
 * go through AddTransient and UpdateTransients, while King Crimson also leaves behind an animated,
 * physics-driven copy of the caster's body. Game internals are read through reflected members, and
 * ClearAllInternal tears everything down.
 */
using System;
using System.Collections.Generic;
using System.Reflection;
using HarmonyLib;
using UnityEngine;
using BoplFixedMath;

namespace BoplAnimePack.Abilities
{
    public class JoJoPack2Vfx : MonoBehaviour
    {
        /// <summary>
        /// Reflection handles into game types, resolved once when the class loads. AccessTools
        /// yields null when a member cannot be found, and each use below checks for null (directly
        /// or with ?.), so that case only turns off the detail that depends on the member.
        /// </summary>
        private static readonly System.Reflection.MethodInfo CamAddTraumaMethod =
            AccessTools.Method(typeof(ShakableCamera), "AddTrauma");

        private static readonly System.Reflection.FieldInfo SlimeAnimDataField  = AccessTools.Field(typeof(SlimeController), "animData");

        private static readonly System.Reflection.FieldInfo SlimeBodyAnimatorField = AccessTools.Field(typeof(SlimeController), "bodyAnimator");

        private static readonly System.Reflection.FieldInfo SlimeIndicatorsField = AccessTools.Field(typeof(SlimeController), "AbilityReadyIndicators");

        private static readonly System.Reflection.FieldInfo SlimeAbilitiesField = AccessTools.Field(typeof(SlimeController), "abilities");

        private static readonly System.Reflection.FieldInfo AnimFpsField = AccessTools.Field(typeof(SpriteAnimator), "fps");

        private static readonly System.Reflection.FieldInfo AnimSpriteRenField  = AccessTools.Field(typeof(SpriteAnimator), "spriteRen");

        private static readonly System.Reflection.FieldInfo AnimDataDefaultDurField = AccessTools.Field(typeof(AnimationData), "defaultFrameDuration");

        private static readonly System.Reflection.FieldInfo KillZoneWaterHeightField  = AccessTools.Field(typeof(KillZone), "WaterHeight");

        private static readonly System.Reflection.FieldInfo SceneBoundsWaterHeightField  = AccessTools.Field(typeof(SceneBounds), "waterHeight");

        /// <summary>
        /// Single live component returned by EnsureInstance. OnDestroy nulls it only when it still
        /// points at this object, so a second host being destroyed cannot clear the reference to
        /// the first.
        /// </summary>
        private static JoJoPack2Vfx _instance;
        /// <summary>
        /// Cached result of ProbeSpriteFrameType: which field or property of a sprite frame holds
        /// its Sprite and which holds its duration. The flag is set on the first probe even when
        /// nothing matches, so the reflection search runs at most once per process.
        /// </summary>
        private static bool _spriteFrameProbed;
        private static System.Reflection.FieldInfo _sfSpriteField;
        private static System.Reflection.PropertyInfo _sfSpriteProp;
        private static System.Reflection.FieldInfo _sfDurField;
        private static System.Reflection.PropertyInfo _sfDurProp;

        /// <summary>
        /// Procedurally drawn textures, each built on first request by its Get...Sprite method and
        /// then reused. They are static, so every host instance shares them, and ClearAllInternal
        /// leaves them alive.
        /// </summary>
        private static Sprite _kcFractureSprite;
        private static Sprite _cmoonStreaksSprite;
        private static Sprite _diamondSprite;
        private static Sprite _arrowSprite;

        /// <summary>
        /// Parent of every GameObject this class creates, made lazily by EnsureRoot. Destroying it
        /// in ClearAllInternal also destroys the purple mines, mode previews, decoys and
        /// transients, which are only dropped from their collections there.
        /// </summary>
        private GameObject _root;

        // ====================================================================
        // King Crimson state
        // ====================================================================
        private GameObject _kcRoot;
        /// <summary>
        /// -1 means no local King Crimson effect is running. EndKingCrimson starts the exit fade
        /// only when the id it receives matches this value.
        /// </summary>
        private int _kcCasterId = -1;
        /// <summary>
        /// UpdateKingCrimson runs its hold branch while _kcActive is set and its 0.30 s fade branch
        /// while _kcExiting is set. EndKingCrimson moves the effect from the first to the second,
        /// and ClearKingCrimsonInternal clears both.
        /// </summary>
        private bool _kcActive;
        private bool _kcExiting;
        private float _kcElapsed;
        private float _kcExitElapsed;
        /// <summary>
        /// Counts time toward the next batch of enemy afterimages. It is reset to zero rather than
        /// reduced once it reaches KcGhostInterval, so batches are at least 0.11 s apart.
        /// </summary>
        private float _kcGhostTimer;

        /// <summary>
        /// The void, vignette and flash renderers are full-screen layers refit to the camera every
        /// frame. The other renderers here are world-space sprites placed at the caster.
        /// </summary>
        private SpriteRenderer _kcVoidOverlay;
        private SpriteRenderer _kcVignette;
        private SpriteRenderer _kcFlash;
        private SpriteRenderer _kcWaveOuter;
        private SpriteRenderer _kcWaveInner;
        private SpriteRenderer _kcCasterGlow;
        private SpriteRenderer _kcCasterRing;
        /// <summary>
        /// The capacities match the 28 stars and 6 glitch bars that StartKingCrimson creates. The
        /// renderers live under _kcRoot, so clearing the lists is enough once that root is
        /// destroyed.
        /// </summary>
        private readonly List<SpriteRenderer> _kcStars = new List<SpriteRenderer>(28);
        private readonly List<SpriteRenderer> _kcGlitchBars = new List<SpriteRenderer>(6);
        private readonly List<KcAfterimage> _kcAfterimages = new List<KcAfterimage>(48);

        /// <summary>
        /// One fading copy of an enemy sprite. Its alpha falls linearly from 0.58 to zero as Age
        /// reaches Life; at 0.21 s of a 0.42 s life it is 0.29.
        /// </summary>
        private class KcAfterimage
        {
            public SpriteRenderer Sr;
            public float Age;
            public float Life;
        }

        // ====================================================================
        // King Crimson duplicate — full body decoy (not a glow blob)
        // ====================================================================
        private readonly Dictionary<int, KcDecoy> _kcDecoys = new Dictionary<int, KcDecoy>();

        /// <summary>
        /// One copied SpriteRenderer of the caster. BaseLocalPos is its offset from the decoy
        /// Origin at spawn and is rotated by BodyRotationDeg every frame. Only the main body part
        /// receives animated sprites and, for a local caster, the two glitch ghosts.
        /// </summary>
        private class KcDecoyPart
        {
            public SpriteRenderer Main;
            public SpriteRenderer GlitchA;
            public SpriteRenderer GlitchB;
            public Vector3 BaseLocalPos;
            public Vector3 BaseScale;
            public Color BaseColor;
            public bool IsMainBody;
        }

        /// <summary>
        /// Copy of one ability-ready indicator that floats beside the decoy. Slots for other
        /// abilities mirror LiveSourceSr every frame. The King Crimson slot keeps its spawn-time
        /// look on its own Material copy, which has to be destroyed explicitly because Unity
        /// materials are not freed along with their GameObject.
        /// </summary>
        private class KcDecoyIndicator
        {
            public SpriteRenderer FakeSr;
            public SpriteRenderer LiveSourceSr;
            public Material OwnedMaterial;
            public Vector3 LocalOffset;
            public Vector3 CurrentWorldPos;
            public Vector3 BaseScale;
            public Color BaseColor;
            public bool IsKcSlot;
            public float Phase;
        }

        /// <summary>
        /// State of the body copy left behind for one caster. Origin is its world anchor. While
        /// IsGrounded is set it follows AttachedPlatform through AttachedLocalPos; otherwise
        /// Velocity moves it. After DissolveKcDecoy it fades over DissolveDuration and is then
        /// removed.
        /// </summary>
        private class KcDecoy
        {
            public int CasterId;
            public bool IsLocalCaster;
            public GameObject Root;
            public readonly List<KcDecoyPart> Parts = new List<KcDecoyPart>(4);
            public readonly List<KcDecoyIndicator> Indicators = new List<KcDecoyIndicator>(4);
            public readonly List<IdleFrameData> IdleFrames = new List<IdleFrameData>(16);
            public readonly List<IdleFrameData> FallFrames = new List<IdleFrameData>(8);
            public Vector3 Origin;
            public Vector2 Velocity;
            public bool IsGrounded;
            public float BodyRotationDeg;
            public StickyRoundedRectangle AttachedPlatform;
            public Vector3 AttachedLocalPos;
            public SpriteRenderer BaseRing;
            public int AnimIndex;
            public float AnimTimer;
            public bool WasAirborne;
            public float Age;
            public float GlitchTimer;
            public bool Dissolving;
            public float DissolveAge;
            public const float DissolveDuration = 0.26f;
        }

        // ====================================================================
        // C-Moon directional arrow above caster
        // ====================================================================
        private readonly Dictionary<int, CMoonArrowVfx> _cmArrows = new Dictionary<int, CMoonArrowVfx>();

        /// <summary>
        /// Aiming arrow for one caster, created by SyncCMoonArrow and hidden or shown rather than
        /// rebuilt on later calls.
        /// </summary>
        private class CMoonArrowVfx
        {
            public GameObject Root;
            public SpriteRenderer ArrowSr;
            public SpriteRenderer GlowSr;
            public SpriteRenderer RingSr;
            /// <summary>
            /// Set to 1 on a mode switch and lowered by UpdateCMoon at 4.5 per second, so a full
            /// pulse dies out after about 0.22 s. It enlarges the ring, glow and arrow and whitens
            /// the arrow.
            /// </summary>
            public float Pulse;
        }

        // ====================================================================
        // C-Moon victim marker + arrow VFX
        // ====================================================================
        private int _cmCasterId = -1;

        private bool _cmActive;
        private float _cmElapsed;
        /// <summary>
        /// Total effect length, at least 0.5 s. The last 0.35 s of it drive the exit fade in
        /// UpdateCMoon.
        /// </summary>
        private float _cmDuration;
        private GameObject _cmRoot;
        private SpriteRenderer _cmTint;
        private SpriteRenderer _cmStreaks;
        private SpriteRenderer _cmWave;
        private SpriteRenderer _cmAuraGlow;
        private SpriteRenderer _cmAuraRingA;
        private SpriteRenderer _cmAuraRingB;
        private readonly List<SpriteRenderer> _cmSparks = new List<SpriteRenderer>(18);
        /// <summary>
        /// Unit gravity direction that the sparks travel along. It falls back to straight up when
        /// the supplied vector is near zero.
        /// </summary>
        private Vector3 _cmGravDir3 = Vector3.up;

        /// <summary>
        /// Camera angle state. UpdateCMoonCamera resets all of it, and the main camera, whenever
        /// any part is nonzero or controlled, so the angle StartCMoon stores is cleared on the next
        /// LateUpdate and _camCurrentAngle reads as zero inside UpdateCMoon.
        /// </summary>
        private float _camCurrentAngle;
        private float _camAngleVelocity;
        private float _camTargetAngle;
        private bool _camRotationControlled;

        private static Sprite _cmoonCycleArrowsSprite;
        /// <summary>
        /// Original local rotation of each victim sprite, captured the first time it is turned, so
        /// RestoreAllCMoonOrientations can put every one back.
        /// </summary>
        private readonly Dictionary<SpriteRenderer, Quaternion> _cmSavedVictimRots = new Dictionary<SpriteRenderer, Quaternion>();

        // ====================================================================
        // Kira Yoshikage-style bomb position markers
        // ====================================================================
        private readonly Dictionary<int, KqBombMarker> _kqMarkers = new Dictionary<int, KqBombMarker>();
        /// <summary>
        /// Purple mine visuals and the transforms they follow, kept in step by the same owner key.
        /// UpdateKqPurpleMinesVfx drops an entry as soon as either side is gone.
        /// </summary>
        private readonly Dictionary<int, GameObject> _kqPurpleMines = new Dictionary<int, GameObject>();
        private readonly Dictionary<int, Transform> _kqPurpleTargets = new Dictionary<int, Transform>();
        /// <summary>
        /// One reusable preview object per owner, built by SyncKqModePreview and only deactivated
        /// by HideKqModePreview.
        /// </summary>
        private readonly Dictionary<int, GameObject> _kqModePreviews = new Dictionary<int, GameObject>();

        /// <summary>
        /// Marker over one owner's selected bomb. Age drives the pulse, the diamond's spin and bob,
        /// and the danger-ring flicker in UpdateKqMarkers.
        /// </summary>
        private class KqBombMarker
        {
            public int OwnerId;
            public Transform Target;
            public GameObject MarkerRoot;
            public SpriteRenderer OuterRing;
            public SpriteRenderer InnerDiamond;
            public SpriteRenderer DangerRing;
            public float Age;
        }

        // ====================================================================
        // Generic particle bursts
        // ====================================================================
        private readonly List<TransientEffect> _transients = new List<TransientEffect>(64);

        /// <summary>
        /// One self-animating sprite. UpdateTransients moves it from StartPos along Vel, eases its
        /// scale, lerps its colour, spins it, and destroys it once Age reaches Duration.
        /// </summary>
        private class TransientEffect
        {
            public SpriteRenderer Sr;
            public Vector3 StartPos;
            public Vector3 Vel;
            public float StartScale;
            public float EndScale;
            public Color StartColor;
            public Color EndColor;
            public float Age;
            public float Duration;
            public float SpinSpeed;
        }

        // ====================================================================
        // Animation frames extracted from the slime's animation data
        // ====================================================================
        private struct IdleFrameData
        {
            /// <summary>
            /// DurationSec is one frame's hold time, already converted from a frame count and
            /// clamped to 0.045–0.24 s by ExtractAnimationByName.
            /// </summary>
            public Sprite Sprite;
            public float DurationSec;
        }

        // ====================================================================
        // Instance
        // ====================================================================
        public static JoJoPack2Vfx EnsureInstance()
        {
            // The gameObject test covers the case where Unity has destroyed the host while the
            // static reference remains; a fresh host is then created.
            if (_instance != null && _instance.gameObject != null)
            {
                return _instance;
            }

            // The host needs no further setup: adding the component runs OnEnable, which
            // subscribes the camera callback, and LateUpdate starts driving every effect.
            GameObject host = new GameObject("BoplAnimePack_JoJoPack2VfxHost");
            _instance = host.AddComponent<JoJoPack2Vfx>();
            return _instance;
        }

        /// <summary>
        /// Does nothing when no host exists yet, so it can be called before any effect has been
        /// started.
        /// </summary>
        public static void ForceClearAll()
        {
            if (_instance != null)
            {
                _instance.ClearAllInternal();
            }
        }

        private void OnEnable()
        {
            // Unsubscribing first keeps a re-enable from registering the callback twice.
            Camera.onPreCull -= OnCameraPreCull;
            Camera.onPreCull += OnCameraPreCull;
        }

        private void OnDisable()
        {
            Camera.onPreCull -= OnCameraPreCull;
            // Puts the main camera back to identity rotation, so disabling the host cannot leave
            // the view turned.
            ResetCameraRotationImmediate();
        }

        private void OnDestroy()
        {
            Camera.onPreCull -= OnCameraPreCull;
            // Tears down every effect before the static reference is released, so no sprites,
            // decoys or owned materials outlive the host.
            ClearAllInternal();
            if (_instance == this)
            {
                _instance = null;
            }
        }

        private void OnCameraPreCull(Camera cam)
        {
            // Camera rotation is intentionally not applied to the main camera
            // because it causes an odd rotated-game perspective.
        }

        /// <summary>
        /// Zeroes the whole angle state and sets the main camera to identity rotation. It skips the
        /// camera step when no main camera exists.
        /// </summary>
        private void ResetCameraRotationImmediate()
        {
            _camCurrentAngle = 0f;
            _camAngleVelocity = 0f;
            _camTargetAngle = 0f;
            _camRotationControlled = false;

            Camera cam = Camera.main;
            if (cam != null)
            {
                cam.transform.rotation = Quaternion.identity;
            }
        }

        private void UpdateCMoonCamera(float dt)
        {
            // Resets only when some angle state is set, so in steady state it costs four
            // comparisons and leaves the camera alone.
            if (_camRotationControlled || _camCurrentAngle != 0f || _camAngleVelocity != 0f || _camTargetAngle != 0f)
            {
                ResetCameraRotationImmediate();
            }
        }

        private void EnsureRoot()
        {
            if (_root == null)
            {
                _root = new GameObject("JoJoPack2_VfxRoot");
            }
        }

        /// <summary>
        /// Ends the King Crimson effect and decoys, C-Moon and its arrows, camera state and bomb
        /// markers, then restores victim rotations. The remaining dictionaries are simply cleared
        /// because their GameObjects sit under _root, which is destroyed last.
        /// </summary>
        private void ClearAllInternal()
        {
            ClearKingCrimsonInternal();
            ClearAllKcDecoysInternal();
            ClearCMoonInternal();
            ClearAllCMoonArrowsInternal();
            ResetCameraRotationImmediate();
            ClearAllKqMarkersInternal();
            RestoreAllCMoonOrientations();
            _kqPurpleMines.Clear();
            _kqPurpleTargets.Clear();
            _kqModePreviews.Clear();
            _transients.Clear();

            if (_root != null)
            {
                Destroy(_root);
                _root = null;
            }
        }

        // ====================================================================
        // King Crimson effect
        // ====================================================================
        public void StartKingCrimson(int casterId, Vec2 origin)
        {
            // The root has to exist before anything is parented to it below and before
            // SpawnKcDecoy runs.
            EnsureRoot();

            // When the caster is not local, only the decoy is shown.
            if (!DimensionIsolation.IsPlayerLocalReliable(casterId))
            {
                // For such a caster SpawnKcDecoy also skips the ring, the glitch ghosts and the
                // spawn burst. _kcActive stays false, so a later EndKingCrimson only dissolves the
                // decoy.
                SpawnKcDecoy(casterId, VfxHelper.FindSlimeByPlayerId(casterId));
                return;
            }

            // Clearing first means a second start, by the same or another local caster, replaces
            // the previous overlays instead of stacking a second set.
            ClearKingCrimsonInternal();
            _kcCasterId = casterId;
            _kcActive = true;
            _kcExiting = false;
            _kcElapsed = 0f;
            _kcGhostTimer = 0f;

            // The z values of this class (-1.05 to -1.35) order these sprites slightly toward the
            // camera; sortingOrder then decides overlap within the same sorting layer.
            Vector3 pos = new Vector3((float)origin.x, (float)origin.y, -1.2f);
            _kcRoot = new GameObject("KC_VfxRoot");
            _kcRoot.transform.SetParent(_root.transform, false);

            // The overlays sit at orders 268–269, beneath stars at 272, afterimages at 274 and the
            // caster glow at 278–279. The flash at 289 covers everything. Void and vignette start
            // transparent and fade in over the intro.
            _kcVoidOverlay = CreateOverlay(_kcRoot.transform, "KC_Void", VfxHelper.GetSquareSprite(), new Color(0.16f, 0.01f, 0.04f, 0f), 268);
            _kcVignette = CreateOverlay(_kcRoot.transform, "KC_Vignette", VfxHelper.GetVignetteSprite(), new Color(0.32f, 0f, 0.05f, 0f), 269);
            _kcFlash = CreateOverlay(_kcRoot.transform, "KC_Flash", VfxHelper.GetSquareSprite(), new Color(1f, 0.16f, 0.22f, 0.62f), 289);

            // The outer wave uses the fracture texture and the inner wave a plain ring. Both
            // expand from the cast point and are deactivated once their animations end.
            _kcWaveOuter = CreateSprite(_kcRoot.transform, "KC_WaveOuter", GetKcFractureSprite(), pos, 1.5f, new Color(1f, 0.12f, 0.20f, 1f), 284);
            _kcWaveInner = CreateSprite(_kcRoot.transform, "KC_WaveInner", VfxHelper.GetRingSprite(), pos, 1.0f, new Color(1f, 0.82f, 0.85f, 0.95f), 285);
            _kcCasterGlow = CreateSprite(_kcRoot.transform, "KC_CasterGlow", VfxHelper.GetSoftGlowSprite(), pos, 4.2f, new Color(0.95f, 0.06f, 0.18f, 0.78f), 278);
            _kcCasterRing = CreateSprite(_kcRoot.transform, "KC_CasterRing", VfxHelper.GetRingSprite(), pos, 2.7f, new Color(1f, 0.25f, 0.35f, 0.90f), 279);

            // The decoy is spawned after the overlays exist, but its parts use the caster's own
            // sorting orders rather than the ones above.
            SpawnKcDecoy(casterId, VfxHelper.FindSlimeByPlayerId(casterId));

            Camera cam = Camera.main;
            // Without an orthographic camera the fallback half-height is 18, and without a camera
            // the width factor is 1.77. With orthographic size 10 and aspect 1.6, halfW is 16, so
            // stars land within ±15.2 by ±9.5 of the camera centre.
            Vector3 camCenter = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y, -1.1f) : pos;
            float halfH = cam != null && cam.orthographic ? cam.orthographicSize : 18f;
            float halfW = halfH * (cam != null ? Mathf.Max(1.3f, cam.aspect) : 1.77f);

            // The stars are placed once in world space around the camera at cast time, so they do
            // not follow a camera that moves afterwards.
            for (int i = 0; i < 28; i++)
            {
                Vector3 sp = camCenter + new Vector3(UnityEngine.Random.Range(-halfW * 0.95f, halfW * 0.95f),
                                                     UnityEngine.Random.Range(-halfH * 0.95f, halfH * 0.95f),
                                                     0f);
                float s = UnityEngine.Random.Range(0.22f, 0.68f);
                // Every third star (i = 0, 3, 6, ...) is pale pink and the rest red. All start
                // fully transparent until UpdateKingCrimson sets their alpha.
                Color c = (i % 3 == 0) ? new Color(1f, 0.86f, 0.88f, 0f) : new Color(1f, 0.16f, 0.28f, 0f);
                _kcStars.Add(CreateSprite(_kcRoot.transform, "KC_Star_" + i, VfxHelper.GetSoftGlowSprite(), sp, s, c, 272));
            }

            // The bars stay within the middle 80% of the width and 85% of the height. Their random
            // X scale of 0.9 to 2.1 times halfW lets many of them reach past the screen edges.
            for (int i = 0; i < 6; i++)
            {
                Vector3 gp = camCenter + new Vector3(UnityEngine.Random.Range(-halfW * 0.4f, halfW * 0.4f),
                                                     UnityEngine.Random.Range(-halfH * 0.85f, halfH * 0.85f),
                                                     -0.10f);
                SpriteRenderer bar = CreateSprite(_kcRoot.transform, "KC_Glitch_" + i, VfxHelper.GetSquareSprite(), gp, 1f, new Color(1f, 0.10f, 0.22f, 0.65f), 287);
                bar.transform.localScale = new Vector3(UnityEngine.Random.Range(halfW * 0.9f, halfW * 2.1f),
                                                       UnityEngine.Random.Range(0.25f, 0.95f),
                                                       1f);
                _kcGlitchBars.Add(bar);
            }

            // Camera shake goes through reflection and is skipped silently when no shakable camera
            // exists.
            TriggerCameraShake(0.38f);
        }

        public void EndKingCrimson(int casterId, Vec2 origin)
        {
            // The decoy is dissolved for every caster, local or not, before the local-effect
            // checks below, which only decide whether the screen overlays exit.
            DissolveKcDecoy(casterId, origin);

            // Returns when no local effect is active, or when the effect belongs to a different
            // caster, so one caster ending cannot close another caster's overlays.
            if (!_kcActive || _kcRoot == null || _kcCasterId != casterId)
            {
                return;
            }

            _kcActive = false;
            _kcExiting = true;
            _kcExitElapsed = 0f;

            Vector3 pos = new Vector3((float)origin.x, (float)origin.y, -1.2f);
            if (_kcWaveOuter != null)
            {
                _kcWaveOuter.gameObject.SetActive(true);
                _kcWaveOuter.transform.position = pos;
                // Restarts the outer wave at full size 44 even if its intro run had already
                // deactivated it. The exit branch then shrinks it toward 0.5 over 0.30 s.
                _kcWaveOuter.transform.localScale = new Vector3(44f, 44f, 1f);
                _kcWaveOuter.color = new Color(1f, 0.18f, 0.28f, 0.95f);
            }

            if (_kcFlash != null)
            {
                _kcFlash.color = new Color(1f, 0.88f, 0.90f, 0.55f);
            }

            TriggerCameraShake(0.30f);
        }

        /// <summary>
        /// One 0.28 s ring that grows from 1 to 4.6 while spinning at 160 degrees per second. It
        /// only needs _root and touches no other King Crimson state.
        /// </summary>
        public void SpawnKcPhaseRing(Vec2 pos)
        {
            EnsureRoot();
            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.3f);
            AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero,
                1f, 4.6f, new Color(1f, 0.18f, 0.30f, 0.95f), new Color(1f, 0.05f, 0.15f, 0f), 0.28f, 282, 160f);
        }

        /// <summary>
        /// Destroying _kcRoot takes its overlays, stars, bars and afterimages with it, so clearing
        /// the lists and nulling the references is enough. Decoys live under _root and are handled
        /// separately.
        /// </summary>
        private void ClearKingCrimsonInternal()
        {
            _kcActive = false;
            _kcExiting = false;
            _kcCasterId = -1;
            // Clearing _kcAfterimages here also makes the fade loop at the end of
            // UpdateKingCrimson a no-op once the exit finishes.
            _kcStars.Clear();
            _kcGlitchBars.Clear();
            _kcAfterimages.Clear();

            if (_kcRoot != null)
            {
                Destroy(_kcRoot);
                _kcRoot = null;
            }

            _kcVoidOverlay = null;
            _kcVignette = null;
            _kcFlash = null;
            _kcWaveOuter = null;
            _kcWaveInner = null;
            _kcCasterGlow = null;
            _kcCasterRing = null;
        }

        private void UpdateKingCrimson(float dt)
        {
            // No root means nothing is running; the afterimage loop is skipped too, since the
            // afterimages were destroyed along with that root.
            if (_kcRoot == null)
            {
                return;
            }

            if (_kcActive)
            {
                _kcElapsed += dt;
                // introT climbs from 0 to 1 over the first 0.22 s and scales the void, vignette
                // and star alpha. At 0.11 s the void is at alpha 0.22.
                float introT = Mathf.Clamp01(_kcElapsed / 0.22f);

                if (_kcVoidOverlay != null)
                {
                    VfxHelper.FitSpriteToCamera(_kcVoidOverlay);
                    _kcVoidOverlay.color = new Color(0.14f, 0.01f, 0.04f, 0.44f * introT);
                }

                if (_kcVignette != null)
                {
                    VfxHelper.FitSpriteToCamera(_kcVignette);
                    float pulse = 0.72f + Mathf.Sin(_kcElapsed * 7f) * 0.08f;
                    _kcVignette.color = new Color(0.36f, 0f, 0.06f, pulse * introT);
                }

                if (_kcFlash != null)
                {
                    VfxHelper.FitSpriteToCamera(_kcFlash);
                    // The flash starts at alpha 0.62 and falls linearly to zero at 0.22 s, the
                    // same moment the intro completes.
                    float flashAlpha = _kcElapsed < 0.22f ? (1f - (_kcElapsed / 0.22f)) * 0.62f : 0f;
                    _kcFlash.color = new Color(1f, 0.16f, 0.24f, flashAlpha);
                }

                if (_kcWaveOuter != null && _kcWaveOuter.gameObject.activeSelf)
                {
                    float t = _kcElapsed / 0.45f;
                    if (t >= 1f)
                    {
                        _kcWaveOuter.gameObject.SetActive(false);
                    }
                    else
                    {
                        // Cubic ease-out: at t = 0.5 the factor is 1 − 0.125 = 0.875, so the scale
                        // is 1.5 + 86.5 × 0.875 ≈ 77.2 while alpha has halved to 0.475.
                        float s = Mathf.Lerp(1.5f, 88f, 1f - Mathf.Pow(1f - t, 3f));
                        _kcWaveOuter.transform.localScale = new Vector3(s, s, 1f);
                        _kcWaveOuter.transform.rotation = Quaternion.Euler(0f, 0f, _kcElapsed * 55f);
                        _kcWaveOuter.color = new Color(1f, 0.14f, 0.22f, (1f - t) * 0.95f);
                    }
                }

                if (_kcWaveInner != null && _kcWaveInner.gameObject.activeSelf)
                {
                    float t = _kcElapsed / 0.34f;
                    if (t >= 1f)
                    {
                        _kcWaveInner.gameObject.SetActive(false);
                    }
                    else
                    {
                        // The inner wave ends sooner (0.34 s) with a softer 2.5 power curve. At t
                        // = 0.5 the factor is about 0.823, giving a scale of about 43.
                        float s = Mathf.Lerp(1f, 52f, 1f - Mathf.Pow(1f - t, 2.5f));
                        _kcWaveInner.transform.localScale = new Vector3(s, s, 1f);
                        _kcWaveInner.color = new Color(1f, 0.85f, 0.88f, (1f - t) * 0.90f);
                    }
                }

                // All bars share one alpha that falls from 0.65 to zero over 0.28 s. Even and odd
                // bars alternate in colour and in direction.
                float glitchAlpha = _kcElapsed < 0.28f ? (1f - (_kcElapsed / 0.28f)) * 0.65f : 0f;
                for (int i = 0; i < _kcGlitchBars.Count; i++)
                {
                    SpriteRenderer bar = _kcGlitchBars[i];
                    if (bar == null) { continue; }
                    bar.color = new Color(1f, i % 2 == 0 ? 0.12f : 0.85f, 0.25f, glitchAlpha);
                    if (glitchAlpha > 0.01f)
                    {
                        // The bars slide at 18 units per second while visible and stop once alpha
                        // drops to 0.01 or below, so they cover roughly 4.6 units in total.
                        bar.transform.position += new Vector3((i % 2 == 0 ? 18f : -18f) * dt, 0f, 0f);
                    }
                }

                for (int i = 0; i < _kcStars.Count; i++)
                {
                    SpriteRenderer star = _kcStars[i];
                    if (star == null) { continue; }
                    // Star alpha swings between 0 and 0.9, each star offset by 1.1 radians so they
                    // twinkle out of step, and is then scaled by the intro fade.
                    float a = 0.45f + 0.45f * Mathf.Sin(_kcElapsed * 5.2f + i * 1.1f);
                    Color c = star.color;
                    c.a = a * introT;
                    star.color = c;
                }

                // The caster is looked up every frame. If they cannot be found, the glow and ring
                // stay where they were last placed.
                SlimeController caster = VfxHelper.FindSlimeByPlayerId(_kcCasterId);
                if (caster != null)
                {
                    Vec2 cp = VfxHelper.GetSlimePosition(caster);
                    Vector3 pos = new Vector3((float)cp.x, (float)cp.y, -1.2f);
                    if (_kcCasterGlow != null)
                    {
                        _kcCasterGlow.transform.position = pos;
                        float s = 4.0f + Mathf.Sin(_kcElapsed * 12f) * 0.45f;
                        _kcCasterGlow.transform.localScale = new Vector3(s, s, 1f);
                    }
                    if (_kcCasterRing != null)
                    {
                        _kcCasterRing.transform.position = pos;
                        float s = 2.6f + Mathf.Sin(_kcElapsed * 8f) * 0.22f;
                        _kcCasterRing.transform.localScale = new Vector3(s, s, 1f);
                    }
                }

                // Spawn enemy afterimages while King Crimson is active
                _kcGhostTimer += dt;
                // KcGhostInterval is 0.11 s and each afterimage lives 0.42 s, so about four
                // afterimages trail each enemy at once.
                if (_kcGhostTimer >= KcGhostInterval)
                {
                    _kcGhostTimer = 0f;
                    SpawnEnemyAfterimages();
                }
            }
            else if (_kcExiting)
            {
                // The exit lasts 0.30 s; shrink goes from 1 to 0 and scales every alpha below.
                _kcExitElapsed += dt;
                float t = Mathf.Clamp01(_kcExitElapsed / 0.30f);
                float shrink = 1f - t;

                if (_kcVoidOverlay != null) { VfxHelper.FitSpriteToCamera(_kcVoidOverlay); _kcVoidOverlay.color = new Color(0.14f, 0.01f, 0.04f, 0.44f * shrink); }
                if (_kcVignette != null) { VfxHelper.FitSpriteToCamera(_kcVignette); _kcVignette.color = new Color(0.36f, 0f, 0.06f, 0.72f * shrink); }
                if (_kcFlash != null) { VfxHelper.FitSpriteToCamera(_kcFlash); _kcFlash.color = new Color(1f, 0.86f, 0.88f, t < 0.45f ? (1f - (t / 0.45f)) * 0.55f : 0f); }
                if (_kcWaveOuter != null && _kcWaveOuter.gameObject.activeSelf)
                {
                    // The squared t keeps the wave large at first: at t = 0.5 its scale is 44 −
                    // 43.5 × 0.25 ≈ 33.1.
                    float s = Mathf.Lerp(44f, 0.5f, t * t);
                    _kcWaveOuter.transform.localScale = new Vector3(s, s, 1f);
                    _kcWaveOuter.color = new Color(1f, 0.16f, 0.28f, shrink * 0.95f);
                }
                if (_kcCasterGlow != null) { Color c = _kcCasterGlow.color; c.a = 0.78f * shrink; _kcCasterGlow.color = c; }
                if (_kcCasterRing != null) { Color c = _kcCasterRing.color; c.a = 0.90f * shrink; _kcCasterRing.color = c; }
                // Star alpha is multiplied by shrink every frame rather than set from a base
                // value, so it compounds and the stars fade faster than the linear layers.
                for (int i = 0; i < _kcStars.Count; i++) { if (_kcStars[i] == null) continue; Color c = _kcStars[i].color; c.a *= shrink; _kcStars[i].color = c; }

                if (_kcExitElapsed >= 0.30f) { ClearKingCrimsonInternal(); }
            }

            // Fade and destroy enemy afterimages (runs even during exit so they settle cleanly)
            for (int i = _kcAfterimages.Count - 1; i >= 0; i--)
            {
                // Iterating backwards lets RemoveAt run inside the loop without skipping entries.
                // An entry whose renderer has already been destroyed is dropped as well.
                KcAfterimage ai = _kcAfterimages[i];
                ai.Age += dt;
                if (ai.Sr == null || ai.Age >= ai.Life)
                {
                    if (ai.Sr != null) { Destroy(ai.Sr.gameObject); }
                    _kcAfterimages.RemoveAt(i);
                    continue;
                }
                float frac = ai.Age / ai.Life;
                ai.Sr.color = new Color(1f, 0.12f, 0.24f, (1f - frac) * 0.58f);
            }
        }

        /// <summary>
        /// Minimum spacing in seconds between afterimage batches; see the timer reset in
        /// UpdateKingCrimson.
        /// </summary>
        private const float KcGhostInterval = 0.11f;

        private void SpawnEnemyAfterimages()
        {
            // Afterimages are parented under _kcRoot, so without it there is nowhere to put them.
            if (_kcRoot == null) { return; }

            List<SlimeController> all = VfxHelper.GetAliveSlimes();
            for (int i = 0; i < all.Count; i++)
            {
                SlimeController slime = all[i];
                // The caster gets no afterimage; every other living slime with a SpriteRenderer on
                // its root gets one per batch.
                if (slime == null || slime.GetPlayerId() == _kcCasterId) { continue; }

                SpriteRenderer origSr = slime.GetComponent<SpriteRenderer>();
                if (origSr == null || origSr.sprite == null) { continue; }

                // Each ghost copies the enemy's world position, rotation, lossy scale and flips at
                // this instant and then stays fixed there while it fades.
                GameObject ghost = new GameObject("KC_Afterimage");
                ghost.transform.SetParent(_kcRoot.transform, false);
                ghost.transform.position = new Vector3(
                    slime.transform.position.x, slime.transform.position.y, -1.05f);
                ghost.transform.rotation = slime.transform.rotation;
                ghost.transform.localScale = slime.transform.lossyScale;

                SpriteRenderer sr = ghost.AddComponent<SpriteRenderer>();
                sr.sprite = origSr.sprite;
                sr.flipX = origSr.flipX;
                sr.flipY = origSr.flipY;
                sr.color = new Color(1f, 0.12f, 0.24f, 0.58f);
                sr.sortingOrder = 274;

                _kcAfterimages.Add(new KcAfterimage { Sr = sr, Age = 0f, Life = 0.42f });
            }
        }

        // ====================================================================
        // C-Moon arrow — visible on the caster during aiming
        // ====================================================================
        public void SyncCMoonArrow(int casterId, Vec2 origin, Vec2 dir, int modeIndex, bool justSwitched)
        {
            EnsureRoot();

            // The arrow is created lazily per caster and rebuilt when its root has been destroyed.
            // Later calls reuse it, so this can be called every aiming frame.
            if (!_cmArrows.TryGetValue(casterId, out CMoonArrowVfx vfx) || vfx == null || vfx.Root == null)
            {
                GameObject host = new GameObject("CMoon_Arrow_" + casterId);
                host.transform.SetParent(_root.transform, false);

                vfx = new CMoonArrowVfx
                {
                    Root = host,
                    RingSr = CreateSprite(host.transform, "CM_SelRing", VfxHelper.GetRingSprite(),
                                          Vector3.zero, 3.6f, new Color(0.18f, 1f, 0.52f, 0.85f), 281),
                    GlowSr = CreateSprite(host.transform, "CM_SelGlow", VfxHelper.GetSoftGlowSprite(),
                                          Vector3.zero, 2.8f, new Color(0.12f, 0.96f, 0.48f, 0.55f), 280),
                    ArrowSr = CreateSprite(host.transform, "CM_SelArrow", GetArrowSprite(),
                                          Vector3.zero, 2.5f, new Color(0.32f, 1f, 0.62f, 0.98f), 283)
                };
                _cmArrows[casterId] = vfx;
            }

            if (!vfx.Root.activeSelf)
            {
                vfx.Root.SetActive(true);
            }

            // A mode switch sets the pulse and adds a 0.25 s green ring burst at the caster,
            // without spin.
            if (justSwitched)
            {
                vfx.Pulse = 1f;
                Vector3 sp = new Vector3((float)origin.x, (float)origin.y, -1.25f);
                AddTransient(VfxHelper.GetRingSprite(), sp, Vector3.zero,
                    1.4f, 5.2f,
                    new Color(0.35f, 1f, 0.64f, 0.95f), new Color(0.10f, 0.85f, 0.42f, 0f),
                    0.25f, 282, 0f);
            }

            Vector3 origin3 = new Vector3((float)origin.x, (float)origin.y, -1.22f);
            Vector3 dir3 = new Vector3((float)dir.x, (float)dir.y, 0f);
            // The arrow texture points right, so the atan2 angle turns it onto dir: dir (0,1)
            // gives 90 degrees.
            float angle = Mathf.Atan2(dir3.y, dir3.x) * Mathf.Rad2Deg;
            float bob = Mathf.Sin(Time.unscaledTime * 11f) * 0.22f;
            float pulseScale = 1f + vfx.Pulse * 0.45f;

            if (vfx.RingSr != null)
            {
                vfx.RingSr.transform.position = origin3;
                float ringS = 3.5f + Mathf.Sin(Time.unscaledTime * 8f) * 0.22f + vfx.Pulse * 0.7f;
                vfx.RingSr.transform.localScale = new Vector3(ringS, ringS, 1f);
            }
            if (vfx.GlowSr != null)
            {
                // The offsets are multiplied by dir's length: a unit dir puts the glow 2.6 units
                // and the arrow 2.75 units from the caster, plus a bob of ±0.22 on unscaled time.
                vfx.GlowSr.transform.position = origin3 + dir3 * (2.6f + bob);
                float gS = 2.6f * pulseScale;
                vfx.GlowSr.transform.localScale = new Vector3(gS, gS, 1f);
            }
            if (vfx.ArrowSr != null)
            {
                vfx.ArrowSr.transform.position = origin3 + dir3 * (2.75f + bob);
                vfx.ArrowSr.transform.rotation = Quaternion.Euler(0f, 0f, angle);
                float aS = 2.55f * pulseScale;
                vfx.ArrowSr.transform.localScale = new Vector3(aS, aS, 1f);
                vfx.ArrowSr.color = Color.Lerp(new Color(0.28f, 1f, 0.58f, 0.98f),
                                               Color.white, vfx.Pulse * 0.75f);
            }
        }

        /// <summary>
        /// Only deactivates the arrow. SyncCMoonArrow reactivates the same objects, and
        /// ClearAllCMoonArrowsInternal is what destroys them.
        /// </summary>
        public void HideCMoonArrow(int casterId)
        {
            if (_cmArrows.TryGetValue(casterId, out CMoonArrowVfx vfx))
            {
                if (vfx?.Root != null)
                {
                    vfx.Root.SetActive(false);
                }
            }
        }

        /// <summary>
        /// Destroys every arrow root before clearing the map; the roots would also go with _root,
        /// but this also works while _root stays alive.
        /// </summary>
        private void ClearAllCMoonArrowsInternal()
        {
            foreach (var kvp in _cmArrows)
            {
                if (kvp.Value?.Root != null)
                {
                    Destroy(kvp.Value.Root);
                }
            }
            _cmArrows.Clear();
        }

        // ====================================================================
        // C-Moon transform effect
        // ====================================================================
        public void StartCMoon(int casterId, Vec2 origin, float duration, Vec2 gravDir, float targetCamAngle)
        {
            // Clearing first means only one C-Moon effect exists at a time; a second start
            // replaces the first caster's.
            EnsureRoot();
            ClearCMoonInternal();

            _cmCasterId = casterId;
            _cmActive = true;
            _cmElapsed = 0f;
            // A duration under 0.5 s is raised to 0.5 s, which keeps the 0.25 s intro and the 0.35
            // s exit fade from overlapping entirely.
            _cmDuration = Mathf.Max(0.5f, duration);
            // normalized returns a zero vector for a zero input, which the next check turns into
            // straight up.
            _cmGravDir3 = new Vector3((float)gravDir.x, (float)gravDir.y, 0f).normalized;
            if (_cmGravDir3.sqrMagnitude < 0.01f) { _cmGravDir3 = Vector3.up; }
            // These two assignments are undone by UpdateCMoonCamera on the next LateUpdate.
            _camTargetAngle = targetCamAngle;
            _camRotationControlled = true;

            Vector3 pos = new Vector3((float)origin.x, (float)origin.y, -1.15f);
            _cmRoot = new GameObject("CMoon_VfxRoot");
            _cmRoot.transform.SetParent(_root.transform, false);

            _cmTint = CreateOverlay(_cmRoot.transform, "CM_Tint", VfxHelper.GetSquareSprite(), new Color(0.03f, 0.22f, 0.12f, 0f), 266);
            _cmStreaks = CreateOverlay(_cmRoot.transform, "CM_Streaks", GetCMoonStreaksSprite(), new Color(0.28f, 1f, 0.58f, 0f), 267);
            _cmWave = CreateSprite(_cmRoot.transform, "CM_Wave", VfxHelper.GetRingSprite(), pos, 1.5f, new Color(0.22f, 1f, 0.54f, 1f), 283);
            _cmAuraGlow = CreateSprite(_cmRoot.transform, "CM_Glow", VfxHelper.GetSoftGlowSprite(), pos, 5.2f, new Color(0.12f, 0.95f, 0.46f, 0.65f), 276);
            _cmAuraRingA = CreateSprite(_cmRoot.transform, "CM_RingA", VfxHelper.GetRingSprite(), pos, 3.4f, new Color(0.35f, 1f, 0.62f, 0.85f), 277);
            _cmAuraRingB = CreateSprite(_cmRoot.transform, "CM_RingB", VfxHelper.GetRingSprite(), pos, 6.2f, new Color(0.18f, 0.92f, 0.48f, 0.48f), 277);

            for (int i = 0; i < 18; i++)
            {
                _cmSparks.Add(CreateSprite(_cmRoot.transform, "CM_Spark_" + i, VfxHelper.GetSoftGlowSprite(), pos, 0.65f, new Color(0.45f, 1f, 0.72f, 0.85f), 278));
            }

            Camera cam = Camera.main;
            Vector3 camPos = cam != null ? new Vector3(cam.transform.position.x, cam.transform.position.y, -1.35f) : pos;
            // Two spinning cycle-arrow bursts, a large one centred on the camera and a smaller
            // counter-spinning one at the caster. They are transients, so they fade on their own
            // even if the effect ends early.
            AddTransient(GetCMoonCycleArrowsSprite(), camPos, Vector3.zero,
                6.5f, 34f,
                new Color(0.18f, 1f, 0.48f, 0.44f), new Color(0.10f, 0.90f, 0.42f, 0f),
                0.72f, 286, 260f);
            AddTransient(GetCMoonCycleArrowsSprite(), pos, Vector3.zero,
                2.2f, 16f,
                new Color(0.32f, 1f, 0.56f, 0.52f), new Color(0.12f, 0.92f, 0.44f, 0f),
                0.58f, 287, -320f);

            TriggerCameraShake(0.62f);
        }

        /// <summary>
        /// Removes the C-Moon visuals only. Victim rotations are restored separately through
        /// RestoreAllCMoonOrientations, and arrows through HideCMoonArrow.
        /// </summary>
        public void EndCMoon()
        {
            ClearCMoonInternal();
            _camTargetAngle = 0f;
        }

        private void ClearCMoonInternal()
        {
            _cmActive = false;
            _cmCasterId = -1;
            _cmSparks.Clear();

            if (_cmRoot != null)
            {
                Destroy(_cmRoot);
                _cmRoot = null;
            }

            _cmTint = null;
            _cmStreaks = null;
            _cmWave = null;
            _cmAuraGlow = null;
            _cmAuraRingA = null;
            _cmAuraRingB = null;
        }

        private void UpdateCMoon(float dt)
        {
            // Always decay arrow pulses regardless of effect active state.
            foreach (var kvp in _cmArrows)
            {
                // The arrow pulses are decayed before the early return below, so they settle even
                // while no C-Moon effect is active.
                if (kvp.Value != null && kvp.Value.Pulse > 0f)
                {
                    kvp.Value.Pulse = Mathf.Max(0f, kvp.Value.Pulse - dt * 4.5f);
                }
            }

            if (!_cmActive || _cmRoot == null)
            {
                return;
            }

            _cmElapsed += dt;
            float intro = Mathf.Clamp01(_cmElapsed / 0.25f);
            // fade is the product of a 0.25 s fade-in and a fade-out over the final 0.35 s. With
            // duration 2, at 1.8 s exitFade is 0.2 / 0.35 ≈ 0.57.
            float exitFade = Mathf.Clamp01((_cmDuration - _cmElapsed) / 0.35f);
            float fade = intro * exitFade;

            Camera cam = Camera.main;
            float sz = 56f;
            Vector3 camP = Vector3.zero;
            if (cam != null)
            {
                camP = new Vector3(cam.transform.position.x, cam.transform.position.y, -2f);
                // sz is the diagonal of an area 2.5 times the orthographic view, with 5% margin.
                // Orthographic size 10 and aspect 16:9 give halfH 25, halfW ≈ 44.4 and sz ≈ 53.5.
                float halfH = cam.orthographic ? cam.orthographicSize * 2.5f : 48f;
                float halfW = halfH * Mathf.Max(1.2f, cam.aspect);
                sz = Mathf.Sqrt(halfW * halfW + halfH * halfH) * 1.05f;
            }

            if (_cmTint != null)
            {
                _cmTint.transform.position = camP;
                _cmTint.transform.localScale = new Vector3(sz, sz, 1f);
                _cmTint.color = new Color(0.03f, 0.24f, 0.13f, 0.22f * fade);
            }
            if (_cmStreaks != null)
            {
                _cmStreaks.transform.position = camP;
                _cmStreaks.transform.localScale = new Vector3(sz * 0.92f, sz * 0.92f, 1f);
                // The tint and streaks are placed and scaled here by hand, not by
                // FitSpriteToCamera. The streaks turn 16 degrees per second, offset by
                // _camCurrentAngle.
                _cmStreaks.transform.rotation = Quaternion.Euler(0f, 0f, _camCurrentAngle - _cmElapsed * 16f);
                _cmStreaks.color = new Color(0.32f, 1f, 0.60f, 0.40f * fade);
            }

            if (_cmWave != null && _cmWave.gameObject.activeSelf)
            {
                // The ground wave expands to 76 over 0.55 s with a cubic ease-out and is then
                // deactivated for the rest of the effect.
                float t = _cmElapsed / 0.55f;
                if (t >= 1f)
                {
                    _cmWave.gameObject.SetActive(false);
                }
                else
                {
                    float s = Mathf.Lerp(1.5f, 76f, 1f - Mathf.Pow(1f - t, 3f));
                    _cmWave.transform.localScale = new Vector3(s, s, 1f);
                    _cmWave.color = new Color(0.28f, 1f, 0.56f, (1f - t) * 0.95f);
                }
            }

            SlimeController caster = VfxHelper.FindSlimeByPlayerId(_cmCasterId);
            if (caster != null)
            {
                Vec2 cp = VfxHelper.GetSlimePosition(caster);
                Vector3 center = new Vector3((float)cp.x, (float)cp.y, -1.15f);
                if (_cmAuraGlow != null)
                {
                    _cmAuraGlow.transform.position = center;
                    float s = 5f + Mathf.Sin(_cmElapsed * 10f) * 0.65f;
                    _cmAuraGlow.transform.localScale = new Vector3(s, s, 1f);
                    _cmAuraGlow.color = new Color(0.12f, 0.96f, 0.48f, 0.60f * fade);
                }
                if (_cmAuraRingA != null)
                {
                    _cmAuraRingA.transform.position = center;
                    // Each ring grows from 2 to 14 and fades out every 1 / 1.4 ≈ 0.71 s. Ring B is
                    // half a cycle behind, so one ring is always partly visible.
                    float g = (_cmElapsed * 1.4f) % 1f;
                    float s = Mathf.Lerp(2f, 14f, g);
                    _cmAuraRingA.transform.localScale = new Vector3(s, s, 1f);
                    _cmAuraRingA.color = new Color(0.35f, 1f, 0.64f, (1f - g) * 0.78f * fade);
                }
                if (_cmAuraRingB != null)
                {
                    _cmAuraRingB.transform.position = center;
                    float g = (_cmElapsed * 1.4f + 0.5f) % 1f;
                    float s = Mathf.Lerp(2f, 14f, g);
                    _cmAuraRingB.transform.localScale = new Vector3(s, s, 1f);
                    _cmAuraRingB.color = new Color(0.18f, 0.94f, 0.50f, (1f - g) * 0.72f * fade);
                }
            }

            // The tangent is the gravity direction turned 90 degrees; sparks spread along it and
            // travel along the gravity direction itself.
            Vector3 tangent = new Vector3(-_cmGravDir3.y, _cmGravDir3.x, 0f);
            float extent = sz * 0.46f;
            for (int i = 0; i < _cmSparks.Count; i++)
            {
                SpriteRenderer s = _cmSparks[i];
                if (s == null) { continue; }
                // The phases are spread evenly by index, so each spark sweeps the field every 0.8
                // s at a different point of its cycle.
                float phase = (_cmElapsed * 1.25f + ((float)i / _cmSparks.Count)) % 1f;
                // (i × 73) mod 19 scatters the sparks sideways: i = 1 gives 16 / 18 − 0.5 ≈ 0.39
                // of the span, i = 2 gives 13 / 18 − 0.5 ≈ 0.22.
                float lateral = (((i * 73) % 19) / 18f - 0.5f) * extent * 1.6f;
                float along = Mathf.Lerp(-extent, extent, phase);
                s.transform.position = new Vector3(camP.x, camP.y, -1.1f) + tangent * lateral + _cmGravDir3 * along;
                float ss = Mathf.Lerp(0.45f, 1.05f, Mathf.Sin(phase * Mathf.PI));
                s.transform.localScale = new Vector3(ss, ss, 1f);
                s.color = new Color(0.35f, 1f, 0.65f, Mathf.Sin(phase * Mathf.PI) * 0.78f * fade);
            }

            // The effect ends itself when its time runs out, so callers do not have to call
            // EndCMoon.
            if (_cmElapsed >= _cmDuration)
            {
                EndCMoon();
            }
        }

        // ====================================================================
        // Kira Yoshikage selected bomb marker
        // ====================================================================
        public void AttachKqOwnerMarker(int ownerId, Transform bombTransform)
        {
            // The old marker is removed before the checks below, so a null bomb or a non-local
            // owner leaves that owner with no marker.
            EnsureRoot();
            RemoveKqOwnerMarker(ownerId);

            if (bombTransform == null)
            {
                return;
            }

            // Show the KQ marker only when the owner is local.
            if (!DimensionIsolation.IsPlayerLocalReliable(ownerId))
            {
                return;
            }

            GameObject host = new GameObject("KQ_OwnerMarker_" + ownerId);
            host.transform.SetParent(_root.transform, false);
            host.transform.position = bombTransform.position;

            SpriteRenderer outer = CreateSprite(host.transform, "KQ_Ring", VfxHelper.GetRingSprite(),
                bombTransform.position, 2.5f, new Color(1f, 0.30f, 0.78f, 0.82f), 260);
            SpriteRenderer inner = CreateSprite(host.transform, "KQ_Diamond", GetDiamondSprite(),
                bombTransform.position, 1.05f, new Color(1f, 0.88f, 0.25f, 0.90f), 261);
            // The danger ring starts invisible. UpdateKqMarkers raises its alpha only while the
            // owner stands near the bomb.
            SpriteRenderer danger = CreateSprite(host.transform, "KQ_Danger", VfxHelper.GetRingSprite(),
                bombTransform.position, 14f, new Color(1f, 0.15f, 0.45f, 0f), 259);

            _kqMarkers[ownerId] = new KqBombMarker
            {
                OwnerId = ownerId,
                Target = bombTransform,
                MarkerRoot = host,
                OuterRing = outer,
                InnerDiamond = inner,
                DangerRing = danger,
                Age = 0f
            };
        }

        /// <summary>
        /// Also removes the entry when its root is already destroyed, which is how UpdateKqMarkers
        /// prunes stale markers.
        /// </summary>
        public void RemoveKqOwnerMarker(int ownerId)
        {
            if (_kqMarkers.TryGetValue(ownerId, out KqBombMarker marker))
            {
                if (marker.MarkerRoot != null)
                {
                    Destroy(marker.MarkerRoot);
                }
                _kqMarkers.Remove(ownerId);
            }
        }

        /// <summary>
        /// Destroys every marker root before clearing the map.
        /// </summary>
        private void ClearAllKqMarkersInternal()
        {
            foreach (KeyValuePair<int, KqBombMarker> kv in _kqMarkers)
            {
                if (kv.Value != null && kv.Value.MarkerRoot != null)
                {
                    Destroy(kv.Value.MarkerRoot);
                }
            }
            _kqMarkers.Clear();
        }

        // ====================================================================
        // Kira Yoshikage detonation VFX
        // ====================================================================
        public void PlayKqDetonation(Vec2 origin, float blastRadius)
        {
            // Plays only fire-and-forget transients, so the detonation needs no state and survives
            // nothing but its own durations.
            EnsureRoot();

            Vector3 pos = new Vector3((float)origin.x, (float)origin.y, -1.35f);
            // Radius 3 gives scale 6.45: the flash grows to about 5.9, the glow to 9.4, and the
            // two rings to 10.6 and 7.7.
            float scale = blastRadius * 2.15f;

            AddTransient(VfxHelper.GetCircleSprite(), pos, Vector3.zero,
                0.8f, scale * 0.92f,
                new Color(1f, 0.96f, 1f, 0.98f), new Color(1f, 0.20f, 0.68f, 0f),
                0.34f, 286, 0f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), pos, Vector3.zero,
                1.5f, scale * 1.45f,
                new Color(1f, 0.35f, 0.82f, 0.92f), new Color(0.85f, 0.10f, 0.55f, 0f),
                0.52f, 284, 0f);
            AddTransient(VfxHelper.GetRingSprite(), pos, Vector3.zero,
                1.2f, scale * 1.65f,
                new Color(1f, 0.88f, 0.30f, 1f), new Color(1f, 0.25f, 0.72f, 0f),
                0.44f, 287, 90f);
            AddTransient(VfxHelper.GetRingSprite(), pos, Vector3.zero,
                0.6f, scale * 1.20f,
                new Color(1f, 0.95f, 1f, 0.95f), new Color(1f, 0.40f, 0.85f, 0f),
                0.30f, 288, -120f);

            // Eighteen sparks spaced 20 degrees apart with up to ±0.12 radians of jitter. Their
            // speed is 1.6 to 3.4 times the blast radius, and since UpdateTransients slows motion
            // to 65% at the end, each ends about 0.65 × speed × duration away.
            for (int i = 0; i < 18; i++)
            {
                float baseA = i * (Mathf.PI * 2f / 18f);
                float jiggle = UnityEngine.Random.Range(-0.12f, 0.12f);
                float a = baseA + jiggle;
                float dist = UnityEngine.Random.Range(blastRadius * 1.6f, blastRadius * 3.4f);
                Vector3 vel = new Vector3(Mathf.Cos(a) * dist, Mathf.Sin(a) * dist, 0f);
                Color c = (i % 2 == 0) ? new Color(1f, 0.32f, 0.8f, 1f) : new Color(1f, 0.9f, 0.32f, 1f);
                AddTransient(VfxHelper.GetSoftGlowSprite(), pos, vel,
                    UnityEngine.Random.Range(0.75f, 1.35f), 0.12f,
                    c, new Color(c.r, c.g, c.b, 0f), UnityEngine.Random.Range(0.32f, 0.58f),
                    287, 0f);
            }

            TriggerCameraShake(0.62f);
        }

        private void UpdateKqMarkers(float dt)
        {
            if (_kqMarkers.Count == 0)
            {
                return;
            }

            List<int> removeIds = null;
            foreach (KeyValuePair<int, KqBombMarker> kv in _kqMarkers)
            {
                KqBombMarker marker = kv.Value;
                // A marker whose bomb, root or entry has gone is collected here and removed after
                // the loop, because the dictionary cannot change while it is being enumerated.
                if (marker == null || marker.Target == null || marker.MarkerRoot == null)
                {
                    if (removeIds == null) { removeIds = new List<int>(); }
                    removeIds.Add(kv.Key);
                    continue;
                }

                marker.Age += dt;
                Vector3 tp = marker.Target.position;
                Vector3 worldPos = new Vector3(tp.x, tp.y, -1.25f);

                if (marker.OuterRing != null)
                {
                    marker.OuterRing.transform.position = worldPos;
                    float pulse = 2.45f + Mathf.Sin(marker.Age * 7f) * 0.28f;
                    marker.OuterRing.transform.localScale = new Vector3(pulse, pulse, 1f);
                }
                if (marker.InnerDiamond != null)
                {
                    // The diamond floats 1.65 units above the bomb, bobbing ±0.18 and spinning at
                    // 95 degrees per second.
                    marker.InnerDiamond.transform.position = worldPos + new Vector3(0f, 1.65f + Mathf.Sin(marker.Age * 6f) * 0.18f, -0.05f);
                    marker.InnerDiamond.transform.rotation = Quaternion.Euler(0f, 0f, marker.Age * 95f);
                }
                if (marker.DangerRing != null)
                {
                    marker.DangerRing.transform.position = worldPos;
                    float a = 0f;
                    SlimeController owner = VfxHelper.FindSlimeByPlayerId(marker.OwnerId);
                    if (owner != null)
                    {
                        Vec2 op = VfxHelper.GetSlimePosition(owner);
                        float d = Vector2.Distance(new Vector2(worldPos.x, worldPos.y), new Vector2((float)op.x, (float)op.y));
                        // The danger radius is 10.175. At distance 0 alpha is 0.52 times a flicker
                        // factor between 0.5 and 1. Halfway out it is 0.35 times that factor, and
                        // at the radius and beyond it is zero.
                        float dangerRadius = 5.5f * 1.85f;
                        if (d < dangerRadius)
                        {
                            float t = 1f - Mathf.Clamp01(d / dangerRadius);
                            a = (0.18f + 0.34f * t) * (0.75f + 0.25f * Mathf.Sin(marker.Age * 14f));
                        }
                    }
                    marker.DangerRing.color = new Color(1f, 0.16f, 0.48f, a);
                }
            }

            if (removeIds != null)
            {
                for (int i = 0; i < removeIds.Count; i++)
                {
                    RemoveKqOwnerMarker(removeIds[i]);
                }
            }
        }

        private void LateUpdate()
        {
            // The manager hook runs every frame before the effects update, even on frames where dt
            // is zero.
            JoJoPack2Manager.Instance?.EnforceKingCrimsonLateUpdate();

            // Unscaled time keeps the effects moving when the game's time scale is slowed or
            // stopped, and the 0.05 s cap keeps a long hitch from jumping an animation forward in
            // one step.
            float dt = Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (dt <= 0f) { return; }

            UpdateCMoonCamera(dt);
            UpdateKingCrimson(dt);
            UpdateKcDecoys(dt);
            UpdateCMoon(dt);
            UpdateKqMarkers(dt);
            UpdateKqPurpleMinesVfx(dt);

            // Transients update last, so a burst added earlier this frame already gets its first
            // step this frame.
            UpdateTransients(dt);
        }
        // ====================================================================
        // Helpers
        // ====================================================================

        private static void ProbeSpriteFrameType(Type sfType)
        {
            // Probes one type at most once; a null type does not set the flag.
            if (_spriteFrameProbed || sfType == null) return;
            _spriteFrameProbed = true;

            FieldInfo[] fields = sfType.GetFields(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < fields.Length; i++)
            {
                if (_sfSpriteField == null && fields[i].FieldType == typeof(Sprite))
                {
                    _sfSpriteField = fields[i];
                }
                else if (fields[i].FieldType == typeof(int) || fields[i].FieldType == typeof(float))
                {
                    string fn = fields[i].Name;
                    // The first int or float field is taken, then replaced by any later field
                    // whose name contains "dur" or "len" (case-insensitive), so the last such name
                    // wins. With fields int a, float duration, int length, the result is length.
                    if (_sfDurField == null ||
                        fn.IndexOf("dur", StringComparison.OrdinalIgnoreCase) >= 0 ||
                        fn.IndexOf("len", StringComparison.OrdinalIgnoreCase) >= 0)
                    {
                        _sfDurField = fields[i];
                    }
                }
            }

            PropertyInfo[] props = sfType.GetProperties(BindingFlags.Instance | BindingFlags.Public | BindingFlags.NonPublic);
            for (int i = 0; i < props.Length; i++)
            {
                // The properties are a fallback: ExtractAnimationByName reads them only when no
                // matching field was found. The first readable int or float property is taken,
                // with no name test.
                if (!props[i].CanRead) continue;
                if (_sfSpriteProp == null && props[i].PropertyType == typeof(Sprite))
                {
                    _sfSpriteProp = props[i];
                }
                else if (_sfDurProp == null &&
                         (props[i].PropertyType == typeof(int) || props[i].PropertyType == typeof(float)))
                {
                    _sfDurProp = props[i];
                }
            }
        }

        /// <summary>
        /// Appends each frame of the named animation to dest as a sprite plus a duration in
        /// seconds. dest is left unchanged when the animation or any prerequisite is absent.
        /// </summary>
        private static void ExtractAnimationByName(
            SlimeController caster, string animName, List<IdleFrameData> dest)
        {
            if (caster == null || SlimeAnimDataField == null || string.IsNullOrEmpty(animName))
            {
                return;
            }

            // Any reflection or cast failure is swallowed, leaving dest with whatever frames were
            // added before the failure.
            try
            {
                AnimationData animData = SlimeAnimDataField.GetValue(caster) as AnimationData;
                if (animData == null) { return; }

                SpriteFrame[] frames = animData.GetAnimation(animName);
                if (frames == null || frames.Length == 0) { return; }

                ProbeSpriteFrameType(typeof(SpriteFrame));

                // Defaults of 60 fps and 4 frames per sprite apply when the body animator or the
                // animation data supply no positive value.
                float fps = 60f;
                SpriteAnimator animator = SlimeBodyAnimatorField?.GetValue(caster) as SpriteAnimator;
                if (animator != null && AnimFpsField != null)
                {
                    int f = (int)AnimFpsField.GetValue(animator);
                    if (f > 0) { fps = f; }
                }

                int animDefault = 4;
                if (AnimDataDefaultDurField != null)
                {
                    int d = (int)AnimDataDefaultDurField.GetValue(animData);
                    if (d > 0) { animDefault = d; }
                }

                for (int i = 0; i < frames.Length; i++)
                {
                    object raw = frames[i];
                    // The sprite comes from the probed field when there is one, otherwise from the
                    // probed property; frames with no sprite are skipped.
                    Sprite sprite = _sfSpriteField != null
                        ? _sfSpriteField.GetValue(raw) as Sprite
                        : _sfSpriteProp?.GetValue(raw) as Sprite;
                    if (sprite == null) { continue; }

                    float frames60f = animDefault;
                    if (_sfDurField != null)
                    {
                        object dv = _sfDurField.GetValue(raw);
                        if      (dv is int   di && di > 0) { frames60f = di; }
                        else if (dv is float df && df > 0f)  { frames60f = df; }
                    }
                    else if (_sfDurProp != null)
                    {
                        object dv = _sfDurProp.GetValue(raw);
                        if      (dv is int   di && di > 0) { frames60f = di; }
                        else if (dv is float df && df > 0f)  { frames60f = df; }
                    }

                    // A duration of 6 at 60 fps gives 0.1 s. A duration of 2 gives 0.033 s and is
                    // raised to 0.045, and 20 gives 0.33 s and is lowered to 0.24.
                    float dur = frames60f / Mathf.Max(1f, fps);
                    dur = Mathf.Clamp(dur, 0.045f, 0.24f);
                    dest.Add(new IdleFrameData { Sprite = sprite, DurationSec = dur });
                }
            }
            catch { /* silent - VFX only */ }
        }

        /// <summary>
        /// Tries the kill zone's height first, then a static scene bound, then a constant -12.
        /// </summary>
        private static float GetCurrentWaterY()
        {
            KillZone kz = FindObjectOfType<KillZone>();
            if (kz != null && KillZoneWaterHeightField != null)
            {
                float h = (float)KillZoneWaterHeightField.GetValue(kz);
                // The kill-zone height is used only when it lies strictly between -60 and -1; any
                // other value falls through to the scene bound.
                if (h < -1f && h > -60f)
                {
                    return h;
                }
            }

            if (SceneBoundsWaterHeightField != null)
            {
                // The static field is read with a null instance and accepted as either a
                // fixed-point or a float value.
                object v = SceneBoundsWaterHeightField.GetValue(null);
                if (v is Fix fv)    { return (float)fv; }
                if (v is float fl)  { return fl; }
            }

            return -12f;
        }

        /// <summary>
        /// Returns the platform whose closest point to pos is nearest and closer than maxDist, with
        /// that point and its surface normal. With none in range it returns null, leaving closestPt
        /// at pos and normal straight up.
        /// </summary>
        private static StickyRoundedRectangle FindClosestPlatformAt(Vec2 pos, float maxDist, out Vec2 closestPt, out Vec2 normal)
        {
            closestPt = pos;
            normal = new Vec2(Fix.Zero, Fix.One);

            StickyRoundedRectangle[] platforms = FindObjectsOfType<StickyRoundedRectangle>();
            StickyRoundedRectangle best = null;
            float bestDist = maxDist;

            for (int i = 0; i < platforms.Length; i++)
            {
                StickyRoundedRectangle sp = platforms[i];
                if (sp == null || sp.IsDestroyed || !sp.gameObject.activeInHierarchy) { continue; }

                Vec2 cp = sp.GetClosestPoint(pos);
                float dx = (float)cp.x - (float)pos.x;
                float dy = (float)cp.y - (float)pos.y;
                float d = Mathf.Sqrt(dx * dx + dy * dy);

                if (d < bestDist)
                {
                    bestDist = d;
                    best = sp;
                    closestPt = cp;
                    normal = sp.currentNormal(cp);
                }
            }

            return best;
        }

        // ====================================================================
        // King Crimson duplicate — summon with animations/rotation/physics
        // ====================================================================
        private static bool TryTeleportDecoyToNearestIsland(KcDecoy d, float waterY)
        {
            // Moves a decoy that reached the water to the nearest platform top that lies above it,
            // and reports whether one was found.
            StickyRoundedRectangle[] platforms = FindObjectsOfType<StickyRoundedRectangle>();
            StickyRoundedRectangle bestPlatform = null;
            Vector3 bestPos = Vector3.zero;
            float bestAngle = 0f;
            float bestSqr = float.MaxValue;

            for (int i = 0; i < platforms.Length; i++)
            {
                StickyRoundedRectangle sp = platforms[i];
                if (sp == null || sp.IsDestroyed || !sp.gameObject.activeInHierarchy) { continue; }

                // Asking for the closest point to a probe 12 units above the platform centre
                // yields a point on its upper surface.
                Vec2 probe = new Vec2(
                    (Fix)sp.transform.position.x,
                    (Fix)(sp.transform.position.y + 12f));
                Vec2 cp = sp.GetClosestPoint(probe);
                // Surfaces within 0.9 units of the water are skipped, so a decoy is never placed
                // on a platform that is itself sinking.
                if ((float)cp.y <= waterY + 0.9f) { continue; }

                Vec2 normal = sp.currentNormal(cp);
                float nx = (float)normal.x;
                float ny = (float)normal.y;
                float nn = Mathf.Sqrt(nx * nx + ny * ny);
                // A normal shorter than 0.05 is replaced by straight up before the 0.85 outward
                // offset is applied.
                if (nn < 0.05f) { nx = 0f; ny = 1f; }
                else { nx /= nn; ny /= nn; }

                Vector3 candidate = new Vector3(
                    (float)cp.x + nx * 0.85f,
                    (float)cp.y + ny * 0.85f,
                    d.Origin.z);

                float dx = candidate.x - d.Origin.x;
                float dy = candidate.y - d.Origin.y;
                float sqr = dx * dx + dy * dy;
                if (sqr >= bestSqr) { continue; }

                bestSqr = sqr;
                bestPlatform = sp;
                bestPos = candidate;
                // The angle that turns local up onto the normal: normal (0,1) gives 0 degrees and
                // (1,0) gives -90.
                bestAngle = Mathf.Atan2(ny, nx) * Mathf.Rad2Deg - 90f;
            }

            if (bestPlatform == null) { return false; }

            d.Origin = bestPos;
            d.Velocity = Vector2.zero;
            d.IsGrounded = true;
            d.BodyRotationDeg = bestAngle;
            d.AttachedPlatform = bestPlatform;
            // Storing the position in platform-local space lets the grounded branch of
            // UpdateKcDecoyPhysics keep the decoy stuck to a moving or rotating platform.
            d.AttachedLocalPos = bestPlatform.transform.InverseTransformPoint(bestPos);

            // The indicators are snapped to the new spot so they do not drift across from the old
            // one.
            for (int i = 0; i < d.Indicators.Count; i++)
            {
                d.Indicators[i].CurrentWorldPos = d.Origin + d.Indicators[i].LocalOffset;
            }

            return true;
        }

        /// <summary>
        /// Copies the caster's visible sprites, ability indicators, motion and platform contact
        /// into a new KcDecoy. An existing decoy for the same caster is destroyed first, so there
        /// is at most one per caster.
        /// </summary>
        private void SpawnKcDecoy(int casterId, SlimeController caster)
        {
            EnsureRoot();
            RemoveKcDecoyImmediate(casterId);

            if (caster == null)
            {
                return;
            }

            Vec2 cp = VfxHelper.GetSlimePosition(caster);
            Vector3 pos = new Vector3((float)cp.x, (float)cp.y, caster.transform.position.z);

            GameObject host = new GameObject("KC_Decoy_" + casterId);
            host.transform.SetParent(_root.transform, false);
            host.transform.position = pos;

            // A non-local caster's decoy gets no base ring, no glitch ghosts and no spawn burst,
            // and UpdateKcDecoys never jitters it.
            bool isPlayer = DimensionIsolation.IsPlayerLocalReliable(casterId);
            PlayerPhysics physics = caster.GetComponent<PlayerPhysics>();
            bool grounded = physics != null && physics.IsGrounded();

            Vector2 velocity = Vector2.zero;
            // An airborne caster's velocity is carried over, clamped to ±18 horizontally and -26
            // to 20 vertically, so (25, -40) becomes (18, -26).
            if (!grounded && caster.body != null)
            {
                Vec2 vel = caster.body.selfImposedVelocity + caster.body.externalVelocity;
                velocity = new Vector2(
                    Mathf.Clamp((float)vel.x, -18f, 18f),
                    Mathf.Clamp((float)vel.y, -26f, 20f));
            }

            StickyRoundedRectangle platform = null;
            Vector3 localPos = Vector3.zero;
            float bodyRot = caster.transform.eulerAngles.z;
            if (grounded)
            {
                Vec2 normal;
                Vec2 probe;
                // A grounded caster attaches to a platform within 2.2 units, and the rotation is
                // taken from that surface normal. If none is found the decoy starts grounded
                // without a platform, and the next physics step lets it fall.
                platform = FindClosestPlatformAt(cp, 2.2f, out probe, out normal);
                if (platform != null)
                {
                    localPos = platform.transform.InverseTransformPoint(pos);
                    bodyRot = Mathf.Atan2((float)normal.y, (float)normal.x) * Mathf.Rad2Deg - 90f;
                }
            }

            KcDecoy d = new KcDecoy
            {
                CasterId = casterId,
                IsLocalCaster = isPlayer,
                Root = host,
                Origin = pos,
                Velocity = velocity,
                IsGrounded = grounded,
                BodyRotationDeg = bodyRot,
                AttachedPlatform = platform,
                AttachedLocalPos = localPos,
                WasAirborne = !grounded,
                BaseRing = isPlayer ? CreateSprite(host.transform, "KC_DecoyRing", VfxHelper.GetRingSprite(),
                    new Vector3(pos.x, pos.y, -1.18f), 2.5f, new Color(1f, 0.14f, 0.28f, 0.52f), 273) : null
            };

            // Both a lower-case and a capitalised idle name are tried. When there is no fall
            // animation the jump animation stands in for airborne frames.
            ExtractAnimationByName(caster, "idle", d.IdleFrames);
            if (d.IdleFrames.Count == 0) { ExtractAnimationByName(caster, "Idle", d.IdleFrames); }
            ExtractAnimationByName(caster, "fall", d.FallFrames);
            if (d.FallFrames.Count == 0) { ExtractAnimationByName(caster, "jump", d.FallFrames); }

            // Full-body body parts
            SpriteRenderer body = caster.GetPlayerSprite();
            // The main body renderer is looked for in three places: the player-sprite accessor,
            // then the body animator's renderer, then the root's SpriteRenderer.
            if (body == null)
            {
                SpriteAnimator sa = SlimeBodyAnimatorField?.GetValue(caster) as SpriteAnimator;
                if (sa != null && AnimSpriteRenField != null)
                {
                    body = AnimSpriteRenField.GetValue(sa) as SpriteRenderer;
                }
            }
            if (body == null) { body = caster.GetComponent<SpriteRenderer>(); }

            // Only active children are copied, and disabled or empty renderers are skipped.
            SpriteRenderer[] bodyRenderers = caster.GetComponentsInChildren<SpriteRenderer>(false);
            bool anyPartUsedAnim = false;
            for (int i = 0; i < bodyRenderers.Length; i++)
            {
                SpriteRenderer src = bodyRenderers[i];
                if (src == null || !src.enabled || src.sprite == null) { continue; }
                // Indicator and force-arrow renderers are excluded here; the indicators are
                // rebuilt separately below.
                if (src.GetComponentInParent<AbilityReadyIndicator>() != null) { continue; }
                if (src.GetComponentInParent<ForceArrow>() != null) { continue; }

                bool isMainBody = (src == body);
                if (isMainBody) { anyPartUsedAnim = true; }

                Vector3 localPart = src.transform.position - pos;
                Vector3 lossyScale = src.transform.lossyScale;
                Color tint = new Color(src.color.r, src.color.g, src.color.b, 1f);

                GameObject partGo = new GameObject("KC_DecoyPart_" + i);
                partGo.transform.SetParent(host.transform, false);
                partGo.transform.position = src.transform.position;
                partGo.transform.rotation = src.transform.rotation;
                partGo.transform.localScale = lossyScale;

                SpriteRenderer sr = partGo.AddComponent<SpriteRenderer>();
                // A grounded main body starts on the first idle frame; otherwise the caster's
                // current sprite is kept.
                sr.sprite = (isMainBody && grounded && d.IdleFrames.Count > 0) ? d.IdleFrames[0].Sprite : src.sprite;
                sr.sharedMaterial = src.sharedMaterial;
                sr.flipX = src.flipX;
                sr.flipY = src.flipY;
                sr.color = tint;
                sr.sortingLayerID = src.sortingLayerID;
                sr.sortingOrder = src.sortingOrder;

                SpriteRenderer ghostA = null;
                SpriteRenderer ghostB = null;
                // Only the local caster's main body gets the two tinted ghosts, one sorting order
                // below it, which the glitch pass later offsets.
                if (isMainBody && isPlayer)
                {
                    ghostA = CreateDecoyGhost(host.transform, "KC_DecoyGlitchA", src, lossyScale, new Color(1f, 0.08f, 0.24f, 0.34f), src.sortingOrder - 1);
                    ghostB = CreateDecoyGhost(host.transform, "KC_DecoyGlitchB", src, lossyScale, new Color(1f, 0.78f, 0.88f, 0.24f), src.sortingOrder - 1);
                }

                d.Parts.Add(new KcDecoyPart
                {
                    Main = sr,
                    GlitchA = ghostA,
                    GlitchB = ghostB,
                    BaseLocalPos = localPart,
                    BaseScale = lossyScale,
                    BaseColor = tint,
                    IsMainBody = isMainBody
                });
            }

            // When no copied part matched the main body renderer, the first part is animated
            // instead, so idle and fall frames still show.
            if (!anyPartUsedAnim && d.Parts.Count > 0)
            {
                d.Parts[0].IsMainBody = true;
            }

            // Ability indicators (icons, frames, attack dots, stamina bar, etc.)
            AbilityReadyIndicator[] indicators = SlimeIndicatorsField?.GetValue(caster) as AbilityReadyIndicator[];
            List<AbilityMonoBehaviour> abilities = SlimeAbilitiesField?.GetValue(caster) as List<AbilityMonoBehaviour>;
            if (indicators != null)
            {
                for (int i = 0; i < indicators.Length; i++)
                {
                    AbilityReadyIndicator liveInd = indicators[i];
                    if (liveInd == null || !liveInd.gameObject.activeInHierarchy) { continue; }

                    SpriteRenderer liveSr = liveInd.GetSpriteRen();
                    if (liveSr == null || !liveSr.enabled || liveSr.sprite == null) { continue; }

                    // The indicator array and the ability list are matched by index to find the
                    // King Crimson slot.
                    bool isKc = abilities != null && i < abilities.Count && abilities[i] is KingCrimsonAbility;

                    Vector3 localOffset = liveInd.transform.position - pos;
                    // Offsets longer than 4 units are pulled in to 2.1 units in the same
                    // direction: (6, 0) becomes (2.1, 0).
                    if (localOffset.sqrMagnitude > 16f)
                    {
                        localOffset = localOffset.normalized * 2.1f;
                    }

                    GameObject indGo = new GameObject("KC_DecoyInd_" + i);
                    indGo.transform.SetParent(host.transform, false);
                    indGo.transform.position = pos + localOffset;
                    indGo.transform.rotation = liveSr.transform.rotation;
                    indGo.transform.localScale = liveSr.transform.lossyScale;

                    SpriteRenderer fakeSr = indGo.AddComponent<SpriteRenderer>();
                    fakeSr.sprite = liveSr.sprite;
                    fakeSr.flipX = liveSr.flipX;
                    fakeSr.flipY = liveSr.flipY;
                    fakeSr.color = liveSr.color;
                    fakeSr.sortingLayerID = liveSr.sortingLayerID;
                    fakeSr.sortingOrder = liveSr.sortingOrder;

                    Material ownedMat = null;
                    // Only the King Crimson slot gets its own material copy, which keeps its look
                    // independent of the live shared material. RemoveKcDecoyImmediate destroys it.
                    if (isKc && liveSr.sharedMaterial != null)
                    {
                        ownedMat = new Material(liveSr.sharedMaterial);
                        fakeSr.sharedMaterial = ownedMat;
                    }
                    else
                    {
                        fakeSr.sharedMaterial = liveSr.sharedMaterial;
                    }

                    d.Indicators.Add(new KcDecoyIndicator
                    {
                        FakeSr = fakeSr,
                        LiveSourceSr = liveSr,
                        OwnedMaterial = ownedMat,
                        LocalOffset = localOffset,
                        CurrentWorldPos = pos + localOffset,
                        BaseScale = liveSr.transform.lossyScale,
                        BaseColor = liveSr.color,
                        IsKcSlot = isKc,
                        Phase = i * 2.1f
                    });
                }
            }

            // Assigned after the build, replacing any entry that RemoveKcDecoyImmediate had
            // already removed.
            _kcDecoys[casterId] = d;

            if (isPlayer)
            {
                AddTransient(VfxHelper.GetRingSprite(), new Vector3(pos.x, pos.y, -1.25f), Vector3.zero,
                    3.6f, 1.4f, new Color(1f, 0.22f, 0.34f, 0.92f), new Color(1f, 0.10f, 0.22f, 0f),
                    0.22f, 281, -90f);
            }
        }

        /// <summary>
        /// Builds a sprite copy with an explicit colour and sorting order but no material. Its
        /// position is only a starting point, since UpdateKcDecoys moves it on glitch ticks.
        /// </summary>
        private static SpriteRenderer CreateDecoyGhost(Transform parent, string name, SpriteRenderer src, Vector3 scale, Color col, int order)
        {
            GameObject g = new GameObject(name);
            g.transform.SetParent(parent, false);
            g.transform.position = src.transform.position;
            g.transform.rotation = src.transform.rotation;
            g.transform.localScale = scale;

            SpriteRenderer sr = g.AddComponent<SpriteRenderer>();
            sr.sprite = src.sprite;
            sr.flipX = src.flipX;
            sr.flipY = src.flipY;
            sr.color = col;
            sr.sortingLayerID = src.sortingLayerID;
            sr.sortingOrder = order;
            return sr;
        }

        private void DissolveKcDecoy(int casterId, Vec2 reappearPos)
        {
            EnsureRoot();

            // The dissolve starts only once per decoy, and a missing entry skips it; the reappear
            // flash below plays either way.
            if (_kcDecoys.TryGetValue(casterId, out KcDecoy d) && d != null && !d.Dissolving)
            {
                d.Dissolving = true;
                d.DissolveAge = 0f;

                Vector3 center = new Vector3(d.Origin.x, d.Origin.y, -1.28f);
                AddTransient(VfxHelper.GetRingSprite(), center, Vector3.zero,
                    1.2f, 5.2f, new Color(1f, 0.18f, 0.30f, 0.95f), new Color(1f, 0.04f, 0.14f, 0f),
                    0.28f, 283, 140f);
                for (int i = 0; i < 3; i++)
                {
                    float o = (i - 1) * 0.55f;
                    float dir = (i % 2 == 0) ? 1f : -1f;
                    AddTransient(VfxHelper.GetSquareSprite(), center + new Vector3(0f, o, -0.02f), new Vector3(dir * 12f, 0f, 0f),
                        1.6f, 0.15f,
                        new Color(1f, i == 1 ? 0.85f : 0.14f, 0.28f, 0.90f), new Color(1f, 0.1f, 0.2f, 0f),
                        0.22f, 284, 0f);
                }
                for (int i = 0; i < 10; i++)
                {
                    float ang = i * (Mathf.PI * 2f / 10f) + UnityEngine.Random.Range(-0.2f, 0.2f);
                    float dist = UnityEngine.Random.Range(4.5f, 11.5f);
                    Vector3 vel = new Vector3(Mathf.Cos(ang) * dist, Mathf.Sin(ang) * dist, 0f);
                    Color c = (i % 2 == 0) ? new Color(1f, 0.14f, 0.28f, 0.95f) : new Color(1f, 0.88f, 0.90f, 0.95f);
                    AddTransient(VfxHelper.GetSoftGlowSprite(), center, vel,
                        0.65f, 0.10f, c, new Color(c.r, c.g, c.b, 0f), 0.30f, 283, 0f);
                }
            }

            // The flash and ring at the reappear point mark where the caster returns, separate
            // from the decoy's own position.
            Vector3 reappear = new Vector3((float)reappearPos.x, (float)reappearPos.y, -1.30f);
            AddTransient(VfxHelper.GetSoftGlowSprite(), reappear, Vector3.zero,
                4.2f, 0.6f, new Color(1f, 0.86f, 0.90f, 0.85f), new Color(1f, 0.10f, 0.24f, 0f),
                0.26f, 285, 0f);
            AddTransient(VfxHelper.GetRingSprite(), reappear, Vector3.zero,
                5f, 1f, new Color(1f, 0.20f, 0.32f, 1f), new Color(1f, 0.85f, 0.88f, 0f),
                0.24f, 286, -150f);
        }

        /// <summary>
        /// Destroys the owned indicator materials before the root, because destroying the root
        /// frees the GameObjects but not the materials.
        /// </summary>
        private void RemoveKcDecoyImmediate(int casterId)
        {
            if (_kcDecoys.TryGetValue(casterId, out KcDecoy d))
            {
                if (d != null)
                {
                    for (int i = 0; i < d.Indicators.Count; i++)
                    {
                        if (d.Indicators[i].OwnedMaterial != null)
                        {
                            Destroy(d.Indicators[i].OwnedMaterial);
                        }
                    }
                    if (d.Root != null) { Destroy(d.Root); }
                }
                _kcDecoys.Remove(casterId);
            }
        }

        /// <summary>
        /// Same teardown as RemoveKcDecoyImmediate for every entry, then the map is cleared at once
        /// rather than removed from while it is being enumerated.
        /// </summary>
        private void ClearAllKcDecoysInternal()
        {
            foreach (KeyValuePair<int, KcDecoy> kv in _kcDecoys)
            {
                KcDecoy d = kv.Value;
                if (d != null)
                {
                    for (int i = 0; i < d.Indicators.Count; i++)
                    {
                        if (d.Indicators[i].OwnedMaterial != null)
                        {
                            Destroy(d.Indicators[i].OwnedMaterial);
                        }
                    }
                    if (d.Root != null) { Destroy(d.Root); }
                }
            }
            _kcDecoys.Clear();
        }

        /// <summary>
        /// Advances one decoy by dt: it sticks to its platform while grounded, otherwise falls
        /// under gravity, lands on the first rounded rectangle it would hit, and is rescued when it
        /// reaches the water.
        /// </summary>
        private void UpdateKcDecoyPhysics(KcDecoy d, float dt)
        {
            float waterY = GetCurrentWaterY();

            if (d.IsGrounded)
            {
                // A destroyed or inactive platform drops the decoy into free fall on this same
                // step.
                if (d.AttachedPlatform != null && !d.AttachedPlatform.IsDestroyed && d.AttachedPlatform.gameObject.activeInHierarchy)
                {
                    d.Origin = d.AttachedPlatform.transform.TransformPoint(d.AttachedLocalPos);
                    // A platform carrying the decoy within 0.45 of the water detaches it; the
                    // decoy then moves to the nearest high platform or, if there is none, is
                    // launched upward at 18.
                    if (d.Origin.y <= waterY + 0.45f)
                    {
                        d.IsGrounded = false;
                        d.AttachedPlatform = null;
                        if (!TryTeleportDecoyToNearestIsland(d, waterY))
                        {
                            d.Velocity = new Vector2(0f, 18f);
                        }
                    }
                    return;
                }
                d.IsGrounded = false;
                d.AttachedPlatform = null;
            }

            // Gravity is 38 per second squared with a fall-speed cap of 30, reached from rest
            // after about 0.79 s.
            d.Velocity.y -= 38f * dt;
            if (d.Velocity.y < -30f) { d.Velocity.y = -30f; }
            // Horizontal damping is frame-rate independent: 28% of the speed survives each second,
            // about 0.98 per 0.016 s frame.
            d.Velocity.x *= Mathf.Pow(0.28f, dt);

            Vector3 start = d.Origin;
            Vector3 end = start + new Vector3(d.Velocity.x * dt, d.Velocity.y * dt, 0f);
            Vector2 delta = new Vector2(end.x - start.x, end.y - start.y);
            float moveDist = delta.magnitude;
            bool landed = false;

            DetPhysics phys = DetPhysics.Get();
            if (phys != null && moveDist > 0.001f)
            {
                Vec2 dir = new Vec2((Fix)(delta.x / moveDist), (Fix)(delta.y / moveDist));
                // The ray reaches 0.9 units past this step's movement, so the decoy lands slightly
                // before contact instead of passing through thin platforms.
                RaycastInformation ray = phys.RaycastToClosestRoundedRect(
                    new Vec2((Fix)start.x, (Fix)start.y), dir, (Fix)(moveDist + 0.9f));
                if (ray.HitSomething())
                {
                    Vec2 cp;
                    Vec2 normal;
                    // If no platform lies within 2.2 of the hit point, cp stays at that point with
                    // an upward normal and no platform is attached, so the next step clears
                    // IsGrounded and the decoy falls again.
                    StickyRoundedRectangle sp = FindClosestPlatformAt(ray.nearPos, 2.2f, out cp, out normal);
                    float nx = (float)normal.x;
                    float ny = (float)normal.y;
                    float nn = Mathf.Sqrt(nx * nx + ny * ny);
                    if (nn < 0.05f) { nx = 0f; ny = 1f; }
                    else { nx /= nn; ny /= nn; }

                    d.Origin = new Vector3((float)cp.x + nx * 0.85f, (float)cp.y + ny * 0.85f, start.z);
                    d.Velocity = Vector2.zero;
                    d.IsGrounded = true;
                    d.BodyRotationDeg = Mathf.Atan2(ny, nx) * Mathf.Rad2Deg - 90f;
                    d.AttachedPlatform = sp;
                    if (sp != null)
                    {
                        d.AttachedLocalPos = sp.transform.InverseTransformPoint(d.Origin);
                    }
                    landed = true;
                }
            }

            // Without a landing, the body rotation eases back toward upright at a rate of 8 per
            // second while falling.
            if (!landed)
            {
                d.Origin = end;
                d.BodyRotationDeg = Mathf.LerpAngle(d.BodyRotationDeg, 0f, dt * 8f);
                // A decoy falling to within 0.55 of the water goes to the nearest high platform,
                // or is set 0.85 above the water and bounced up at 20 with its horizontal speed
                // kept.
                if (d.Origin.y <= waterY + 0.55f)
                {
                    if (!TryTeleportDecoyToNearestIsland(d, waterY))
                    {
                        d.Origin.y = waterY + 0.85f;
                        d.Velocity = new Vector2(d.Velocity.x, 20f);
                    }
                }
            }
        }

        /// <summary>
        /// Runs physics, animation and glitching for each live decoy, or the dissolve for ending
        /// ones, then removes both dead and fully dissolved decoys after the loop.
        /// </summary>
        private void UpdateKcDecoys(float dt)
        {
            if (_kcDecoys.Count == 0) { return; }

            List<int> remove = null;
            foreach (KeyValuePair<int, KcDecoy> kv in _kcDecoys)
            {
                KcDecoy d = kv.Value;
                if (d == null || d.Root == null)
                {
                    if (remove == null) { remove = new List<int>(); }
                    remove.Add(kv.Key);
                    continue;
                }

                d.Age += dt;

                if (!d.Dissolving)
                {
                    UpdateKcDecoyPhysics(d, dt);

                    bool airNow = !d.IsGrounded;
                    // Switching between airborne and grounded restarts the frame index, so the new
                    // animation begins at its first frame.
                    if (airNow != d.WasAirborne)
                    {
                        d.WasAirborne = airNow;
                        d.AnimIndex = 0;
                        d.AnimTimer = 0f;
                    }

                    // Airborne decoys use fall frames when they have any and otherwise keep the
                    // idle frames.
                    List<IdleFrameData> activeAnim = (airNow && d.FallFrames.Count > 0) ? d.FallFrames : d.IdleFrames;
                    Sprite mainSprite = null;
                    if (activeAnim.Count > 0)
                    {
                        // A single-frame animation never advances. The modulo on AnimIndex keeps
                        // it in range when the switch lands on a shorter list.
                        if (activeAnim.Count > 1)
                        {
                            d.AnimTimer += dt;
                            float curDur = activeAnim[d.AnimIndex % activeAnim.Count].DurationSec;
                            if (d.AnimTimer >= curDur)
                            {
                                d.AnimTimer -= curDur;
                                d.AnimIndex = (d.AnimIndex + 1) % activeAnim.Count;
                            }
                        }
                        mainSprite = activeAnim[d.AnimIndex % activeAnim.Count].Sprite;
                    }

                    Quaternion bodyRot = Quaternion.Euler(0f, 0f, d.BodyRotationDeg);
                    // Only a grounded decoy with at most one idle frame breathes: width rises
                    // while height falls by up to 4.5%, with a period of about 1.2 s.
                    float breath = (activeAnim.Count <= 1 && d.IsGrounded) ? 1f + Mathf.Sin(d.Age * 5.2f) * 0.045f : 1f;
                    float breathY = (activeAnim.Count <= 1 && d.IsGrounded) ? 1f - Mathf.Sin(d.Age * 5.2f) * 0.045f : 1f;

                    for (int i = 0; i < d.Parts.Count; i++)
                    {
                        KcDecoyPart part = d.Parts[i];
                        // Each part keeps its spawn offset rotated by the body angle, and its own
                        // rotation is replaced by the body rotation.
                        Vector3 worldPos = d.Origin + (bodyRot * part.BaseLocalPos);
                        if (part.Main != null)
                        {
                            part.Main.transform.position = worldPos;
                            part.Main.transform.rotation = bodyRot;
                            part.Main.transform.localScale = new Vector3(
                                part.BaseScale.x * breath,
                                part.BaseScale.y * breathY,
                                part.BaseScale.z);
                            if (part.IsMainBody && mainSprite != null)
                            {
                                part.Main.sprite = mainSprite;
                            }
                        }
                        if (part.GlitchA != null)
                        {
                            part.GlitchA.transform.rotation = bodyRot;
                            if (part.IsMainBody && mainSprite != null) { part.GlitchA.sprite = mainSprite; }
                        }
                        if (part.GlitchB != null)
                        {
                            part.GlitchB.transform.rotation = bodyRot;
                            if (part.IsMainBody && mainSprite != null) { part.GlitchB.sprite = mainSprite; }
                        }
                    }

                    // Exponential smoothing: at dt 0.016 the indicators close about 20% of the gap
                    // each frame, independent of frame rate.
                    float smooth = 1f - Mathf.Exp(-14f * dt);
                    for (int i = 0; i < d.Indicators.Count; i++)
                    {
                        KcDecoyIndicator ind = d.Indicators[i];
                        if (ind.FakeSr == null) { continue; }
                        Vector3 target = d.Origin + ind.LocalOffset + new Vector3(0f, Mathf.Sin(d.Age * 3.4f + ind.Phase) * 0.06f, 0f);
                        ind.CurrentWorldPos = Vector3.Lerp(ind.CurrentWorldPos, target, smooth);
                        ind.FakeSr.transform.position = ind.CurrentWorldPos;
                        // Slots other than King Crimson copy the live indicator's sprite, colour,
                        // scale and material every frame, so cooldown changes show on the decoy.
                        if (!ind.IsKcSlot && ind.LiveSourceSr != null)
                        {
                            ind.FakeSr.sprite = ind.LiveSourceSr.sprite;
                            ind.FakeSr.color = ind.LiveSourceSr.color;
                            ind.FakeSr.transform.localScale = ind.LiveSourceSr.transform.lossyScale;
                            ind.FakeSr.sharedMaterial = ind.LiveSourceSr.sharedMaterial;
                        }
                    }

                    if (d.BaseRing != null)
                    {
                        d.BaseRing.transform.position = new Vector3(d.Origin.x, d.Origin.y, -1.18f);
                        float s = 2.4f + Mathf.Sin(d.Age * 6.5f) * 0.22f;
                        d.BaseRing.transform.localScale = new Vector3(s, s, 1f);
                        d.BaseRing.color = new Color(1f, 0.14f, 0.28f, 0.42f + 0.18f * Mathf.Sin(d.Age * 8f));
                    }

                    // Ghost offsets are redrawn every 0.055 s, only for a local caster; between
                    // ticks the ghosts hold their last offset and only turn with the body.
                    d.GlitchTimer -= dt;
                    if (d.IsLocalCaster && d.GlitchTimer <= 0f)
                    {
                        d.GlitchTimer = 0.055f;
                        // sin(Age × 17) > 0.7 holds for about a quarter of each 0.37 s cycle;
                        // during it the ghosts jump 0.24–0.46 units apart with vertical jitter and
                        // brighter alpha.
                        bool bursty = Mathf.Sin(d.Age * 17f) > 0.7f;
                        float dx = bursty ? UnityEngine.Random.Range(0.24f, 0.46f) : UnityEngine.Random.Range(0.06f, 0.14f);
                        float dy = bursty ? UnityEngine.Random.Range(-0.08f, 0.08f) : 0f;
                        for (int i = 0; i < d.Parts.Count; i++)
                        {
                            KcDecoyPart part = d.Parts[i];
                            if (part.GlitchA == null && part.GlitchB == null) { continue; }
                            Vector3 origin = d.Origin + (bodyRot * part.BaseLocalPos);
                            if (part.GlitchA != null)
                            {
                                part.GlitchA.transform.position = origin + new Vector3(dx, dy, 0.01f);
                                part.GlitchA.color = new Color(1f, 0.08f, 0.24f, bursty ? 0.62f : 0.28f);
                            }
                            if (part.GlitchB != null)
                            {
                                part.GlitchB.transform.position = origin + new Vector3(-dx, -dy, 0.01f);
                                part.GlitchB.color = new Color(1f, 0.78f, 0.88f, bursty ? 0.48f : 0.18f);
                            }
                        }
                    }
                }
                else
                {
                    // The dissolve lasts 0.26 s; keep goes from 1 to 0 and scales all alpha.
                    d.DissolveAge += dt;
                    float dissolveT = Mathf.Clamp01(d.DissolveAge / KcDecoy.DissolveDuration);
                    float keep = 1f - dissolveT;

                    Quaternion bodyRot = Quaternion.Euler(0f, 0f, d.BodyRotationDeg);

                    if (d.BaseRing != null)
                    {
                        d.BaseRing.transform.position = new Vector3(d.Origin.x, d.Origin.y, -1.18f);
                        float s = Mathf.Lerp(2.5f, 0.15f, dissolveT);
                        d.BaseRing.transform.localScale = new Vector3(s, s, 1f);
                        d.BaseRing.color = new Color(1f, 0.18f, 0.30f, 0.65f * keep);
                    }

                    for (int i = 0; i < d.Indicators.Count; i++)
                    {
                        KcDecoyIndicator ind = d.Indicators[i];
                        if (ind.FakeSr == null) { continue; }
                        Color cc = ind.BaseColor;
                        cc.a = keep;
                        ind.FakeSr.color = cc;
                        ind.FakeSr.transform.localScale = ind.BaseScale * keep;
                    }

                    // One random horizontal jitter per frame, shared by every part and growing to
                    // ±0.35 by the end.
                    float jitterX = UnityEngine.Random.Range(-0.35f, 0.35f) * dissolveT;
                    for (int i = 0; i < d.Parts.Count; i++)
                    {
                        KcDecoyPart part = d.Parts[i];
                        Vector3 origin = d.Origin + (bodyRot * part.BaseLocalPos);
                        if (part.Main != null)
                        {
                            part.Main.transform.position = origin + new Vector3(jitterX, 0f, 0f);
                            // The body widens to 1.55 times and flattens to 0.65 times its height
                            // while its colour moves toward red.
                            part.Main.transform.localScale = new Vector3(
                                part.BaseScale.x * (1f + 0.55f * dissolveT),
                                part.BaseScale.y * (1f - 0.35f * dissolveT),
                                part.BaseScale.z);
                            Color pc = Color.Lerp(part.BaseColor, new Color(1f, 0.22f, 0.34f, 1f), dissolveT);
                            pc.a = keep;
                            part.Main.color = pc;
                        }
                        if (part.GlitchA != null)
                        {
                            part.GlitchA.transform.position = origin + new Vector3(dissolveT * 1.9f, 0.08f, 0.01f);
                            part.GlitchA.color = new Color(1f, 0.10f, 0.25f, 0.70f * keep);
                        }
                        if (part.GlitchB != null)
                        {
                            part.GlitchB.transform.position = origin + new Vector3(-dissolveT * 1.9f, -0.08f, 0.01f);
                            part.GlitchB.color = new Color(1f, 0.82f, 0.88f, 0.60f * keep);
                        }
                    }

                    // Removal waits until after the loop so the dictionary is not changed while it
                    // is being enumerated.
                    if (d.DissolveAge >= KcDecoy.DissolveDuration)
                    {
                        if (remove == null) { remove = new List<int>(); }
                        remove.Add(kv.Key);
                    }
                }
            }

            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    RemoveKcDecoyImmediate(remove[i]);
                }
            }
        }

        /// <summary>
        /// Creates a sprite under _root and queues it for UpdateTransients. Durations below 0.05 s
        /// are raised to 0.05.
        /// </summary>
        private void AddTransient(Sprite sprite, Vector3 pos, Vector3 vel,
            float startScale, float endScale, Color startCol, Color endCol,
            float dur, int order, float spin)
        {
            EnsureRoot();
            SpriteRenderer sr = CreateSprite(_root.transform, "JP2_Fx", sprite, pos, startScale, startCol, order);
            _transients.Add(new TransientEffect
            {
                Sr = sr,
                StartPos = pos,
                Vel = vel,
                StartScale = startScale,
                EndScale = endScale,
                StartColor = startCol,
                EndColor = endCol,
                Age = 0f,
                Duration = Mathf.Max(0.05f, dur),
                SpinSpeed = spin
            });
        }

        private void UpdateTransients(float dt)
        {
            for (int i = _transients.Count - 1; i >= 0; i--)
            {
                TransientEffect tr = _transients[i];
                tr.Age += dt;
                if (tr.Sr == null || tr.Age >= tr.Duration)
                {
                    if (tr.Sr != null) { Destroy(tr.Sr.gameObject); }
                    _transients.RemoveAt(i);
                    continue;
                }

                float t = tr.Age / tr.Duration;
                // Scale eases out with a 2.5 power and reaches most of its change early, while
                // colour is interpolated linearly over t.
                float easedT = 1f - Mathf.Pow(1f - t, 2.5f);
                // Motion slows to 65% by the end: speed 10 over 0.4 s ends 10 × 0.4 × 0.65 = 2.6
                // units out.
                tr.Sr.transform.position = tr.StartPos + tr.Vel * (tr.Age * (1f - 0.35f * t));
                float s = Mathf.Lerp(tr.StartScale, tr.EndScale, easedT);
                tr.Sr.transform.localScale = new Vector3(s, s, 1f);
                if (Mathf.Abs(tr.SpinSpeed) > 0.01f)
                {
                    // Spin sets an absolute angle of Age × SpinSpeed; a spin of about zero leaves
                    // the rotation from creation untouched.
                    tr.Sr.transform.rotation = Quaternion.Euler(0f, 0f, tr.Age * tr.SpinSpeed);
                }
                tr.Sr.color = Color.Lerp(tr.StartColor, tr.EndColor, t);
            }
        }

        /// <summary>
        /// Looks up the shakable camera on each call and invokes its trauma method by reflection; a
        /// failing lookup or invocation is swallowed, so a shake never interrupts an effect.
        /// </summary>
        private static void TriggerCameraShake(float trauma)
        {
            try
            {
                ShakableCamera cam = FindObjectOfType<ShakableCamera>();
                if (cam != null && CamAddTraumaMethod != null)
                {
                    CamAddTraumaMethod.Invoke(cam, new object[] { trauma });
                }
            }
            catch { }
        }

        /// <summary>
        /// Parenting with worldPositionStays false and then setting position places the sprite at
        /// pos in world space; the uniform scale is local to the parent.
        /// </summary>
        private static SpriteRenderer CreateSprite(Transform parent, string name, Sprite sprite, Vector3 pos, float scale, Color col, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.position = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            return sr;
        }

        /// <summary>
        /// Fits the overlay to the camera once when created; the King Crimson code refits it every
        /// frame, and C-Moon places its overlays itself.
        /// </summary>
        private static SpriteRenderer CreateOverlay(Transform parent, string name, Sprite sprite, Color col, int order)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            SpriteRenderer sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = sprite;
            sr.color = col;
            sr.sortingOrder = order;
            VfxHelper.FitSpriteToCamera(sr);
            return sr;
        }

        /// <summary>
        /// Draws a 128-pixel arrow once and caches it. With pixels per unit equal to the size, the
        /// sprite is one world unit across, so localScale sets its size directly.
        /// </summary>
        private static Sprite GetArrowSprite()
        {
            if (_arrowSprite != null) { return _arrowSprite; }

            // Pointing RIGHT, centered at texture-center so localPosition scales naturally.
            const int size = 128;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            tex.wrapMode = TextureWrapMode.Clamp;
            Color32[] pixels = new Color32[size * size];
            float cx = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cx) / cx;
                int rowBase = y * size;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cx) / cx;
                    float aby = Mathf.Abs(ny);

                    // Coordinates are normalised to -1..1. The shaft spans x -0.82..0.14 with
                    // half-height 0.22; the head's half-height is (0.90 − x) × 0.85, which is 0.73
                    // at x = 0.04 and narrows to a point at 0.90.
                    bool inShaft = nx >= -0.82f && nx <= 0.14f && aby <= 0.22f;
                    bool inHead  = nx >= 0.04f && nx <= 0.90f && aby <= (0.90f - nx) * 0.85f;
                    if (!inShaft && !inHead) { pixels[rowBase + x] = new Color32(0, 0, 0, 0); continue; }

                    // Edge pixels are white and interior pixels light green; the renderer's colour
                    // multiplies both.
                    bool edge = (inShaft && (nx < -0.74f || aby > 0.15f))
                             || (inHead  && ((nx < 0.12f && aby > 0.22f) || aby > (0.9f - nx) * 0.85f - 0.09f));
                    pixels[rowBase + x] = edge
                        ? new Color32(255, 255, 255, 255)
                        : new Color32(160, 255, 200, 255);
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            // The pivot is the texture centre, so positioning and rotating the arrow turn it about
            // its middle.
            _arrowSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), (float)size);
            return _arrowSprite;
        }

        /// <summary>
        /// Builds a 192-pixel white ring whose shape is carried only in alpha, so the renderer's
        /// colour tints it.
        /// </summary>
        private static Sprite GetKcFractureSprite()
        {
            if (_kcFractureSprite != null) { return _kcFractureSprite; }

            const int size = 192;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            float cx = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cx) / cx;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cx) / cx;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx);
                    // The ring radius wobbles around 0.82 through two angular sine terms, and a
                    // Gaussian of width 0.055 softens it.
                    float rippled = 0.82f + Mathf.Sin(ang * 12f) * 0.045f + Mathf.Sin(ang * 23f + 0.7f) * 0.025f;
                    float ring = Mathf.Exp(-Mathf.Pow((dist - rippled) / 0.055f, 2f));
                    // Sixteen spikes, sharpened by the sixth power, appear only between radius
                    // 0.55 and 1.0. Everything outside radius 0.99 is transparent.
                    float fracture = Mathf.Pow(Mathf.Clamp01(Mathf.Sin(ang * 16f)), 6f) * Mathf.Clamp01((dist - 0.55f) / 0.40f) * (1f - Mathf.Clamp01((dist - 0.9f) / 0.1f));
                    float v = Mathf.Clamp01(ring + fracture * 0.65f);
                    pixels[y * size + x] = (dist > 0.99f) ? new Color32(0, 0, 0, 0) : new Color32(255, 255, 255, (byte)(v * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _kcFractureSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _kcFractureSprite;
        }

        /// <summary>
        /// Builds a 256-pixel streak field with an empty centre, tinted by the renderer.
        /// </summary>
        private static Sprite GetCMoonStreaksSprite()
        {
            if (_cmoonStreaksSprite != null) { return _cmoonStreaksSprite; }

            const int size = 256;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            float cx = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cx) / cx;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cx) / cx;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    if (dist < 0.42f) { pixels[y * size + x] = new Color32(0, 0, 0, 0); continue; }
                    float ang = Mathf.Atan2(ny, nx);
                    // Two angular sine terms, thresholded at 0.4 and raised to the power 2.4,
                    // leave sparse bright streaks; alpha then rises from radius 0.42 to 0.92 and
                    // tops out at 220.
                    float streak = Mathf.Pow(Mathf.Clamp01((Mathf.Sin(ang * 28f) * 0.6f + Mathf.Sin(ang * 47f + 1.1f) * 0.4f - 0.4f) / 0.6f), 2.4f);
                    float falloff = Mathf.Clamp01((dist - 0.42f) / 0.50f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(streak * falloff * 220f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _cmoonStreaksSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _cmoonStreaksSprite;
        }

        /// <summary>
        /// Builds a 64-pixel white diamond used above bomb markers.
        /// </summary>
        private static Sprite GetDiamondSprite()
        {
            if (_diamondSprite != null) { return _diamondSprite; }

            const int size = 64;
            Texture2D tex = new Texture2D(size, size, TextureFormat.RGBA32, false);
            Color32[] pixels = new Color32[size * size];
            float cx = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float dyAbs = Mathf.Abs(y - cx) / cx;
                for (int x = 0; x < size; x++)
                {
                    float dxAbs = Mathf.Abs(x - cx) / cx;
                    // The diamond is a city-block distance shape: solid below 0.78 and fading
                    // linearly to zero at 0.92.
                    float m = dxAbs + dyAbs;
                    float alpha = (m < 0.78f) ? 1f : Mathf.Clamp01((0.92f - m) / 0.14f);
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(alpha * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _diamondSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _diamondSprite;
        }

        // ====================================================================
        // C-Moon victim orientation (spin the victim's body to target direction)
        // ====================================================================
        public void SyncCMoonVictimOrientation(SlimeController victim, float angleDeg)
        {
            // Turns the victim's sprite to angleDeg. Its original rotation is saved only on the
            // first call, so repeated calls do not overwrite the value that restore uses.
            if (victim == null) { return; }
            SpriteRenderer sr = victim.GetPlayerSprite();
            if (sr == null) { return; }

            if (!_cmSavedVictimRots.ContainsKey(sr))
            {
                _cmSavedVictimRots[sr] = sr.transform.localRotation;
            }
            sr.transform.localRotation = Quaternion.Euler(0f, 0f, angleDeg);
        }

        /// <summary>
        /// Puts every saved rotation back, skips destroyed renderers, and forgets them all.
        /// </summary>
        public void RestoreAllCMoonOrientations()
        {
            foreach (KeyValuePair<SpriteRenderer, Quaternion> kv in _cmSavedVictimRots)
            {
                if (kv.Key != null)
                {
                    kv.Key.transform.localRotation = kv.Value;
                }
            }
            _cmSavedVictimRots.Clear();
        }

        /// <summary>
        /// Builds a 256-pixel icon of two arcs on a circle of radius 0.62, each ending in an
        /// arrowhead, drawn in white alpha.
        /// </summary>
        private static Sprite GetCMoonCycleArrowsSprite()
        {
            if (_cmoonCycleArrowsSprite != null) { return _cmoonCycleArrowsSprite; }
            Texture2D tex = new Texture2D(256, 256, TextureFormat.RGBA32, false);
            tex.filterMode = FilterMode.Bilinear;
            const int size = 256;
            Color32[] pixels = new Color32[size * size];
            float cx = (size - 1) * 0.5f;
            for (int y = 0; y < size; y++)
            {
                float ny = (y - cx) / cx;
                for (int x = 0; x < size; x++)
                {
                    float nx = (x - cx) / cx;
                    float dist = Mathf.Sqrt(nx * nx + ny * ny);
                    float ang = Mathf.Atan2(ny, nx) * Mathf.Rad2Deg;
                    if (ang < 0f) { ang += 360f; }
                    float a = 0f;
                    // The arcs cover 32–165 degrees and 212–345 degrees, each fading over 0.085
                    // units on either side of the radius.
                    bool ring = Mathf.Abs(dist - 0.62f) < 0.085f;
                    bool top = ang >= 32f && ang <= 165f;
                    bool bottom = ang >= 212f && ang <= 345f;
                    if (ring && (top || bottom))
                    {
                        a = Mathf.Clamp01(1f - Mathf.Abs(dist - 0.62f) / 0.085f);
                    }
                    // Two arrow heads at the ends of the rings.
                    for (int h = 0; h < 2; h++)
                    {
                        // The heads sit at 182 and 2 degrees, just past each arc's end.
                        float endAng = ((h == 0 ? 182f : 2f) * Mathf.Deg2Rad);
                        Vector2 tip = new Vector2(Mathf.Cos(endAng) * 0.62f, Mathf.Sin(endAng) * 0.62f);
                        Vector2 t = new Vector2(-Mathf.Sin(endAng), Mathf.Cos(endAng));
                        Vector2 n = new Vector2(Mathf.Cos(endAng), Mathf.Sin(endAng));
                        Vector2 d = new Vector2(nx, ny) - tip;
                        // Each head has its apex at the tip and widens back toward its arc, 0.24
                        // long with a half-width of 0.78 × that length, so both heads point
                        // counterclockwise in texture space.
                        float forward = -Vector2.Dot(d, t);
                        float side = Mathf.Abs(Vector2.Dot(d, n));
                        if (forward >= 0f && forward <= 0.24f && side <= forward * 0.78f) { a = 1f; }
                    }
                    pixels[y * size + x] = new Color32(255, 255, 255, (byte)(a * 255f));
                }
            }
            tex.SetPixels32(pixels);
            tex.Apply(false, false);
            _cmoonCycleArrowsSprite = Sprite.Create(tex, new Rect(0f, 0f, size, size), new Vector2(0.5f, 0.5f), size);
            return _cmoonCycleArrowsSprite;
        }

        /// <summary>
        /// Shows a per-owner mode ring at pos and, in mode 1 with a target, a spinning ring on that
        /// target. Unlike most effects here it pulses on scaled Time.time.
        /// </summary>
        public void SyncKqModePreview(int ownerId, Vec2 pos, int mode, Transform mineTarget)
        {
            if (!DimensionIsolation.IsPlayerLocalReliable(ownerId)) { return; }
            EnsureRoot();

            if (!_kqModePreviews.TryGetValue(ownerId, out GameObject go) || go == null)
            {
                go = new GameObject("KQ_ModePreview_" + ownerId);
                go.transform.SetParent(_root.transform, false);
                CreateSprite(go.transform, "Ring", VfxHelper.GetRingSprite(), Vector3.zero, 3.3f, Color.magenta, 283);
                CreateSprite(go.transform, "TargetRing", VfxHelper.GetRingSprite(), Vector3.zero, 2.7f, new Color(0.75f, 0.15f, 1f, 0.95f), 284);
                _kqModePreviews[ownerId] = go;
            }

            if (!go.activeSelf) { go.SetActive(true); }

            Color c = (mode == 1) ? new Color(0.76f, 0.18f, 1f, 0.95f) : new Color(1f, 0.36f, 0.74f, 0.92f);
            // The children are found by the names given at creation, so renaming them there would
            // break these lookups.
            SpriteRenderer ring = go.transform.Find("Ring")?.GetComponent<SpriteRenderer>();
            if (ring != null)
            {
                ring.transform.position = new Vector3((float)pos.x, (float)pos.y, -1.25f);
                float pulse = 3.2f + 0.25f * Mathf.Sin(Time.time * 12f);
                ring.transform.localScale = new Vector3(pulse, pulse, 1f);
                ring.color = c;
            }

            SpriteRenderer tring = go.transform.Find("TargetRing")?.GetComponent<SpriteRenderer>();
            if (tring != null)
            {
                // The target ring is shown only in mode 1 with a target; in every other case it is
                // hidden.
                bool showTarget = mode == 1 && mineTarget != null;
                tring.gameObject.SetActive(showTarget);
                if (showTarget)
                {
                    tring.transform.position = new Vector3(mineTarget.position.x, mineTarget.position.y, -1.26f);
                    tring.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 140f);
                }
            }
        }

        public void HideKqModePreview(int ownerId)
        {
            if (_kqModePreviews.TryGetValue(ownerId, out GameObject go) && go != null)
            {
                go.SetActive(false);
            }
        }

        /// <summary>
        /// Uses the slime's game position first, then a fixed-point transform, then the plain
        /// transform, always at z -1.24. A null target yields the origin.
        /// </summary>
        private static Vector3 ResolveMineWorldPos(Transform target)
        {
            if (target == null) { return Vector3.zero; }

            SlimeController slime = target.GetComponent<SlimeController>();
            if (slime != null)
            {
                Vec2 sp = VfxHelper.GetSlimePosition(slime);
                return new Vector3((float)sp.x, (float)sp.y, -1.24f);
            }

            FixTransform ft = target.GetComponent<FixTransform>();
            if (ft != null && !ft.IsDestroyed)
            {
                return new Vector3((float)ft.position.x, (float)ft.position.y, -1.24f);
            }

            return new Vector3(target.position.x, target.position.y, -1.24f);
        }

        /// <summary>
        /// Any earlier mine visual for this owner is removed first, so each owner has at most one.
        /// </summary>
        public void AttachKqPurpleMineVfx(int ownerId, Transform target, bool isPlayer)
        {
            EnsureRoot();
            RemoveKqPurpleMineVfx(ownerId);

            if (target == null) { return; }

            Vector3 worldPos = ResolveMineWorldPos(target);
            GameObject go = new GameObject("KQ_PurpleMine_" + ownerId);
            go.transform.SetParent(_root.transform, false);
            go.transform.position = worldPos;

            // The player's ring is larger (2.9) than others (2.3), and the glow is 1.45 times the
            // ring's size.
            float outer = isPlayer ? 2.9f : 2.3f;
            SpriteRenderer glow = CreateSprite(go.transform, "PurpleGlow",
                VfxHelper.GetSoftGlowSprite(), worldPos, outer * 1.45f,
                new Color(0.68f, 0.12f, 1f, 0.62f), 262);
            SpriteRenderer ring = CreateSprite(go.transform, "PurpleRing",
                VfxHelper.GetRingSprite(), worldPos, outer,
                new Color(0.84f, 0.28f, 1f, 0.96f), 263);

            // The children are re-centred on the parent so the parent's pulse and spin in
            // UpdateKqPurpleMinesVfx turn them about the mine.
            if (glow != null) { glow.transform.localPosition = Vector3.zero; }
            if (ring != null) { ring.transform.localPosition = Vector3.zero; }

            _kqPurpleMines[ownerId] = go;
            _kqPurpleTargets[ownerId] = target;
        }

        /// <summary>
        /// Both dictionaries are cleaned even when the object is already gone, so the two stay
        /// keyed in step.
        /// </summary>
        public void RemoveKqPurpleMineVfx(int ownerId)
        {
            if (_kqPurpleMines.TryGetValue(ownerId, out GameObject go) && go != null)
            {
                Destroy(go);
            }

            _kqPurpleMines.Remove(ownerId);
            _kqPurpleTargets.Remove(ownerId);
        }

        /// <summary>
        /// A single purple ring burst, 0.34 s long and spinning at 180 degrees per second.
        /// </summary>
        public void PlayKqTransferBurst(Vec2 pos)
        {
            EnsureRoot();

            Vector3 p = new Vector3((float)pos.x, (float)pos.y, -1.30f);
            AddTransient(VfxHelper.GetRingSprite(), p, Vector3.zero,
                0.8f, 5.2f,
                new Color(0.82f, 0.22f, 1f, 0.98f), new Color(0.55f, 0.08f, 1f, 0f),
                0.34f, 285, 180f);
        }

        /// <summary>
        /// Keeps each mine visual on its target, hides it when that player is hidden from the local
        /// view, and prunes entries whose visual or target has gone.
        /// </summary>
        private void UpdateKqPurpleMinesVfx(float dt)
        {
            if (_kqPurpleMines.Count == 0) { return; }

            List<int> remove = null;
            foreach (KeyValuePair<int, GameObject> kv in _kqPurpleMines)
            {
                if (kv.Value == null || !_kqPurpleTargets.TryGetValue(kv.Key, out Transform target) || target == null)
                {
                    if (remove == null) { remove = new List<int>(); }
                    remove.Add(kv.Key);
                    continue;
                }


                // SetActive is called only when the state actually differs, and hidden mines skip
                // the position and animation work.
                bool hiddenByIso = VisualIsolationGuard.IsPlayerHiddenFromLocal(kv.Key);
                if (kv.Value.activeSelf == hiddenByIso)
                {
                    kv.Value.SetActive(!hiddenByIso);
                }
                if (hiddenByIso) { continue; }

                kv.Value.transform.position = ResolveMineWorldPos(target);
                // The parent scale pulses between 0.92 and 1.08 and turns at 90 degrees per
                // second, scaling and spinning both children with it.
                float s = 0.92f + 0.16f * Mathf.Sin(Time.time * 11f);
                kv.Value.transform.localScale = new Vector3(s, s, 1f);
                kv.Value.transform.rotation = Quaternion.Euler(0f, 0f, Time.time * 90f);
            }

            if (remove != null)
            {
                for (int i = 0; i < remove.Count; i++)
                {
                    RemoveKqPurpleMineVfx(remove[i]);
                }
            }
        }
    }
}
