/*
 * Runs the Conspiracy special round. With at least three players, a seeded shuffle picks a king
 * and a guard, who share team 0 while everyone else is spread over teams 1 to 3. Once all players
 * have spawned, each client shows a role banner, and only the guard's client draws a gold aura on
 * the king and a chain between them. The killPlayer patches stop the guard from killing the king
 * and feed successful kills to NotifyPlayerKilled, which kills the guard when the king dies and
 * unlocks achievements. OnCleanup restores saved teams and destroys visuals, and OnRoundStart
 * calls it first.
 */
using System;
using System.Collections.Generic;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using BoplFixedMath;
using BoplAnimePack.Abilities;

namespace BoplAnimePack.SpecialRounds
{
    /// <summary>
    /// Persistent overlay banner with a role line and a hint line, built once through
    /// EnsureInstance and hidden until Show is called.
    /// </summary>
    internal sealed class ConspiracyRoleHud : MonoBehaviour
    {
        private static ConspiracyRoleHud _instance;
        private GameObject _root;
        private Text _roleText;
        private Text _hintText;

        public static ConspiracyRoleHud EnsureInstance()
        {
            if (_instance != null && _instance.gameObject != null) return _instance;
            GameObject go = new GameObject("BoplAnimePack_ConspiracyHud");
            go.hideFlags = HideFlags.HideAndDontSave;
            DontDestroyOnLoad(go);
            _instance = go.AddComponent<ConspiracyRoleHud>();
            _instance.Build();
            return _instance;
        }

        private void Build()
        {
            Canvas canvas = gameObject.AddComponent<Canvas>();
            canvas.renderMode = RenderMode.ScreenSpaceOverlay;
            canvas.sortingOrder = 231;
            CanvasScaler scaler = gameObject.AddComponent<CanvasScaler>();
            scaler.uiScaleMode = CanvasScaler.ScaleMode.ScaleWithScreenSize;
            scaler.referenceResolution = new Vector2(1920f, 1080f);
            scaler.matchWidthOrHeight = 1f;

            _root = new GameObject("ConspiracyRoleBar");
            _root.transform.SetParent(transform, false);
            RectTransform bg = _root.AddComponent<RectTransform>();
            bg.anchorMin = new Vector2(0.5f, 1f);
            bg.anchorMax = new Vector2(0.5f, 1f);
            bg.pivot = new Vector2(0.5f, 1f);
            bg.anchoredPosition = new Vector2(0f, -54f);
            bg.sizeDelta = new Vector2(520f, 66f);
            Image bgImg = _root.AddComponent<Image>();
            bgImg.sprite = SpecialRoundBannerArt.GetFrameSprite(SpecialRoundType.Conspiracy);
            bgImg.raycastTarget = false;

            Font font = ModUiStyle.GetFont();
            _roleText = ModUiStyle.CreateText(_root.transform, "Role", "", font, 20, FontStyle.Bold, Color.white, TextAnchor.MiddleCenter,
                new Vector2(0f, -18f), new Vector2(480f, 26f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));
            _hintText = ModUiStyle.CreateText(_root.transform, "Hint", "", font, 14, FontStyle.Normal, new Color(0.92f, 0.88f, 1f, 0.95f), TextAnchor.MiddleCenter,
                new Vector2(0f, -44f), new Vector2(490f, 22f), new Vector2(0.5f, 1f), new Vector2(0.5f, 1f), new Vector2(0.5f, 0.5f));
            _root.SetActive(false);
        }

        /// <summary>
        /// Only the role line takes the given colour; the hint keeps the colour set in Build.
        /// </summary>
        public void Show(string roleTitle, string hint, Color col)
        {
            _root.SetActive(true);
            _roleText.text = roleTitle;
            _roleText.color = col;
            _hintText.text = hint;
        }

        public void Hide()
        {
            if (_root != null) _root.SetActive(false);
        }
    }

    public sealed class ModeConspiracy : ISpecialRoundMode
    {
        /// <summary>
        /// The constructor assigns this, so the most recently constructed mode is the one the kill
        /// patches consult.
        /// </summary>
        public static ModeConspiracy Instance { get; private set; }
        public SpecialRoundType ModeType { get { return SpecialRoundType.Conspiracy; } }
        public bool IsActive { get; private set; }

        /// <summary>
        /// Player id to team as it was before the round, used by OnCleanup to put teams back.
        /// </summary>
        private readonly Dictionary<int, int> _savedTeams = new Dictionary<int, int>();
        private int _kingId = -1;
        private int _guardId = -1;
        private int _killsSoFar;
        private bool _visualsReady;
        /// <summary>
        /// Set while the guard is being killed from inside NotifyPlayerKilled, because that kill
        /// passes through the killPlayer postfix and would re-enter it.
        /// </summary>
        private bool _chainKillActive;

        private GameObject _kingGoldAura;
        private LineRenderer _guardChainLine;

        public ModeConspiracy()
        {
            Instance = this;
        }

