/*
 * When the base class calls OnApplyBlendShapes, this copies phoneme weights from a separately
 * referenced uLipSyncBlendShape, not from its own list, onto the matching VRM vowel presets. It
 * reads the other component's list only, so that reference must be assigned.
 */
using uLipSync;
using UnityEngine;
using VRM;

public class ObraLiaRobotLipSyncController : uLipSyncBlendShape 
{
    [SerializeField] private uLipSyncBlendShape uLipSyncBlendShape;

    [SerializeField] private VRMBlendShapeProxy blendShapeProxy;
    
    protected override void OnApplyBlendShapes()
    {
        foreach (var blendShape in this.uLipSyncBlendShape.blendShapes)
        {
            // Matching is exact and case-sensitive; any other phoneme name is skipped. A weight
            // passes through unscaled, so "A" at 0.7 sets preset A to 0.7.
            switch (blendShape.phoneme)
            {
                case "A":
                    blendShapeProxy.SetValue(BlendShapePreset.A, blendShape.weight);
                    break;
                case "I":
                    blendShapeProxy.SetValue(BlendShapePreset.I, blendShape.weight);
                    break;
                case "U":
                    blendShapeProxy.SetValue(BlendShapePreset.U, blendShape.weight);
                    break;
                case "E":
                    blendShapeProxy.SetValue(BlendShapePreset.E, blendShape.weight);
                    break;
                case "O":
                    blendShapeProxy.SetValue(BlendShapePreset.O, blendShape.weight);
                    break;
            };
        }
    }
}
