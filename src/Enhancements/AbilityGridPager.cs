/*
 * Splits the game's ability select grid into pages of 32 portraits and adds a prev / "x / N" /
 * next footer under them. Initialize reads the grid's private fields by reflection, recomputes
 * every portrait's position and scale, builds the footer and shows page 0. After that,
 * OnGridOpened and the per-frame OnGridUpdate keep the visible page matched to the grid's
 * SelectedIcon. Footer clicks, mouse release over an arrow and scroll steps all go through
 * ChangePage, which moves both the page and the selection. Both click paths share one frame stamp,
 * so a press counts once.
 */
using System;
using System.Reflection;
using BepInEx.Logging;
using HarmonyLib;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.InputSystem;
using BoplAnimePack;

namespace BoplAnimePack.Enhancements
{
    /// <summary>
    /// Paged viewer for the character/ability select grid.
    ///
    /// - 4 columns by 8 rows per page; column and row spacing are sized from the panel's width and height.
    /// - Pager footer sits in a band under the grid so it does not overlap the last row of portraits.
    /// - Non-selected icon scale floored at 0.88, selected icon scale floored at 1.12.
    /// - Footer buttons react to hover and direct clicks.
    /// </summary>
    public sealed class AbilityGridPager : MonoBehaviour
    {
        public const int PageColumns = 4;
        public const int PageRows = 8;
        /// <summary>
        /// Must equal PageColumns * PageRows, because the relayout places slot i % PageSize at
        /// column p % 4 and row p / 4. A larger value would push portraits below the eighth row
        /// into the footer band.
        /// </summary>
        public const int PageSize = 32;

        // --- Reflection ---
        // Private fields of the game's grid types, looked up once per type.
        private static readonly FieldInfo GridArrayField = AccessTools.Field(typeof(AbilityGrid), "grid");                              // portraits
        private static readonly FieldInfo GridIsActiveField = AccessTools.Field(typeof(AbilityGrid), "isActive");
        private static readonly FieldInfo GridRecTransField = AccessTools.Field(typeof(AbilityGrid), "recTrans");                       // Panel RectTransform
        private static readonly FieldInfo GridEntrySizeField = AccessTools.Field(typeof(AbilityGrid), "entrySize");
        private static readonly FieldInfo GridNonSelScaleField = AccessTools.Field(typeof(AbilityGrid), "nonSelectedScale");            // floor at 0.88
        private static readonly FieldInfo GridSelScaleField = AccessTools.Field(typeof(AbilityGrid), "selectedScale");
        private static readonly FieldInfo GridSelCircleField = AccessTools.Field(typeof(AbilityGrid), "selectionCircle");
        private static readonly FieldInfo GridCsbField = AccessTools.Field(typeof(AbilityGrid), "csb");
        private static readonly FieldInfo GridBorderField = AccessTools.Field(typeof(AbilityGrid), "borderImage");                      // tint source
        private static readonly FieldInfo EntryRectField = AccessTools.Field(typeof(AbilityGridEntry), "rectTrans");
        private static readonly FieldInfo CsbArrowLField = AccessTools.Field(typeof(CharacterSelectBox), "arrowL");
        private static readonly FieldInfo CsbArrowRField = AccessTools.Field(typeof(CharacterSelectBox), "arrowR");

        /// <summary>
        /// Each of the following fields stays unset if Initialize returns early. In that case
        /// _built stays false and the public callbacks do nothing.
        /// </summary>
        private AbilityGrid _grid;
        private RectTransform _gridRect;
        private AbilityGridEntry[] _entries;

        /// <summary>
        /// Overwritten by the relayout with the narrower of the column and row steps. The footer
        /// sizes its arrows and font from it, so the relayout has to run first.
        /// </summary>
        private float _iconStep = 90f;            // base cell spacing, used to size the footer
        /// <summary>Vertical center for prev / number / next, below the 4×8 block.</summary>
        private float _footerY = -360f;
        /// <summary>
        /// Computed as ceil(entries / 32). With 40 portraits that gives 2 pages, and one page hides
        /// the footer and turns off scroll paging.
        /// </summary>
        private int _totalPages = 1;
        private int _currentPage;
        /// <summary>
        /// Starts at -1, which Time.frameCount never equals, so the first click is never taken for
        /// a duplicate.
        /// </summary>
        private int _lastClickFrame = -1;

