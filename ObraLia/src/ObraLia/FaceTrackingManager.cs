/*
 * Applies mobile face tracking to the avatar. UpdateAvatarTransform takes each tracked head pose
 * and subtracts a reference pose captured at the first call after Calibration. It then mirrors the
 * result if asked and eases headTarget toward it. UpdateBlendShape measures eye and mouth openness
 * as height over width from mesh points. It maps these through the close and open thresholds to
 * 0..1 and eases them into the Blink and A expressions on the proxy set by OnChangeAvatar.
 */
using System.Collections.Generic;
using UnityEngine;
using VRM;

namespace ObraLia
{
    /// <summary>
    /// モバイル(ML Kit)のトラッキング結果をアバターへ適用する。
    /// 頭の位置・回転はキャリブレーション基準からの差分をheadTargetへ、まばたきと口は468頂点からしきい値とスムージングで求める。
    /// </summary>
    public class FaceTrackingManager : MonoBehaviour
    {
        [SerializeField, Header("トラッキング結果を書き込む頭")] private Transform headTarget;
        [SerializeField] private TrackingUIManager trackingUIManager;

        public float EyeOpenThreshold = 0.28f;   // この開き具合以上で目を全開
        public float EyeCloseThreshold = 0.15f;  // この開き具合以下で目を閉じる
        public float MouthOpenThreshold = 0.45f; // この開き具合以上で口を全開
        public float MouthCloseThreshold = 0.08f;// この開き具合以下で口を閉じる
        public float Smooth = 0.5f;    // 口(と頭)の動きのなめらかさ: 0=そのまま
        public float EyeSmooth = 0.3f; // 目の動きのなめらかさ
        public float MovementMultiplier = 1f; // ExecFromMLKitPlugin が頭の移動量に使う
        public bool EnableBlinkAndMouthTracking = true;

        private VRMBlendShapeProxy proxy;
        private Vector3 lastPosition, calibPosition;
        private Quaternion lastRotation = Quaternion.identity, calibRotation = Quaternion.identity;
        private bool needCalibration = true, isMirror;
        private float blink, mouth;

        // MediaPipe/ML Kit 468点メッシュの番号
        const int LeftEyeTop = 159, LeftEyeBottom = 145, LeftEyeOuter = 33, LeftEyeInner = 133;
        const int RightEyeTop = 386, RightEyeBottom = 374, RightEyeOuter = 263, RightEyeInner = 362;
        const int LipTop = 13, LipBottom = 14, MouthLeft = 61, MouthRight = 291, CheekLeft = 234, CheekRight = 454;

        public void OnChangeAvatar(VRMBlendShapeProxy blendShapeProxy, Transform leftEyeTransform, Transform rightEyeTransform)
        {
            proxy = blendShapeProxy;
            // Smoothed values restart from zero, so a new avatar does not pick up the previous
            // face.
            blink = mouth = 0f;
        }

        /// <summary>
        /// 次に届く顔の位置・向きを正面(基準)にする
        /// </summary>
        public void Calibration()
        {
            needCalibration = true;
        }

        public void SwitchMirror()
        {
            isMirror = !isMirror;
            Debug.Log($"ミラー切替 -> {isMirror}");
        }

        public void UpdateAvatarTransform(Transform tracked)
        {
            lastPosition = tracked.localPosition;
            lastRotation = tracked.localRotation;
            // Starts true, so the first pose ever received becomes the reference; this runs even
            // when headTarget is missing.
            if (needCalibration)
            {
                calibPosition = lastPosition;
                calibRotation = lastRotation;
                needCalibration = false;
                Debug.Log($"キャリブレーション pos={calibPosition} rot={calibRotation.eulerAngles}");
            }
            if (headTarget == null) return;

            var pos = lastPosition - calibPosition;
            // Rotation relative to the reference, so the reference pose itself gives zero angles.
            var euler = (Quaternion.Inverse(calibRotation) * lastRotation).eulerAngles;
            if (isMirror)
            {
                // Mirroring flips sideways movement and the yaw and roll angles; pitch is kept.
                pos.x = -pos.x;
                euler.y = -euler.y;
                euler.z = -euler.z;
            }

            // Smooth 0.5 gives t 0.5, moving halfway to the new pose on each call; Smooth 1
            // freezes the head.
            var t = 1f - Smooth;
            headTarget.localPosition = Vector3.Lerp(headTarget.localPosition, pos, t);
            headTarget.localRotation = Quaternion.Slerp(headTarget.localRotation, Quaternion.Euler(euler), t);
        }

        /// <summary>
        /// 468頂点からまばたきと口の開きを求めて現在のアバターの表情へ反映する
        /// </summary>
        public void UpdateBlendShape(List<Vector3> vertices, VRMBlendShapeProxy targetProxy)
        {
            if (vertices.Count < 468) return;

            // Cheek-to-cheek distance is reported even when expression tracking is off.
            trackingUIManager?.UpdateFaceDistance(Mathf.Round(Vector3.Distance(vertices[CheekLeft], vertices[CheekRight])));

            if (!EnableBlinkAndMouthTracking || proxy == null) return;

            var eyeOpen = (Ratio(vertices, LeftEyeTop, LeftEyeBottom, LeftEyeOuter, LeftEyeInner)
                         + Ratio(vertices, RightEyeTop, RightEyeBottom, RightEyeOuter, RightEyeInner)) / 2f;
            var mouthOpen = Ratio(vertices, LipTop, LipBottom, MouthLeft, MouthRight);

            // Weighted toward the new value by 1 minus the smoothing: with EyeSmooth 0.3, an old
            // blink of 0 and a target of 1, blink becomes 0.7.
            blink = Mathf.Lerp(BlinkFromOpenness(eyeOpen), blink, EyeSmooth);
            mouth = Mathf.Lerp(MouthFromOpenness(mouthOpen), mouth, Smooth);

            proxy.SetValue(BlendShapePreset.Blink, blink);
            proxy.SetValue(BlendShapePreset.A, mouth);
        }

        /// <summary>目の開き具合(縦/横) -> Blink 0..1</summary>
        private float BlinkFromOpenness(float openness)
        {
            // If the thresholds are equal or reversed, the result is all-or-nothing at
            // EyeCloseThreshold, which avoids dividing by a zero or negative range.
            if (EyeOpenThreshold <= EyeCloseThreshold) return openness <= EyeCloseThreshold ? 1f : 0f;
            // Example: openness 0.215 with the defaults gives (0.215-0.15)/0.13 = 0.5, so Blink is
            // 0.5; openness of 0.28 or more gives 0.
            return 1f - Mathf.Clamp01((openness - EyeCloseThreshold) / (EyeOpenThreshold - EyeCloseThreshold));
        }

        /// <summary>口の開き具合(縦/横) -> A 0..1</summary>
        private float MouthFromOpenness(float openness)
        {
            if (MouthOpenThreshold <= MouthCloseThreshold) return openness >= MouthOpenThreshold ? 1f : 0f;
            // Example: openness 0.265 with the defaults gives (0.265-0.08)/0.37 = 0.5 for A.
            return Mathf.Clamp01((openness - MouthCloseThreshold) / (MouthOpenThreshold - MouthCloseThreshold));
        }

        private static float Ratio(List<Vector3> v, int top, int bottom, int left, int right)
        {
            var width = Vector3.Distance(v[left], v[right]);
            // Corner points that coincide would give zero width, so the ratio is 0 in that case.
            return width <= 0f ? 0f : Vector3.Distance(v[top], v[bottom]) / width;
        }
    }
}
