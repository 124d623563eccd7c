/*
 * Loads one scene at startup: Start reads the platform from the serialized config and
 * asynchronously loads the desktop scene for Desktop, or the mobile scene for any other platform.
 */
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ObraLia
{
    public class ObraLiaSceneManager : MonoBehaviour
    {
        public string desktopSceneName;
        public string mobileSceneName;
        [SerializeField] private ObraLiaConfig config;
        
        private PlatformEnum CurrentPlatform => config.Platform;

        void Start()
        {
            string targetScene = CurrentPlatform == PlatformEnum.Desktop ? desktopSceneName : mobileSceneName;
            Debug.Log($"シーン[{targetScene}をロード");
            SceneManager.LoadSceneAsync(targetScene);
        }
    }
}
