/*
 * Shows a background image chosen from one combined list: the preset sprites from the config,
 * followed by sprites loaded from local files through the ObraLiaLocalFileManager on the same
 * GameObject. Start loads the local sprites in a coroutine, and LocalFileLoaded turns true once
 * they arrive. Index is a position in that combined list, so any index at or past the preset count
 * refers to a local file, offset by the preset count. Each sprite change and each screen size
 * change copies the sprite's width-to-height ratio into the image's AspectRatioFitter. After
 * OnPlayerAdded, it also passes the player's image-sharing send and receive events on to its own
 * listeners.
 */
using System.Collections;
using System.Collections.Generic;
using UnityEngine;
using UnityEngine.UI;
using System.Linq;
using System;

namespace ObraLia
{
    /// <summary>
    /// 背景を管理するクラス
    /// </summary>
    [RequireComponent(typeof(ObraLiaLocalFileManager))]
    public class ObraLiaBackgroundManager : MonoBehaviour
    {
        /// <summary>
        /// Singleton reference set in Awake; if several instances exist, the last one to wake
        /// replaces the earlier ones.
        /// </summary>
        public static ObraLiaBackgroundManager instance;

        /// <summary>
        /// 背景画像
        /// </summary>
        [SerializeField] private Image backgroundImage;
        public Image BackgroundImage { get { return backgroundImage; } }

        /// <summary>
        /// Read on every access, so each use needs ObraLiaGameManager.Instance and its config to
        /// exist already.
        /// </summary>
        private BackgroundConfig Config => ObraLiaGameManager.Instance.Config.BackgroundConfig;

        private ObraLiaLocalFileManager _localFileManager;
        private ObraLiaLocalFileManager LocalFileManager
        {
            get
            {
                // Fetched on first use; RequireComponent ensures the component exists on this
                // GameObject.
                if (_localFileManager == null)
                {
                    _localFileManager = GetComponent<ObraLiaLocalFileManager>();
                }
                return _localFileManager;
            }
        }

        /// <summary>
        /// 現在の背景画像のインデックス
        /// </summary>
        public int Index { get; private set; }

        /// <summary>
        /// ローカルファイルの読み込みが完了したかどうか
        /// </summary>
        public bool LocalFileLoaded { get; private set; }

        /// <summary>
        /// ローカルファイルを使用中かどうか
        /// （プリセットより後に格納されてるのでインデックスが大きいもの）
        /// </summary>
        public bool UsingLocalFile => Index >= Config.PresetBackgroundList.Count;

        /// <summary>
        /// 背景更新イベント
        /// </summary>
        public event Action<Image> OnBackgroundUpdated;

        /// <summary>
        /// 画像送信の開始時イベント
        /// </summary>
        public event Action<string, float> OnImageSend;

        /// <summary>
        /// 画像送信完了時イベント
        /// </summary>
        public event Action<float> OnImageReceived;


        /// <summary>
        /// ローカルファイルから読み込んだ背景画像
        /// </summary>
        private List<Sprite> _localImages = new List<Sprite>();
        /// <summary>
        /// 解像度
        /// </summary>
        private Vector2 resolution;

        /// <summary>
        /// 自分のプレイヤー情報
        /// </summary>
        private ObraLiaPlayerManagerMirror _player;

        private void Awake()
        {
            instance = this;
        }

        private void Start()
        {

            // The load runs across frames. Until the callback runs, _localImages is the empty list
            // from its initializer, so GetAllBackgroundImages returns presets only. Callers can
            // check LocalFileLoaded to wait for the local sprites.
            StartCoroutine(GetLocalBackgroundImage(localFiles =>
            {
                _localImages = localFiles;
                LocalFileLoaded = true;
            }));
        }

        /// <summary>
        /// 背景を更新
        /// </summary>
        /// <param name="index"></param>
        public void UpdateBackground(int index)
        {
            // The index must fall inside the combined list. For example, with 3 presets and 2
            // local images, 0–4 are valid, and 3 and 4 are local files.
            Index = index;
            // A fresh combined list is built on each call, so it reflects any local images
            // reloaded since the last call.
            var newBackground = GetAllBackgroundImages()[index];
            UpdateBackground(newBackground);
            // UsingLocalFile reads the Index assigned just above, so the log shows the source of
            // the new sprite.
            string usingTypeStr = UsingLocalFile ? "ローカル" : "プリセット";
            Debug.Log($"背景を更新 => [{index}] ( {usingTypeStr} )");
        }

        /// <summary>
        /// 背景を更新
        /// </summary>
        /// <param name="newBackground"></param>
        public void UpdateBackground(Sprite newBackground)
        {
            // A null sprite leaves the displayed sprite unchanged and raises no
            // OnBackgroundUpdated.
            if (newBackground == null)
            {
                Debug.LogError("New background sprite is null");
                return;
            }

            // スプライトを更新
            backgroundImage.sprite = newBackground;

            // アスペクト比を維持してスケーリング
            ScaleImageToFit();
            // Listeners receive the Image after both its sprite and its aspect ratio have been
            // updated.
            OnBackgroundUpdated?.Invoke(backgroundImage);
        }