        // Footer
        private GameObject _footerRoot;
        private RectTransform _leftBtnRt;
        private RectTransform _rightBtnRt;
        private Image _leftImg;
        private Image _rightImg;
        private Text _pageLabel;
        private bool _flipRightArrow;
        private static Sprite _fallbackArrowSprite;
        private bool _built;

        public void Initialize(AbilityGrid grid)
        {
            _grid = grid;
            if (_grid == null)
            {
                return;
            }

            // Uses the grid's own RectTransform when the private panel field is missing or holds
            // no RectTransform.
            _gridRect =
                GridRecTransField?.GetValue(_grid) as RectTransform
                ?? _grid.GetComponent<RectTransform>();
            _entries = GridArrayField?.GetValue(_grid) as AbilityGridEntry[];
            if (_gridRect == null || _entries == null || _entries.Length == 0)
            {
                return;
            }

            // Dividing as float keeps a partial last page, and the Max keeps the count at least 1.
            _totalPages = Mathf.Max(1, Mathf.CeilToInt(_entries.Length / (float)PageSize));
            // Must run before BuildFooterControls, because the footer reads _iconStep and
            // _footerY. ApplyPage runs last so the page label already exists when it writes "1 /
            // N".
            RelayoutEntries4x8();
            BuildFooterControls();

            _built = true;
            ApplyPage(0);
        }

        /// <summary>
        /// Lays out each page as 4 columns by 8 rows inside the panel, leaving a band at the bottom for the footer.
        /// </summary>
        private void RelayoutEntries4x8()
        {
            // A rect of 10 units or less counts as not laid out yet, and the 460 × 840 default is
            // used instead.
            Rect pr = _gridRect.rect;
            float panelW = Mathf.Abs(pr.width) > 10f ? pr.width : 460f;
            float panelH = Mathf.Abs(pr.height) > 10f ? pr.height : 840f;

            const int cols = PageColumns;
            const int rows = PageRows;

            // With the 460 × 840 default: side inset 16.1, top inset 88.2, footer band 96.6. That
            // leaves an inner area of 427.8 × 655.2, so stepX 106.95 and stepY 81.9.
            float sideInset = panelW * 0.035f;
            float topInset = panelH * 0.105f;
            float botFooterBand = panelH * 0.115f;

            float innerW = Mathf.Max(100f, panelW - sideInset * 2f);
            float innerH = Mathf.Max(200f, panelH - topInset - botFooterBand);

            float stepX = innerW / cols;
            float stepY = innerH / rows;

            // Worked through with the default panel: gapStep 81.9, rowStep 81.9, colStep
            // min(106.95, 86.81) = 86.81, rectSide 86.0. Columns therefore stay close to square
            // spacing instead of spreading across the full width.
            float gapStep = Mathf.Min(stepX, stepY);
            float rowStep = Mathf.Min(stepY, stepX * 1.15f);
            float colStep = Mathf.Min(stepX, gapStep * 1.06f);

            // Base step = narrower of (width/4) vs (height/8); icon size follows it.
            _iconStep = gapStep;
            float rectSide = gapStep * 1.05f;

            const float nonSelScaleFloor = 0.88f;  // floor for nonSelectedScale
            const float selScaleFloor = 1.12f;
            float nonSelScale = nonSelScaleFloor;
            try
            {
                // Scales already above the floors are kept, and lower ones are raised and written
                // back into the grid. Any cast or reflection error leaves the defaults in place,
                // so the relayout can continue.
                if (GridNonSelScaleField != null)
                {
                    nonSelScale = (float)GridNonSelScaleField.GetValue(_grid);
                    nonSelScale = Mathf.Max(nonSelScale, nonSelScaleFloor);
                    GridNonSelScaleField.SetValue(_grid, nonSelScale);
                }

                if (GridSelScaleField != null)
                {
                    float selScale = (float)GridSelScaleField.GetValue(_grid);
                    selScale = Mathf.Max(selScale, selScaleFloor);
                    GridSelScaleField.SetValue(_grid, selScale);
                }
            }
            catch { }

            // If the entrySize field is missing, the original size is taken to be rectSide. The
            // selection circle ratio then becomes 1.
            float entrySizeOrig = rectSide;
            if (GridEntrySizeField != null)
            {
                try
                {
                    entrySizeOrig = (float)GridEntrySizeField.GetValue(_grid);
                    GridEntrySizeField.SetValue(_grid, rectSide);
                }
                catch { }
            }

            // The circle's size is multiplied by the new size over the old one. For example, an
            // old entry size of 100 and rectSide 86 shrink the circle to 86%. The > 1 guard avoids
            // dividing by zero or by a tiny size.
            if (entrySizeOrig > 1f && GridSelCircleField != null)
            {
                RectTransform circ = GridSelCircleField.GetValue(_grid) as RectTransform;
                if (circ != null)
                {
                    float ratio = rectSide / entrySizeOrig;
                    circ.sizeDelta = circ.sizeDelta * ratio;
                }
            }

            // Moves the grid block's center down by half of the difference between the top inset
            // and the footer band (4.2 with the default panel). The 8 rows then sit between the
            // insets.
            float contentCenterY = (botFooterBand - topInset) * 0.5f;
            float bottomRowY = -3.5f * rowStep + contentCenterY;
            float panelBottomEdge = -panelH * 0.5f;
            // The footer sits halfway between just under the bottom row and just above the panel
            // edge. With the default panel that is between -328.3 and -393.1, giving about -360.7.
            _footerY = Mathf.Lerp(
                bottomRowY - gapStep * 0.56f,
                panelBottomEdge + panelH * 0.032f,
                0.5f);

            for (int i = 0; i < _entries.Length; i++)
            {
                AbilityGridEntry entry = _entries[i];
                if (entry == null)
                {
                    continue;
                }

                RectTransform rt =
                    EntryRectField?.GetValue(entry) as RectTransform
                    ?? entry.GetComponent<RectTransform>();
                if (rt == null)
                {
                    continue;
                }

                // Each page reuses the same 32 slots, so entries 5, 37 and 69 all land on the same
                // spot. Only the visibility set by ApplyPage tells them apart.
                int p = i % PageSize;
                int col = p % cols;
                int row = p / cols;

                // Slot 5 is column 1, row 1. It gives x = (1 - 1.5) * 86.81 = -43.4 and y = (7 - 1
                // - 3.5) * 81.9 + 4.2 = 208.95. Row 0 is the top row.
                float cx = (col - (cols - 1) * 0.5f) * colStep;
                float cy = (rows - 1 - row - (rows - 1) * 0.5f) * rowStep + contentCenterY;

                rt.anchoredPosition = new Vector2(cx, cy);

                // Dividing by the entry's own rect makes every portrait show at nonSelScale ×
                // rectSide whatever its authored size. For example, 0.88 × 86 / 100 gives a scale
                // of 0.757. A rect of 1 unit or less is treated as 100.
                float w0 = Mathf.Abs(rt.rect.width) > 1f ? rt.rect.width : 100f;
                float h0 = Mathf.Abs(rt.rect.height) > 1f ? rt.rect.height : 100f;

                rt.localScale = new Vector3(
                    nonSelScale * rectSide / w0,
                    nonSelScale * rectSide / h0,
                    1f);
            }
        }

