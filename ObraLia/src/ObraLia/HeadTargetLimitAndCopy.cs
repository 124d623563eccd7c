/*
 * Limits are read from AvatarManager.instance on every Update, so changes there apply on the next
 * frame; z and rotation are copied unclamped.
 */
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
        [SerializeField, Header("コピー先のIKターゲット")] private Transform target;

        public float VertPosOffset;

        private void Update()
        {
            var (width, height) = Limits();
            var pos = source.localPosition;
            pos.x = Mathf.Clamp(pos.x, -width, width);
            // The offset is added after clamping: with height 0.1 and y 0.3, y becomes 0.1 plus
            // VertPosOffset.
            pos.y = Mathf.Clamp(pos.y, -height, height) + VertPosOffset;
            target.localPosition = pos;
            target.localRotation = source.localRotation;
        }

        private static (float width, float height) Limits()
        {
            var am = AvatarManager.instance;
            return ObraLiaGameManager.Instance.Config.Platform == PlatformEnum.Mobile ? (am.AndroidWidthLimit, am.AndroidHeightLimit) : (am.DesktopWidthLimit, am.DesktopHeightLimit);
        }
    }
}
