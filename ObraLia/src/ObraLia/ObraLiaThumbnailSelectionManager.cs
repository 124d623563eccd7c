/*
 * Builds a paged, horizontally scrolling thumbnail picker. GenerateThumbnails creates page objects
 * under the layout parent, fills each page with up to thumbnailsPerPage items, sizes the scroll
 * content, adds one dot per page and jumps to the page that holds the selected index. Pages change
 * through the prev/next buttons, a quick horizontal flick, or snapping to the nearest page on
 * mouse release. Each of these paths sets currentPage, calls UpdatePage and animates
 * horizontalNormalizedPosition with SmoothMove. UpdatePage refreshes outlines, dots and button
 * states one frame later from currentPage and _currentIndex. Clicking a thumbnail raises
 * OnThumbnailClick with its index across all pages.
 */
namespace ObraLia
{
    using System;
    using System.Collections;
    using System.Collections.Generic;
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Events;

    public class ObraLiaThumbnailSelectionManager : MonoBehaviour
    {
        /// <summary>
        /// Filling pages and mapping a child back to its overall index in UpdatePageAfterFrame both
        /// use this value. Changing it after generation would make the two disagree.
        /// </summary>
        [SerializeField] private int thumbnailsPerPage = 5;
        [SerializeField] private ScrollRect scrollRect;
        [SerializeField] private GameObject thumbnailParent;
        [SerializeField] private ObraLiaThumbnailSelectionItem thumbnailPrefab;
        [SerializeField] private Button prevPageButton;
        [SerializeField] private Button nextPageButton;

        [SerializeField] private GameObject dotParent;
        [SerializeField] private Image dotPrefab;
        [SerializeField] private Sprite activeDotSprite;
        [SerializeField] private Sprite inactiveDotSprite;

        private int currentPage = 0;

        private Vector2 touchStartPos;
        private Vector2 touchEndPos;
        private bool isSwiping = false;

        public event Action<int> OnThumbnailClick;

        private float pageWidth = 410f;
        private float initialPagePositionX = 0f;
        /// <summary>
        /// The page buttons set this flag, and it is cleared at the end of every Update.
        /// SnapToClosestPage therefore only sees a click handled earlier in the same frame.
        /// </summary>
        private bool buttonClicked = false;
        /// <summary>
        /// This is the minimum horizontal travel, in screen pixels, between press and release for a
        /// release to count as a flick.
        /// </summary>
        private float flickThreshold = 50f;

        [SerializeField] private GameObject pagePrefab;

        private List<GameObject> pages = new();

        /// <summary>
        /// This is the selected thumbnail's index across all pages, not its position within one
        /// page.
        /// </summary>
        private int _currentIndex;

        private void Start()
        {
            prevPageButton.onClick.AddListener(() => { buttonClicked = true; SwitchPage(-1); });
            nextPageButton.onClick.AddListener(() => { buttonClicked = true; SwitchPage(1); });
        }

        private void Update()
        {
            // On the release frame, CheckDragEnd runs the flick and snap checks before
            // buttonClicked is cleared.
            CheckDragEnd();
            buttonClicked = false;
        }

        private float touchStartTime;

        private void CheckDragEnd()
        {
            // The else-if chain keeps the press frame, held frames and release frame apart. The
            // start time is taken on the first held frame after the press, not on the press frame
            // itself.
            if (Input.GetMouseButtonDown(0))
            {
                touchStartPos = Input.mousePosition;
            }
            else if (Input.GetMouseButton(0))
            {
                if (!isSwiping)
                {
                    touchStartTime = Time.time; // フリックの開始時刻を記録
                    isSwiping = true;
                }
            }
            else if (Input.GetMouseButtonUp(0))
            {
                touchEndPos = Input.mousePosition;
                isSwiping = false;
                // The flick check runs first, because any flick it detects makes the following
                // snap return early.
                HandleFlick();
                SnapToClosestPage();
            }
        }
        /// <summary>
        /// HandleFlick sets this flag and SnapToClosestPage clears it, so it only lives for the
        /// duration of one release.
        /// </summary>
        private bool isFlicked = false; // フリックの検知を示すフラグ