        private void OnPrevPageClicked()
        {
            ChangePage(-1);
        }

        private void OnNextPageClicked()
        {
            ChangePage(1);
        }

        // ---------- Footer (prev / "x / N" / next) ----------
        private void BuildFooterControls()
        {
            // Removes an earlier footer, so rebuilding does not stack a second set of buttons on
            // the panel.
            if (_footerRoot != null)
            {
                UnityEngine.Object.Destroy(_footerRoot);
            }

            Sprite leftSp = null, rightSp = null;
            Color tint = new Color(0.11f, 0.28f, 0.44f, 1f);
            Image borderImg = GridBorderField?.GetValue(_grid) as Image;
            if (borderImg != null)
            {
                tint = borderImg.color;
            }

            // Borrows the arrow sprites of the grid's CharacterSelectBox when they exist, so the
            // footer matches the game's own arrows.
            CharacterSelectBox csb = GridCsbField?.GetValue(_grid) as CharacterSelectBox;
            if (csb != null)
            {
                RectTransform arrowL = CsbArrowLField?.GetValue(csb) as RectTransform;
                RectTransform arrowR = CsbArrowRField?.GetValue(csb) as RectTransform;
                leftSp = arrowL?.GetComponent<Image>()?.sprite;
                rightSp = arrowR?.GetComponent<Image>()?.sprite;
            }
            if (leftSp == null)
            {
                leftSp = GetFallbackArrowSprite();
            }
            if (rightSp == null)
            {
                rightSp = leftSp;
            }

            // True whenever both buttons use one sprite, whether the fallback or a shared game
            // sprite. The next button is then mirrored to point the other way.
            _flipRightArrow = (rightSp == leftSp);

            // With iconStep 81.9: arrowSize 68 and xOff 118, both set by their minimums. Font size
            // is round(45.9) = 46, inside the 44–110 clamp.
            float arrowSize = Mathf.Max(68f, _iconStep * 0.82f);
            float xOff = Mathf.Max(118f, _iconStep * 1.42f);
            int pageFont = Mathf.Clamp(Mathf.RoundToInt(_iconStep * 0.56f), 44, 110);

            _footerRoot = new GameObject("BAP_GridPagerFooter");
            _footerRoot.transform.SetParent(_gridRect, false);
            RectTransform frt = _footerRoot.AddComponent<RectTransform>();
            frt.anchorMin = new Vector2(0.5f, 0.5f);
            frt.anchorMax = new Vector2(0.5f, 0.5f);
            frt.pivot = new Vector2(0.5f, 0.5f);
            frt.anchoredPosition = new Vector2(0f, _footerY);
            // Wide enough for both arrows at ±xOff plus some margin around them.
            frt.sizeDelta = new Vector2(xOff * 2f + arrowSize * 1.4f, arrowSize * 1.25f);

            _leftBtnRt = CreateArrowButton(_footerRoot.transform, "PrevPageBtn",
                new Vector2(-xOff, 0f), arrowSize, leftSp, tint, false, out _leftImg, OnPrevPageClicked);
            _rightBtnRt = CreateArrowButton(_footerRoot.transform, "NextPageBtn",
                new Vector2(xOff, 0f), arrowSize, rightSp, tint, _flipRightArrow, out _rightImg, OnNextPageClicked);

            GameObject pageObj = new GameObject("PageNumber");
            pageObj.transform.SetParent(_footerRoot.transform, false);
            RectTransform prt = pageObj.AddComponent<RectTransform>();
            prt.anchorMin = new Vector2(0.5f, 0.5f);
            prt.anchorMax = new Vector2(0.5f, 0.5f);
            prt.anchoredPosition = Vector2.zero;
            prt.sizeDelta = new Vector2(xOff * 1.4f, arrowSize * 1.15f);
            _pageLabel = pageObj.AddComponent<Text>();
            _pageLabel.font = ModUiStyle.GetFont();
            _pageLabel.fontSize = pageFont;
            _pageLabel.fontStyle = FontStyle.Bold;
            _pageLabel.alignment = TextAnchor.MiddleCenter;
            _pageLabel.horizontalOverflow = HorizontalWrapMode.Overflow;
            _pageLabel.verticalOverflow = VerticalWrapMode.Overflow;
            _pageLabel.color = tint;
            // The label receives no raycasts, so it never blocks pointer hits meant for the
            // arrows.
            _pageLabel.raycastTarget = false;

            // With a single page the footer is built but stays hidden.
            _footerRoot.SetActive(_totalPages > 1);
        }

