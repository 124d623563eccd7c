/*
 * Posts JSON request objects to the server and hands the decoded replies back through callbacks.
 * Each public coroutine logs the call, posts a fresh copy of its request, runs PostRequest as a
 * nested coroutine and keeps the outcome in locals. It then invokes its callback exactly once when
 * the request ends. PostRequest first checks internet reachability, then serializes, sends and
 * decodes, routing to onSuccess or onError. Callers must run these methods as coroutines, and this
 * MonoBehaviour must stay alive for them to finish.
 */
using System;
using System.Collections;
using System.Text;
using UnityEngine;
using UnityEngine.Networking;

namespace ObraLia
{
    public class ObraLiaApiManager : MonoBehaviour
    {
        private ObraLiaSlackNotify _slackNotify;
        /// <summary>
        /// Looked up among the children on first access and then cached in _slackNotify.
        /// </summary>
        public ObraLiaSlackNotify SlackNotify => _slackNotify ??= GetComponentInChildren<ObraLiaSlackNotify>(); // slack通知処理

        /// <summary>
        /// 汎用POSTリクエスト
        /// </summary>
        /// <param name="url">RequestのEndPoint</param>
        /// <param name="requestObj">Request</param>
        /// <param name="onSuccess">成功時の処理</param>
        /// <param name="onError">失敗時の処理</param>
        /// <typeparam name="T">Request</typeparam>
        /// <returns></returns>
        private IEnumerator PostRequest<T, U>(string url, T requestObj, Action<U> onSuccess, Action<ErrorType, string> onError)
        {
            // 非同期でインターネットへの接続可否を確認
            var hasInternetConnection = false;
            // The flag starts false, so if the checker never calls back with true, the request is
            // reported as NoInternetConnection.
            yield return InternetConnectionChecker.instance.CheckInternetConnection(result =>
            {
               hasInternetConnection = result;
            });
            
            // インターネットへの接続可否結果をもとに処理を分岐
            if (!hasInternetConnection)
            {
                // No HTTP request is made in this case, and the message passed is empty.
                onError?.Invoke(ErrorType.NoInternetConnection, "");
                yield break; 
            }
            
            // 以降がAPIリクエストを行う処理

            var requestBody = JsonUtility.ToJson(requestObj);
            var request = new UnityWebRequest(url, "POST");
            // JsonUtility writes only the public fields of the request, so ApiPath and the base
            // URLs stay out of the body. For example, a LoginRequest becomes an object with id and
            // pwd, sent as UTF-8 bytes.
            var bodyRaw = System.Text.Encoding.UTF8.GetBytes(requestBody);
            request.uploadHandler = new UploadHandlerRaw(bodyRaw);
            request.downloadHandler = new DownloadHandlerBuffer();
            request.SetRequestHeader("Content-Type", "application/json");

            // Suspends until the server answers or the transfer fails.
            yield return request.SendWebRequest();

            // ProtocolError covers HTTP error status codes. Any other result is treated as a reply
            // to decode.
            if (request.result == UnityWebRequest.Result.ConnectionError || request.result == UnityWebRequest.Result.ProtocolError)
            {
                onError?.Invoke(ErrorType.Unknown, request.error);
            }
            else
            {
                // Logs the full raw reply text for every non-error answer.
                Debug.Log("Endpoint=[" + url + "] への応答 : \n" + request.downloadHandler.text);
                U response;
                try
                {
                    response = JsonUtility.FromJson<U>(request.downloadHandler.text);
                }
                catch (Exception e)
                {
                    // An answer that is not JSON is a failed request.
                    onError?.Invoke(ErrorType.Unknown, e.Message);
                    // Disposed here because yield break skips the Dispose at the end.
                    request.Dispose();
                    yield break;
                }
                // Any reply that parses reaches onSuccess, even one with success false; the
                // callers only log that flag.
                onSuccess?.Invoke(response);
            }
            
            request.Dispose();
        }

