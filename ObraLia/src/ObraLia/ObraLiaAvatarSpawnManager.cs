/*
 * Puts the local player under a spawn parent on joining a room, switching it to the chosen online
 * avatar and from the initial camera to the player's camera. The initial camera comes back on
 * client disconnect. RearrangePlayers later waits until PlayerList and the parent's children agree
 * in count, then places the players evenly on a circle in an order based on netIds. Finally it
 * tells each player its slot index. A static Instance is set in Awake for other code to reach this
 * object.
 */
using System.Collections.Generic;
using System.Linq;
using System.Threading;
using Mirror;
using UnityEngine;
using ObraLia;
using Cysharp.Threading.Tasks;

namespace ObraLia
{
    public class ObraLiaAvatarSpawnManager : MonoBehaviour
    {
        /// <summary>
        /// Set in Awake; if several instances exist, the last one to wake is kept.
        /// </summary>
        public static ObraLiaAvatarSpawnManager Instance;

        /// <summary>
        /// Circle radius in the local space of playerSpawnParent, used for every slot position.
        /// </summary>
        public float SpawnRadius { get; private set; } = 0.5f;

        [SerializeField] Transform playerSpawnParent;

        [SerializeField] public AvatarManager avatarManager;
        [SerializeField] public OnlineAvatarManager onlineAvatarManager;
        /// <summary>
        /// When true, each player faces the parent's world position; when false, all players face
        /// world Vector3.back.
        /// </summary>
        [SerializeField] bool lookCenter;
        
        [Header("Camera Settings")]
        public Camera initialCamera;
        
        void Awake()
        {
            Instance = this;
        }

        private void Start()
        {
            // Needs ObraLiaNetworkManager.instance to exist by Start. OnDestroy removes the same
            // handler, so a destroyed manager is not called on a later disconnect.
            ObraLiaNetworkManager.instance.OnClientDisconnected += OnLeftRoom;
        }

        void OnDestroy()
        {
            ObraLiaNetworkManager.instance.OnClientDisconnected -= OnLeftRoom;
        }

        //　プレイヤーが入室した時の処理
        public void OnJoinedRoom()
        {
            Debug.Log("Joined Room");
            SpawnPlayer();
        }

        //　プレイヤーが退室した時の処理
        public void OnLeftRoom()
        {
            // Undoes the camera switch made in SpawnPlayer by turning initialCamera back on.
            Debug.Log("OnLeftRoom");
            // 初期カメラを有効化 (ルーム入ったらカメラ無効化してた分とっても、ルームの外に出たら再度、初期カメラを有効化)
            if(initialCamera != null)
                initialCamera.gameObject.SetActive(true);
        }

        //　プレイヤー生成
        void SpawnPlayer()
        {
            // LocalPlayer must already be set when OnJoinedRoom runs. It is reparented under
            // playerSpawnParent, whose child count RearrangePlayers compares with PlayerList.
            var playerGameObject = ObraLiaPlayerManagerMirror.LocalPlayer;
            playerGameObject.transform.SetParent(playerSpawnParent);
            
            // アバターの変更
            onlineAvatarManager = playerGameObject.GetComponent<OnlineAvatarManager>();
            // The field is replaced with the player's own component. The avatar index is read from
            // avatarManager before the offline avatar is destroyed.
            onlineAvatarManager.ChangeOnlineAvatar(avatarManager.currentAvatarIndex);

            // オフラインアバターを削除
            avatarManager.DestroyOfflineAvatar();

            // Onlien
            if (playerGameObject.isLocalPlayer)
            {
                // 自分のカメラを無効化する
                if (initialCamera != null)
                    initialCamera.gameObject.SetActive(false);

                // カメラを有効化する
                var playerCamera = playerGameObject.GetComponentInChildren<Camera>();
                if (playerCamera != null)
                    playerCamera.gameObject.SetActive(true);
            }
            else
            {
                // For an object that is not the local player, its child camera is turned off and
                // initialCamera is left as it is.
                var playerCamera = playerGameObject.GetComponentInChildren<Camera>();
                if (playerCamera != null)
                    playerCamera.gameObject.SetActive(false);
            }
        }