        private RectTransform CreateArrowButton(Transform parent, string name, Vector2 pos,
            float size, Sprite sp, Color col, bool flipX, out Image imgOut, Action onClick)
        {
            GameObject go = new GameObject(name);
            go.transform.SetParent(parent, false);
            RectTransform rt = go.AddComponent<RectTransform>();
            rt.anchorMin = new Vector2(0.5f, 0.5f);
            rt.anchorMax = new Vector2(0.5f, 0.5f);
            rt.anchoredPosition = pos;
            rt.sizeDelta = new Vector2(size, size);

            if (flipX)
            {
                // A negative x scale mirrors the sprite. HandleHoverAndDirectClick keeps this sign
                // whenever it rescales the button.
                rt.localScale = new Vector3(-1f, 1f, 1f);
            }

            Image img = go.AddComponent<Image>();
            img.sprite = sp;
            img.color = col;
            img.preserveAspect = true;
            img.raycastTarget = true;
            imgOut = img;

            Button b = go.AddComponent<Button>();
            // No built-in tint or sprite swap, because HandleHoverAndDirectClick handles hover
            // feedback by scaling.
            b.transition = Selectable.Transition.None;
            b.onClick.AddListener(() =>
            {
                // Frame debounce: UI.Button.onClick and the manual pointer click
                // path can fire in the same frame. This guard dedupes
                // any duplicate press that lands in the same Unity frame.
                if (_lastClickFrame == Time.frameCount)
                {
                    return;
                }
                _lastClickFrame = Time.frameCount;
                onClick?.Invoke();
            });
            return rt;
        }

