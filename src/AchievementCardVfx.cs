using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Animated frame of an achievement card or toast: the border cycles through the rarity
    /// palette, a sheen sweeps across the fill, stars sit on the corners of the rarer tiers and an
    /// equipped card wears a ribbon. Everything it spawns is removed by ClearSpawned.
    /// </summary>
    internal sealed class AchievementCardVfx : MonoBehaviour
    {
        private readonly List<GameObject> _spawned = new List<GameObject>();
        private RectTransform _innerRt;
        private RectTransform _iconRingRt;
        private RectTransform _sheenRt;
        private Image _borderImg;
        private Color[] _palette;
        private bool _isToast;
        private float _time;

        public void Setup(RectTransform outerRt, RectTransform innerRt, RectTransform iconRingRt, Image borderImg,
            AchievementRarity rarity, bool lockedSecret, bool equipped, bool isToast, bool platinum,
            Text titleTxt, Text difficultyTxt)
        {
            ClearSpawned();
            _innerRt = innerRt;
            _iconRingRt = iconRingRt;
            _borderImg = borderImg;
            _isToast = isToast;
            _palette = ModAchievementVfx.GetPalette(rarity, lockedSecret, platinum);
            if (outerRt == null || innerRt == null || _palette == null) return;

            // Locked secrets only get the slow border cycle, no sheen or stars.
            if (!lockedSecret)
            {
                _sheenRt = Spawn(innerRt, "CardSheen", ModAchievementVfx.GetSheenSprite(), new Color(1f, 1f, 1f, platinum ? 0.5f : 0.32f),
                    new Vector2(0f, 0.5f), new Vector2(90f, 0f));
                _sheenRt.anchorMin = new Vector2(0f, 0f);
                _sheenRt.anchorMax = new Vector2(0f, 1f);
            }
            if (!lockedSecret && (rarity >= AchievementRarity.Extreme || platinum))
            {
                Sprite star = platinum ? ModAchievementVfx.GetBlackStarSprite() : ModAchievementVfx.GetStarSprite();
                for (int i = 0; i < 4; i++)
                {
                    Vector2 corner = new Vector2(i % 2, i / 2);
                    Spawn(outerRt, "CornerStar_" + i, star, ModAchievementVfx.EvaluatePalette(_palette, i * 0.25f), corner, new Vector2(18f, 18f));
                }
            }
            if (equipped)
                Spawn(outerRt, "EquippedRibbon", ModAchievementVfx.GetTopRibbonSprite(), ModAchievementVfx.EvaluatePalette(_palette, 0f),
                    new Vector2(0.5f, 1f), new Vector2(120f, 16f));
        }

        public void ClearSpawned()
        {
            for (int i = 0; i < _spawned.Count; i++)
                if (_spawned[i] != null) Destroy(_spawned[i]);
            _spawned.Clear();
            _sheenRt = null;
            _palette = null;
            if (_iconRingRt != null) _iconRingRt.localScale = Vector3.one;
        }

        private RectTransform Spawn(Transform parent, string name, Sprite sprite, Color color, Vector2 anchor, Vector2 size)
        {
            var go = new GameObject(name);
            go.transform.SetParent(parent, false);
            var rt = go.AddComponent<RectTransform>();
            rt.anchorMin = anchor;
            rt.anchorMax = anchor;
            rt.sizeDelta = size;
            var img = go.AddComponent<Image>();
            img.sprite = sprite;
            img.color = color;
            img.raycastTarget = false;
            _spawned.Add(go);
            return rt;
        }

        private void Update()
        {
            if (_palette == null) return;
            // Unscaled time keeps cards and toasts animating while the game is paused.
            _time += Mathf.Min(Time.unscaledDeltaTime, 0.05f);
            if (_borderImg != null) _borderImg.color = ModAchievementVfx.EvaluatePalette(_palette, _time * 0.3f);
            if (_sheenRt != null && _innerRt != null)
            {
                // One sweep every 2.5 s (1.6 s on a toast), from just left of the fill to just right of it.
                float w = Mathf.Max(_innerRt.rect.width, 100f);
                float p = Mathf.Repeat(_time / (_isToast ? 1.6f : 2.5f), 1f);
                _sheenRt.anchoredPosition = new Vector2(Mathf.Lerp(-90f, w + 90f, p), 0f);
            }
            if (_iconRingRt != null)
            {
                float s = 1f + Mathf.Sin(_time * 3.2f) * 0.04f;
                _iconRingRt.localScale = new Vector3(s, s, 1f);
            }
        }

        private void OnDestroy()
        {
            ClearSpawned();
        }
    }
}
