/*
 * Drives the local player's mic button and level meter. OnEnable copies the Dissonance mute flag
 * into isMuted, and the button toggles isMuted and writes it back to DissonanceComms. Each Update
 * fills the meter from the local voice state's amplitude while unmuted. UpdateMicIndicatorMute
 * switches the sprite, background and color between the two states, and OnDisconnected clears the
 * mute.
 */
namespace ObraLia
{
    using Dissonance;
    using UnityEngine;
    using UnityEngine.UI;

    public class ObraLiaVoiceChatUIManager : MonoBehaviour
    {
        /// <summary>
        /// Both colors are parsed on every mute change. A string that fails to parse leaves the
        /// current color unchanged.
        /// </summary>
        private readonly string FillColorUnmuted = "#00e37b";
        private readonly string FillColorMuted = "#ffffff";

        /// <summary>
        /// This reads ObraLiaDissonanceManager.instance directly, with no null check of its own.
        /// </summary>
        private DissonanceComms MyDissonanceComms => ObraLiaDissonanceManager.instance.DissonanceComm;

        private VoicePlayerState _myVoicePlayerStete;
        /// <summary>
        /// A null lookup is not cached, so a missing player is looked up again, with a warning, on
        /// every Update.
        /// </summary>
        private VoicePlayerState MyVoicePlayerStete
        {
            get
            {
                if (_myVoicePlayerStete == null)
                {
                    if (ObraLiaPlayerManagerMirror.LocalPlayer == null)
                    {
                        Debug.LogWarning($"ObraLiaPlayerManagerMirror.LocalPlayerがnull");
                        return null;
                    }

                    if (string.IsNullOrEmpty(ObraLiaPlayerManagerMirror.LocalPlayer.dissonanceId)) {
                        return null;
                    }

                    _myVoicePlayerStete = MyDissonanceComms.FindPlayer(ObraLiaPlayerManagerMirror.LocalPlayer.dissonanceId);
                    if (_myVoicePlayerStete == null)
                    {
                        Debug.LogWarning($"dissonanceId[{ObraLiaPlayerManagerMirror.LocalPlayer.dissonanceId}]で自身のVoicePlayerState取得に失敗");
                    }
                }
                return _myVoicePlayerStete;
            }
        }

        [SerializeField] private Button muteButton;
        [SerializeField] private Image volumeIndicator;
        [SerializeField] private Image volumeIndicatorBackground;
        [SerializeField] private Sprite micNormalSprite;
        [SerializeField] private Sprite micMuteSprite;

        private bool isMuted = false;

        private void Start()
        {
            muteButton.onClick.AddListener(ToggleMute);
        }

        private void OnEnable()
        {
            // ミュート表示の初期化 (Dissonanceのミュート状態に合わせる)
            isMuted = ObraLiaDissonanceManager.instance != null && MyDissonanceComms.IsMuted;
            // Without a Dissonance manager instance, the display starts out as unmuted.
            UpdateMicIndicatorMute();
        }

        private void Update()
        {
            UpdateIndicator();
        }

        /// <summary>
        /// マイクの入力値をUIに反映
        /// </summary>
        private void UpdateIndicator()
        {
            // While muted, the meter is left as UpdateMicIndicatorMute set it: full, with the mute
            // sprite.
            if (isMuted || MyVoicePlayerStete == null)
            { return; }

            if (!MyVoicePlayerStete.IsSpeaking)
            {
                volumeIndicator.fillAmount = 0;
                return;
            }

            // Amplitude is scaled by 5, so 0.1 fills half the meter. Because fillAmount clamps to
            // 0–1, anything from 0.2 up shows as full.
            volumeIndicator.fillAmount = MyVoicePlayerStete.Amplitude * 5f;
        }

        private void ToggleMute() {
            isMuted = !isMuted;

            // The local flag and Dissonance are written together, so the display follows the
            // actual mute state.
            MyDissonanceComms.IsMuted = isMuted;

            UpdateMicIndicatorMute();

            Debug.Log($"ミュート設定の変更 -> {isMuted}");
        }

        private void UpdateMicIndicatorMute()
        {
            volumeIndicator.sprite = isMuted ? micMuteSprite : micNormalSprite;
            volumeIndicatorBackground.enabled = !isMuted;

            if (ColorUtility.TryParseHtmlString(isMuted ? FillColorMuted : FillColorUnmuted, out var color))
            {
                volumeIndicator.color = color;
            }

            if (isMuted)
            {
                volumeIndicator.fillAmount = 1;
            }
        }

        public void OnDisconnected()
        {
            // On disconnect, both the local flag and Dissonance are set back to unmuted, and the
            // indicator is redrawn to match.
            isMuted = false;
            MyDissonanceComms.IsMuted = isMuted;
            UpdateMicIndicatorMute();
        }
    }
}
