/*
 * Holds the local avatar's object, its VRM blend shape proxy and the expression it shows now.
 */
using UnityEngine;
using VRM;

namespace ObraLia
{
    /// <summary>
    /// 自分のアバターの現在の状態
    /// </summary>
    public class AvatarData
    {
        public GameObject obj;
        public VRMBlendShapeProxy blendShapeProxy;
        public BlendShapePreset currentBlendShape = BlendShapePreset.Neutral;
    }
}
