using UnityEngine;

namespace ObraLia
{
    /// <summary>
    /// トラッキングされた頭(source)を、AvatarManagerの横/縦の制限幅内に収めてIKターゲット(target)へコピーする。
    /// VertPosOffset はアバターの頭の高さ合わせ(AvatarManager.SetAvatarHeight)で設定される。
    /// </summary>
    public class HeadTargetLimitAndCopy : MonoBehaviour
    {
        [SerializeField, Header("トラッキングされた頭")] private Transform source;
        [SerializeField, Header("コピー先のIKターゲット（未設定なら自分）")] private Transform target;

        public float VertPosOffset;

        private void Update()
        {
            if (source == null) return;
            var (width, height) = Limits();
            var pos = source.localPosition;
            pos.x = Mathf.Clamp(pos.x, -width, width);
            pos.y = Mathf.Clamp(pos.y, -height, height) + VertPosOffset;
            var dest = target != null ? target : transform;
            dest.localPosition = pos;
            dest.localRotation = source.localRotation;
        }

        private static (float width, float height) Limits()
        {
            var am = AvatarManager.instance;
            if (am == null) return (float.MaxValue, float.MaxValue);
            var mobile = ObraLiaGameManager.Instance != null && ObraLiaGameManager.Instance.Config.Platform == PlatformEnum.Mobile;
            return mobile ? (am.AndroidWidthLimit, am.AndroidHeightLimit) : (am.DesktopWidthLimit, am.DesktopHeightLimit);
        }
    }
}