        private void HandleFlick()
        {
            float swipeDistance = touchEndPos.x - touchStartPos.x;
            float swipeDuration = Time.time - touchStartTime;

            // For example, 80 px in 0.3 s is a flick. 80 px in 0.6 s, or 40 px at any speed, falls
            // through to the nearest-page snap.
            if (Mathf.Abs(swipeDistance) > flickThreshold && swipeDuration <= 0.5f)
            {
                // A rightward swipe (positive distance) goes back a page and a leftward one goes
                // forward. On the first or last page, nothing is flicked and the snap runs
                // instead.
                if (swipeDistance > 0 && currentPage > 0)
                {
                    isFlicked = true;
                    SwitchPage(-1);
                }
                else if (swipeDistance < 0 && currentPage < pages.Count - 1)
                {
                    isFlicked = true;
                    SwitchPage(1);
                }
            }
        }

        private void SnapToClosestPage()
        {
            if (buttonClicked || isFlicked)
            {
                if (isFlicked)
                {
                    isFlicked = false; // フリックによるスナップをキャンセルしたのでリセット
                }
                Debug.Log("ボタンクリックまたはフリックを検知したのでページスナップ処理をキャンセル");
                return;
            }

            Debug.Log("ページにスナップ");

            var contentWidth = scrollRect.content.rect.width;
            var viewportWidth = scrollRect.viewport.rect.width;

            // This converts the normalized position into pixels scrolled from the left edge.
            var currentSwipe = scrollRect.horizontalNormalizedPosition * (contentWidth - viewportWidth);

            var spacing = thumbnailParent.GetComponent<HorizontalLayoutGroup>().spacing;

            var currentPageWidth = viewportWidth;

            // Example: a viewport of 410 and spacing of 10 over three pages gives content of 1250
            // and a range of 840. A position of 0.6 is 504 px, and 504 / 420 = 1.2 rounds to page
            // 1.
            currentPage = Mathf.RoundToInt((currentSwipe) / (currentPageWidth + spacing));

            // Back to normalized form: 1 * 410 + 10 * 1 = 420, and 420 / 840 = 0.5.
            // A single page leaves nothing to scroll: the target stays at 0.
            var targetSwipe = contentWidth > viewportWidth ? (currentPage * currentPageWidth + spacing * currentPage) / (contentWidth - viewportWidth) : 0;

            // UpdatePage only refreshes the dots and outlines. The scroll itself is animated by
            // the coroutine below.
            UpdatePage();

            StartCoroutine(SmoothMove(scrollRect.horizontalNormalizedPosition, targetSwipe, 0.3f));
        }

        /// <summary>
        /// t grows by deltaTime / duration each frame, so 0.3 s at 60 fps takes about 18 steps.
        /// Mathf.Lerp clamps t, so the last step lands exactly on end even when t passes 1.
        /// </summary>
        private IEnumerator SmoothMove(float start, float end, float duration)
        {
            float t = 0f;
            while (t < 1)
            {
                t += Time.deltaTime / duration;
                scrollRect.horizontalNormalizedPosition = Mathf.Lerp(start, end, t);
                yield return null;
            }
        }

        /// <summary>
        /// サムネイル生成
        /// </summary>
        public IEnumerator GenerateThumbnails(Sprite[] thumbnails, int selectedIndex = 0)
        {
            // Destroy only takes effect at the end of the frame, but clearing the pages list right
            // away keeps old pages out of the new count.
            DeleteAllThumbnails();

            _currentIndex = selectedIndex;

            var totalThumbnails = thumbnails.Length;
            // 12 thumbnails at 5 per page make 3 pages holding 5, 5 and 2. No thumbnails make 0
            // pages.
            var totalPages = Mathf.CeilToInt((float)totalThumbnails / thumbnailsPerPage);

            // This local hides the field of the same name. It is read from the first page's
            // RectTransform and reused for all pages.
            var pageWidth = 0f;
            for (var page = 0; page < totalPages; page++)
            {
                var pageObject = Instantiate(pagePrefab);
                pageObject.transform.SetParent(thumbnailParent.transform, false);
                pages.Add(pageObject);

                // ページ幅
                if (pageWidth == 0)
                {
                    pageWidth = pageObject.GetComponent<RectTransform>().rect.width;
                    Debug.Log($"ページ幅={pageWidth}");
                }

                for (var i = 0; i < thumbnailsPerPage; i++)
                {
                    var thumbnailIndex = page * thumbnailsPerPage + i;
                    if (thumbnailIndex >= totalThumbnails)
                    { break; }

                    var thumbnail = Instantiate(thumbnailPrefab, pageObject.transform);
                    // thumbnailIndex is declared inside the loop, so each click closure keeps its
                    // own index.
                    thumbnail.Initialize(thumbnails[thumbnailIndex], thumbnailIndex == _currentIndex, () => OnClickThumbnail(thumbnailIndex));
                    // Yielding after each thumbnail spreads instantiation over frames. The method
                    // only runs fully when started with StartCoroutine.
                    yield return null; // 1フレームウエイトする
                }
            }

            // スクロール可能幅を修正

            // コンテンツの横幅を、各ページの幅の合計にする
            var spacing = thumbnailParent.GetComponent<HorizontalLayoutGroup>().spacing;
            var contentRect = thumbnailParent.GetComponent<RectTransform>();
            // Pages plus the gaps between them: with a page width of 410, spacing of 10 and 3
            // pages, (410 + 10) × 3 − 10 = 1250.
            contentRect.SetSizeWithCurrentAnchors(RectTransform.Axis.Horizontal, (pageWidth + spacing) * pages.Count - spacing);
            Debug.Log($"コンテンツ幅={contentRect.rect.width}");

            for (var i = 0; i < totalPages; i++)
            {
                // Dots are matched to pages by child order, so dot i lights up when currentPage is
                // i.
                var dot = Instantiate(dotPrefab, dotParent.transform);
            }

            // スクロール位置の初期化
            currentPage = selectedIndex / thumbnailsPerPage;
            UpdatePage();
            // Pages are evenly spaced, so page k sits at k / (pages - 1). selectedIndex 7 with 5
            // per page is page 1 of 3, which gives 0.5. A single page sits at 0.
            scrollRect.horizontalNormalizedPosition = pages.Count > 1 ? (float)currentPage / (pages.Count - 1) : 0;
        }

