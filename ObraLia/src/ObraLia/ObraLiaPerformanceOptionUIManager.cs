using UnityEngine;
using UnityEngine.UI;
using TMPro;

namespace ObraLia
{
    /// <summary>
    /// Opens and closes the graphics quality panel and passes the chosen dropdown index to
    /// ObraLiaMobilePerformanceManager.
    /// </summary>
    public class ObraLiaPerformanceOptionUIManager : MonoBehaviour
    {
        // シーン上UIのアサイン
        // 設定メニューを開くボタン
        [SerializeField] private Button openSettingButton;
        // 設定メニューを閉じるボタン
        [SerializeField] private Button closeSettingButton;
        // 画質設定用のドロップダウン
        [SerializeField] private TMP_Dropdown performanceOptionsDropdown;
        // 画質設定UIPanel
        [SerializeField] private GameObject performanceOption;

        void Start()
        {
            InitUI();
        }

        /// <summary>
        /// ObraLiaMobilePerformanceManager.instance must already be set when Start runs.
        /// </summary>
        private void InitUI()
        {
            // ドロップダウンの初期値を設定開いた時の値に合わせる
            performanceOptionsDropdown.value = PlayerPrefs.GetInt(ObraLiaMobilePerformanceManager.instance.PerformanceOptionKey, 1);

            // 画質設定UIを閉じる
            performanceOption.SetActive(false);

            // 画質設定UIを開くボタン
            openSettingButton.onClick.AddListener(() =>
            {
                performanceOption.SetActive(true);
            });

            // 画質設定UIを閉じるボタン
            closeSettingButton.onClick.AddListener(() =>
            {
                performanceOption.SetActive(false);
            });

            // 画質設定ドロップダウンが値変更された時のイベント
            performanceOptionsDropdown.onValueChanged.AddListener((int value) =>
            {
                // The index is passed on as it is, so the dropdown order must match the options
                // the manager expects.
                ObraLiaMobilePerformanceManager.instance.SetPerformanceOption(value);
            });

        }
    }


}
