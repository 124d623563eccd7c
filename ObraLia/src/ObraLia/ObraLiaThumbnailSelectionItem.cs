/*
 * Shows one thumbnail choice on a selection screen. Initialize sets the sprite, shows the outline
 * only when the item is selected, stretches the image to the sprite's aspect ratio and adds the
 * click callback to the button. UpdateSelection can be called again later to move the highlight.
 */
namespace ObraLia
{
    using UnityEngine;
    using UnityEngine.UI;
    using UnityEngine.Events;

    /// <summary>
    /// 選択画面で１つの選択肢を表示するコンポーネント
    /// </summary>
    public class ObraLiaThumbnailSelectionItem : MonoBehaviour
    {
        [SerializeField] public Image mainImage;
        [SerializeField] public Image outline;
        [SerializeField] public Button button;

        /// <summary>
        /// 初期化
        /// </summary>
        public void Initialize(Sprite img, bool selected, UnityAction onClick)
        {
            mainImage.sprite = img;
            UpdateSelection(selected);
            ScaleImageToFit();
            // AddListener adds to the button's existing listeners, so calling Initialize again on
            // the same item keeps the earlier callbacks as well.
            button.onClick.AddListener(onClick);
        }

        public void UpdateSelection(bool selected)
        {
            if (selected)
            {
                outline.enabled = true;
                return;
            }

            outline.enabled = false;
        }

        public void ScaleImageToFit()
        {
            var sprite = mainImage.sprite;
            if (sprite == null) {
                Debug.LogError("Sprite for the image is not assigned.");
                return;
            }

            // The longer side is stretched and the shorter side keeps scale 1. A 200×100 sprite
            // gives 2, so the x scale becomes 2. A 100×200 sprite gives 0.5, so the y scale
            // becomes 1 / 0.5 = 2.
            var aspectRatio = sprite.rect.width / sprite.rect.height;
            if (aspectRatio > 1f)
            { // 横向き
                mainImage.rectTransform.localScale = new Vector3(1f * aspectRatio, 1, 1);
            }
            else
            { // 縦向き
                mainImage.rectTransform.localScale = new Vector3(1f, 1f / aspectRatio, 1);
            }
        }
    }
}
