/*
 * Shows one progress bar per image being sent and a single shared bar for receiving, driven by the
 * background manager's OnImageSend and OnImageReceived events that Start subscribes to. Send bars
 * are created on first report from uiPrefab under uiParent and kept in sendUIDictionary by
 * transfer id, while the receive bar lives in _receiveUI. Once a progress value reaches 1, a
 * coroutine destroys that bar one second later. OnEnable wipes all bars, and OnDestroy
 * unsubscribes unless the background manager is already gone.
 */
using System;
using System.Collections;
using System.Collections.Generic;
using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// 画像共有の進捗UI表示管理
    /// </summary>
    public class ObraLiaImageSharingUIManager : MonoBehaviour
    {
        [SerializeField] ImageSharingUI uiPrefab;

        [SerializeField] RectTransform uiParent;

        /// <summary>
        /// Keyed by transfer id, so repeated progress reports for the same id update one bar;
        /// entries are removed only by the delayed destroy or by Clear.
        /// </summary>
        Dictionary<string, ImageSharingUI> sendUIDictionary = new Dictionary<string, ImageSharingUI>();
        ImageSharingUI _receiveUI = null;
        Coroutine _destroyReceiveUICo;

        private void Start()
        {
            ObraLiaBackgroundManager.instance.OnImageSend += UpdateSendProgress;
            ObraLiaBackgroundManager.instance.OnImageReceived += UpdateReceiveProgress;
        }

        private void OnEnable()
        {
            Clear();
        }

        private void OnDestroy()
        {

            // The background manager may already be destroyed at teardown, and then there is
            // nothing to unsubscribe from.
            if (ObraLiaBackgroundManager.instance == null)
            {
                return;
            }

            ObraLiaBackgroundManager.instance.OnImageSend -= UpdateSendProgress;
            ObraLiaBackgroundManager.instance.OnImageReceived -= UpdateReceiveProgress;
        }


        private void UpdateSendProgress(string id, float progress)
        {

            Debug.Log($"UpdateSendProgress ID={id} progress={progress}");

            if (!sendUIDictionary.TryGetValue(id, out ImageSharingUI ui))
            {
                ui = Instantiate(uiPrefab, uiParent);
                sendUIDictionary.Add(id, ui);
                ui.Init(ImageSharingMode.Send);
            }

            ui.UpdateProgress(progress);

            // Every report at 1 or above starts its own timer; a later timer whose id was already
            // removed finds no entry and does nothing.
            if (progress >= 1)
            {
                Debug.Log($"Send Progress with ID {id} completed.");
                StartCoroutine(DestroySendUIAfterDelay(id, 1.0f));
            }
        }

        private void UpdateReceiveProgress(float progress)
        {
            Debug.Log($"UpdateReceiveProgress progress={progress}");

            // Uses Unity's overloaded bool check, so a bar destroyed by the delayed coroutine or
            // by Clear counts as missing and a fresh one is made.
            if (!_receiveUI)
            {
                _receiveUI = Instantiate(uiPrefab, uiParent);
                _receiveUI.Init(ImageSharingMode.Receive);
            }

            // A new receive keeps the UI that the last one was about to destroy.
            if (_destroyReceiveUICo != null)
            {
                StopCoroutine(_destroyReceiveUICo);
                _destroyReceiveUICo = null;
            }

            _receiveUI.UpdateProgress(progress);

            if (progress >= 1)
            {
                Debug.Log($"Receive Progress withcompleted.");
                _destroyReceiveUICo = StartCoroutine(DestroyReceiveUIAfterDelay(1.0f));
            }
        }

        private IEnumerator DestroySendUIAfterDelay(string id, float delay)
        {
            yield return new WaitForSeconds(delay);
            if (sendUIDictionary.TryGetValue(id, out ImageSharingUI ui))
            {
                Destroy(ui.gameObject);
                sendUIDictionary.Remove(id);
            }

        }

        private IEnumerator DestroyReceiveUIAfterDelay(float delay)
        {
            yield return new WaitForSeconds(delay);
            // _receiveUI keeps its reference after Destroy; Unity's equality then treats it as
            // null, which the check in UpdateReceiveProgress relies on to rebuild the bar.
            if (_receiveUI != null)
            {
                Destroy(_receiveUI.gameObject);
            }
        }

        private void Clear()
        {
            Debug.Log("画像共有進捗UIを全削除");

            foreach (ImageSharingUI ui in sendUIDictionary.Values)
            {
                Destroy(ui.gameObject);
            }

            if (_receiveUI != null)
            {
                Destroy(_receiveUI.gameObject);
            }

            // The dictionary is cleared after the loop, because removing entries while enumerating
            // Values would throw.
            sendUIDictionary.Clear();
        }
    }
}