        /// <summary>Called when the ability grid opens.</summary>
        public void OnGridOpened()
        {
            // Nothing was laid out if Initialize stopped early, so there is nothing to show.
            if (!_built)
            {
                return;
            }
            if (_footerRoot != null)
            {
                _footerRoot.SetActive(_totalPages > 1);
                // The panel's last child is drawn above its siblings, so the footer stays over the
                // portraits.
                _footerRoot.transform.SetAsLastSibling();
            }

            // Forced, so the entries' active state and the label are reapplied even when the page
            // number has not changed.
            SyncToSelectedIcon(true);
        }

        /// <summary>Called every frame while the grid exists.</summary>
        public void OnGridUpdate()
        {
            if (!_built || _grid == null)
            {
                return;
            }

            // If the isActive field cannot be found, nothing after this line runs. That includes
            // hover, clicks, scroll paging and page syncing.
            if (!(GridIsActiveField != null && (bool)GridIsActiveField.GetValue(_grid)))
            {
                return;
            }

            // Keep footer visible, on top and tinted every frame.
            if (_footerRoot != null && _totalPages > 1)
            {
                if (!_footerRoot.activeSelf)
                {
                    _footerRoot.SetActive(true);
                }
                if (_footerRoot.transform.GetSiblingIndex() != _gridRect.childCount - 1)
                {
                    _footerRoot.transform.SetAsLastSibling();
                }

                Image borderImg = GridBorderField?.GetValue(_grid) as Image;
                if (borderImg != null)
                {
                    Color tint = borderImg.color;
                    if (_leftImg != null)
                    {
                        _leftImg.color = tint;
                    }
                    if (_rightImg != null)
                    {
                        _rightImg.color = tint;
                    }
                    if (_pageLabel != null)
                    {
                        _pageLabel.color = tint;
                    }
                }

                HandleHoverAndDirectClick();
            }

            // Scroll-driven page stepping
            if (_totalPages > 1)
            {
                // Only the sign is used, so a scroll step of any size moves exactly one page.
                int pageStep = AbilityUiScrollHelper.ConsumeScrollStep();
                if (pageStep != 0)
                {
                    ChangePage(pageStep > 0 ? 1 : -1);
                }
            }

            // Runs last, so a selection the game moved onto another page with its own navigation
            // pulls the visible page along.
            SyncToSelectedIcon(false);

        }

        private void HandleHoverAndDirectClick()
        {
            // Read before any rescaling, so both hover checks see this frame's button size.
            bool overLeft = AbilityUiScrollHelper.IsPointerOver(_leftBtnRt);
            bool overRight = AbilityUiScrollHelper.IsPointerOver(_rightBtnRt);

            if (_leftBtnRt != null)
            {
                float sLeft = overLeft ? 1.18f : 1f;
                _leftBtnRt.localScale = new Vector3(sLeft, sLeft, 1f);
            }

            if (_rightBtnRt != null)
            {
                float dirX = _flipRightArrow ? -1f : 1f;
                float sRight = overRight ? 1.18f : 1f;
                _rightBtnRt.localScale = new Vector3(dirX * sRight, sRight, 1f);
            }

            // Acts on release, the same frame Button.onClick fires, and checks the frame stamp so a
            // click already handled by Button.onClick this frame isn't applied twice.
            if (Mouse.current != null && Mouse.current.leftButton.wasReleasedThisFrame &&
                _lastClickFrame != Time.frameCount)
            {
                // If the pointer is over both buttons, the left one wins.
                if (overLeft)
                {
                    _lastClickFrame = Time.frameCount;
                    ChangePage(-1);
                }
                else if (overRight)
                {
                    _lastClickFrame = Time.frameCount;
                    ChangePage(1);
                }
            }
        }

