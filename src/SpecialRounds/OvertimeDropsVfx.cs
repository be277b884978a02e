/*
 * Draws a falling-star marker for each overtime ability drop it is given, from one hidden
 * component that persists across scene loads. Callers get the component from EnsureInstance, then
 * call AttachBeacon, which builds a glow, ring, beam and tail under one shared root. Update moves
 * each marker onto its drop every frame, pulses and spins it, fades the beam and shows the tail
 * only while the drop falls fast. Markers are destroyed once their drop is gone, inactive or the
 * game has ended. Two Harmony patches stop protected overtime drops from re-rolling their ability
 * and grant an achievement for winning during overtime.
 */
using System.Collections.Generic;
using BoplAnimePack.Abilities;
using UnityEngine;

namespace BoplAnimePack.SpecialRounds {
    /// Beacon for each overtime ability drop: one beacon per drop instance tracks its transform and
    /// draws a glow, a rotating ring, a vertical beam and a tapering tail behind it while it falls,
    /// so it stands out as a meteor-style star.
    public sealed class OvertimeDropsVfx : MonoBehaviour {
        private static OvertimeDropsVfx _instance;
        private readonly List<DropBeacon> _beacons = new List<DropBeacon>(4);
        private static Material _lineMat;
        private GameObject _root;

        public static OvertimeDropsVfx EnsureInstance() {
            // Unity's null check also treats a destroyed object as null, so a destroyed instance
            // is replaced by a new one.
            if ((_instance != null) && (_instance.gameObject != null)) return _instance;
            var go = new GameObject("BoplAnimePack_OvertimeDropsVfx");
            // HideAndDontSave keeps the object out of the hierarchy and out of saved scenes, and
            // DontDestroyOnLoad keeps it alive across scene changes.
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<OvertimeDropsVfx>();
            return _instance;
        }

        public static void ForceClearAll() {
            // Does nothing if no instance has been created yet.
            if (_instance != null) _instance.ClearAll();
        }

        /// <summary>
        /// PrevPos is the last frame's position and is used to work out velocity. Age is seconds
        /// since attach, built from the capped frame time.
        /// </summary>
        private sealed class DropBeacon {
            public DynamicAbilityPickup Drop;
            public GameObject Root;
            public SpriteRenderer Aura;
            public SpriteRenderer Ring;
            public SpriteRenderer Beam;
            public LineRenderer MeteorTail;
            public Vector3 PrevPos;
            public float Age;
        }

        private void ClearAll() {
            // Every beacon object sits under _root, so destroying _root removes them all and the
            // list only needs clearing.
            _beacons.Clear();
            if (_root != null) {
                Destroy(_root);
                _root = null;
            }
        }

        /// Attach a meteor beacon to a drop.
        public void AttachBeacon(DynamicAbilityPickup drop, Vec2 startPos) {
            if (drop == null) return;
            // The shared root is created lazily and is not parented to the persistent object.
            if (_root == null) _root = new GameObject("OT_DropBeaconsRoot");

            // The fixed z of -1.05 is applied again in Update, so the marker keeps the same depth
            // whatever z the drop has.
            var pos0 = new Vector3((float)startPos.x, (float)startPos.y, -1.05f);
            var root = new GameObject("OT_DropBeacon");
            root.transform.SetParent(_root.transform, false);
            root.transform.position = pos0;

            // Soft glow aura around the star
            var aura = MakeSr(root.transform, "Aura", VfxHelper.GetSoftGlowSprite(), Vector3.zero, 3.6f,
                new Color(1f, 0.24f, 0.08f, 0.72f), 240);
            // Rotating ring
            var ring = MakeSr(root.transform, "Ring", VfxHelper.GetRingSprite(), Vector3.zero, 2.4f,
                new Color(1f, 0.78f, 0.25f, 0.92f), 242);
            // Vertical beacon beam
            var beam = MakeSr(root.transform, "Beam", VfxHelper.GetSoftGlowSprite(), new Vector3(0f, 10f, 0.02f), 1f,
                new Color(1f, 0.18f, 0.08f, 0.55f), 238);
            // Replaces the scale of 1 set by MakeSr, stretching the glow into a tall thin column
            // that starts 10 units above the drop.
            beam.transform.localScale = new Vector3(2.2f, 24f, 1f);

            // Meteor tail streaking behind the star (world space)
            var tailGo = new GameObject("MeteorTail");
            tailGo.transform.SetParent(root.transform, false);
            var meteor = tailGo.AddComponent<LineRenderer>();
            // Tail points are in world coordinates and do not follow the root, so Update rewrites
            // both points itself.
            meteor.useWorldSpace = true;
            meteor.positionCount = 2;
            meteor.startWidth = 1.5f;
            meteor.endWidth = 0.08f;
            meteor.sortingOrder = 239;
            // All tails share one material, created on first use.
            if (_lineMat == null) {
                _lineMat = new Material(Shader.Find("Sprites/Default")) { hideFlags = HideFlags.HideAndDontSave };
            }
            meteor.sharedMaterial = _lineMat;
            meteor.startColor = new Color(1f, 0.58f, 0.12f, 0.92f);
            meteor.endColor = new Color(0.95f, 0.08f, 0.02f, 0f);
            meteor.SetPosition(0, pos0);
            // The starting tail points upward 6 units, as if the star were already falling.
            meteor.SetPosition(1, pos0 + new Vector3(0f, 6f, 0f));

            _beacons.Add(new DropBeacon {
                Drop = drop,
                Root = root,
                Aura = aura,
                Ring = ring,
                Beam = beam,
                MeteorTail = meteor,
                PrevPos = pos0,
                Age = 0f,
            });
        }

