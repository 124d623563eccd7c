/*
 * Turns a thumbnail list into an index-based selection: thumbnail clicks update cachedIndex and
 * raise OnSelectionUpdated, and the decide button raises OnSelectionDecided. Init builds the
 * thumbnails from sprites in a coroutine. The optional add-file button asks the background manager
 * to import a local image, then rebuilds every thumbnail from the full background list and selects
 * the new entry.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.UI;
using Cysharp.Threading.Tasks;

namespace ObraLia
{
    /// <summary>
    /// 汎用的規格のインベントリUI管理
    /// ObraLiaUI上に表示していることに注意
    /// </summary>
    public class ObraLiaItemSelectionUIManager : MonoBehaviour
    {
        [SerializeField] ObraLiaThumbnailSelectionManager thumbnailSelectionManager;

        [SerializeField] Button decideButton;
        [SerializeField] Button addFileButton;

        int cachedIndex = 0;

        /// <summary>
        /// アイテムが変更されたとき、アイテムのインデックスを引数に呼ぶ
        /// </summary>
        public event Action<int> OnSelectionUpdated;

        /// <summary>
        /// 決定キーが押されたとき
        /// </summary>
        public event Action OnSelectionDecided;


        private void Start()
        {
            thumbnailSelectionManager.OnThumbnailClick += HandleItemSelected;
            decideButton.onClick.AddListener(HandleDecideButtonClicked);
            // The add-file button may be left unassigned; then no listener is attached.
            addFileButton?.onClick.AddListener(HandleAddFileButtonClicked);
        }

        public void Init(Sprite[] images, int selectedIndex = 0)
        {
            StartCoroutine(thumbnailSelectionManager.GenerateThumbnails(images, selectedIndex));
        }

        private void HandleItemSelected(int index)
        {
            cachedIndex = index;  // cachedIndex の更新
            OnSelectionUpdated?.Invoke(index);
        }

        private void HandleDecideButtonClicked()
        {
            Debug.Log($"Decided avatar with index {cachedIndex}.");
            OnSelectionDecided?.Invoke();
        }

        private void HandleAddFileButtonClicked()
        {
            StartCoroutine(TryAddFile());
        }

        private IEnumerator TryAddFile()
        {
            int newFileIndex = 0;
            bool getResult = false;

            // The callback delivers the new image's index in the full background list, or -1 when
            // the file dialog was cancelled.
            ObraLiaBackgroundManager.instance.AddLocslBackgroundImage((index) =>
            {
                newFileIndex = index;
                getResult = true;//本当はif (newFileIndex == -1)とチェックしたかったけど、ラムダ式でreturnしてもループが継続するので、別途フラグを用意
            });

            // Polls once per frame until the callback has run, whether it fires in the same frame
            // or later.
            while (!getResult)
            {
                yield return null;
            }

            if(newFileIndex == -1)
            {
                Debug.Log("ファイルの選択をキャンセル");
                yield break;
            }

            Debug.Log($"追加したファイルのインデックスは {newFileIndex}");

            // The whole list is regenerated with the new index preselected, so the new image
            // appears at the position the callback reported.
            StartCoroutine(thumbnailSelectionManager.GenerateThumbnails(ObraLiaBackgroundManager.instance.GetAllBackgroundImages().ToArray(), newFileIndex));
            HandleItemSelected(newFileIndex);
        }
      
    }
}