        public void OnRoundStart(SpecialRoundContext ctx)
        {
            // Cleanup runs first so leftover teams and visuals from an earlier round are cleared
            // even when this round does not start.
            OnCleanup();
            var players = SpecialRoundHelpers.GetSortedPlayers();
            if (players.Count < 3)
            {
                // With fewer than three players the round stays inactive and every hook returns
                // early.
                return;
            }

            IsActive = true;
            _killsSoFar = 0;
            _visualsReady = false;

            var ids = new List<int>(players.Count);
            for (int i = 0; i < players.Count; i++)
            {
                _savedTeams[players[i].Id] = players[i].Team;
                ids.Add(players[i].Id);
            }

            // The shuffle depends only on the round seed and the sorted id order, so the same
            // inputs always give the same king and guard.
            var rng = new DeterministicRng(ctx.Seed ^ 0x434F4E53);
            rng.Shuffle<int>(ids);
            // At least three ids exist here, so the king and guard are always two different
            // players.
            _kingId = ids[0];
            _guardId = ids[1];

            int teamIdx = 1;
            for (int i = 0; i < players.Count; i++)
            {
                var p = players[i];
                if (p.Id == _kingId || p.Id == _guardId)
                {
                    SpecialRoundHelpers.SetPlayerTeam(p, 0);
                }
                else
                {
                    // Other players get teams 1, 2 and 3 in sorted order, and any beyond the third
                    // all share team 3; for example six players give king and guard 0 and the rest
                    // 1, 2, 3, 3.
                    SpecialRoundHelpers.SetPlayerTeam(p, Mathf.Min(3, teamIdx++));
                }
            }
        }

        public void OnSimTick(SpecialRoundContext ctx, Fix dt)
        {
            if (!IsActive) return;

            // Role banners and visuals wait until every player has spawned, and run once per
            // round.
            if (!_visualsReady && SpecialRoundHelpers.AreAllPlayersSpawned())
            {
                _visualsReady = true;
                SetupLocalRoleHudAndVisuals();
            }

            // Only the guard's client creates the aura and chain, so on other clients this
            // follow-up is skipped.
            if (_kingGoldAura != null || _guardChainLine != null)
            {
                SlimeController kingSlime = VfxHelper.FindSlimeByPlayerId(_kingId);
                SlimeController guardSlime = VfxHelper.FindSlimeByPlayerId(_guardId);
                bool kingAlive = VfxHelper.IsSlimeValidAndAlive(kingSlime);
                bool guardAlive = VfxHelper.IsSlimeValidAndAlive(guardSlime);

                if (_kingGoldAura != null)
                {
                    _kingGoldAura.SetActive(kingAlive);
                    if (kingAlive)
                    {
                        Vec2 pos = VfxHelper.GetSlimePosition(kingSlime);
                        _kingGoldAura.transform.position = new Vector3((float)pos.x, (float)pos.y, -0.70f);
                    }
                }

                if (_guardChainLine != null)
                {
                    // The chain shows only while both ends are alive, and the aura hides whenever
                    // the king is dead.
                    _guardChainLine.enabled = (kingAlive && guardAlive);
                    if (kingAlive && guardAlive)
                    {
                        // Point 0 is at the guard and point 1 at the king.
                        Vec2 kingPos = VfxHelper.GetSlimePosition(kingSlime);
                        Vec2 guardPos = VfxHelper.GetSlimePosition(guardSlime);
                        _guardChainLine.SetPosition(0, new Vector3((float)guardPos.x, (float)guardPos.y, -0.80f));
                        _guardChainLine.SetPosition(1, new Vector3((float)kingPos.x, (float)kingPos.y, -0.80f));
                    }
                }
            }
        }

        private void SetupLocalRoleHudAndVisuals()
        {
            // The king check comes first and returns, so a client that is the king never gets the
            // guard visuals.
            if (DimensionIsolation.IsPlayerLocalReliable(_kingId))
            {
                ConspiracyRoleHud.EnsureInstance().Show("ВАША РОЛЬ: КОРОЛЬ", "Выживи любой ценой! Один из игроков — твой тайный Телохранитель", new Color(1f, 0.84f, 0.24f, 1f));
                return;
            }
            if (DimensionIsolation.IsPlayerLocalReliable(_guardId))
            {
                ConspiracyRoleHud.EnsureInstance().Show("ВАША РОЛЬ: ТЕЛОХРАНИТЕЛЬ", "Защити золотого Короля! Если умрёт он — цепь убьёт и тебя", new Color(0.32f, 0.96f, 0.56f, 1f));
                SlimeController kSlime = VfxHelper.FindSlimeByPlayerId(_kingId);
                // If the king's slime is not found at this moment the guard gets the banner but no
                // aura or chain for the rest of the round.
                if (kSlime != null)
                {
                    SpriteRenderer ring = VfxHelper.CreateCircleVisual("ConspiracyKingAura", VfxHelper.GetSlimePosition(kSlime), 3.10f, new Color(1f, 0.84f, 0.16f, 0.92f), 264, true, false);
                    _kingGoldAura = ring.gameObject;
                    _guardChainLine = VfxHelper.CreateLineVisual("ConspiracyChain", 0.16f, new Color(0.24f, 1f, 0.48f, 0.58f), 262, 2);
                }
            }
            else
            {
                // Every client whose local player is neither king nor guard sees the assassin
                // role.
                ConspiracyRoleHud.EnsureInstance().Show("ВАША РОЛЬ: УБИЙЦА", "Вычисли и ликвидируй тайного Короля и его Телохранителя!", new Color(0.98f, 0.22f, 0.30f, 1f));
            }
        }