        void Update() {
            if (_beacons.Count == 0) return;
            // Capping at 0.05 s keeps a hitch from jumping age or rotation. Velocity is divided by
            // this capped value, so a 0.2 s frame covering 1 unit reads as 20 units/s rather than
            // 5.
            float dt = Mathf.Min(Time.deltaTime, 0.05f);
            float unscaled = Time.unscaledTime;
            // The loop runs backward so RemoveAt does not skip the next beacon.
            for (int i = _beacons.Count - 1; i >= 0; i--) {
                var beacon = _beacons[i];
                beacon.Age += dt;

                if (beacon.Drop == null || beacon.Drop.IsDestroyed || !beacon.Drop.gameObject.activeInHierarchy
                    || GameSessionHandler.HasGameEnded()) {
                    if (beacon.Root != null) Destroy(beacon.Root);
                    _beacons.RemoveAt(i);
                    continue;
                }

                Vector3 p = beacon.Drop.transform.position;
                p.z = -1.05f;
                beacon.Root.transform.position = p;

                // Pulse the aura and ring so the star reads as a shining meteor
                float pulse = 1f + 0.14f * Mathf.Sin(unscaled * 10.0f + i);
                // Base sizes differ slightly from those given at creation, so they take over from
                // the first frame.
                beacon.Aura.transform.localScale = new Vector3(3.4f * pulse, 3.4f * pulse, 1f);
                beacon.Ring.transform.localScale = new Vector3(2.35f * pulse, 2.35f * pulse, 1f);
                beacon.Ring.transform.Rotate(0f, 0f, 110f * dt);

                // Beacon beam fades out after about two seconds.
                float beamL = Mathf.Clamp01(1f - (beacon.Age - 2f) / 1.8f);
                beacon.Beam.color = new Color(1f, 0.22f, 0.08f, 0.52f * beamL);

                // Meteor tail segment: bright at star position, tapering back along velocity.
                Vector3 vel = dt > 0.001f ? (p - beacon.PrevPos) / dt : Vector3.zero;
                // The tail shows only while moving down faster than 1.5 units/s during the first
                // 2.2 s. A drop of 0.1 in 0.02 s gives -5, so the tail is shown.
                bool falling = vel.y < -1.5f && beacon.Age < 2.2f;
                beacon.MeteorTail.enabled = falling;
                if (falling) {
                    beacon.MeteorTail.SetPosition(0, p);
                    // The tail runs 5.8 units back along the direction of travel.
                    beacon.MeteorTail.SetPosition(1, p - vel.normalized * 5.8f);
                }
                beacon.PrevPos = p;
            }
        }

        /// <summary>
        /// Creates a child sprite at a local offset with a uniform scale and a sorting order.
        /// </summary>
        private static SpriteRenderer MakeSr(Transform parent, string name, Sprite spr, Vector3 pos, float scale,
            Color col, int sort) {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            go.transform.localPosition = pos;
            go.transform.localScale = new Vector3(scale, scale, 1f);
            var sr = go.AddComponent<SpriteRenderer>();
            sr.sprite = spr;
            sr.color = col;
            sr.sortingOrder = sort;
            return sr;
        }
    }

    /// Keeps protected overtime drops from swapping to a random ability.
    [HarmonyLib.HarmonyPatch(typeof(DynamicAbilityPickup), "SwapToRandomAbility")]
    internal static class Patch_OvertimeDrops_LockSwap {
        /// <summary>
        /// Returning false skips the original SwapToRandomAbility for drops that OvertimeDrops
        /// reports as protected.
        /// </summary>
        private static bool Prefix(DynamicAbilityPickup __instance) {
            return !OvertimeDrops.IsProtectedOvertimeDrop(__instance);
        }
    }

    /// Doomsday winner achievement: only unlock when the victory happened during overtime.
    [HarmonyLib.HarmonyPatch(typeof(Player), "WinAGame")]
    internal static class Patch_OvertimeDrops_DoomsdayWinner {
        private static void Postfix(Player __instance) {
            // Runs after WinAGame and only checks whether overtime is active at that moment.
            if ((__instance != null) && OvertimeManager.IsOvertimeActive) {
                ModAchievements.TryUnlockForPlayer(__instance.Id, "od_doomsday_winner");
            }
        }
    }
}