        /// <summary>
        /// ローカル背景画像を追加
        /// </summary>
        /// <param name="callback"></param>
        public void AddLocslBackgroundImage(Action<int> callback)
        {
            // Returns at once; the callback runs after the coroutine finishes.
            StartCoroutine(AddLocalFileProcess());

            /// ローカルファイル取得後の新規画像追加処理
            IEnumerator AddLocalFileProcess()
            {
                // Stays -1 if AddBackgroundImage never reports an index, and in that case the
                // callback receives -1.
                int newFileIndex = -1;

                // The preset count is passed along with a callback that records the index the file
                // manager reports.
                yield return LocalFileManager.AddBackgroundImage(Config.PresetBackgroundList.Count, index =>
                {
                    newFileIndex = index;
                });

                // The whole local list is reloaded, so the new file is already in _localImages
                // when the callback runs.
                yield return GetLocalBackgroundImage(localFiles =>
                {
                    _localImages = localFiles;
                });

                callback?.Invoke(newFileIndex);
            }
        }

        /// <summary>
        /// ローカルファイルから背景画像を取得する
        /// </summary>
        /// <param name="callback"></param>
        private IEnumerator GetLocalBackgroundImage(Action<List<Sprite>> callback)
        {
            // If LoadBackgroundImages never calls back, the callback receives null, and
            // GetAllBackgroundImages treats a null _localImages as empty.
            List<Sprite> localFiles = null;

            yield return LocalFileManager.LoadBackgroundImages(v =>
            {
                localFiles = v;
            });
            callback?.Invoke(localFiles);
        }

        /// <summary>
        /// 全ての背景画像のリストを取得
        /// </summary>
        /// <returns>背景画像のリスト</returns>
        public List<Sprite> GetAllBackgroundImages()
        {
            // Presets come first, so each preset keeps its config position, and local images start
            // at the preset count.
            return Config.PresetBackgroundList.Concat(_localImages ?? new List<Sprite>()).ToList();
        }

        /// <summary>
        /// 現在の画像のローカルファイルパス
        /// </summary>
        /// <returns></returns>
        public string GetCurrentLocalFilePath()
        {
            // ファイルパスを返す（プリセットに追加されるので、プリセットの数を引く）
            int localIndex = Index - Config.PresetBackgroundList.Count;
            // Example: with 3 presets and Index 4, local index 1 is passed. For a preset Index,
            // the value passed is negative.
            return LocalFileManager.GetFilePathWithIndex(localIndex);
        }

        /// <summary>
        /// 二倍に拡大したり縦長にしたりしない処理
        /// </summary>
        public void ScaleImageToFit()
        {
            Sprite sprite = backgroundImage.sprite;
            if (sprite == null)
            {
                Debug.LogError("Sprite for the image is not assigned.");
                return;
            }

            // 画像の元のサイズを取得
            float imageWidth = sprite.rect.width;
            float imageHeight = sprite.rect.height;
            // Example: a 1920×1080 sprite gives about 1.78.
            float aspectRatio = imageWidth / imageHeight;
            // The image's GameObject must carry an AspectRatioFitter.
            var aspectRatioFitter = backgroundImage.gameObject.GetComponent<AspectRatioFitter>();

            // アスペクトレシオを修正
            aspectRatioFitter.aspectRatio = aspectRatio;
        }

        /// <summary>
        /// プレイヤー追加時のイベント
        /// </summary>
        /// <param name="player">プレイヤー</param>
        public void OnPlayerAdded(ObraLiaPlayerManagerMirror player)
        {
            Debug.Log($"ObraLiaBackgroundManager.OnPlayerAdded");
            _player = player;
            // The handlers stay attached until OnDestroy, which detaches them only from the player
            // stored here.
            _player.ImageSharing.OnImageSend += ImageSend;
            _player.ImageSharing.OnImageReceived += ImageReceived;
        }

        /// <summary>
        /// 破棄時のイベント
        /// </summary>
        private void OnDestroy()
        {
            // Guards the case where OnPlayerAdded never ran or the player's ImageSharing is
            // already gone.
            if (_player != null && _player.ImageSharing != null)
            {
                _player.ImageSharing.OnImageSend -= ImageSend;
                _player.ImageSharing.OnImageReceived -= ImageReceived;
            }
        }

        /// <summary>
        /// 画像送信の開始時
        /// </summary>
        private void ImageSend(string id, float bytes)
        {
            // Passes the id and size on unchanged to this manager's listeners.
            OnImageSend?.Invoke(id, bytes);
        }

        /// <summary>
        /// 受信完了時
        /// </summary>
        /// <param name="bytes"></param>
        private void ImageReceived(float bytes)
        {
            // Passes the size on unchanged to this manager's listeners.
            OnImageReceived?.Invoke(bytes);
        }

        private void Update()
        {
            // resolution starts at (0,0), so the first Update always rescales, and later frames
            // rescale only after the window size changes.
            if (resolution.x != Screen.width || resolution.y != Screen.height)
            {
                resolution = new Vector2(Screen.width, Screen.height);
                ScaleImageToFit();
            }
        }
    }
}