        public bool ShouldBlockBodyguardAttackOnKing(int victimId, int killerId)
        {
            // Only the guard-on-king direction is blocked; the king can still kill the guard.
            return IsActive && victimId == _kingId && killerId == _guardId;
        }

        public void NotifyPlayerKilled(int victimId, int killerId)
        {
            // The guard's chain death is ignored here, so it is neither counted as a kill nor
            // handled a second time.
            if (!IsActive || _chainKillActive) return;
            // The count is read before incrementing, so regicide requires the king to be the
            // round's first kill, by a player other than the king or guard with a non-negative id.
            bool firstKill = (_killsSoFar == 0);
            _killsSoFar++;

            if (victimId == _kingId)
            {
                if (firstKill && killerId >= 0 && killerId != _kingId && killerId != _guardId)
                {
                    ModAchievements.TryUnlockForPlayer(killerId, "conspiracy_regicide");
                }

                SlimeController guardSlime = VfxHelper.FindSlimeByPlayerId(_guardId);
                if (VfxHelper.IsSlimeValidAndAlive(guardSlime))
                {
                    _chainKillActive = true;
                    try
                    {
                        // Uses the active collision when there is one and falls back to the plain
                        // one.
                        PlayerCollision p = guardSlime.GetActivePlayerCollision() ?? guardSlime.GetPlayerCollision();
                        // Naming the king as killer means the guard-on-king block does not apply,
                        // because the victim is the guard.
                        if (p != null) p.killPlayer(_kingId, true, true, default(CauseOfDeath));
                        ModAssets.PlaySound(ModAssets.SfxChainBreak, Vector3.zero, 0.55f);
                    }
                    finally
                    {
                        // The flag is cleared even if the kill or sound throws, so later kills are
                        // still handled.
                        _chainKillActive = false;
                    }
                }
            }
            else if (victimId == _guardId && killerId == _kingId)
            {
                // The guard's chain death never reaches this branch because of the flag, so only a
                // direct kill by the king unlocks this.
                ModAchievements.TryUnlockForPlayer(_kingId, "conspiracy_friendly_fire");
            }
        }

        public void OnRoundEnd(SpecialRoundContext ctx)
        {
            if (!IsActive) return;
            // The guard earns the bodyguard achievement if the king is still alive when the round
            // ends.
            Player kingP = PlayerHandler.Get()?.GetPlayer(_kingId);
            if (kingP != null && kingP.IsAlive)
            {
                ModAchievements.TryUnlockForPlayer(_guardId, "conspiracy_bodyguard");
            }
        }

        public void OnCleanup()
        {
            // Teams are restored from the saved map whether or not the round was active.
            IsActive = false;
            PlayerHandler ph = PlayerHandler.Get();
            if (ph != null)
            {
                foreach (KeyValuePair<int, int> kv in _savedTeams)
                {
                    Player p = ph.GetPlayer(kv.Key);
                    if (p != null) SpecialRoundHelpers.SetPlayerTeam(p, kv.Value);
                }
            }
            _savedTeams.Clear();
            _kingId = -1;
            _guardId = -1;

            if (_kingGoldAura != null) UnityEngine.Object.Destroy(_kingGoldAura);
            _kingGoldAura = null;
            if (_guardChainLine != null) UnityEngine.Object.Destroy(_guardChainLine.gameObject);
            _guardChainLine = null;
            // EnsureInstance will build the HUD if none exists yet, just to hide it.
            ConspiracyRoleHud.EnsureInstance().Hide();
        }
    }

    [HarmonyPatch(typeof(PlayerCollision), "killPlayer")]
    internal static class Patch_Conspiracy_Kill
    {
        [HarmonyPriority(600)]
        [HarmonyPrefix]
        static bool PreKill(PlayerCollision __instance, int killerId, ref bool __result)
        {
            // The mode check relies on ShouldBlockBodyguardAttackOnKing returning false while the
            // round is inactive.
            if (__instance != null && ModeConspiracy.Instance != null)
            {
                if (ModeConspiracy.Instance.ShouldBlockBodyguardAttackOnKing(__instance.GetPlayerId(), killerId))
                {
                    __result = false;
                    // Skipping the original with a false result makes the kill a no-op for the
                    // caller.
                    return false;
                }
            }
            return true;
        }

        /// <summary>
        /// Harmony still runs this postfix when a prefix skipped the original, but a blocked kill
        /// leaves the result false, so only real kills are reported.
        /// </summary>
        [HarmonyPostfix]
        static void PostKill(PlayerCollision __instance, int killerId, bool __result)
        {
            if (__result && __instance != null)
            {
                ModeConspiracy.Instance?.NotifyPlayerKilled(__instance.GetPlayerId(), killerId);
            }
        }
    }
}
