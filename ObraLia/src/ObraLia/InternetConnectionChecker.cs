/*
 * Tests internet reachability as a coroutine by sending a GET request to a fixed URL and passing
 * true or false to a callback. Awake stores the instance in a static field so other code can start
 * the check, and a context-menu entry runs it from the editor and logs the result.
 */
using System;
using System.Collections;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraLia
{
    public class InternetConnectionChecker : MonoBehaviour
    {
        public static InternetConnectionChecker instance;

        private const string testUrl = "https://connectivity-check.example/";

        private void Awake()
        {
            instance = this;
        }
        
        public IEnumerator CheckInternetConnection(Action<bool> callback)
        {
            yield return CheckConnection(callback);
        }

        private IEnumerator CheckConnection(Action<bool> callback)
        {
            using (UnityWebRequest webRequest = UnityWebRequest.Get(testUrl))
            {
                yield return webRequest.SendWebRequest();

                // A network failure or an HTTP error status both report false after logging; only
                // a request that finishes without either reports true.
                if (webRequest.isNetworkError || webRequest.isHttpError)
                {
                    Debug.Log("Error: " + webRequest.error);
                    callback(false);
                    yield break;
                }

                callback(true);
            }
        }


        /// <summary>
        /// インターネット接続チェックを実行
        /// </summary>
        [ContextMenu("インターネット接続チェック")]
        void InternetConnectionCheckTest()
        {
            Debug.Log("インターネット接続チェックを実行");
            
            StartCoroutine(CheckInternetConnection(result =>
            {
                Debug.Log($"インターネット接続チェック結果 -> {result}");
            }));
        }
    }
}
