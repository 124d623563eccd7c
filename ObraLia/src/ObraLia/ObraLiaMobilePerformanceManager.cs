/*
 * Applies a High, Middle or Low performance choice by resizing two render textures, one for other
 * avatars and one for the local avatar. The local avatar's size also depends on whether the client
 * is in a room, so the network manager's connect and disconnect events recompute it with the
 * current option. The choice is saved to PlayerPrefs and restored in Start, and three buttons or
 * the int overload switch it.
 */
using UnityEngine;
using UnityEngine.UI;

namespace ObraLia
{
    public class ObraLiaMobilePerformanceManager : MonoBehaviour
    {
        [SerializeField] RenderTexture mobileMyselfRT;
        [SerializeField] RenderTexture mobileOtherAvatarRT;

        [SerializeField] Button highButton;
        [SerializeField] Button middleButton;
        [SerializeField] Button lowBotton;

        /// <summary>
        /// Base sizes each option scales: the local texture is square from 1024, the other-avatar
        /// texture from 1280x720.
        /// </summary>
        private readonly int myselfResolution = 1024;
        private readonly int otherAvatarResolutionWidth = 1280;
        private readonly int otherAvatarResolutionheight = 720;
        public string PerformanceOptionKey = "PerformanceOption";

        /// <summary>
        /// Starts as Middle, so restoring a saved Middle in Start returns early and leaves both
        /// textures at their assigned sizes.
        /// </summary>
        private PerformanceOptions currentPerformance = PerformanceOptions.Middle;
        /// <summary>
        /// Set in Awake to the most recently awakened instance.
        /// </summary>
        public static ObraLiaMobilePerformanceManager instance;

        /// <summary>
        /// Set by the connect and disconnect handlers; it picks which size table
        /// GetMyselfRTResolution uses.
        /// </summary>
        bool isInRoom = false;

        private void Awake()
        {
            instance = this;
        }


        void Start()
        {
            ObraLiaNetworkManager.instance.OnClientConnected += ChangeResolutionForOnJoinRoom;
            ObraLiaNetworkManager.instance.OnClientDisconnected += ChangeResolutionForBeforeJoinRoom;
            highButton.onClick.AddListener(() => SetPerformanceOption(PerformanceOptions.High));
            middleButton.onClick.AddListener(() => SetPerformanceOption(PerformanceOptions.Middle));
            lowBotton.onClick.AddListener(() => SetPerformanceOption(PerformanceOptions.Low));

            var savedPerformance = (PerformanceOptions)PlayerPrefs.GetInt(PerformanceOptionKey, (int)PerformanceOptions.Middle);

            SetPerformanceOption(savedPerformance);
        }

        void SetPerformanceOption(PerformanceOptions option)
        {
            // Choosing the option already active does nothing, including no save.
            if (currentPerformance == option)
            {
                return;
            }

            // パフォーマンスオプションごとの設定値
            int otherAvatarWidth = 0, otherAvatarHeight = 0;

            switch (option)
            {
                case PerformanceOptions.High:
                    otherAvatarWidth = otherAvatarResolutionWidth;
                    otherAvatarHeight = otherAvatarResolutionheight;
                    break;

                case PerformanceOptions.Middle:
                    // Middle gives 960x540 and Low gives 768x432; High keeps 1280x720.
                    otherAvatarWidth = (int)(otherAvatarResolutionWidth * 0.75f);
                    otherAvatarHeight = (int)(otherAvatarResolutionheight * 0.75f);
                    break;

                case PerformanceOptions.Low:
                    otherAvatarWidth = (int)(otherAvatarResolutionWidth * 0.6f);
                    otherAvatarHeight = (int)(otherAvatarResolutionheight * 0.6f);
                    break;
            }

            SetResolution(mobileOtherAvatarRT, otherAvatarWidth, otherAvatarHeight);

            int[] result = GetMyselfRTResolution(option);
            // The local texture is sized for the current room state as well as the option.
            SetResolution(mobileMyselfRT, result[0], result[1]);

            currentPerformance = option;
            PlayerPrefs.SetInt(PerformanceOptionKey, (int)currentPerformance);
            PlayerPrefs.Save();
        }

        void ChangeResolutionForOnJoinRoom()
        {
            isInRoom = true;
            int[] result = GetMyselfRTResolution(currentPerformance);
            // Joining keeps the option but switches to the in-room sizes.
            SetResolution(mobileMyselfRT, result[0], result[1]);
        }

        void ChangeResolutionForBeforeJoinRoom()
        {
            isInRoom = false;
            int[] result = GetMyselfRTResolution(currentPerformance);
            SetResolution(mobileMyselfRT, result[0], result[1]);
        }

        /// <summary>
        /// Returns width and height as a two-element array; the two values are always equal.
        /// </summary>
        int[] GetMyselfRTResolution(PerformanceOptions option)
        {
            int[] result = new int[2];
            //ルームに入る前=アバター選択シーンまたはアバター作成シーンで表示されるRT
            if (!isInRoom)
            {
                // Before a room: High 1280, Middle 1024, Low 768.
                switch (option)
                {
                    case PerformanceOptions.High:
                        result[0] = (int)(myselfResolution * 1.25f);
                        result[1] = (int)(myselfResolution * 1.25f);
                        break;

                    case PerformanceOptions.Middle:
                        result[0] = myselfResolution;
                        result[1] = myselfResolution;
                        break;

                    case PerformanceOptions.Low:
                        result[0] = (int)(myselfResolution * 0.75f);
                        result[1] = (int)(myselfResolution * 0.75f);
                        break;
                }
            }
            //ルームに入った後=アバター切り替えUIで表示されるRT
            else
            {
                switch (option)
                {
                    // In a room the sizes are smaller: 1024*0.5*1.7 gives 870, Middle gives 652
                    // and Low 435, each truncated by the int cast.
                    case PerformanceOptions.High:
                        result[0] = (int)(myselfResolution * 0.5f * 1.7f);
                        result[1] = (int)(myselfResolution * 0.5f * 1.7f);
                        break;

                    case PerformanceOptions.Middle:
                        result[0] = (int)(myselfResolution * 0.375 * 1.7f);
                        result[1] = (int)(myselfResolution * 0.375 * 1.7f);
                        break;

                    case PerformanceOptions.Low:
                        result[0] = (int)(myselfResolution * 0.25f * 1.7f);
                        result[1] = (int)(myselfResolution * 0.25f * 1.7f);
                        break;
                }
            }

            return result;
        }
        void SetResolution(RenderTexture rendertexture, int width, int height)
        {
            // A created RenderTexture cannot change size, so it is released first; the new size
            // applies when it is next created.
            rendertexture.Release();
            rendertexture.width = width;
            rendertexture.height = height;
        }

        /// <summary>
        /// 旧コードから移植しただけ
        /// </summary>
        public void SetPerformanceOption(int value)
        {
            // Casts the integer to PerformanceOptions with no range check.
            SetPerformanceOption((PerformanceOptions)value);
        }
    }
}
