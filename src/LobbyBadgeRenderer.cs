/*
 * Keeps one badge overlay per lobby frame in step with the badge id that the lobby reports for
 * that frame's friend. Each call looks up that id and compares it with the id last drawn on the
 * same frame, kept in a shared cache. Only when the id changes does it destroy the old
 * "BAP_LobbyBadge" child and, if the id names a known achievement, build a new one. The new badge
 * is a rarity-colored icon ring at the frame's top-right corner plus a title pill at its top
 * centre, and both are then passed to the achievement VFX. An unknown or empty id leaves the frame
 * with no badge.
 */
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;

namespace BoplAnimePack
{
    /// <summary>
    /// Draws the lobby badge of each lobby member on their SteamFrame: a rarity ring with the icon
    /// and a pill with the title. The badge comes from the lobby chat, which also echoes our own,
    /// so every frame reads GetRemoteBadge. A frame is rebuilt only when its badge changes.
    /// </summary>
    public static class LobbyBadgeRenderer
    {
        /// <summary>
        /// Last badge id drawn for each frame. Empty string means no badge, so a frame without a
        /// badge is not rebuilt on every call. Entries are only added or overwritten here, never
        /// removed.
        /// </summary>
        private static readonly Dictionary<SteamFrame, string> Shown = new Dictionary<SteamFrame, string>();

        public static void RefreshSteamFrame(SteamFrame frame)
        {
            if (frame == null) return;
            // A null badge becomes an empty string so that it compares equal to the cached value
            // on the next call.
            string badgeId = ModAchievements.GetRemoteBadge(ModAchievements.ExtractSteamIdString(frame.friend)) ?? string.Empty;
            if (Shown.TryGetValue(frame, out string shown) && shown == badgeId) return;
            // The cache is updated before the build. A frame whose id has no definition therefore
            // counts as up to date and is not rebuilt again until the id changes.
            Shown[frame] = badgeId;

            Transform old = frame.transform.Find("BAP_LobbyBadge");
            if (old != null) Object.Destroy(old.gameObject);
            AchievementDef def = ModAchievements.FindById(badgeId);
            if (def == null) return;

            var root = new GameObject("BAP_LobbyBadge");
            // Passing false keeps local values, so the stretch anchors set next make the root
            // cover the whole frame.
            root.transform.SetParent(frame.transform, false);
            var rootRt = root.AddComponent<RectTransform>();
            rootRt.anchorMin = Vector2.zero;
            rootRt.anchorMax = Vector2.one;
            rootRt.offsetMin = Vector2.zero;
            rootRt.offsetMax = Vector2.zero;

            Vector2 topRight = new Vector2(1f, 1f);
            // The ring is anchored and pivoted at the frame's top-right corner; the icon goes into
            // the inner rect that comes out of the call.
            var circleFill = ModUiStyle.CreateRoundedBox(rootRt, "BadgeCircle", new Vector2(10f, 10f), new Vector2(40f, 40f), topRight, topRight,
                topRight, Color.white, ModAchievements.GetRarityColor(def.Rarity), 3f, true, out var circleInnerRt);
            // The ring's outer RectTransform is the fill's parent; this outer rect and its Image
            // are what the VFX animates.
            var circleRt = (RectTransform)circleFill.transform.parent;
            var iconGo = new GameObject("Icon");
            iconGo.transform.SetParent(circleInnerRt, false);
            iconGo.AddComponent<RectTransform>().sizeDelta = new Vector2(28f, 28f);
            var icon = iconGo.AddComponent<Image>();
            icon.sprite = ModAchievements.GetIcon(def);
            icon.preserveAspect = true;
            icon.raycastTarget = false;

            Vector2 top = new Vector2(0.5f, 1f);
            // The pill's pivot is its bottom centre and it is anchored at the frame's top centre,
            // so the y offset of 30 measures from the pill's bottom edge.
            ModUiStyle.CreateRoundedBox(rootRt, "TagPill", new Vector2(0f, 30f), new Vector2(190f, 28f), top, top, new Vector2(0.5f, 0f),
                ModUiStyle.BoplBlue, ModUiStyle.BoplNavy, 2.5f, true, out var pillInnerRt);
            var label = ModUiStyle.CreateText(pillInnerRt, "Label", def.Title, ModUiStyle.GetFont(), 14, FontStyle.Bold, ModUiStyle.BoplNavy,
                TextAnchor.MiddleCenter, Vector2.zero, Vector2.zero, Vector2.zero, Vector2.one, new Vector2(0.5f, 0.5f));
            // Overflow lets a long title run past the pill's width instead of wrapping onto a
            // second line.
            label.horizontalOverflow = HorizontalWrapMode.Overflow;

            ModAchievementVfx.ApplyToLobbyBadge(circleRt, label, circleRt.GetComponent<Image>(), def.Rarity, def.Id);
        }
    }
}
