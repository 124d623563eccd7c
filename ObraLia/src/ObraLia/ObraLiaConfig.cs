/*
 * Holds project settings as a ScriptableObject asset, with serializable groups for preset
 * background sprites, preset VRM avatars and room and matchmaking options. Most debug switches
 * only take effect while debugMode is on, because their getters combine the stored value with it.
 * With debugMode off, Platform comes from the runtime, SimulateRole returns UseApiResult, and
 * ConnectToTestApiEndpoint, IsDisplayDetailedDebugItems and AlwaysShowMobileTrackingDialog report
 * false.
 */
using System.Collections.Generic;
using System.Linq;
using UnityEngine;
using VRM;

namespace ObraLia
{
    [CreateAssetMenu(fileName = "ObraLiaConfig", menuName = "ObraLia/Config", order = 1)]
    public class ObraLiaConfig : ScriptableObject
    {
        [SerializeField] bool debugMode;
        /// <summary>
        /// Overrides the detected platform in debug mode unless left at Undefined.
        /// </summary>
        [SerializeField] PlatformEnum simulatePlatform;

        [Header("debugMode時のみ有効")]
        [SerializeField] RoleEnum simulateRole;

        [Header("debugMode時のみ有効")]
        [SerializeField] bool connectToTestApiEndpoint;

        [Header("切断時にチャットログのテスト書き出しをするか")]
        [SerializeField] bool debugChatExportOnDisconnected;

        [Header("毎回モバイル端末での長押しトラッキングのダイアログを表示する")]
        [SerializeField] bool alwaysShowMobileTrackingDialog;

        [Header("詳細デバッグUIを表示するまでに必要な長押し秒")]
        [SerializeField] float displayDetailedDebugItemsDuration = 10f;

        [Header("詳細デバッグUIを表示するか？")]
        [SerializeField] bool isDisplayDetailedDebugItems;

        [SerializeField] BackgroundConfig backgroundConfig;
        [SerializeField] AvatarConfig avatarConfig;

        [SerializeField] RoomConfig roomConfig;

        public bool DebugMode => debugMode;

        /// <summary>
        /// True only during CheckPlatform, so the Platform getter logs its details on that one read
        /// and stays silent on every other read.
        /// </summary>
        bool showPlatformLog;
        public void CheckPlatform()
        {
            showPlatformLog = true;
            Debug.Log($"プラットフォーム判定={Platform}");
            showPlatformLog = false;
        }

        /// <summary>
        /// Android and iPhone map to Mobile; every other runtime platform, the editor included, is
        /// reported as Desktop.
        /// </summary>
        public PlatformEnum Platform
        {
            get
            {
                // VRデバイスのクイックテストビルドはモバイルへ変更したい
                if (DebugMode && simulatePlatform != PlatformEnum.Undefined)
                {
                    return simulatePlatform;
                }

                var p = Application.platform;

                if (showPlatformLog)
                {
                    Debug.Log("Running on platform: " + p.ToString());
                }

                // モバイルプラットフォームかどうかを取得
                if (p == RuntimePlatform.Android || p == RuntimePlatform.IPhonePlayer)
                {
                    if (showPlatformLog)
                    {
                        Debug.Log("This is a mobile platform.");
                    }

                    return PlatformEnum.Mobile;
                }
                else
                {
                    if (showPlatformLog)
                    {
                        Debug.Log("This is not a mobile platform.");
                    }
                    return PlatformEnum.Desktop;
                }
            }
        }

        /// <summary>
        /// Outside debug mode the getter ignores the stored role and the setter logs an error
        /// without storing, so the role comes from the API result.
        /// </summary>
        public RoleEnum SimulateRole
        {
            get
            {
                // 非デバッグモード時はAPIの結果をロールとして返す
                if (!DebugMode)
                {
                    return RoleEnum.UseApiResult;
                }

                return simulateRole;
            }
            set
            {
                if (!DebugMode)
                {
                    Debug.LogError("非デバッグモード中 役割シミュレーションは機能しない");
                    return;
                }

                simulateRole = value;
                Debug.Log($"役割シミュレーションを変更 => {simulateRole}");
            }
        }

        public bool ConnectToTestApiEndpoint => debugMode ? connectToTestApiEndpoint : false;

        /// <summary>
        /// Stores the raw flag; IsDisplayDetailedDebugItems still reports false while debugMode is
        /// off.
        /// </summary>
        public void UpdateIsDisplayDetailedDebugItems(bool value)
        {
            Debug.Log($"詳細デバッグUI表示フラグ更新 -> [{value}] ");
            isDisplayDetailedDebugItems = value;
        }

        public bool IsDisplayDetailedDebugItems => debugMode && isDisplayDetailedDebugItems;
        /// <summary>
        /// This duration and DebugChatExportOnDisconnected are returned as stored, without the
        /// debugMode check.
        /// </summary>
        public float DisplayDetailedDebugItemsDuration => displayDetailedDebugItemsDuration;
        public bool DebugChatExportOnDisconnected => debugChatExportOnDisconnected;
        public bool AlwaysShowMobileTrackingDialog => debugMode && alwaysShowMobileTrackingDialog;