        public void ChangePage(int delta)
        {
            if (_totalPages <= 1 || _entries == null || _entries.Length == 0)
            {
                return;
            }

            // Keeps the selection's slot within its page. Slot 5 on page 0 becomes slot 5 on the
            // next page.
            int localIdx = Mathf.Clamp(_grid.SelectedIcon, 0, _entries.Length - 1) % PageSize;
            // Adding _totalPages before the modulo keeps the result non-negative for delta -1.
            // Going back from page 0 of 2 gives (0 - 1 + 2) % 2 = 1.
            int nextPage = (_currentPage + delta + _totalPages) % _totalPages;
            ApplyPage(nextPage);

            // A short last page clamps the selection to the last entry. Slot 10 moving to page 1
            // of 40 entries gives 42, which becomes 39.
            int sel = nextPage * PageSize + localIdx;
            sel = Mathf.Min(sel, _entries.Length - 1);
            // Set after ApplyPage, so the next SyncToSelectedIcon finds the selection already on
            // the current page and leaves it alone.
            _grid.SelectedIcon = sel;
            AudioManager.Get()?.Play("menuClick");
        }

        /// <summary>Shows the page that holds the currently selected icon.</summary>
        private void SyncToSelectedIcon(bool force)
        {
            if (_entries == null || _entries.Length == 0)
            {
                return;
            }
            int sel = Mathf.Clamp(_grid.SelectedIcon, 0, _entries.Length - 1);
            // With 40 entries, selection 37 is on page 1 and selection 31 is on page 0.
            int wanted = sel / PageSize;
            if (force || wanted != _currentPage)
            {
                ApplyPage(wanted);
            }
        }

        private void ApplyPage(int page)
        {
            // The clamp guards page numbers from outside the valid range. Entries in [first, last)
            // are shown and all others are hidden.
            _currentPage = Mathf.Clamp(page, 0, _totalPages - 1);
            int first = _currentPage * PageSize;
            int last = first + PageSize;
            for (int i = 0; i < _entries.Length; i++)
            {
                if (_entries[i] == null)
                {
                    continue;
                }
                bool vis = i >= first && i < last;
                // Only assign when it actually changes.
                if (_entries[i].gameObject.activeSelf != vis)
                {
                    _entries[i].gameObject.SetActive(vis);
                }
            }

            if (_pageLabel != null)
            {
                // Pages are 0-based inside the code but shown from 1, for example "2 / 2".
                _pageLabel.text = string.Format("{0} / {1}", _currentPage + 1, _totalPages);
            }
        }

        private static Sprite GetFallbackArrowSprite()
        {
            // Built once and shared by every pager instance through the static field.
            if (_fallbackArrowSprite != null)
            {
                return _fallbackArrowSprite;
            }
            const int arrowTexSize = 64;
            Texture2D t = new Texture2D(arrowTexSize, arrowTexSize, TextureFormat.RGBA32, false);
            t.filterMode = FilterMode.Bilinear;
            // Maps each pixel to a range of -1 to 1 on both axes. A pixel is filled where nx lies
            // between a curved left edge and a straight right edge at 0.42. The left edge is at
            // -0.68 on the middle row and moves right toward the top and bottom, which are cut off
            // at |ny| 0.84. The result is a white arrowhead pointing left, so the prev button uses
            // it as drawn and the next button uses it mirrored.
            float center = (arrowTexSize - 1) * 0.5f;
            for (int y = 0; y < arrowTexSize; y++)
            {
                float ny = (y - center) / center;
                for (int x = 0; x < arrowTexSize; x++)
                {
                    float nx = (x - center) / center;
                    float body = nx <= 0.42f ? 1f : 0f;
                    float tip = -0.68f + Mathf.Pow(Mathf.Abs(ny), 1.45f) * 1.12f;
                    bool filled = body > 0.5f && nx >= tip && Mathf.Abs(ny) <= 0.84f;
                    t.SetPixel(x, y, filled ? Color.white : Color.clear);
                }
            }
            // HideAndDontSave keeps the texture and sprite out of the hierarchy and out of
            // unused-asset unloading, so the cached sprite stays valid between scene loads.
            t.hideFlags = HideFlags.HideAndDontSave;
            t.Apply();
            // A pixels-per-unit of 64 makes the 64-pixel texture one world unit. The pivot is
            // centered.
            _fallbackArrowSprite = Sprite.Create(t, new Rect(0f, 0f, arrowTexSize, arrowTexSize), new Vector2(0.5f, 0.5f), arrowTexSize);
            _fallbackArrowSprite.hideFlags = HideFlags.HideAndDontSave;
            return _fallbackArrowSprite;
        }
    }
}
