/*
 * Spawns the player's avatar and wires it to IK targets, face tracking, lip sync and expression
 * changes. ChangeAvatar picks a preset, random for a negative index. With a network server active
 * it hands the index to the local player's OnlineAvatarManager and stops; otherwise it replaces
 * the offline avatar and passes it to InitAvatar. InitAvatar also takes other players' avatars
 * with isMine false; it configures VRIK, sets layers, hides renderers for 60 frames and, for the
 * own avatar, starts SetAvatarHeight and records the face in currentAvatarData. UpdateFacial
 * crossfades expressions on that recorded proxy while pausing the other face drivers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using Cysharp.Threading.Tasks;
using Mirror;
using RootMotion.FinalIK;
using uLipSync;
using UnityEngine;
using VRM;

namespace ObraLia
{
    public class AvatarManager : MonoBehaviour
    {
        [SerializeField] private FaceTrackingManager faceTrackingManager;
        [SerializeField] private OpenSeeFaceManager openSeeFaceManager;
        [SerializeField] private uLipSync.uLipSync ulipSync;

        [SerializeField] [Header("オフラインアバター生成場所")]
        public Transform offlineAvatarBase;

        [SerializeField] [Header("オンラインアバター生成場所")]
        public Transform onlineAvatarBase;

        [SerializeField] private Transform headIKTarget;
        [SerializeField] private Transform headIKTargetWithOffset;
        [SerializeField] private Transform pelvisIKTarget;
        [SerializeField] private Transform avatarVerticalMove;

        [SerializeField] private Transform HeadPosObject;
        [SerializeField] private Transform FeetPosObject;
        [SerializeField] private Transform SpinePosObject;
        [SerializeField] private Transform RootObject;

        [SerializeField] private Transform vrmRoot;

        /// <summary>
        /// Read through the game manager's config on every access, so ChangeAvatar indexes whatever
        /// list the config holds at that moment.
        /// </summary>
        private List<VRMMeta> OfflineAvatars { get => ObraLiaGameManager.Instance.Config.AvatarConfig.PresetAvatarList; }
        /// <summary>
        /// First entry in OnlineAvatarInstanceList whose isLocalPlayer is set, or null when there
        /// is none; ChangeAvatar scans the children of onlineAvatarBase instead.
        /// </summary>
        private OnlineAvatarManager localAvatarObj => OnlineAvatarInstanceList.Find(o => o.isLocalPlayer);

        public float diffPos;                   //現在の頭の高さとオフセットの差
        public float firstSpinePos;             //最初の背骨の高さ
        public float lengthSpineToHead;         //背骨の位置から頭の高さまで
        public float BeforelengthSpineToHead;   //元々の背骨の位置から頭の高さまで
        public float localDiffPosY;             //local 差
        public float RootLocalPos;              //外部コントローラとの差の計算

        [SerializeField] RuntimeAnimatorController controller;


        [SerializeField] [Header("頭の高さ")] private float HeadHeight = 1.3f;

        [SerializeField] [Header("PC:横移動の制限幅")]
        public float DesktopWidthLimit = 0.15f;

        [SerializeField] [Header("Android:横移動の制限幅")]
        public float AndroidWidthLimit = 0.08f;

        [SerializeField] [Header("PC:縦移動の制限幅")]
        public float DesktopHeightLimit = 0.1f;

        [SerializeField] [Header("Android:縦移動の制限幅")]
        public float AndroidHeightLimit = 0.1f;

        public AvatarData currentAvatarData = new AvatarData();
        /// <summary>
        /// Stays -1 until an offline avatar is spawned; the online branch of ChangeAvatar returns
        /// before updating it.
        /// </summary>
        public int currentAvatarIndex = -1;

        /// <summary>
        /// Assigned in Awake, so it is null for code that reads it before this component has
        /// awoken, and the last instance to awake wins.
        /// </summary>
        public static AvatarManager instance;

        private Dictionary<int, bool> isInitAvatar = new Dictionary<int, bool>();


        public List<OnlineAvatarManager> OnlineAvatarInstanceList = new List<OnlineAvatarManager>();


        /// <summary>
        /// Applied every frame of a facial blend so only the two presets being crossfaded are
        /// nonzero.
        /// </summary>
        private Dictionary<BlendShapeKey, float> resetKeys = new Dictionary<BlendShapeKey, float>()
        {
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Neutral), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.A), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.I), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.U), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.E), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.O), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Joy), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Sorrow), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Angry), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Fun), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Blink), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Blink_L), 0f },
            { BlendShapeKey.CreateFromPreset(BlendShapePreset.Blink_R), 0f }
        };

        private void Awake()
        {
            instance = this;
        }


        private void Start()
        {
            // Moves the head target's parent forward by SpawnRadius on local z, the same offset
            // ChangeAvatar passes as spawnPoint.
            headIKTarget.parent.gameObject.transform.localPosition =
                new Vector3(0f, 0f, ObraLiaAvatarSpawnManager.Instance.SpawnRadius);

            // No argument means index -1, so the first avatar is a random preset.
            ChangeAvatar();
        }

        void Update()
        {
        }

        /// <summary>
        /// Adds a RotationLimitHinge with a zero axis to both feet and both toes, but only when all
        /// four bones exist; an avatar missing any of them gets none and just a log line. Each call
        /// adds new components, so it suits a freshly instantiated avatar.
        /// </summary>
        void FixAvatarToe(Animator Anim)
        {
            if (Anim.GetBoneTransform(HumanBodyBones.RightFoot) != null
                && Anim.GetBoneTransform(HumanBodyBones.RightToes) != null
                && Anim.GetBoneTransform(HumanBodyBones.LeftFoot) != null
                && Anim.GetBoneTransform(HumanBodyBones.LeftToes) != null)
            {
                Anim.GetBoneTransform(HumanBodyBones.RightFoot).gameObject
                    .AddComponent<RotationLimitHinge>().axis = new Vector3(0, 0, 0);

                Anim.GetBoneTransform(HumanBodyBones.RightToes).gameObject
                    .AddComponent<RotationLimitHinge>().axis = new Vector3(0, 0, 0);

                Anim.GetBoneTransform(HumanBodyBones.LeftFoot).gameObject
                    .AddComponent<RotationLimitHinge>().axis = new Vector3(0, 0, 0);

                Anim.GetBoneTransform(HumanBodyBones.LeftToes).gameObject
                    .AddComponent<RotationLimitHinge>().axis = new Vector3(0, 0, 0);
            }
            else
            {
                Debug.LogFormat("両足首以下のボーンがないためつま先立ち制限をしない");
            }
        }

        public void ChangeAvatar(int index = -1)
        {
            if (index < 0)
            {
                // Unity's integer Random.Range excludes the maximum: with 5 presets the index is 0
                // to 4.
                index = UnityEngine.Random.Range(0, OfflineAvatars.Count);
            }

            //オンラインアバター生成
            if (NetworkServer.active)
            {
                OnlineAvatarManager localManager = null;
                // Finds the first child under onlineAvatarBase marked as the local player; every
                // child is expected to carry an OnlineAvatarManager.
                for (int i = 0; i < onlineAvatarBase.childCount; i++)
                {
                    if (onlineAvatarBase.GetChild(i).GetComponent<OnlineAvatarManager>().isLocalPlayer)
                    {
                        localManager = onlineAvatarBase.GetChild(i).GetComponent<OnlineAvatarManager>();
                        break;
                    }
                }
                
                // When no child is the local player, localManager stays null, the call throws and
                // the exception is only logged as a warning, so nothing changes.
                try
                {
                    localManager.ChangeOnlineAvatar(index);
                    localManager.SendNewAvatarIndex(index);
                }
                catch (Exception e)
                {
                    Debug.LogWarning(e);
                }

                // Returning here leaves any offline avatar and currentAvatarIndex as they were.
                return;
            }

            //オフラインアバター生成
            DestroyOfflineAvatar();
            // Destroy in DestroyOfflineAvatar takes effect at the end of the frame, so the old and
            // new avatar coexist under offlineAvatarBase until then.
            var avatarClone = Instantiate(OfflineAvatars[index], offlineAvatarBase);
            currentAvatarIndex = index;
            var spawnPoint = new Vector3(0f, 0f, ObraLiaAvatarSpawnManager.Instance.SpawnRadius);
            // Uses the offset head target rather than headIKTarget, and the default isMine true,
            // so height measurement and face hookup run for this avatar.
            InitAvatar(avatarClone.gameObject, 
                headIKTargetWithOffset, 
                pelvisIKTarget, 
                spawnPoint);
            // Runs after InitAvatar has already handed the new avatar's uLipSyncBlendShapeVRM to
            // ObraLiaMicManager.
            ObraLiaMicManager.InitLipSync();
        }

        /// <summary>
        /// Returns with an error before changing anything when the root has no VRIK. The root also
        /// needs an Animator, and with isMine a VRMLookAtBoneApplyer, since those are fetched
        /// without checks.
        /// </summary>
        public void InitAvatar(GameObject avatarObj, 
            Transform headIKTarget, 
            Transform pelvisIKTarget,
            Vector3? spawnPoint = null, 
            bool isMine = true)
        {
            VRIK vrIK = avatarObj.GetComponent<VRIK>();
            if (vrIK == null)
            {
                Debug.LogError("PrefabにVRIKが存在しない");
                return;
            }

            // The head target drives the spine, while the pelvis follows its target at full
            // position and rotation weight.
            vrIK.solver.spine.headTarget = headIKTarget;
            vrIK.solver.plantFeet=false;
            vrIK.solver.spine.pelvisTarget = pelvisIKTarget;
            vrIK.solver.spine.pelvisPositionWeight = 1f;
            vrIK.solver.spine.pelvisRotationWeight = 1f;

            //腕固定
            vrIK.solver.leftArm.positionWeight = 0f;
            vrIK.solver.leftArm.rotationWeight = 0f;
            vrIK.solver.rightArm.positionWeight = 0f;
            vrIK.solver.rightArm.rotationWeight = 0f;
            vrIK.solver.leftArm.positionWeight = 0f;
            vrIK.solver.leftArm.rotationWeight = 0f;
            vrIK.solver.rightArm.positionWeight = 0f;
            vrIK.solver.rightArm.rotationWeight = 0f;

            // Both leg targets are the same pelvis transform at full weight, with locomotion on
            // and a 0.1 step threshold.
            vrIK.solver.rightLeg.target = pelvisIKTarget;
            vrIK.solver.leftLeg.target = pelvisIKTarget;
            vrIK.solver.rightLeg.positionWeight = 1f;
            vrIK.solver.leftLeg.positionWeight = 1f;
            vrIK.solver.rightLeg.rotationWeight = 1f;
            vrIK.solver.leftLeg.rotationWeight = 1f;
            vrIK.solver.locomotion.weight = 1f;
            vrIK.solver.spine.positionWeight = 0;
            vrIK.solver.locomotion.stepThreshold = 0.1f;

            vrIK.solver.LOD = 1;


            FixAvatarToe(avatarObj.GetComponent<Animator>());

            if (isMine)
            {
                // Not awaited: the height measurement runs ten frames later on its own. Only the
                // own avatar is measured, because the measurement moves the shared Head, Feet,
                // Spine and Root marker objects.
                SetAvatarHeight(avatarObj, spawnPoint);
            }

            //元に戻す（立ち止まると頭がもとにもどるバグの原因？）
            avatarObj.GetComponent<Animator>().runtimeAnimatorController = controller;
            // Clears any rotation relative to the spawn parent.
            avatarObj.transform.localEulerAngles = new Vector3(0f, 0f, 0f);

            //アバターの陰の部分が映し出される問題に対するハードコードの対処
            MeshRenderer[] MeshRenderer = avatarObj.GetComponentsInChildren<MeshRenderer>();
            // Both arrays are captured before hiding so that the delayed task below re-enables
            // exactly these objects.
            SkinnedMeshRenderer[] SkinnedMeshRenderer = avatarObj.GetComponentsInChildren<SkinnedMeshRenderer>();

            //アバターのレイヤー変更
            int layerNumber = 7; //他プレイヤーのアバター (パーティクルを生成できない＝当たり判定を生成しない)
            if (isMine)
            {
                layerNumber = 6; //自プレイヤーのアバター (パーティクルを生成できない＝当たり判定を生成しない)
            }
            foreach (MeshRenderer mr in MeshRenderer)
            {
                mr.gameObject.layer = layerNumber;
             
                // Every renderer object starts hidden and is shown again by the task below.
                mr.gameObject.SetActive(false);
            }

            foreach (SkinnedMeshRenderer skmr in SkinnedMeshRenderer)
            {
                skmr.gameObject.layer = layerNumber;
  
                skmr.gameObject.SetActive(false);
            }

            // After 60 frames the renderers come back on the main thread. The null checks skip
            // objects destroyed in the meantime, for example when the avatar is changed again
            // within those frames.
            UniTask.RunOnThreadPool(async () =>
            {
                await UniTask.DelayFrame(60);
                await UniTask.SwitchToMainThread();

                foreach (MeshRenderer mr in MeshRenderer)
                {
                    if (mr != null) mr.gameObject.SetActive(true);
                }

                foreach (SkinnedMeshRenderer skmr in SkinnedMeshRenderer)
                {
                    if (skmr != null) skmr.gameObject.SetActive(true);
                }
            });

            if (isMine)
            {
                var blendShapeProxy = avatarObj.GetComponent<VRMBlendShapeProxy>();
                // Eye transforms come from the look-at applyer and are passed to both trackers
                // together with the blend shape proxy.
                var leftEyeTransform = avatarObj.GetComponent<VRMLookAtBoneApplyer>().LeftEye.Transform;
                var rightEyeTransform = avatarObj.GetComponent<VRMLookAtBoneApplyer>().RightEye.Transform;
                var uLipSync = avatarObj.GetComponent<uLipSyncBlendShapeVRM>();

                faceTrackingManager?.OnChangeAvatar(blendShapeProxy, leftEyeTransform, rightEyeTransform);
                openSeeFaceManager?.OnChangeAvatar(blendShapeProxy, leftEyeTransform, rightEyeTransform);
                ObraLiaMicManager.OnChangeAvatar(uLipSync);

                currentAvatarData.obj = avatarObj;
                currentAvatarData.blendShapeProxy = avatarObj.GetComponent<VRMBlendShapeProxy>();
                // Resetting to Neutral means a following UpdateFacial(Neutral) returns at once
                // instead of blending.
                currentAvatarData.currentBlendShape = BlendShapePreset.Neutral;
            }
        }

        public void DestroyOfflineAvatar()
        {
            if (offlineAvatarBase.transform == null)
            {
                return;
            }

            foreach (Transform child in offlineAvatarBase.transform)
            {
                // Children whose name contains Pos are kept; all others are destroyed at the end
                // of the frame, which is why destroying inside the enumeration does not disturb
                // it.
                if (!child.name.Contains("Pos"))
                {
                    Destroy(child.gameObject);
                }
            }
        }

        /// <summary>
        /// Does nothing when the preset is already current. The blend starts without being awaited
        /// and currentBlendShape changes at once, so a second call during a running blend starts
        /// another blend from the new preset, and both write the proxy until they end.
        /// </summary>
        public void UpdateFacial(BlendShapePreset newBlendShapePreset)
        {
            if (newBlendShapePreset == currentAvatarData.currentBlendShape)
            {
                return;
            }

            AsyncSetBlendShapeValueSmooth(currentAvatarData.currentBlendShape, newBlendShapePreset);
            currentAvatarData.currentBlendShape = newBlendShapePreset;
        }

        private async UniTask AsyncSetBlendShapeValueSmooth(BlendShapePreset previousBlendShapePreset,
            BlendShapePreset newBlendShapePreset)
        {
            Debug.LogFormat($"表情を{previousBlendShapePreset}　-> {newBlendShapePreset}へ変更");

            // May be null; every use below checks first.
            var robotController = currentAvatarData.obj.GetComponent<ObraLiaRobotLipSyncController>();


            // The OpenSee driver, the blink and mouth tracking and the robot lip sync are paused
            // so they do not overwrite the crossfade.
            if (OpenSeeVRMDriver.instance != null)
                OpenSeeVRMDriver.instance.skipApply = true;
            if (faceTrackingManager != null)
                faceTrackingManager.EnableBlinkAndMouthTracking = false;

            if (robotController != null)
                robotController.enabled = false;


            // Blend over 0.25 s: 0.1 s in, time is 0.4, so the previous preset sits at 0.6 and the
            // new one at 0.4.
            float duration = 0.25f;
            float startTime = Time.time;

            while (Time.time - startTime < duration)
            {
                //0~1
                float time = (Time.time - startTime) / duration;
                // Mathf.Lerp clamps its factor, so value stays within 0 to 1 even when a frame
                // overshoots the duration.
                float value = Mathf.Lerp(0f, 1f, time);


                // Zeroing every preset key each frame leaves only the two presets being blended
                // nonzero.
                currentAvatarData.blendShapeProxy.SetValues(resetKeys);
                currentAvatarData.blendShapeProxy.SetValue(previousBlendShapePreset, 1 - value);
                currentAvatarData.blendShapeProxy.SetValue(newBlendShapePreset, value);

                // Yields one frame, so the blend advances once per frame following Time.time.
                await UniTask.Yield();
            }

            // The loop ends before value reaches 1, so the end state is written exactly here.
            currentAvatarData.blendShapeProxy.SetValue(previousBlendShapePreset, 0);
            currentAvatarData.blendShapeProxy.SetValue(newBlendShapePreset, 1);

            //初期化
            if (newBlendShapePreset == BlendShapePreset.Neutral)
            {
                // Tracking and robot lip sync resume only when the blend ends on Neutral; after
                // any other expression they stay paused until a later change back to Neutral
                // finishes.
                if (OpenSeeVRMDriver.instance != null)
                    OpenSeeVRMDriver.instance.skipApply = false;
                if (faceTrackingManager != null)
                    faceTrackingManager.EnableBlinkAndMouthTracking = true;
                
                if (robotController != null)
                    robotController.enabled = true;
            }
        }


        /// <summary>
        /// Waits ten frames so the avatar has stood up, then returns if the avatar was destroyed
        /// meanwhile; Unity's null comparison is true for destroyed objects.
        /// </summary>
        private async UniTask SetAvatarHeight(GameObject avatarObj, Vector3? spawnPoint = null)
        {
            //アバターが立ち上がってから取得する必要がある
            await UniTask.DelayFrame(10);
            if (avatarObj == null)
            {
                return;
            }

            VRIK vrIK = avatarObj.GetComponent<VRIK>();

            Vector3 HeadBonePosition = avatarObj.GetComponent<Animator>().GetBoneTransform(HumanBodyBones.Head).position;
            HeadPosObject.transform.position = HeadBonePosition;
            // Setting parent keeps the world position, so the localPosition values read below are
            // measured in vrmRoot space, with rotation aligned to vrmRoot.
            HeadPosObject.transform.parent = vrmRoot;
            HeadPosObject.transform.localRotation = Quaternion.identity;

            //1
            FeetPosObject.transform.position = vrIK.references.spine.position;

            // FeetPosObject, like SpinePosObject, is placed at the spine reference rather than at
            // the feet.
            FeetPosObject.transform.parent = vrmRoot.transform;
            FeetPosObject.transform.localRotation = Quaternion.identity;

            //2
            Vector3 spinePos = vrIK.references.spine.position;
            SpinePosObject.transform.position = spinePos;
            SpinePosObject.transform.parent = vrmRoot.transform;
            SpinePosObject.transform.localRotation = Quaternion.identity;

            //3
            Vector3 FoortPos = (vrIK.references.leftFoot.position + vrIK.references.rightFoot.position) / 2;
            // RootObject sits midway between both feet, and its local height becomes RootLocalPos.
            RootObject.transform.position = FoortPos;
            RootObject.transform.parent = vrmRoot.transform;
            RootObject.transform.localRotation = Quaternion.identity;

            RootLocalPos = RootObject.transform.localPosition.y;

            //背骨から頭の位置までの長さを求める
            lengthSpineToHead = HeadPosObject.transform.localPosition.y - SpinePosObject.transform.localPosition.y;

            // Offset that moves the head target to the configured head height: HeadHeight 1.3 with
            // a head at local 1.45 gives -0.15, which is handed to the HeadTargetLimitAndCopy
            // found on headIKTarget or its children.
            diffPos = HeadHeight - HeadPosObject.transform.localPosition.y;
            headIKTarget.GetComponentInChildren<HeadTargetLimitAndCopy>().VertPosOffset = diffPos;
        }

        /// <summary>
        /// Destroys every child of onlineAvatarBase, unlike the offline version, which keeps
        /// children whose name contains Pos.
        /// </summary>
        public void DestroyOnlineAvatar()
        {
            if (onlineAvatarBase.transform == null)
            {
                return;
            }

            foreach (Transform child in onlineAvatarBase.transform)
            {
                Destroy(child.gameObject);
            }
        }
    }
}