        public AvatarConfig AvatarConfig => avatarConfig;
        public BackgroundConfig BackgroundConfig => backgroundConfig;
        public RoomConfig RoomConfig => roomConfig;
    }

    [System.Serializable]
    public class BackgroundConfig
    {
        [SerializeField] List<Sprite> presetBackgroundList;
        [SerializeField] int defaultBackgroundIndex;

        public List<Sprite> PresetBackgroundList => presetBackgroundList;

        /// <summary>
        /// An out-of-range defaultBackgroundIndex falls back to the first sprite, e.g. index 5 or
        /// -1 with three sprites gives element 0; the list needs at least one entry.
        /// </summary>
        public Sprite defaultBackground
        {
            get
            {
                if (defaultBackgroundIndex < 0 || defaultBackgroundIndex >= PresetBackgroundList.Count)
                {
                    return PresetBackgroundList[0];
                }
                else
                {
                    return PresetBackgroundList[defaultBackgroundIndex];
                }
            }
        }
    }

    [System.Serializable]
    public class AvatarConfig
    {
        [SerializeField] List<VRMMeta> presetAvatarList;
        [SerializeField] int defaultAvatarIndex;
        public List<VRMMeta> PresetAvatarList => presetAvatarList;
        /// <summary>
        /// Creates new sprites from each avatar's meta thumbnail on every read; if any conversion
        /// throws, the warning is logged and null is returned instead of a partial list.
        /// </summary>
        public List<Sprite> PresetAvatarThumbnails
        {
            get
            {
                try
                {
                    return presetAvatarList.Select(o => Texture2DToSprite(o.Meta.Thumbnail)).ToList();
                }
                catch (System.Exception e)
                {
                    Debug.LogWarning($"プリセットアバターのサムネイル取得処理でエラー{e}");
                }
                return null;
            }
        }

        /// <summary>
        /// Same fallback as defaultBackground: an out-of-range defaultAvatarIndex yields the first
        /// preset avatar.
        /// </summary>
        public VRMMeta defaultAvatar
        {
            get
            {
                if (defaultAvatarIndex < 0 || defaultAvatarIndex >= PresetAvatarList.Count)
                {
                    return PresetAvatarList[0];
                }
                else
                {
                    return PresetAvatarList[defaultAvatarIndex];
                }
            }
        }

        /// <summary>
        /// Covers the whole texture and pivots the sprite at its centre (0.5, 0.5).
        /// </summary>
        Sprite Texture2DToSprite(Texture2D data)
        {
            return Sprite.Create(data, new Rect(0, 0, data.width, data.height), Vector2.one * 0.5f);
        }

    }

    [System.Serializable]
    public class RoomConfig
    {
        [Header("ルーム内最大人数 スタッフ含む")]
        [SerializeField] int maxPlayerCount = 4;

        [Header("debugMode時のみ有効 利用者でも部屋がない時に部屋を作成するか")]
        [SerializeField] bool alwaysCreateRoomWhenRoomNotFound;

        [Header("debugMode時かつ自身がゲスト時のみ有効 ホストが切断しても部屋を残るか")]
        [SerializeField] bool remainRoomWhenHostDisconnected;

        [Header("さくらサーバーのマッチメイキングサーバーを使うときの接続先")]
        [SerializeField] string ipAddress_sakura;

        [Header("テストAWSのマッチメイキングサーバーを使うときの接続先")]
        [SerializeField] string ipAddress_aws;

        [Header("本番AWSのマッチメイキングサーバーを使うときの接続先")]
        [SerializeField] string ipAddress_release;

        [Header("デフォルトアイコン")]
        [SerializeField] Sprite icon_default;

        [Header("さくら版とAWS版を区別するために定義")]
        [SerializeField] Sprite icon_aws;

        [Header("マッチメイキングサーバーの接続先を変更するために参照")]
        [SerializeField] MatchUp.Matchmaker gameManagerPrefab;

        public int MaxPlayerCount => maxPlayerCount;
        public bool AlwaysCreateRoomWhenRoomNotFound => alwaysCreateRoomWhenRoomNotFound;
        public bool RemainRoomWhenHostDisconnected => remainRoomWhenHostDisconnected;

        [System.Obsolete]
        [SerializeField] ServerLocationEnum serverlocation;
        public ServerLocationEnum Serverlocation => serverlocation;
        public enum ServerLocationEnum
        {
            Sakura,
            AWS_test,
            Release,
        }

        // 以下さくら版とAWS版を区別するためにある
        [System.Obsolete] public string AppName => "FukuokaVsapo";
        /// <summary>
        /// Returns ipAddress_release whatever serverlocation is set to.
        /// </summary>
        [System.Obsolete] public string IpAddress => ipAddress_release;
        [System.Obsolete] public Sprite Icon => icon_default;

        public MatchUp.Matchmaker GameManagerPrefab => gameManagerPrefab;

    }
}
