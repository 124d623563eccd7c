/*
 * Shared enumerations for user role, app phase, login outcome, error kind, kick reason, platform,
 * scene type, image sharing direction, performance level, and lip-sync and audio profiles. Phase
 * values rise from Login (0) to EnterRoom (3), with None at -1.
 */
namespace ObraLia
{
    public enum RoleEnum { UseApiResult = 0, Unknown = 0, Counselor = 1, Client = 2 }

    public enum Phase { None = -1, Login = 0, AvatarSelection = 1, BackgroundSelection = 2, EnterRoom = 3 }

    public enum LoginResultEnum
    {
        Success, Login, PatientConsent,
        Failed_InvalidInput, Failed_NoReservation, Failed_TooEarlyToEnterRoom, Failed_Unknown, Failed_NoInternetConnection
    }

    public enum ErrorType { NoError, Unknown, NoInternetConnection }

    public enum KickReason { Unknown, HostDisconnected, SameUserIdDetected }

    public enum PlatformEnum { Undefined, Desktop, Mobile }

    public enum SceneType { Unknown, Desktop, Mobile }

    public enum ImageSharingMode { Send, Receive }

    public enum PerformanceOptions { High = 0, Middle = 1, Low = 2 }

    /// <summary>リップシンク設定の値のうち音声認識のプロファイル: Female = 1, Male = 2 (0 は画像認識)</summary>
    public enum LipSyncMethodOptions { Female = 1, Male = 2 }

    public enum AudioProfile { Male, Female }
}