        /// <summary>
        /// The step is not range-checked here. HandleFlick checks the bounds, and the buttons
        /// become non-interactable at either end.
        /// </summary>
        private void SwitchPage(int direction)
        {
            currentPage += direction;
            UpdatePage();

            // Pages are evenly spaced in normalized terms, so on 3 pages, page 2 maps to 2 / 2 =
            // 1, the right end.
            var targetPosition = (float)currentPage / (pages.Count - 1);
            StartCoroutine(SmoothMove(scrollRect.horizontalNormalizedPosition, targetPosition, 0.3f));
        }

        private void UpdatePage()
        {
            StartCoroutine(UpdatePageAfterFrame());
        }

        private IEnumerator UpdatePageAfterFrame()
        {
            // Waiting one frame lets the Destroy calls from DeleteAllThumbnails finish. Without
            // it, old dots would still count in childCount.
            yield return null;

            for (var page = 0; page < pages.Count; page++)
            {
                pages[page].SetActive(true);
                foreach (var child in pages[page].transform)
                {
                    var thumbnailSelectionItem = ((Transform)child).GetComponent<ObraLiaThumbnailSelectionItem>();

                    if (thumbnailSelectionItem)
                    {
                        // Sibling index plus the page offset gives the overall index. For example,
                        // the second child on page 1 with 5 per page is 1 + 5 = 6.
                        thumbnailSelectionItem.UpdateSelection(((Transform)child).GetSiblingIndex() + page * thumbnailsPerPage == this._currentIndex);
                    }
                }
            }

            for (var i = 0; i < dotParent.transform.childCount; i++)
            {
                dotParent.transform.GetChild(i).GetComponent<Image>().sprite = i == currentPage ? activeDotSprite : inactiveDotSprite;
            }
            // These button states are what keep SwitchPage within 0 … pages.Count − 1 when the
            // buttons are used.
            prevPageButton.interactable = currentPage > 0;
            nextPageButton.interactable = currentPage < pages.Count - 1;
        }

        private void OnClickThumbnail(int index)
        {
            Debug.Log($"サムネイル[{index}]をクリック");
            // Handlers run before _currentIndex changes and before the outline moves.
            OnThumbnailClick?.Invoke(index);
            this._currentIndex = index;
            UpdatePage();
        }

        /// <summary>
        /// ContextMenu makes this callable from the component's inspector menu as well as from
        /// GenerateThumbnails.
        /// </summary>
        [ContextMenu("サムネイル全削除")]
        private void DeleteAllThumbnails()
        {
            foreach (var page in pages) {
                Destroy(page);
            }

            pages.Clear();

            // Children are walked from last to first by index.
            for (var i = dotParent.transform.childCount-1; i >= 0; i--)
            {
                Destroy(dotParent.transform.GetChild(i).gameObject);
            }
        }
    }
}
