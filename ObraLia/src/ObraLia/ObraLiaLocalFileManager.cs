/*
 * Manages user-added background images kept in a background folder under StreamingAssets.
 * AddBackgroundImage opens a native file dialog, copies the chosen jpg, jpeg or png into that
 * folder under a unique name and reports its index; LoadBackgroundImages decodes every image there
 * into sprites; GetFilePathWithIndex maps an index back to a path. All three filter by the same
 * extensions and sort by path ignoring case, so an index names the same file in each as long as
 * the folder does not change between calls.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using SFB;
using Cysharp.Threading.Tasks;
using System.IO;
using Sprite = UnityEngine.Sprite;

namespace ObraLia
{
    public class ObraLiaLocalFileManager : MonoBehaviour
    {
        private static readonly string[] extensionList = { ".jpg", ".jpeg", ".png" };

        /// <summary>
        /// presetCount is added to the file's position in the folder, so the reported index is
        /// offset past presetCount entries; the callback gets -1 when nothing is chosen.
        /// </summary>
        public IEnumerator AddBackgroundImage(int presetCount, Action<int> callback)
        {
            yield return null;

            var extensions = new[]
             {
                new ExtensionFilter("Image Files", new[] { "jpg", "jpeg", "png" })
            };

            // ファイル選択ダイアログを開く
            var paths = StandaloneFileBrowser.OpenFilePanel("Select Background Image", "", extensions, false);

            // With multiselect off, only the first path is used; an empty result is treated as a
            // cancel.
            if (paths.Length > 0)
            {
                string savePath = Path.Combine(Application.streamingAssetsPath, "background");

                // 保存先のディレクトリが存在しない場合は作成
                if (!Directory.Exists(savePath))
                {
                    Directory.CreateDirectory(savePath);
                }

                // 選択されたファイル名を取得
                string originalFileName = Path.GetFileNameWithoutExtension(paths[0]);
                string extension = Path.GetExtension(paths[0]);
                string targetFileName = Path.Combine(savePath, originalFileName + extension);

                // ファイル名が重複している場合は、連番を付ける
                int count = 1;
                // Tries name(1), name(2) and so on until one is free: if sky.png and sky(1).png
                // both exist, the copy is saved as sky(2).png.
                while (File.Exists(targetFileName))
                {
                    targetFileName = Path.Combine(savePath, $"{originalFileName}({count}){extension}");
                    count++;
                }

                // ファイルをコピー
                var fileData = File.ReadAllBytes(paths[0]);
                File.WriteAllBytes(targetFileName, fileData);


                // The folder is listed again after the copy so the new file is included, using the
                // same filter and order as the other two methods.
                var all = Directory.GetFiles(savePath)
                                            .Where(path => extensionList.Contains(Path.GetExtension(path).ToLower()))
                                            .OrderBy(path => path, StringComparer.OrdinalIgnoreCase)
                                            .ToList();

                // Example: with three presets and the folder sorted as a.png, b.png, c.png where
                // b.png was just added, its position is 1 and the index is 4.
                int newFileIndex = all.IndexOf(targetFileName) + presetCount;
  

                // 呼び出し元に新しいファイルのインデックスを渡す
                callback.Invoke(newFileIndex);
            }
            else
            {
                // 呼び出し元にキャンセルされたことを通知
                callback.Invoke(-1);
            }
        }

        public IEnumerator LoadBackgroundImages(Action<List<Sprite>> callback)
        {
            yield return null;
            string streamingAssetsPath = Path.Combine(Application.streamingAssetsPath, "background");

            List<Sprite> yokaBackgroundSprites = new List<Sprite>();

            // A missing folder yields null rather than an empty list; an existing folder with no
            // usable images yields an empty list.
            if (Directory.Exists(streamingAssetsPath))
            {
                var sortedFiles = Directory.GetFiles(streamingAssetsPath)
                                           .Where(path => extensionList.Contains(Path.GetExtension(path).ToLower()))
                                           .OrderBy(path => path, StringComparer.OrdinalIgnoreCase); // same order as AddBackgroundImage's index

                foreach (string filePath in sortedFiles)
                {
                    if (File.Exists(filePath))
                    {
                        byte[] fileData = File.ReadAllBytes(filePath);
                        // The 2x2 size is only a starting value; LoadImage resizes the texture to
                        // the decoded image.
                        Texture2D texture = new Texture2D(2, 2);

                        // A file that fails to decode adds no sprite.
                        if (texture.LoadImage(fileData))
                        {
                            // The sprite covers the whole texture with its pivot at the centre.
                            Sprite sprite = Sprite.Create(texture, new Rect(0, 0, texture.width, texture.height), new Vector2(0.5f, 0.5f));
                            yokaBackgroundSprites.Add(sprite);
                        }
                    }
                }
                callback(yokaBackgroundSprites);
            }
            else
            {
                callback(null);
            }
        }

        /// <summary>
        /// The index here counts only files in the folder, with no preset offset; an out-of-range
        /// index and a missing folder both log an error and return null.
        /// </summary>
        public string GetFilePathWithIndex(int index)
        {
            string streamingAssetsPath = Path.Combine(Application.streamingAssetsPath, "background");

            if (!Directory.Exists(streamingAssetsPath))
            {
                Debug.LogError($"Directory does not exist: {streamingAssetsPath}");
                return null;
            }

            // 指定した拡張子のファイルを全て取得
            string[] extensions = { ".jpg", ".jpeg", ".png" };
            string[] filePaths = Directory.GetFiles(streamingAssetsPath)
                                          .Where(path => extensions.Contains(Path.GetExtension(path).ToLower()))
                                          .OrderBy(path => path, StringComparer.OrdinalIgnoreCase).ToArray();

            // 指定されたインデックスが配列の範囲内かチェック
            if (index < 0 || index >= filePaths.Length)
            {
                Debug.LogError($"Index out of range: {index} (file count: {filePaths.Length})");
                return null;
            }

            // インデックスに対応するファイルパスを返す
            return filePaths[index];
        }

    }
}
