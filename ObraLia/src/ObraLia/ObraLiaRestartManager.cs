/*
 * Restarts the app through Lorsavan.ApplicationRestarter when the app version differs from the
 * last saved one, and again on each resume from the background. A cover object hides the screen
 * during startup until the decision is made. The current version is saved before every restart, so
 * the next launch with the same version keeps running and hides the cover.
 */
using System.Collections;
using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// アプリ再起動時にメモリ食ってる公式ASRをクリア目的のスクリプト
    /// </summary>
    public class ObraLiaRestartManager : MonoBehaviour
    {
        private const string RestartKey = "RestartHistory";

        [SerializeField] private GameObject restartCover = default;

        private bool isPaused;

        private IEnumerator Start()
        {
            // The cover is shown before the one-second wait and stays on when a restart follows.
            restartCover.SetActive(true);

            // SystemSettingなどの完了を待つ
            yield return new WaitForSeconds(1f);

            // バージョン比較
            var nowVersion = Application.version;
            // Returns "Default" on first launch, which differs from the version string, so a fresh
            // install restarts once.
            var savedVersion = PlayerPrefs.GetString(RestartKey, "Default");
            Debug.Log($"current={nowVersion} saved={savedVersion}");

            if (!savedVersion.Equals(nowVersion))
            {
                Debug.LogWarning("Startのアプリ再起動");
                Restart();
            }
            else
            {
                Debug.LogWarning("再起動は不要 カバーを非表示");
                restartCover.SetActive(false);
            }
        }

        /// <summary>
        /// Restarts every time the app returns from the background, not only after an update. The
        /// call with false at startup is no return from the background.
        /// </summary>
        void OnApplicationPause(bool pause)
        {
            // isPaused keeps the previous state, so only a pause followed by a resume triggers the
            // restart.
            if (pause == false && isPaused)
            {
                Debug.LogWarning("バックグラウンドから復帰時のアプリ再起動");
                Restart();
            }
            isPaused = pause;
        }

        private void Restart()
        {
            StartCoroutine(EnumerateRestart());
        }

        /// <summary>
        /// Static, so it needs a MonoBehaviour to run it as a coroutine.
        /// </summary>
        internal static IEnumerator EnumerateRestart()
        {
            Debug.LogWarning("アプリ再起動");

            // 現在のバージョンを保存
            PlayerPrefs.SetString(RestartKey, Application.version);
            // Writes to disk now, so the saved version survives the restart and the next Start
            // finds a match.
            PlayerPrefs.Save();
            Debug.Log("Application.version=" + Application.version + "を保存");

            // The restart itself happens one second after the version is saved.
            yield return new WaitForSeconds(1f);
            Lorsavan.ApplicationRestarter.Restart();
        }
    }

}
