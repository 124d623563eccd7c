/*
 * Chooses which camera renders for a networked avatar. On the local player's avatar it hides the
 * scene's initial camera and shows the camera under this object. On every other avatar it hides
 * that camera, so only the local view stays active.
 */
using Mirror;
using UnityEngine;

namespace ObraLia
{
    public class ObraLiaPlayerCameraManager : MonoBehaviour
    {
        private NetworkIdentity _networkIdentity;
        /// <summary>
        /// Cached on first use from the parent, so this object must sit directly under the
        /// networked avatar.
        /// </summary>
        private NetworkIdentity NetworkIdentity => _networkIdentity ?? (_networkIdentity = this.transform.parent.GetComponent<NetworkIdentity>());

        private void Start()
        {
            // Runs in Start: isLocalPlayer is set only after the spawned object has woken.
            if (this.NetworkIdentity.isLocalPlayer)
            {
                if (ObraLiaAvatarSpawnManager.Instance.initialCamera != null)
                {
                    ObraLiaAvatarSpawnManager.Instance.initialCamera.gameObject.SetActive(false);
                }

                Camera playerCamera = this.GetComponentInChildren<Camera>();
                if (playerCamera != null)
                {
                    playerCamera.gameObject.SetActive(true);
                }
            }
            else
            {
                Camera playerCamera = this.GetComponentInChildren<Camera>();
                if (playerCamera != null)
                {
                    playerCamera.gameObject.SetActive(false);
                }
            }
        }

        private void OnDestroy()
        {
        }
    }
}
