/*
 * Networked player object on Mirror. Start reads Mobile or Desktop from the active scene name and
 * registers with AvatarManager. Remote copies move under the online avatar base and hide their
 * camera. For the local player, Update copies the scene's head and pelvis IK targets onto this
 * object's targets. Avatar changes go through SendNewAvatarIndex to a ClientRpc, sent either
 * straight from the server or via a validating Command, and each remote copy applies the change
 * with ChangeOnlineAvatar.
 */
using System;
using System.Collections.Generic;
using Cysharp.Threading.Tasks;
using Mirror;
using OpenSee;
using UnityEngine;
using UnityEngine.SceneManagement;

namespace ObraLia
{
    public class OnlineAvatarManager : NetworkBehaviour
    {
        [SerializeField] private List<GameObject> onlineAvatars = new List<GameObject>();
        private Vector3 defaultPosition = Vector3.zero;

        [SerializeField] private Transform headIKTarget;
        [SerializeField] private Transform pelvisIKTarget;
        [SerializeField] private Transform avatarVerticalMove;
        [SerializeField] private Camera viewCamera;

        private SceneType currentSceneType = SceneType.Unknown;

        public Transform CameraTrans => viewCamera?.transform;

        [SerializeField] private NetworkTransform verticalMoveNetworkTransform;

        private AvatarManager _avatarManager;

        /// <summary>
        /// The scene search runs on first use and again only if the cached reference has become
        /// null.
        /// </summary>
        private AvatarManager avatarManager
        {
            get
            {
                if (_avatarManager == null)
                {
                    _avatarManager = FindObjectOfType<AvatarManager>();
                }

                return _avatarManager;
            }
        }

        private Transform _originalHeadIKTarget;

        /// <summary>
        /// Mobile scenes use the parent of HeadTargetLimitAndCopy, and Desktop scenes use the
        /// parent of OpenSeeIKTarget. For any other scene type no search runs and the property
        /// returns null.
        /// </summary>
        private Transform originalHeadIKTarget
        {
            get
            {
                if (_originalHeadIKTarget == null)
                {
                    if (currentSceneType == SceneType.Mobile)
                    {
                        _originalHeadIKTarget = FindObjectOfType<HeadTargetLimitAndCopy>().transform.parent;
                    }
                    else if (currentSceneType == SceneType.Desktop)
                    {
                        _originalHeadIKTarget = FindObjectOfType<OpenSeeIKTarget>().transform.parent;
                    }
                }

                return _originalHeadIKTarget;
            }
        }

        private Transform _originalPelvisIKTarget;

        private Transform originalPelvisIKTarget
        {
            get
            {
                if (_originalPelvisIKTarget == null)
                {
                    // Looks for a sibling named PelvisIKTarget, so it needs originalHeadIKTarget
                    // to resolve first.
                    _originalPelvisIKTarget = originalHeadIKTarget.parent.Find("PelvisIKTarget");
                }

                return _originalPelvisIKTarget;
            }
        }

        private void Start()
        {
            // A scene name containing both words counts as Mobile, because this check runs first.
            if (SceneManager.GetActiveScene().name.Contains("Mobile"))
            {
                currentSceneType = SceneType.Mobile;
            }
            else if (SceneManager.GetActiveScene().name.Contains("Desktop"))
            {
                currentSceneType = SceneType.Desktop;
            }

            AvatarManager.instance.OnlineAvatarInstanceList.Add(this);

            if (!isLocalPlayer)
            {
                transform.SetParent(avatarManager.onlineAvatarBase);

                viewCamera.gameObject.SetActive(false);
            }
            else
            {
                viewCamera.gameObject.SetActive(true);

                // The NetworkTransform is turned off here and back on five frames later. The call
                // is not awaited, so Start returns before that happens.
                verticalMoveNetworkTransform.enabled = false;
                EnableVerticalMoveNetworkTransform();
            }
        }

