/*
 * Asks for Android camera permission and then microphone permission at startup, repeating each
 * request until it is granted. It also exposes the live grant state and a method to run the same
 * loop for any permission later.
 */
using System.Collections;
using UnityEngine;
using UnityEngine.Android;

namespace ObraLia
{
    public class ObraLiaRequestPermissions : MonoBehaviour
    {
        public static ObraLiaRequestPermissions Instance;

        /// <summary>
        /// Queried fresh on every read; nothing is cached.
        /// </summary>
        public bool HasMicPermission => Permission.HasUserAuthorizedPermission(Permission.Microphone);
        public bool HasCameraPermission => Permission.HasUserAuthorizedPermission(Permission.Camera);

        void Awake()
        {
            Instance = this;
        }

        IEnumerator Start()
        {
            // The microphone request starts only after camera permission has been granted.
            yield return RequestPermissionCoroutine(Permission.Camera);
            yield return RequestPermissionCoroutine(Permission.Microphone);
        }

        private IEnumerator RequestPermissionCoroutine(string permission)
        {
            // With no retry limit, repeated denial keeps prompting.
            while (!Permission.HasUserAuthorizedPermission(permission))
            {
                yield return RequestUserPermission(permission);
            }
        }

        private IEnumerator RequestUserPermission(string permission)
        {
            var isRequesting = true;
            // After asking, this waits about half a second of frame time and returns, so the outer
            // loop re-checks and asks again if still denied.
            Permission.RequestUserPermission(permission);

            var timeElapsed = 0.0f;
            while(isRequesting)
            {
                if (timeElapsed > 0.5f)
                {
                    isRequesting = false;
                    yield break;
                }

                timeElapsed += Time.deltaTime;
                yield return null;
            }
        }

        public void RequestPermission(string permission)
        {
            StartCoroutine(RequestPermissionCoroutine(permission));
        }
    }
}