        /// <summary>
        /// async void, so callers cannot await it. On timeout, on destruction, or when there are no
        /// children, it returns early without rearranging anything.
        /// </summary>
        public async void RearrangePlayers()
        {
            var timeoutController=new TimeoutController();
            try
            {
                // The first wait has a 10-second budget. Linking it with the destroy token also
                // cancels the wait when this object is destroyed.
                var timeoutToken = timeoutController.Timeout(System.TimeSpan.FromMilliseconds(10000));
                var destroyToken = this.GetCancellationTokenOnDestroy();
                
                // タイムアウトトークンを連結する
                using var linkedTokenSource = CancellationTokenSource.CreateLinkedTokenSource(timeoutToken, destroyToken);
                var linkedToken = linkedTokenSource.Token;
                                
                await WaitForObjectToBeCreated(linkedToken);
                // Stops the timeout once the wait has finished.
                timeoutController.Reset();
            }
            catch(System.Exception){
                // タイムアウト時の処理
                if(timeoutController.IsTimeout())
                {
                    // Cancellation surfaces as an exception. IsTimeout separates a timeout from
                    // destruction, and only the timeout is logged.
                    Debug.LogError("プレイヤーを円形に並べる処理がタイムアウト");
                }
                // タイムアウト時も破棄時も並べ替えを中断
                return;
            }

            // Gives PlayerList up to one second to change size, so a player arriving just after
            // the first wait is still counted. For example, with 3 players listed it moves on as
            // soon as a fourth appears, or after 1 s.
            var count = ObraLiaPlayerManagerMirror.PlayerList.Count;
            var timer = 0f;
            while (count == ObraLiaPlayerManagerMirror.PlayerList.Count && timer < 1f)
            {
                timer += Time.deltaTime;
                await UniTask.Yield();
            }

            timer = 0f;
            // The counts must agree again before any positions are computed, because the slot
            // logic indexes children by the player count.
            while (ObraLiaPlayerManagerMirror.PlayerList.Count != playerSpawnParent.childCount)
            {
                // Gives up like the wait above: after ten seconds or once this object is destroyed.
                timer += Time.deltaTime;
                // this == null uses Unity's check for a destroyed object.
                if (timer >= 10f || this == null) return;
                await UniTask.Yield();
            }

            var players = ObraLiaPlayerManagerMirror.PlayerList;
            // Sorts the shared PlayerList in place, leaving it in netId order for other readers.
            players.Sort((p1, p2) => p1.netId.CompareTo(p2.netId));

            var playerCount = players.Count;
            for (var i = 0; i < players.Count; i++)
            {
                if (players[i].netId == ObraLiaPlayerManagerMirror.LocalPlayer.netId)
                {
                    break;
                }
            }


            if (playerSpawnParent.childCount == 0)
            {
                return;
            }
            
            // Child 0 always takes angle 0, at local (0, 0, 0.5) with the default radius. The
            // other children are ordered relative to its netId.
            playerSpawnParent.GetChild(0).localPosition = new Vector3(Mathf.Sin(0), 0, Mathf.Cos(0)) * SpawnRadius;
            var firstNetId = playerSpawnParent.GetChild(0).GetComponent<NetworkIdentity>().netId;

            var childList = new List<Transform>();

            // childrenNetId keeps sibling order, while children below is sorted by netId. The
            // cases that follow compare the sibling-order ids with firstNetId.
            var childrenNetId = new List<uint>();
            for (var i = 1; i < playerSpawnParent.childCount; i++)
            {
                childList.Add(playerSpawnParent.GetChild(i));
                childrenNetId.Add(playerSpawnParent.GetChild(i).GetComponent<NetworkIdentity>().netId);
            }

            var children = childList.OrderBy(o => o.GetComponent<NetworkIdentity>().netId).ToList();

            // Example: first = 5 and siblings 3 then 7. The sorted list [3, 7] is reversed to [7,
            // 3], so the final order is 5, 7, 3.
            if (playerCount == 3 && childrenNetId[0] < firstNetId && childrenNetId[1] > firstNetId)
            {
                children.Reverse();
            }

            // The four-player cases below exclude one another, because they split on whether the
            // first sibling's id is above or below firstNetId.
            if (playerCount == 4)
            {
                if (childrenNetId[0] > firstNetId)
                {
                    children.Reverse();
                }

                if (childrenNetId[0] < firstNetId && childrenNetId[1] > firstNetId)
                {
                    // Example: first = 5 with siblings 3, 7, 9. The sorted list [3, 7, 9] becomes
                    // [3, 9, 7], giving the final order 5, 3, 9, 7.
                    var newRef = new List<Transform>(3);
                    newRef.Add(children[0]);
                    newRef.Add(children[2]);
                    newRef.Add(children[1]);
                    children = newRef;
                }

                if (childrenNetId[0] < firstNetId && childrenNetId[1] < firstNetId && childrenNetId[2] > firstNetId)
                {
                    // Example: first = 5 with siblings 2, 3, 8. The sorted list [2, 3, 8] becomes
                    // [3, 2, 8].
                    var newRef = new List<Transform>(3);
                    newRef.Add(children[1]);
                    newRef.Add(children[0]);
                    newRef.Add(children[2]);
                    children = newRef;
                }

                if (childrenNetId[0] < firstNetId && childrenNetId[1] < firstNetId && childrenNetId[2] < firstNetId)
                {
                    children.Reverse();
                }
            }


            // Child 0 goes back to the front, so slot 0 matches the position already given to it
            // above.
            children.Insert(0, playerSpawnParent.GetChild(0));

            // For 4 players the step is 90 degrees: slot 1 lands at about (0.5, 0, 0), slot 2 at
            // (0, 0, -0.5) and slot 3 at (-0.5, 0, 0).
            var spawnAngle = 360f / playerCount;

            // Runs over playerCount, so children must hold at least that many entries.
            for (var i = 0; i < playerCount; i++)
            {
                var child = children[i];

                var rad = i * spawnAngle * Mathf.Deg2Rad;

                var spawnPosition = new Vector3(Mathf.Sin(rad), 0, Mathf.Cos(rad)) * SpawnRadius;
                child.localPosition = spawnPosition;

                var cPosition = playerSpawnParent.position;

                var rotDir = Vector3.zero;
                if (lookCenter)
                {
                    // child.position is read after localPosition was set, so the direction points
                    // from the new spot toward the parent.
                    rotDir = (cPosition - child.position).normalized;
                }
                else
                {
                    rotDir = Vector3.back;
                }

                child.rotation = Quaternion.LookRotation(rotDir, Vector3.up);
            }

            for (var i = 0; i < children.Count; i++)
            {
                // Each player object receives the same index that set its angle above.
                children[i].GetComponent<ObraLiaPlayerManagerMirror>().UpdatePositionIndex(i);
            }
        }

        /// <summary>
        /// Polls once per frame until the counts match. Cancelling ct makes UniTask.Yield throw,
        /// which ends the wait.
        /// </summary>
        private async UniTask WaitForObjectToBeCreated(System.Threading.CancellationToken ct)
        {
            while (ObraLiaPlayerManagerMirror.PlayerList.Count != playerSpawnParent.childCount)
            {
                await UniTask.Yield(ct);
            }
        }
    }
}
