/*
 * Shows progress for sending or receiving a background image. Init sets the label text for the
 * mode and empties the optional fill bar, and UpdateProgress then writes each reported value
 * straight into the bar's fill amount.
 */
using System.Collections.Generic;
using UnityEngine;
using TMPro;
using UnityEngine.UI;

namespace ObraLia
{
    public class ImageSharingUI : MonoBehaviour
    {
        [SerializeField] private Image progressImage;
        [SerializeField] private TMP_Text label;

        /// <summary>
        /// Only Send and Receive have entries, so any other mode makes the lookup in Init throw
        /// KeyNotFoundException.
        /// </summary>
        private readonly Dictionary<ImageSharingMode, string> ModeToLabelDic = new()
        {
            { ImageSharingMode.Send, "背景画像を送信中" },
            { ImageSharingMode.Receive, "背景画像を受信中" },
        };

        /// <summary>
        /// UIの初期化処理
        /// </summary>
        /// <param name="mode"></param>
        public void Init(ImageSharingMode mode)
        {
            if (progressImage != null)
            {
                progressImage.fillAmount = 0;
            }

            label.text = ModeToLabelDic[mode];
        }

        /// <summary>
        /// プログレスバーの更新
        /// </summary>
        /// <param name="progress"></param>
        public void UpdateProgress(float progress)
        {
            if (progressImage != null)
            {
                progressImage.fillAmount = progress;
            }
        }
    }
}