        /// <summary>
        /// error starts as Unknown and only the error callback changes it. On success the callback
        /// therefore gets the response together with Unknown, so callers tell the outcomes apart by
        /// whether the response is null.
        /// </summary>
        public IEnumerator Login(LoginRequest req, Action<LoginResponse, ErrorType> callback)
        {
            // The password is masked in the log; the id is written in clear.
            Debug.Log("ログインAPI 処理開始 Endpoint=[" + req.Endpoint + "] id=[" + req.id + "] pwd=[***]");
            LoginResponse res = null;
            
            var error = ErrorType.Unknown;
            // Posts a new LoginRequest built from req's id and pwd, to the Endpoint read from req.
            yield return StartCoroutine(PostRequest<LoginRequest, LoginResponse>(req.Endpoint, new LoginRequest(req.id, req.pwd),
                response =>
                {
                    Debug.Log($"Login succeeded: {response.success}");
                    res = response;
                },
                (errorType, errorMsg) =>
                {
                    Debug.LogError($"Login error: {errorType}:{errorMsg}");
                    error = errorType;
                }));
            
            callback?.Invoke(res, error);
        }
        
        /// <summary>
        /// Failures are only logged. The callback receives null for any failure, including no
        /// connection, and the decoded response otherwise.
        /// </summary>
        public IEnumerator NotifyEnterRoomSucceeded(NotifyEnterRoomSucceededRequest req, Action<NotifyEnterRoomSucceededResponse> callback)
        {
            Debug.Log("入室成功通知API 処理開始 Endpoint=[" + req.Endpoint + "] room_id=[" + req.room_id + "] nickname=[" + req.nickname + "] comment=[" + req.comment + "] user_id=[" + req.user_id + "]");
            NotifyEnterRoomSucceededResponse res = null;
            yield return StartCoroutine(PostRequest<NotifyEnterRoomSucceededRequest, NotifyEnterRoomSucceededResponse>(req.Endpoint, new NotifyEnterRoomSucceededRequest(req.room_id, req.nickname, req.comment, req.user_id),
                response =>
                {
                    Debug.Log($"入室成功通知API succeeded: {response.success}");
                    res = response;
                },
                (errorType, errorMsg) =>
                {
                    Debug.LogError($"入室成功通知API error: {errorType}:{errorMsg}");
                }));
            
            callback?.Invoke(res);
        }
        
        /// <summary>
        /// Works like NotifyEnterRoomSucceeded: errors are logged and the callback gets null.
        /// </summary>
        public IEnumerator NotifyEnterRoomFailed(NotifyEnterRoomFailedRequest req, Action<NotifyEnterRoomFailedResponse> callback)
        {
            Debug.Log("入室失敗通知API 処理開始 Endpoint=[" + req.Endpoint + "] room_id=[" + req.room_id + "] reason=[" + req.reason + "] user_id=[" + req.user_id + "]");
            NotifyEnterRoomFailedResponse res = null;
            yield return StartCoroutine(PostRequest<NotifyEnterRoomFailedRequest, NotifyEnterRoomFailedResponse>(req.Endpoint, new NotifyEnterRoomFailedRequest(req.room_id, req.reason, req.user_id),
                response =>
                {
                    Debug.Log($"入室失敗通知API succeeded: {response.success}");
                    res = response;
                },
                (errorType, errorMsg) =>
                {
                    Debug.LogError($"入室失敗通知API error: {errorType}:{errorMsg}");
                }));
            
            callback?.Invoke(res);
        }
        
        /// <summary>
        /// Same pattern again: on any failure the callback receives null instead of a response.
        /// </summary>
        public IEnumerator NotifyLeaveRoom(NotifyLeaveRoomRequest req, Action<NotifyLeaveRoomResponse> callback)
        {
            Debug.Log("退室通知API 処理開始 Endpoint=[" + req.Endpoint + "] room_id=[" + req.room_id + "] user_id=[" + req.user_id + "] chat=[" + req.chat + "]");
            NotifyLeaveRoomResponse res = null;
            yield return StartCoroutine(PostRequest<NotifyLeaveRoomRequest, NotifyLeaveRoomResponse>(req.Endpoint, new NotifyLeaveRoomRequest(req.room_id, req.user_id, req.chat),
                response =>
                {
                    Debug.Log($"退室通知API succeeded: {response.success}");
                    res = response;
                },
                (errorType, errorMsg) =>
                {
                    Debug.LogError($"退室通知API error: {errorType}:{errorMsg}");
                }));
            
            callback?.Invoke(res);
        }
    }
}