        private void Update()
        {
            if (isLocalPlayer)
            {
                headIKTarget.localPosition = originalHeadIKTarget.localPosition;
                headIKTarget.localEulerAngles = originalHeadIKTarget.localEulerAngles;
                // Reads the backing field, which the originalHeadIKTarget access just before has
                // filled. Only the head height drives the vertical mover; x and z stay zero.
                avatarVerticalMove.localPosition = new Vector3(0, _originalHeadIKTarget.localPosition.y, 0);
                pelvisIKTarget.localPosition = originalPelvisIKTarget.localPosition;
                pelvisIKTarget.localEulerAngles = originalPelvisIKTarget.localEulerAngles;
            }
        }

        /// <summary>
        /// The index must be inside onlineAvatars; the RPC path checks this with
        /// IsValidAvatarIndex, but direct callers must ensure it themselves.
        /// </summary>
        public void ChangeOnlineAvatar(int index)
        {
            // アバターの位置を初期位置に戻し、配列内の全アバターを非表示にする
            foreach (GameObject avatar in onlineAvatars)
            {
                avatar.transform.localPosition = defaultPosition;
                avatar.SetActive(false);
            }

            // プレイヤーのy座標を常に0とする（垂直移動はアバターの垂直移動だけで担当する）
            Vector3 avatarPosition =
                new Vector3(transform.localPosition.x, 0, transform.localPosition.z);

            // 指定indexのアバターを表示させる
            onlineAvatars[index].SetActive(true);
            avatarManager.InitAvatar(onlineAvatars[index], headIKTarget, pelvisIKTarget, avatarPosition ,isLocalPlayer);

            // The stored index is what OnDestroy restores and JoinPlayer rebroadcasts.
            if (isLocalPlayer)
            {
                avatarManager.currentAvatarIndex = index;
                if (currentSceneType == SceneType.Desktop)
                    ObraLiaMicManager.InitVoiceChat();
            }
        }
        
        private async UniTask EnableVerticalMoveNetworkTransform()
        {
            await UniTask.DelayFrame(5, PlayerLoopTiming.Update);
            
            verticalMoveNetworkTransform.enabled = true;
        }

        public void SendNewAvatarIndex(int index)
        {
            // A host can broadcast the RPC itself. A pure client goes through the Command, which
            // the server validates first.
            if (NetworkServer.active)
            {
                RpcAvatarChangeNotice(index);
            }
            else
            {
                CmdAvatarChangeNotice(index);
            }
        }

        [Command]
        void CmdAvatarChangeNotice(int index)
        {
            if (!IsValidAvatarIndex(index))
            {
                return;
            }

            RpcAvatarChangeNotice(index);
        }

        [ClientRpc]
        void RpcAvatarChangeNotice(int index)
        {
            // The owning client skips the notice, so only remote copies of this player apply it.
            if (isLocalPlayer)
            {
                return;
            }

            if (!IsValidAvatarIndex(index))
            {
                return;
            }

            ChangeOnlineAvatar(index);
        }

        private bool IsValidAvatarIndex(int index)
        {
            return index >= 0 && index < onlineAvatars.Count;
        }

        /// <summary>
        /// Unregisters from the list that Start added to. For the local player it also returns
        /// AvatarManager to the stored avatar index and, on Desktop, clears skipApply.
        /// </summary>
        private void OnDestroy()
        {
            if (AvatarManager.instance.OnlineAvatarInstanceList.Contains(this))
            {
                AvatarManager.instance.OnlineAvatarInstanceList.Remove(this);
            }

            if (isLocalPlayer)
            {
                avatarManager.ChangeAvatar(avatarManager.currentAvatarIndex);

                if (currentSceneType == SceneType.Desktop)
                    OpenSeeVRMDriver.instance.skipApply = false;
            }
        }

        /// <summary>
        /// Rebroadcasting the current index lets all clients' copies of this player show the right
        /// avatar after a join.
        /// </summary>
        public void JoinPlayer()
        {
            if (isLocalPlayer)
            {
                ObraLiaAvatarSpawnManager.Instance.RearrangePlayers();
                SendNewAvatarIndex(avatarManager.currentAvatarIndex);
            }
        }

        /// <summary>
        /// Unlike JoinPlayer, the rearrangement runs on every instance, whoever owns it.
        /// </summary>
        public void LeftPlayer()
        {
            ObraLiaAvatarSpawnManager.Instance.RearrangePlayers();
        }
    }
}
