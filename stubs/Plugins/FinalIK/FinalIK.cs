// Stand-in for Final IK (RootMotion.FinalIK): VRIK and rotation limits hold the targets and weights set on them,
// no solving; VRIK finds its bone references from the humanoid Animator like the real one does.
using System;
using UnityEngine;

namespace RootMotion.FinalIK
{
    public class IKSolverVR
    {
        [Serializable] public class Spine { public Transform headTarget, pelvisTarget; public float positionWeight, pelvisPositionWeight, pelvisRotationWeight; }
        [Serializable] public class Arm { public float positionWeight, rotationWeight; }
        [Serializable] public class Leg { public Transform target; public float positionWeight, rotationWeight; }
        [Serializable] public class Locomotion { public float weight, stepThreshold; }

        public Spine spine = new Spine();
        public Arm leftArm = new Arm(), rightArm = new Arm();
        public Leg leftLeg = new Leg(), rightLeg = new Leg();
        public Locomotion locomotion = new Locomotion();
        public bool plantFeet;
        public int LOD;
    }

    public class VRIK : MonoBehaviour
    {
        [Serializable] public class References { public Transform spine, leftFoot, rightFoot; }

        public References references = new References();
        public IKSolverVR solver = new IKSolverVR();

        void Awake()
        {
            var anim = GetComponent<Animator>();
            references.spine = anim.GetBoneTransform(HumanBodyBones.Spine);
            references.leftFoot = anim.GetBoneTransform(HumanBodyBones.LeftFoot);
            references.rightFoot = anim.GetBoneTransform(HumanBodyBones.RightFoot);
        }
    }

    public class RotationLimitHinge : MonoBehaviour
    {
        public Vector3 axis;
    }
}
