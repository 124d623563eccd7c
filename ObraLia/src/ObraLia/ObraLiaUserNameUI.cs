/*
 * Name plate for one remote player. Initialize binds the player and shows a staff icon for hosts.
 * A coroutine then waits for the nickname and avatar before filling the label and the head
 * transform. Each Update destroys the plate once its player is gone. Otherwise it positions the
 * plate and animates the voice indicator from the Dissonance speaking state. The voice state is
 * looked up lazily and cached until the next OnEnable.
 */
using System.Collections;
using TMPro;
using UnityEngine;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaUserNameUI : MonoBehaviour
    {
        [SerializeField]
        private TMP_Text playerNameLabel;

        /// <summary>
        /// This stays null until InitCoroutine finds the avatar. Until then, UpdatePosition leaves
        /// the plate where it is on non-mobile platforms.
        /// </summary>
        private Transform playerHeadTransform;

        [SerializeField]
        private Image voiceChatStateIndicator;

        [SerializeField]
        private Image staffIconImage;

        // マイク発話検知時の表示差分パターン
        [SerializeField]
        private Sprite[] speakingSprites;
        // マイク非発話時の表示画像
        [SerializeField]
        private Sprite notSpeakingSprite;

        [SerializeField, Header("発話検知時の画像更新インターバル")]
        private float spriteChangeInterval = 0.5f;
        [SerializeField, Header("表示位置差分")]
        private float verticalOffset = 75;

        private int currentSpriteIndex = 0;
        private float nextChangeTime = 0f;

        private ObraLiaPlayerManagerMirror _player;

        private Dissonance.VoicePlayerState _voicePlayerState;

        /// <summary>
        /// The getter returns null while the Dissonance manager, the player or its dissonanceId is
        /// missing. A null lookup is not cached, so the lookup is retried on every frame until it
        /// succeeds.
        /// </summary>
        private Dissonance.VoicePlayerState VoicePlayerState
        {
            get
            {
                if (_voicePlayerState == null)
                {
                    if (ObraLiaDissonanceManager.instance == null || _player == null || string.IsNullOrEmpty(_player.dissonanceId))
                    { return null; }
                    _voicePlayerState = ObraLiaDissonanceManager.instance.DissonanceComm.FindPlayer(_player.dissonanceId);
                }
                return _voicePlayerState;
            }
        }

        private void OnEnable()
        {
            // Clearing the cache makes a reused plate look up the voice state of whichever player
            // it is bound to next.
            _voicePlayerState = null;
        }

        private void Update()
        {
            // プレイヤーが退出した場合はネームプレートも削除
            if (_player == null || _player.gameObject == null)
            {
                // This also fires when _player has never been set, so an active plate that was
                // never initialized removes itself on its first Update.
                Debug.Log($"[{playerNameLabel.text}]に対応するプレイヤーが存在しなくなったので名前ラベル削除");
                Destroy(gameObject);
                return;
            }

            UpdatePosition();

            UpdateMicState();
        }

        private void UpdatePosition()
        {
            if (ObraLiaGameManager.Instance.Config.Platform == PlatformEnum.Mobile)
            {
                if (_player != null)
                {
                    // On mobile the plate is not placed over the head. Only its order among its
                    // siblings changes, taken from PositionIndex counted from 1.
                    transform.SetSiblingIndex(_player.PositionIndex - 1);
                }
            }
            else
            {
                if (playerHeadTransform == null) return;

                var worldPosition = playerHeadTransform.position;
                var screenPosition = Camera.main.WorldToScreenPoint(worldPosition);
                // A head behind the camera projects to a mirrored point; its plate goes off screen.
                if (screenPosition.z < 0)
                {
                    transform.position = new Vector3(-Screen.width, -Screen.height, 0);
                    return;
                }

                // With verticalOffset 75, the range runs from −60 to 40. An aspect of 0.7 or less
                // gives −60. About 1.2389 (halfway up to 16:9) gives 7.5. 16:9 gives 75. About
                // 2.2889 gives 57.5. Beyond 2.8, Lerp clamps the result at 40.
                var aspect = Camera.main.aspect;

                var standardAspect = 1.7777f;
                var minAspect = 0.7f;
                var maxAspect = 2.8f;
                var minOffset = verticalOffset - 135;
                var maxOffset = verticalOffset - 35;

                float verticalOffsetAdd;
                if (aspect <= minAspect)
                {
                    verticalOffsetAdd = minOffset;
                }
                else if (aspect <= standardAspect)
                {
                    var rate = (aspect - minAspect) / (standardAspect - minAspect);
                    verticalOffsetAdd = Mathf.Lerp(minOffset, verticalOffset, rate);
                }
                else
                {
                    var rate = (aspect - standardAspect) / (maxAspect - standardAspect);
                    verticalOffsetAdd = Mathf.Lerp(verticalOffset, maxOffset, rate);
                }

                var offset = new Vector3(0, verticalOffsetAdd, 0);
                // The plate sits at the head's projected screen point, raised by the
                // aspect-dependent amount.
                transform.position = screenPosition + offset;
            }
        }

        private void UpdateMicState()
        {
            if (VoicePlayerState == null) {
                return;
            }

            if (VoicePlayerState.IsSpeaking)
            {
                // The first speaking frame after a pause changes the sprite at once, because
                // nextChangeTime is already in the past. After that, with 3 sprites and a 0.5 s
                // interval, the cycle repeats every 1.5 s.
                if (Time.time >= nextChangeTime)
                {
                    voiceChatStateIndicator.sprite = speakingSprites[currentSpriteIndex];

                    // 次の状態へ
                    currentSpriteIndex = (currentSpriteIndex + 1) % speakingSprites.Length;
                    nextChangeTime = Time.time + spriteChangeInterval;
                }
            }
            else
            {
                voiceChatStateIndicator.sprite = notSpeakingSprite;
            }
        }

        public void Initialize(ObraLiaPlayerManagerMirror player)
        {
            // Coroutines cannot start on an inactive object. An inactive plate is therefore left
            // unbound, with _player unset.
            if (!gameObject.activeInHierarchy) { return; }

            _player = player;

            staffIconImage.gameObject.SetActive(player.objectRole == ObraLiaPlayerManagerMirror.Role.Host);
            StartCoroutine(InitCoroutine());

            IEnumerator InitCoroutine()
            {
                string playerName = null;
                playerNameLabel.text = "";
                // The label stays blank for at least one second. After that the coroutine polls
                // every frame until the nickname is non-empty.
                yield return new WaitForSeconds(1f);

                while (string.IsNullOrEmpty(playerName))
                {
                    playerName = player.playerNickName;
                    yield return null;
                }

                Debug.Log($"ユーザー名表示UIの名前を設定 -> [{playerName}]");
                playerNameLabel.text = playerName;

                var avatarManager = player.AvatarManager;
                // The avatar is polled once per second, so the plate has no head to follow until
                // the avatar appears.
                while (avatarManager == null)
                {
                    Debug.Log($"{playerName}のアバターの特定に失敗 1秒後に再試行");
                    yield return new WaitForSeconds(1f);
                    avatarManager = player.AvatarManager;
                }

                Debug.Log($"{playerName}のアバターを特定 ={avatarManager.gameObject.name}");
                playerHeadTransform = avatarManager.CameraTrans;

                var contentSizeFitter = GetComponentsInChildren<ContentSizeFitter>();
                foreach (var fitter in contentSizeFitter)
                {
                    // Turning each fitter off for a frame and back on makes it size itself again
                    // around the new name.
                    fitter.enabled = false;
                    yield return null;
                    fitter.enabled = true;
                }
            }
        }
    }
}
